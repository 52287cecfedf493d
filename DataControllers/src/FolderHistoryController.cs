/*
 * Stores and reads per-folder history rows in the server database through static methods that
 * mirror the file history ones: a timestamping insert, an unfiltered read, a paged read and a
 * count sharing one date, folder and event-type condition, and a read by user. Exceptions are
 * logged, and reads then return null while the count returns 0.
 */
using System;
using System.Collections.Generic;
using Dto;
using DataObjects;
using SQLite.Net;
using DataObjects.Model;
using Utils;

namespace DataControllers
{
    public class FolderHistoryController
    {
        public static void Add(FolderHistory folderHistory)
        {
            try
            {
                // The insert time replaces any caller-set Timestamp and is stored as UTC
                // round-trip text, which the DATE(Timestamp) ranges below compare against
                // yyyy-MM-dd bounds.
                folderHistory.Timestamp = DateTime.UtcNow.ToString("o");
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    sqlCon.Insert(folderHistory);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
            }
        }

        public static List<FolderHistory> GetHistoryForFolder(int folderId)
        {
            try
            {
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    // Returns every row for the folder without ordering; null signals a failure,
                    // not an empty history.
                    String sqlQuery = String.Format("select * from FolderHistory where FolderId = {0}", folderId);
                    return sqlCon.Query<FolderHistory>(sqlQuery);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                return null;
            }
        }

        public static List<FolderHistory> GetHistoryForFolderPaged(AuditEvents auditEventsFolder)
        {
            try
            {
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    // Results run newest first by Id; LIMIT uses NumberOfRecords and OFFSET uses
                    // Page unchanged, and BETWEEN includes both range ends.
                    String sqlQuery = String.Format("select * from FolderHistory WHERE " +
                        "(DATE(Timestamp) BETWEEN '{0}' AND '{1}' AND FolderId = {2}) {5} ORDER BY FolderHistory.Id DESC LIMIT {3} OFFSET {4}",
                        auditEventsFolder.PagingRange.FromDate.ToString("yyyy-MM-dd"),
                        auditEventsFolder.PagingRange.ToDate.ToString("yyyy-MM-dd"),
                        auditEventsFolder.AssetId, auditEventsFolder.PagingRange.NumberOfRecords, auditEventsFolder.PagingRange.Page,
                        AuditEventFilter.GetEventTypeFilter(auditEventsFolder.AuditEventsFeatures));

                    return sqlCon.Query<FolderHistory>(sqlQuery);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                return null;
            }
        }

        public static long GetFolderHistoryCount(AuditEventsCount auditEventsCount)
        {
            try
            {
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    // Here the event-type fragment sits inside the parentheses, which gives the
                    // same result as in the paged query because the fragment starts with AND. The
                    // int count is widened to long.
                    String sqlQuery = String.Format("SELECT COUNT(FolderHistory.Id) FROM FolderHistory WHERE " +
                        "(DATE(Timestamp) BETWEEN '{0}' AND '{1}' AND FolderId = {2} {3})",
                        auditEventsCount.PagingRange.FromDate.ToString("yyyy-MM-dd"),
                        auditEventsCount.PagingRange.ToDate.ToString("yyyy-MM-dd"),
                        auditEventsCount.AssetId, AuditEventFilter.GetEventTypeFilter(auditEventsCount.AuditEventsUserFeatures));

                    return sqlCon.ExecuteScalar<int>(sqlQuery);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                return 0;
            }
        }

        public static List<FolderHistory> GetFolderHistoryForUser(string username)
        {
            try
            {
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    // Unlike the other reads, the username is bound as a ? parameter instead of
                    // being formatted into the SQL text.
                    String sqlQuery = "select * from FolderHistory where User = ?";
                    return sqlCon.Query<FolderHistory>(sqlQuery, username);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                return null;
            }
        }
    }
}
