/*
 * Stores and reads per-file history rows in the server database, setting the timestamp on insert
 * and reading back through date-range, paging and event-type filters. The paged list and the count
 * build matching WHERE conditions so a caller can show a page alongside the total, with
 * AuditEventFilter supplying the optional event-type clause. Failures are logged, and reads then
 * return null or 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite.Net;
using DataObjects.Model;
using DataObjects;
using Dto;
using Utils;

namespace DataControllers
{
    public class FileHistoryController
    {
        public static void Add(FileHistory fileHistory)
        {
            try
            {
                // Any Timestamp the caller set is overwritten with the current UTC time in
                // round-trip "o" text format, which the DATE(Timestamp) filters below read back.
                fileHistory.Timestamp = DateTime.UtcNow.ToString("o");
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    sqlCon.Insert(fileHistory);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
            }
        }

        public List<FileHistory> GetHistoryForFile(int fileId)
        {
            try
            {
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    // No ORDER BY is given, so rows come in whatever order SQLite returns them;
                    // null on error is distinct from an empty list.
                    String sqlQuery = String.Format("select * from FileHistory where FileID = {0}", fileId);
                    return sqlCon.Query<FileHistory>(sqlQuery);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                return null;
            }
        }

        public List<FileHistory> GetHistoryForFilePaged(AuditEvents auditEventsFile)
        {
            try
            {
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    // The event-type fragment {5} begins with AND and follows the bracketed
                    // condition; rows come newest first by Id, LIMIT takes NumberOfRecords and
                    // OFFSET takes Page as given, and BETWEEN includes both end dates.
                    String sqlQuery = String.Format("select * from FileHistory " +
                      "WHERE (DATE(Timestamp) BETWEEN '{0}' AND '{1}' AND FileID = {2}) {5} ORDER BY FileHistory.Id DESC LIMIT {3} OFFSET {4}",
                        auditEventsFile.PagingRange.FromDate.ToString("yyyy-MM-dd"),auditEventsFile.PagingRange.ToDate.ToString("yyyy-MM-dd"), auditEventsFile.AssetId,
                        auditEventsFile.PagingRange.NumberOfRecords, auditEventsFile.PagingRange.Page, AuditEventFilter.GetEventTypeFilter(auditEventsFile.AuditEventsFeatures));

                    return sqlCon.Query<FileHistory>(sqlQuery);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                return null;
            }
        }

        public long GetHistoryCount(AuditEventsCount auditEventsCount)
        {
            try
            {
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    String sqlQuery = String.Format("SELECT COUNT(FileHistory.Id) FROM FileHistory WHERE " +
                    "DATE(Timestamp) BETWEEN '{0}' AND '{1}' AND FileID = {2} {3}",
                        auditEventsCount.PagingRange.FromDate.ToString("yyyy-MM-dd"), auditEventsCount.PagingRange.ToDate.ToString("yyyy-MM-dd"),
                        auditEventsCount.AssetId,AuditEventFilter.GetEventTypeFilter(auditEventsCount.AuditEventsUserFeatures));

                    // The count comes back as int and widens to long, and 0 on error looks the
                    // same as no rows. This filter reads AuditEventsUserFeatures, so the total
                    // matches the paged list only when it carries the same features.
                    return sqlCon.ExecuteScalar<int>(sqlQuery);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                return 0;
            }
        }
    }
}
