/*
 * Reads and writes FolderItemAccess rows, each linking one folder id to one user id. Every method
 * opens its own connection from ServerDatabase.Instance and disposes it before returning. Any
 * exception is logged and turned into false, null or DatabaseBusy, depending on the method's
 * return type. Add and Delete write each row change together with a matching Event in one
 * transaction and then call Commit, so the event log follows the access rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataControllers
{
    using System.Data;

    using DataObjects.Model;

    /// <summary>
    /// Manages per-user folder access rows, keyed by the pair of Folder and User.
    /// </summary>
    public class FolderItemAccessController
    {
        /// <summary>
        /// Returns true only when no row exists for this user and folder. A row here therefore
        /// means no access, and any error also gives false.
        /// </summary>
        public bool UserHasAccess(int userId, int folderId)
        {
            try
            {
                var result = false;
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var results = connection.Table<FolderItemAccess>().Where(v => v.User == userId && v.Folder == folderId);
                    // Count runs against the filtered query, so only the number of matching rows
                    // is read, not the rows themselves.
                    if (results.Count() == 0)
                    {
                        result = true;
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return false;
            }
        }

        public RequestStatus GetFolderAccess(int folderId, int userId, out FolderItemAccess folderAccessItem)
        {
            folderAccessItem = null;
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    // Count and ElementAt(0) each run their own query on this connection, so the
                    // table is read twice for one lookup.
                    var results = connection.Table<FolderItemAccess>().Where(v => v.Folder == folderId && v.User == userId);

                    // If duplicate rows exist, the first one is returned and the rest are ignored.
                    if (results.Count() > 0)
                    {
                        folderAccessItem = results.ElementAt(0);
                        return RequestStatus.OK;
                    }
                    folderAccessItem = null;
                    return RequestStatus.Fail;
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// An unknown folder gives an empty list, and null is returned only after an exception, so
        /// callers must handle both.
        /// </summary>
        public IEnumerable<FolderItemAccess> GetFolderAccess(int folderId)
        {
            try
            {
                // folderId is an int, so formatting it into the SQL is limited to a number.
                string sql =
                    String.Format(
                        "SELECT * FROM FolderItemAccess Where FolderItemAccess.Folder == {0}",
                        folderId);
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    return connection.Query<FolderItemAccess>(sql);
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }

        public List<FolderItemAccess> GetAllForUser(int userId)
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    // userId is an int, so the formatted SQL can only hold a number here. A user
                    // with no rows gets an empty list, not null.
                    var sql = String.Format("select * from FolderItemAccess where User = {0}", userId);
                    return connection.Query<FolderItemAccess>(sql);
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Deletes each row and logs an Admin event, all in one transaction, so a failure rolls
        /// back every deletion. An empty list still gives OK.
        /// </summary>
        public RequestStatus Delete(List<FolderItemAccess> items, string username)
        {
            // This starting Fail is never returned. A successful Commit sets OK, and any exception
            // returns DatabaseBusy instead.
            var result = RequestStatus.Fail;
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    connection.RunInTransaction(() =>
                    {
                        foreach (var item in items)
                        {
                            // Delete removes the row by the item's primary key, and the count of
                            // removed rows is not checked. An item whose row is already gone still
                            // logs a revoke event.
                            connection.Delete(item);
                            var eve = new Event
                            {
                                Username = username,
                                Source =
                                    string.Format("Access to folder {0} was revoked for user {1}", item.Folder, item.User),
                                Type = (int)EventType.ProjectFolderAccessRemoved
                            };
                            connection.Insert(eve);
                        }
                    });
                    connection.Commit();
                    result = RequestStatus.OK;
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.DatabaseBusy;
            }
            return result;
        }

        /// <summary>
        /// Grants access for each pair not yet stored, inside one transaction with an Event for
        /// each insert. The result is OK even when every item was skipped.
        /// </summary>
        public RequestStatus Add(List<FolderItemAccess> items, string username)
        {
            var result = RequestStatus.Fail;
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    connection.RunInTransaction(() =>
                    {
                        // The existence check runs inside the transaction on the same connection,
                        // so later items see rows inserted by earlier ones. For example, a list
                        // holding folder 5 with user 2 twice inserts that pair once and logs one
                        // event.
                        foreach (var item in items)
                        {
                            // Check to see if access already exists
                            if (connection.Table<FolderItemAccess>().Where(v => v.Folder == item.Folder && v.User == item.User).Count() == 0)
                            {
                                connection.Insert(item);
                                var eve = new Event
                                {
                                    Username = username,
                                    Source =
                                        string.Format("Access to folder {0} was granted to user {1}", item.Folder,
                                            item.User),
                                    Type = (int)EventType.ProjectFolderAccessGranted
                                };
                                // The grant event is written only for pairs that were actually
                                // inserted. Skipped duplicates leave no trace in the event log.
                                connection.Insert(eve);
                            }
                        }
                    });
                    // If any insert throws, the whole transaction is rolled back, so no row or
                    // event from this list is kept.
                    connection.Commit();
                    result = RequestStatus.OK;
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.DatabaseBusy;
            }
            return result;
        }

    }
}
