/*
 * Stores FolderShareKey rows in the server database, each holding a FolderID and a User. The
 * methods add, look up, update and delete these rows by folder, by user or by both. Each method
 * opens its own ServerDatabase connection and logs exceptions. Status methods then return
 * DatabaseBusy and getters return null, while the two bulk deletes return nothing, so their
 * failures show only in the log. Batch add and update run in RunInTransaction followed by Commit.
 */
using DataObjects;
using DataObjects.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace DataControllers
{
    public class FolderShareKeyController
    {
        #region filesharekeycontroller
        public RequestStatus Add(FolderShareKey folderKey)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    connection.Insert(folderKey);
                }

                return RequestStatus.OK;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }
        }

        public RequestStatus Add(List<FolderShareKey> keys)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    connection.RunInTransaction(() =>
                    {
                        foreach (FolderShareKey key in keys)
                        {
                            connection.Insert(key);
                        }
                    });

                    connection.Commit();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }

            return RequestStatus.OK;
        }

        /// <summary>
        /// Returns all keys for the folder, an empty list when there are none, or null on error.
        /// </summary>
        public List<FolderShareKey> GetKeysForFolder(int folderId)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    string query = string.Format("select * from FolderShareKey where FolderID = {0}", folderId);

                    return connection.Query<FolderShareKey>(query);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }

        /// <summary>
        /// Returns the first key matching both IDs, helped by Limit 1, or null when none matches or
        /// on error. The arguments come folder first, then user, which is the reverse of Delete.
        /// </summary>
        public FolderShareKey Get(int folderId, int userId)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    string query = string.Format("select * from FolderShareKey where FolderID = {0} and User = {1} Limit 1", folderId, userId);

                    return connection.Query<FolderShareKey>(query).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }

        public List<FolderShareKey> GetAllForUser(int userId)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    string query = string.Format("select * from FolderShareKey where User = {0}", userId);

                    return connection.Query<FolderShareKey>(query);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }

        public void DeleteAllForUser(int userId)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    // The DELETE runs through Query, and its result is discarded. Callers cannot
                    // learn how many rows were removed.
                    string query = string.Format("delete from FolderShareKey where User = {0}", userId);

                    connection.Query<FolderShareKey>(query);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
            }
        }

        public void DeleteAllForFolders(int folderId)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    string query = string.Format("delete from FolderShareKey where FolderID = {0}", folderId);

                    connection.Query<FolderShareKey>(query);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
            }
        }

        public RequestStatus UpdateShareKeys(List<FolderShareKey> keys)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    connection.RunInTransaction(() =>
                    {
                        foreach (FolderShareKey key in keys)
                        {
                            connection.Update(key);
                        }
                    });

                    connection.Commit();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }

            return RequestStatus.OK;
        }

        /// <summary>
        /// Takes the user first, then the folder, and passes them to Get in folder-then-user order.
        /// A missing key counts as OK, so a second delete of the same pair also returns OK. Fail
        /// means a key was found but the delete did not remove exactly one row.
        /// </summary>
        public RequestStatus Delete(int userId, int folderId)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    // Get opens its own connection while this one is still open, and the row it
                    // returns is then deleted through this outer connection.
                    var key = Get(folderId, userId);
                    if (key != null)
                    {
                        if (connection.Delete(key) != 1)
                        {
                            return RequestStatus.Fail;
                        }
                    }
                }

                return RequestStatus.OK;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }
        }
        #endregion
    }
}
