/*
 * Reads and writes FolderItem rows in the server database, and also handles the checks, event
 * logging and folder locking around them. Each public method opens its own connection from
 * ServerDatabase.Instance inside a using block. Exceptions are logged and turned into
 * RequestStatus.DatabaseBusy, or into null or 0 for the getters. The Can* methods only query and
 * write nothing, while batch writes run in RunInTransaction and then call Commit. A folder is
 * deleted either by removing its row or by setting its status to Deleted, and GetAll and
 * GetAllDeletedRecords filter on that status. LockFolder and UnlockFolder keep lock state in
 * FolderStatus and User and write it back through UpdateFolder.
 */
using DataObjects;
using DataObjects.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace DataControllers
{
    public class FolderItemController
    {
        #region fileitem controller
        /// <summary>
        /// Checks each path against FolderItem.RelativeSource and returns CouldNoteRemoveFile at
        /// the first path that already exists, which ends the loop. OK is returned only when the
        /// list is non-empty and no path matches, because an empty list leaves the initial Fail in
        /// place. For example, ["a", "b"] with a stored row for "b" sets OK after "a", then returns
        /// CouldNoteRemoveFile at "b".
        /// </summary>
        public RequestStatus CanAddExplorerFolder(List<string> folders)
        {
            RequestStatus result = RequestStatus.Fail;

            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {                                       
                    foreach(string folder in folders)
                    {
                        // The path is bound through the ? parameter rather than formatted into the
                        // SQL text.
                        string query = "select * from FolderItem where RelativeSource = ?";
                        
                        if (connection.Query<FolderItem>(query, folder).Count == 0)
                        {
                            result = RequestStatus.OK;
                        }
                        else
                        {
                            return RequestStatus.CouldNoteRemoveFile;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }

            return result;
        }

        /// <summary>
        /// Refuses the move if any folder has a direct child file in the Locked status. Only
        /// immediate children are checked, because the query matches on ParentFolder, which is not
        /// recursive. An empty list returns OK.
        /// </summary>
        public RequestStatus CanMoveFolder(List<FolderItem> folders)
        {
            RequestStatus result = RequestStatus.OK;

            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    foreach (FolderItem folder in folders)
                    {
                        // The Locked status goes into the SQL as its integer enum value, and
                        // folder.ID is formatted straight into the text.
                        string query = string.Format("select * from FileItem where Status == {0} and ParentFolder == {1}",
                                (int)FileItem.FileStatus.Locked, folder.ID);

                        if (connection.Query<FileItem>(query).Count == 0)
                        {
                            result = RequestStatus.OK;
                        }
                        else
                        {
                            // The first folder with a locked child ends the loop, so folders after
                            // it are not checked.
                            return RequestStatus.CouldNotMoveFolderChildrenLockedForEditing;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }

            return result;
        }

        /// <summary>
        /// Inserts every folder inside one RunInTransaction call and then calls Commit. When
        /// shouldLogEvent is true, it also inserts one AddProjectFolder Event per folder. The
        /// insert count of each row is not checked here, unlike the single-folder Add below. Any
        /// exception from the loop ends in DatabaseBusy.
        /// </summary>
        public RequestStatus Add(List<FolderItem> items, string username, bool shouldLogEvent = true)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    connection.RunInTransaction(() =>
                    {
                        foreach (FolderItem item in items)
                        {
                            connection.Insert(item);

                            if (shouldLogEvent)
                            {
                                Event evt = new Event
                                {
                                    Username = username,
                                    Source = string.Format("Project folder '{0}' was added to the project", item.Name),
                                    Type = (int)EventType.AddProjectFolder
                                };

                                connection.Insert(evt);
                            }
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
        /// Returns OK when no folder under the same parent already has this name, and
        /// AssetAlreadyExists otherwise. For example, parent 3 with an existing child named "Docs"
        /// and folderName "Docs" gives AssetAlreadyExists.
        /// </summary>
        public RequestStatus CanAddFolder(int parent, string folderName)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var folders = connection.Table<FolderItem>().Where(v => v.Parent == parent && v.Name == folderName);
                    // Only a count of zero returns OK. Any match falls out of the using block to
                    // the AssetAlreadyExists return below.
                    if (folders.Count() == 0)
                    {
                        return RequestStatus.OK;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }

            return RequestStatus.AssetAlreadyExists;
        }

        /// <summary>
        /// Inserts one folder and treats an insert count other than 1 as Fail. The AddProjectFolder
        /// event is written only after a successful insert and only when shouldLogEvent is set. No
        /// RunInTransaction wraps these two inserts, unlike the list overload.
        /// </summary>
        public RequestStatus Add(FolderItem folder, string username, bool shouldLogEvent = true)
        {
            RequestStatus result = RequestStatus.OK;

            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    if (connection.Insert(folder) != 1)
                    {
                        result = RequestStatus.Fail;
                    }
                    else if (shouldLogEvent)
                    {
                        Event evt = new Event
                        {
                            Username = username,
                            Source = string.Format("Project folder '{0}' was added to the project", folder.Name),
                            Type = (int)EventType.AddProjectFolder
                        };

                        connection.Insert(evt);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }

            return result;
        }

        /// <summary>
        /// Returns folders sorted by Parent and leaves out the Deleted status unless
        /// shouldIncludeDeleted is true. Any error returns null, so callers have to tell null apart
        /// from an empty list.
        /// </summary>
        public List<FolderItem> GetAll(bool shouldIncludeDeleted)
        {
            try
            {
                string query = string.Format("SELECT * FROM FolderItem WHERE FolderStatus != {0} ORDER BY Parent", (int)FolderItem.Status.Deleted);
                // The filtered query is built first and replaced as a whole when deleted rows are
                // wanted.
                if(shouldIncludeDeleted)
                    query = "SELECT * FROM FolderItem ORDER BY Parent";

                using (var connection = ServerDatabase.Instance.Connection)
                {
                    return connection.Query<FolderItem>(query);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }

        /// <summary>
        /// Uses the opposite of GetAll's filter: only rows whose FolderStatus equals Deleted,
        /// sorted by Parent, or null on error.
        /// </summary>
        public List<FolderItem> GetAllDeletedRecords()
        {
            try
            {
                string query = string.Format("SELECT * FROM FolderItem WHERE FolderStatus = {0} ORDER BY Parent", 
                    (int)FolderItem.Status.Deleted);

                using (var connection = ServerDatabase.Instance.Connection)
                {
                    return connection.Query<FolderItem>(query);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }

        /// <summary>
        /// Returns every folder whose FolderKey column is not NULL as a full row, not just the key.
        /// Returns null on error.
        /// </summary>
        public List<FolderItem> GetAllFolderKeys()
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    string query = "SELECT * FROM FolderItem where FolderKey Not NULL";

                    return connection.Query<FolderItem>(query);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }

        /// <summary>
        /// Counts all FolderItem rows, deleted ones included, by loading every row and taking the
        /// list size. An error returns 0, the same value an empty table gives.
        /// </summary>
        public int GetCount(string username)
        {
            try
            {
                string query = string.Format("SELECT * FROM FolderItem");
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    return connection.Query<FolderItem>(query).Count;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return 0;
            }
        }

        /// <summary>
        /// Writes each folder back and inserts one RemoveProjectFolder event per folder, whose text
        /// says the folder was deleted. All of this runs inside one RunInTransaction call followed
        /// by Commit. An empty list writes nothing and returns OK.
        /// </summary>
        public RequestStatus UpdateFolders(List<FolderItem> folders, string username)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    connection.RunInTransaction(() =>
                    {
                        foreach (FolderItem folder in folders)
                        {
                            connection.Update(folder);

                            Event evt = new Event
                            {
                                Username = username,
                                Source = string.Format("Project folder '{0}' was deleted", folder.Name),
                                Type = (int)EventType.RemoveProjectFolder
                            };

                            connection.Insert(evt);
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
        /// Writes the folder row back and returns Fail unless the update touched exactly one row.
        /// Returns DatabaseBusy on an exception. No Event row is inserted by this method.
        /// </summary>
        public RequestStatus UpdateFolder(FolderItem folder, string username, FolderHistory.FolderHistoryEventType eventType, string notes = "")
        {
            try
            {
                RequestStatus result = RequestStatus.OK;
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    if (connection.Update(folder) != 1)
                    {
                        result = RequestStatus.Fail;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// Replaces the leading oldPath in RelativeSource for the folder at oldPath and for every
        /// folder below it. On Windows, for example, oldPath "Proj\Old" and newPath "Proj\New" turn
        /// the row "Proj\Old\Sub" into "Proj\New\Sub". "Proj\Older" is left alone because oldPath
        /// is not followed by a separator there.
        /// </summary>
        public RequestStatus UpdateFolderRelativePaths(string oldPath, string newPath)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    string query = "SELECT * FROM FolderItem WHERE RelativeSource LIKE ?";
                    // LIKE only narrows the candidates. The check in the loop decides which rows
                    // actually change, so any extra rows this query returns are filtered out
                    // there.
                    List<FolderItem> results = connection.Query<FolderItem>(query, oldPath + "%");

                    // With no candidates nothing is written, and the method still returns OK.
                    if (results.Count > 0)
                    {
                        connection.RunInTransaction(() =>
                        {
                            foreach (FolderItem f in results)
                            {
                                string orig = f.RelativeSource;

                                // A row qualifies when it is oldPath itself or starts with oldPath
                                // plus DirectorySeparatorChar, compared ordinally. It must also
                                // not already be at or under newPath. That newPath test lowercases
                                // both sides and uses a literal backslash, so it ignores case.
                                if((orig == oldPath || orig.StartsWith(oldPath + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal)) && !f.RelativeSource.ToLower().Contains(newPath.ToLower() + @"\") && f.RelativeSource.ToLower() != newPath.ToLower())
                                {
                                    // Only the leading oldPath is replaced, and the match is
                                    // case-sensitive. Rows that matched only by case are
                                    // therefore left unchanged.
                                    f.RelativeSource = newPath + orig.Substring(oldPath.Length);
                                    connection.Update(f);
                                }                                
                            }
                        });

                        // Commit runs only when the query found candidates, after every matching
                        // row has been updated in the transaction.
                        connection.Commit();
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

        /// <summary>
        /// Writes the folder back and, only when exactly one row was updated, logs a
        /// ProjectFolderKeyChanged event for username. The event text holds the folder name and not
        /// the key.
        /// </summary>
        public RequestStatus UpdateFolderKey(FolderItem folder, string username)
        {
            try
            {
                RequestStatus result = RequestStatus.OK;
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    if (connection.Update(folder) != 1)
                    {
                        result = RequestStatus.Fail;
                    }
                    else
                    {
                        Event evt = new Event
                        {
                            Username = username,
                            Source = string.Format("Project folder '{0}' encryption key updated", folder.Name),
                            Type = (int)EventType.ProjectFolderKeyChanged
                        };

                        connection.Insert(evt);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// With shouldPergeRecord the rows are deleted outright. Otherwise each item's FolderStatus
        /// is set to Deleted and written back, a soft delete that GetAll hides unless asked and
        /// that GetAllDeletedRecords returns. Both paths run in one RunInTransaction call followed
        /// by Commit.
        /// </summary>
        public RequestStatus DeleteFolders(List<FolderItem> items, string username, bool shouldPergeRecord)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    if (shouldPergeRecord)
                    {
                        connection.RunInTransaction(() =>
                        {
                            foreach (FolderItem item in items)
                            {
                                connection.Delete(item);
                            }
                        });
                        connection.Commit();
                    }
                    else
                    {
                        connection.RunInTransaction(() =>
                        {
                            foreach (FolderItem item in items)
                            {
                                // The caller's objects are changed in memory before Update runs,
                                // so they read Deleted even when the method returns DatabaseBusy.
                                item.FolderStatus = FolderItem.Status.Deleted;
                                connection.Update(item);
                            }
                        });
                        connection.Commit();
                    }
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
        /// Reloads the folder by ID and replaces the caller's reference with the stored row when
        /// exactly one row matches. When no row matches, the reference is left as it was and OK is
        /// still returned, so OK does not prove that the row exists.
        /// </summary>
        public RequestStatus RefreshFolderItem(ref FolderItem folderItem)
        {
            try
            {
                // The ID is copied to a local because C# does not allow a ref parameter to be
                // captured in the lambda below.
                int folderId = folderItem.ID;
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var folder = connection.Table<FolderItem>().Where(v => v.ID == folderId);
                    if (folder.Count() == 1)
                    {
                        folderItem = folder.FirstOrDefault();
                    }

                    return RequestStatus.OK;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// Returns the folder with this ID, or null when no row matches, when more than one row
        /// matches, or on a logged error.
        /// </summary>
        public FolderItem GetFolderOrNull(int folderId)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var folder = connection.Table<FolderItem>().Where(v => v.ID == folderId);
                    if (folder.Count() == 1)
                    {
                        return folder.FirstOrDefault();
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }

        /// <summary>
        /// Locks the stored copy of the folder for UserID and reports the current holder's name
        /// through owningUser. The lock is refused with AccessDenied only when another user holds
        /// it, that user exists, and that user is still LoggedIn. A lock held by a missing user or
        /// by one who is not logged in is taken over. Fail comes back when the folder ID is not
        /// found, when UserID has no user, or when UpdateFolder fails. The folderItem argument is
        /// used only for its ID.
        /// </summary>
        public RequestStatus LockFolder(FolderItem folderItem, int UserID, ref string owningUser)
        {
            RequestStatus result = RequestStatus.OK;

            FolderItem folderFromData = GetFolderOrNull(folderItem.ID);
            if (folderFromData != null)
            {
                UserController controller = new UserController();

                User user = controller.GetOrNull(UserID);

                if (user != null)
                {
                    // Runs before the owner lookup below, so any logon status it changes is
                    // already in place when owner.LoggedIn is read.
                    controller.RemoveStaleLogonStatusFromUsers(user.Name);
                }

                // A folder already locked by the same user skips this block with OK and is written
                // again.
                if (folderFromData.FolderStatus == FolderItem.Status.Locked && folderFromData.User != UserID)
                {
                    result = RequestStatus.AccessDenied;
                    User owner = controller.GetOrNull(folderFromData.User);
                    if (owner != null)
                    {
                        // owningUser is set whenever an owner is found, even when the lock is then
                        // taken over.
                        owningUser = owner.Name;
                        if(!owner.LoggedIn)
                        {
                            result = RequestStatus.OK;
                        }
                    }
                    else if(owner == null)
                    {
                        result = RequestStatus.OK;
                    }
                }

                // Worked case: the folder is locked by user 7, who is still logged in, and user 9
                // asks for it, so the result stays AccessDenied and owningUser holds user 7's
                // name. If user 7 had logged out, the result would be OK and the lock would pass
                // to user 9.
                if (result == RequestStatus.OK)
                {
                    folderFromData.FolderStatus = DataObjects.Model.FolderItem.Status.Locked;
                    folderFromData.User = UserID;
                    if (user != null)
                    {
                        result = UpdateFolder(folderFromData, user.Name, FolderHistory.FolderHistoryEventType.Locked);
                    }
                    else
                    {
                        // Without a user record for UserID, nothing is written and Fail is
                        // returned, even when the ownership checks above passed.
                        result = RequestStatus.Fail;
                    }
                }
            }
            else
            {
                result = RequestStatus.Fail;
            }

            return result;
        }

        /// <summary>
        /// Sets the passed object's status to OK and its User to 0, then writes it back through
        /// UpdateFolder. These fields change in memory before the write, so the object reads
        /// unlocked even when the write returns Fail.
        /// </summary>
        public RequestStatus UnlockFolder(FolderItem folderItem, string username)
        {
            folderItem.FolderStatus = DataObjects.Model.FolderItem.Status.OK;
            folderItem.User = 0;
            return UpdateFolder(folderItem, username, FolderHistory.FolderHistoryEventType.Unlocked);
        }
        #endregion
    }
}
