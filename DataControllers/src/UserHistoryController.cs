/*
 * Appends and queries per-user audit rows in the UserHistory table through static methods. Add
 * stamps each row with the current UTC time in round-trip text form before inserting, and
 * GetHistory returns all rows for a user, newest first by Id. GetHistoryPaged and GetHistoryCount
 * share one WHERE clause: a date range on DATE(Timestamp), the user id, and an extra clause from
 * GetEventTypeFilter. The count therefore covers the same rows the pages walk through. Errors are
 * logged and turn into null or 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dto;
using DataObjects;
using DataObjects.Model;
using Utils;
using static DataControllers.AuditEventFilter;
using static Dto.AuditEvents;

namespace DataControllers
{
    public class UserHistoryController
    {
        /// <summary>
        /// Overwrites any Timestamp the caller set. An insert error is logged and swallowed, so
        /// callers never see it.
        /// </summary>
        public static void Add(UserHistory userHistory)
        {
            try
            {
                userHistory.Timestamp = DateTime.UtcNow.ToString("o");
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    connection.Insert(userHistory);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
            }
        }

        public static List<UserHistory> GetHistory(int userId)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    // userId is an int, so formatting it into the SQL yields a plain number.
                    var sqlQuery =
                        string.Format("select * from UserHistory where UserId = {0} ORDER BY UserHistory.Id DESC",
                            userId);
                    return connection.Query<UserHistory>(sqlQuery);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }

        public static List<UserHistory> GetHistoryPaged(AuditEvents auditEventsUser)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    // BETWEEN includes both dates, which are compared as yyyy-MM-dd text against
                    // the date part of the stored UTC timestamps. The event filter is appended
                    // after the closing parenthesis. OFFSET receives Page unchanged, so it counts
                    // rows: NumberOfRecords 20 with Page 40 returns rows 41 to 60 of the
                    // newest-first list.
                    var sqlQuery =
                        string.Format("SELECT * " +
                                      "FROM UserHistory WHERE (DATE(Timestamp) BETWEEN '{0}' " +
                                      "AND '{1}' " +
                                      "AND UserId = {2}) " +
                                      "{5} " +
                                      "ORDER BY UserHistory.Id DESC " +
                                      "LIMIT {3} " +
                                      "OFFSET {4}",
                            auditEventsUser.PagingRange.FromDate.ToString("yyyy-MM-dd"),
                            auditEventsUser.PagingRange.ToDate.ToString("yyyy-MM-dd"),
                            auditEventsUser.AssetId,
                            auditEventsUser.PagingRange.NumberOfRecords,
                            auditEventsUser.PagingRange.Page,
                            GetEventTypeFilter(auditEventsUser.AuditEventsFeatures));

                    return connection.Query<UserHistory>(sqlQuery);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }

        public static long GetHistoryCount(Dto.AuditEventsCount auditEventsUserCount)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    // Same filters as GetHistoryPaged without ORDER BY, LIMIT or OFFSET, so the
                    // result is the total across all pages.
                    var sqlQuery =
                        string.Format("SELECT COUNT(UserHistory.Id) " +
                                      "FROM UserHistory WHERE ( DATE(Timestamp) BETWEEN '{0}' " +
                                      "AND '{1}' " +
                                      "AND UserId = {2}) " +
                                      "{3}",
                            auditEventsUserCount.PagingRange.FromDate.ToString("yyyy-MM-dd"),
                            auditEventsUserCount.PagingRange.ToDate.ToString("yyyy-MM-dd"),
                            auditEventsUserCount.AssetId,
                            GetEventTypeFilter(auditEventsUserCount.AuditEventsUserFeatures));

                    // The scalar is read as int and widened to the long return type.
                    return connection.ExecuteScalar<int>(sqlQuery);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return 0;
            }
        }
    }
}
