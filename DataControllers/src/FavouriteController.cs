/*
 * Adds and removes favourite marks for file items in the client database, keyed by FileItem id.
 * Both methods turn any exception into Fail without logging it and otherwise return OK.
 */
using System;
using System.Linq;
using SQLite.Net;
using DataObjects.Model;
using Database;

namespace DataControllers
{
    public class FavouriteController
    {
        public static RequestStatus Delete(int fileId)
        {
            try
            {
                using (SQLiteConnection sqlCon = ClientDatabase.Instance.Connection )
                {
                    TableQuery<Favourite> query = sqlCon.Table<Favourite >().Where(v => v.FileItem == fileId);
                    // Only a single match is deleted; no match or several matches leave the table
                    // unchanged and still return OK.
                    if (query.Count() == 1)
                    {
                        Favourite favourite = query.FirstOrDefault();
                        sqlCon.Delete(favourite);
                    }
                }
            }
            catch
            {
                return RequestStatus.Fail;
            }
            return RequestStatus.OK;
        }

        public static RequestStatus Toggle(int fileItemId)
        {
            try
            {
                Favourite favourite = new Favourite()
                {
                    FileItem = fileItemId
                };
                using (SQLiteConnection sqlCon = ClientDatabase.Instance.Connection )
                {
                    TableQuery<Favourite> query = sqlCon.Table<Favourite>().Where(v => v.FileItem == fileItemId);
                    // Inserts the prepared row when the file has no favourite and otherwise
                    // deletes the first match, so repeated calls alternate between marked and
                    // unmarked.
                    if (query.Count() == 0)
                        sqlCon.Insert(favourite);
                    else
                        sqlCon.Delete(query.FirstOrDefault());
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
