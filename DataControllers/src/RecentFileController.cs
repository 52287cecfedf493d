/*
 * Tracks recently viewed file items in the client database, keeping a last-viewed time and user
 * for each file item. Add and Delete turn any exception into Fail without logging, while GetAll
 * lets exceptions through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite.Net;
using DataObjects.Model;
using Database;

namespace DataControllers
{
    public class RecentFileController
    {
        public static RequestStatus Add(int fileItemId, int userId)
        {
            try
            {
                RecentFile recentFile = new RecentFile()
                {
                    FileItem = fileItemId,
                    LastViewed = DateTime.Now.ToFileTimeUtc(),
                    User = userId
                };
                using (SQLiteConnection sqlCon = ClientDatabase.Instance.Connection ) 
                {
                    // The lookup is by FileItem alone, so a file already recorded for any user
                    // only gets its LastViewed refreshed and keeps its stored User; a new row is
                    // inserted only when no row exists for the file.
                    TableQuery<RecentFile> query = sqlCon.Table<RecentFile>().Where(v => v.FileItem == fileItemId);
                    if (query.Count() > 0)
                    {
                        RecentFile file = query.FirstOrDefault();
                        file.LastViewed = DateTime.Now.ToFileTimeUtc();
                        sqlCon.Update(file);
                    }
                    else
                        sqlCon.Insert(recentFile);
                }
            }
            catch
            {
                return RequestStatus.Fail;
            }
            return RequestStatus.OK;
        }

        public List<RecentFile> GetAll(int userId)
        { 
            // There is no try block here, so database exceptions reach the caller instead of
            // becoming a status.
            using (SQLiteConnection sqlCon = ClientDatabase.Instance.Connection ) 
            { 
                string sql = string.Format("select * from RecentFile where User = {0}", userId);
                return sqlCon.Query<RecentFile>(sql);
            }
        }

        public RequestStatus Delete(int fileId)
        {
            try
            {
                using (SQLiteConnection sqlCon = ClientDatabase.Instance.Connection )
                {
                    TableQuery<RecentFile> query = sqlCon.Table<RecentFile>().Where(v => v.FileItem == fileId);
                    // Only a single matching row is removed; zero or several matches leave the
                    // table unchanged and still return OK.
                    if (query.Count() == 1)
                    {
                        RecentFile file = query.FirstOrDefault();
                        sqlCon.Delete(file);
                    }
                }
            }
            catch
            {
                return RequestStatus.Fail;
            }
            return RequestStatus.OK;
        }
    }
}
