/*
 * Stores and queries FileItem records in the server's SQLite database through
 * ServerDatabase.Instance.Connection; each method that touches the database opens the connection
 * in its own using block, which disposes it. Adding, locking, unlocking, updating and deleting
 * records writes the change and, on most paths, an Event, FileHistory, UserHistory or
 * FolderHistory record alongside it. Several deletion paths only set Status to Deleted, so the
 * listing queries either leave that status out or include it on request. LockFileToUser and
 * UnlockFile look a record up first and then save it through UpdateFile. Exceptions are logged and
 * turned into DatabaseBusy, null, false or 0 rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataObjects;
using DataObjects.Model;
using SQLite.Net;
namespace DataControllers
{
    /// <summary>
    /// Has no fields of its own; every call works through the shared ServerDatabase connection
    /// property, so any instance gives the same results.
    /// </summary>
    public class FileItemController
    {
        /// <summary>
        /// Inserts the record and an AddFile Event only if no non-deleted record with the same
        /// Filepath already sits in the same ParentFolder. Otherwise it returns AssetAlreadyExists
        /// and writes nothing. A Deleted record with the same path does not block the insert. Any
        /// exception gives DatabaseBusy, including one from an insert made after the check passed.
        /// </summary>
        public RequestStatus AddFile(FileItem fileItem, string username)
        {
            var res = RequestStatus.OK;
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    // There is not yet an entry in the database for this asset
                    var sql_check = string.Format("select * from FileItem where Filepath = ? and Status != {0} and ParentFolder == {1}",
                        (int)FileItem.FileStatus.Deleted, fileItem.ParentFolder);
                    // Only Filepath is bound as a parameter; the excluded status and the folder id
                    // are already part of the query text.
                    var results = connection.Query<FileItem>(sql_check, fileItem.Filepath);
                    var addFile = false;
                    if (results.Count == 0)
                    {
                        addFile = true;
                    }
                    else
                    {
                        res = RequestStatus.AssetAlreadyExists;
                    }

                    if (addFile)
                    {
                        connection.Insert(fileItem);

                        var eve = new Event
                        {
                            Username = username,
                            Source = string.Format("File was added to the project. File = \"{0}\"", fileItem.Filepath),
                            Type = (int)EventType.AddFile
                        };

                        // The Event is written after the file record, so if this insert throws,
                        // the file row stays and the caller still gets DatabaseBusy.
                        connection.Insert(eve);
                        res = RequestStatus.OK;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                res = RequestStatus.DatabaseBusy;
            }
            return res;
        }

        /// <summary>
        /// Runs the AddFile check on each item in turn over one connection and sorts the items into
        /// itemsAdded and itemsRejected in input order. A rejected item leaves the returned status
        /// at OK; only an exception gives DatabaseBusy, and then the lists hold whatever was
        /// handled before the failure. Both lists are created before the try, so the caller always
        /// gets non-null lists.
        /// </summary>
        public RequestStatus AddFiles(List<FileItem> items, string username, out List<FileItem> itemsAdded, out List<FileItem> itemsRejected)
        {
            var res = RequestStatus.OK;
            itemsAdded = new List<FileItem>();
            itemsRejected = new List<FileItem>();
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    // Each insert is visible to the next check. If two items share a path and
                    // folder, the first is inserted and the second is rejected.
                    foreach (var fileItem in items)
                    {
                        // There is not yet an entry in the database for this asset
                        var sql_check = "select * from FileItem where Filepath = ? and Status != ? and ParentFolder == ?";
                        // As in AddFile, only a non-deleted record in the same folder is a duplicate.
                        var results = connection.Query<FileItem>(sql_check, fileItem.Filepath, (int)FileItem.FileStatus.Deleted, fileItem.ParentFolder);
                        var addFile = false;
                        if (results.Count == 0)
                        {
                            addFile = true;
                        }

                        if (addFile)
                        {
                            connection.Insert(fileItem);

                            var eve = new Event
                            {
                                Username = username,
                                Source =
                                    string.Format("File was added to the project. File = \"{0}\"", fileItem.Filepath),
                                Type = (int)EventType.AddFile
                            };

                            connection.Insert(eve);
                            itemsAdded.Add(fileItem);
                        }
                        else
                        {
                            itemsRejected.Add(fileItem);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                res = RequestStatus.DatabaseBusy;
            }
            return res;
        }

        /// <summary>
        /// Returns the record with this Id whatever its Status, so Deleted records come back too.
        /// Null means no match, more than one match, or a logged exception. LockFileToUser and
        /// FileIsReadyForDownload depend on this lookup.
        /// </summary>
        public FileItem GetFileOrNull(int fileId)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var results = connection.Table<FileItem>().Where(v => v.Id == fileId);

                    // The count and the fetch are two separate reads of the same query, both made
                    // before the connection is disposed.
                    if (results.Count() == 1)
                    {
                        return results.FirstOrDefault();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Matches Filepath exactly, with no Status filter. If the same path is stored more than
        /// once, for example as one Deleted and one live record, the answer is null. An exception
        /// here is swallowed and null is returned with no log entry.
        /// </summary>
        public FileItem GetFileItemFromPathOrNull(String path)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var results = connection.Table<FileItem>().Where(v => v.Filepath == path);

                    if (results.Count() == 1)
                    {
                        return results.FirstOrDefault();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts either a Filepath or a SecuredFileName and ignores Deleted records. It returns
        /// null when nothing matches, or when two live records match, for instance one by Filepath
        /// and another by SecuredFileName. UnlockFile finds its record through this overload.
        /// </summary>
        public FileItem GetFileOrNull(String filepath)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var results = connection.Table<FileItem>().Where(v => (v.Filepath == filepath || v.SecuredFileName == filepath) && v.Status != (int)FileItem.FileStatus.Deleted);
                    if (results.Count() == 1)
                    {
                        return results.FirstOrDefault();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Returns what UpdateFile reports once the record is found. The file is not checked for
        /// being already locked, so it can be locked again to a different user.
        /// </summary>
        public RequestStatus LockFileToUser(int fileId, string username)
        {
            var result = RequestStatus.Fail;
            // The lookup is by id and includes Deleted records, so a Deleted file is found here
            // and gets set to Locked.
            var asset = GetFileOrNull(fileId);
            if (asset != null)
            {
                // Status and CurrentUser change only on the fetched object; nothing is stored
                // until UpdateFile writes the whole row back.
                asset.Status = (int)FileItem.FileStatus.Locked;
                asset.CurrentUser = username;
                result = UpdateFile(asset, username);
            }
            return result;
        }

        /// <summary>
        /// Found by path and not by id. Sets Ready and clears CurrentUser whoever holds the lock,
        /// and returns what UpdateFile reports.
        /// </summary>
        public RequestStatus UnlockFile(string filePath, string username)
        {
            // Check if there is an existing entity in the database
            var result = RequestStatus.Fail;
            // The lookup matches Filepath or SecuredFileName among non-deleted records, so a path
            // with two live matches gives Fail.
            var asset = GetFileOrNull(filePath);
            if (asset != null)
            {
                // Ready is written even when the record was not Locked, and any CurrentUser is
                // cleared.
                asset.Status = (int)FileItem.FileStatus.Ready;
                asset.CurrentUser = string.Empty;
                result = UpdateFile(asset, username);
            }
            return result;
        }

        /// <summary>
        /// Only a Download or Edit event checks lock state and readiness. Any other event type gets
        /// OK as soon as the record exists, deleted records included.
        /// </summary>
        public RequestStatus FileIsReadyForDownload(FileItem fi, FileHistory.FileHistoryEventType fileHistoryEventType)
        {
            var result = RequestStatus.OK;
            // Only fi.Id is used; the stored record is read again, so other fields on fi have no
            // effect on the answer.
            var asset = GetFileOrNull(fi.Id);
            if (asset == null)
            {
                return RequestStatus.AssetDoesNotExist;
            }
            else
            {
                if (fileHistoryEventType == FileHistory.FileHistoryEventType.Downloaded || fileHistoryEventType == FileHistory.FileHistoryEventType.Edited)
                {
                    // The Locked flag is tested before Status, so a record that fails both tests
                    // reports AssetIsLocked.
                    if (asset.Locked)
                    {
                        result = RequestStatus.AssetIsLocked;
                    }
                    else if (asset.Status != (int)FileItem.FileStatus.Ready)
                    {
                        // Any status other than Ready gives AssetIsNotReady, and that includes
                        // Deleted.
                        result = RequestStatus.AssetIsNotReady;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the folder's files owned by username, with no Status filter, so Deleted records
        /// are included. The folder id is formatted into the text and the owner is bound. It
        /// returns null on exception, which callers must tell apart from an empty result.
        /// </summary>
        public IEnumerable<FileItem> GetAllFilesForPersonalFolder(int folderId, String username)
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var sql = String.Format("select * from FileItem where ParentFolder = {0} and PersonalFileOwner = ?", folderId);
                    // Query builds the full list before the using block disposes the connection,
                    // so the caller gets rows already in memory.
                    return connection.Query<FileItem>(sql, username);
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }
        /// <summary>
        /// Gets all files in the DB. Use with caution.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<FileItem> GetAllFiles()
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var sql = String.Format("select * from FileItem");
                    // Every row is loaded at once, Deleted records included.
                    return connection.Query<FileItem>(sql);
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Narrows GetAllFilesForPersonalFolder with a substring match on the path: filter "doc"
        /// becomes the pattern "%doc%". An empty or null filter becomes "%%", which matches every
        /// non-null path. A % or _ inside the filter acts as a wildcard, and SQLite LIKE ignores
        /// ASCII case.
        /// </summary>
        public IEnumerable<FileItem> GetAllFilesForPersonalFolderWithFilter(int folderId, String username, String filter)
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var sql = String.Format("select * from FileItem where ParentFolder = {0} and PersonalFileOwner = ? and FilePath like ?", folderId);
                    return connection.Query<FileItem>(sql, username, "%" + filter + "%");
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Lists a folder's files and leaves out Deleted records unless shouldIncludeDeleted is
        /// true. In that case the whole query is replaced by one with no Status condition. It
        /// returns null on exception rather than an empty list.
        /// </summary>
        public List<FileItem> GetAllFilesForFolder(int folderId, bool shouldIncludeDeleted)
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var sql = String.Format("select * from FileItem where ParentFolder = {0} and Status != {1}",
                        folderId, (int)FileItem.FileStatus.Deleted);
                    if (shouldIncludeDeleted)
                    {
                        sql = String.Format("select * from FileItem where ParentFolder = {0}", folderId);
                    }
                    return connection.Query<FileItem>(sql);
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }
        /// <summary>
        /// Matches on the stored Status equal to Locked, so Deleted or Ready records in the folder
        /// are never returned.
        /// </summary>
        public List<FileItem> GetAllLockedFilesForFolder(int folderId)
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var sql = String.Format("select * from FileItem where ParentFolder = {0} and Status == {1}",
                        folderId, (int)FileItem.FileStatus.Locked);
                    return connection.Query<FileItem>(sql);
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Combines the folder listing of GetAllFilesForFolder with the "%filter%" path match. Both
        /// query forms bind a single parameter, the pattern, and the deleted switch works the same
        /// way.
        /// </summary>
        public IEnumerable<FileItem> GetAllFilesForFolderWithFilter(int folderId, string filter, bool shouldIncludeDeleted)
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var sql = String.Format("select * from FileItem where ParentFolder = {0} and Status != {1} and FilePath like ?",
                        folderId, (int)FileItem.FileStatus.Deleted);
                    if (shouldIncludeDeleted)
                    {
                        sql = String.Format("select * from FileItem where ParentFolder = {0} and FilePath like ?",
                                               folderId);
                    }
                    return connection.Query<FileItem>(sql, "%" + filter + "%");
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Counts a folder's records by fetching the matching rows and counting them. There are
        /// four cases: deleted excluded and no filter (the starting query), deleted included and no
        /// filter, and either deleted choice with a "%filter%" path match. A null or empty filter
        /// means no path condition. An exception returns 0, the same as an empty folder. For a
        /// folder with 3 live files and 1 Deleted file and an empty filter, the count is 3, or 4
        /// when shouldIncludeDeletedFiles is true.
        /// </summary>
        public int CountFilesInfolder(int folderId, string filter, bool shouldIncludeDeletedFiles)
        {
            int count = 0;
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    // Starts with no arguments, so the unfiltered queries run with no bound
                    // parameters. Only the filtered forms set the one pattern argument.
                    var args = new object[0];
                    var sql = String.Format("select * from FileItem where ParentFolder = {0} and Status != {1}", folderId,
                        (int)FileItem.FileStatus.Deleted);
                    if (shouldIncludeDeletedFiles)
                    {
                        if (string.IsNullOrEmpty(filter))
                        {
                            sql = String.Format("select * from FileItem where ParentFolder = {0}", folderId,
                                (int)FileItem.FileStatus.Deleted);
                        }
                        else
                        {
                            sql = String.Format("select * from FileItem where ParentFolder = {0} and FilePath like ?",
                                folderId);
                            args = new object[] { "%" + filter + "%" };
                        }
                    }
                    else if (!string.IsNullOrEmpty(filter))
                    {
                        sql = String.Format("select * from FileItem where ParentFolder = {0} and Status != {1} and FilePath like ?",
                            folderId, (int)FileItem.FileStatus.Deleted);
                        args = new object[] { "%" + filter + "%" };
                    }
                    var results = connection.Query<FileItem>(sql, args);
                    count = results.ToArray().Count();
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return 0;
            }
            return count;
        }


        /// <summary>
        /// Removes the rows of every file whose ParentFolder is one of the given folders, then
        /// writes one FileDeletedFromFolder UserHistory entry per removed file. The delete
        /// statement runs through Query, which returns no rows for a delete, so the result is
        /// normally OK. If rows did come back, the status would be CouldNoteRemoveFile and no
        /// history would be written.
        /// </summary>
        public RequestStatus DeleteFilesFromFolders(List<FolderItem> folders, string username, int userId)
        {
            var isDeleted = RequestStatus.Fail;
            var sql = "delete from FileItem where (";
            var sql_select = "select * from FileItem where (";
            // Last() throws on an empty list before the try is entered, so an empty list reaches
            // the caller as an exception rather than a status.
            var lastFolder = folders.Last();
            foreach (var folder in folders)
            {
                // The closing parenthesis goes on at the folder equal to the last one. For
                // example, ids 3 and 7 build "(ParentFolder = 3 or ParentFolder = 7)".
                if (folder.Equals(lastFolder))
                {
                    sql += string.Format("ParentFolder = {0})", folder.ID);
                    sql_select += string.Format("ParentFolder = {0})", folder.ID);
                }
                else
                {
                    sql += string.Format("ParentFolder = {0} or ", folder.ID);
                    sql_select += string.Format("ParentFolder = {0} or ", folder.ID);
                }
            }
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    // The rows are read before the delete so their paths are still available for
                    // the history entries.
                    var results = connection.Query<FileItem>(sql_select);
                    var delCount = connection.Query<FileItem>(sql);
                    if (delCount.Count == 0)
                    {
                        foreach (var item in results)
                        {
                            // The timestamp uses the round-trip "o" format in UTC, and this
                            // history is inserted on the same connection rather than through
                            // UserHistoryController.
                            var userHistory = new UserHistory()
                            {
                                EventType = UserHistory.UserHistoryEventType.FileDeletedFromFolder,
                                Notes = item.Filepath,
                                User = username,
                                UserId = userId,
                                Timestamp = DateTime.UtcNow.ToString("o")
                            };
                            connection.Insert(userHistory);
                        }
                        isDeleted = RequestStatus.OK;
                    }
                    else
                    {
                        isDeleted = RequestStatus.CouldNoteRemoveFile;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.DatabaseBusy;
            }
            return isDeleted;
        }

        /// <summary>
        /// Sets Status to Deleted on every file in the given folders, keeping the rows. It then
        /// records a Deleted FileHistory and a FolderDeletedFromProject UserHistory per file
        /// through their controllers. The select has no Status filter, so records that are already
        /// Deleted are updated and logged again. An empty folders list throws at Last() before the
        /// try, as in DeleteFilesFromFolders.
        /// </summary>
        public RequestStatus MarkFilesAsDeleteDFromFolders(List<FolderItem> folders, string username, int userId)
        {
            var isDeleted = RequestStatus.Fail;
            var sql_select = "select * from FileItem where (";
            var lastFolder = folders.Last();
            foreach (var folder in folders)
            {
                if (folder.Equals(lastFolder))
                {
                    sql_select += string.Format("ParentFolder = {0})", folder.ID);
                }
                else
                {
                    sql_select += string.Format("ParentFolder = {0} or ", folder.ID);
                }
            }
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var results = connection.Query<FileItem>(sql_select);
                    // RunInTransaction commits when the action finishes and rolls back if it
                    // throws, so either all the status changes land or none do.
                    connection.RunInTransaction(() =>
                    {
                        foreach (var result in results)
                        {
                            result.Status = (int)FileItem.FileStatus.Deleted;
                            connection.Update(result);
                        }
                    });
                    connection.Commit();
                    isDeleted = RequestStatus.OK;
                    // The history is written after the commit through separate calls. If one of
                    // them throws, the files stay marked Deleted but the caller receives
                    // DatabaseBusy.
                    foreach (var result in results)
                    {
                        var deleteHistory = new FileHistory
                        {
                            FileID = result.Id,
                            User = username,
                            EventType = (int)FileHistory.FileHistoryEventType.Deleted,
                            FileName = result.Filepath
                        };
                        FileHistoryController.Add(deleteHistory);
                        var userHistory = new UserHistory()
                        {
                            EventType = UserHistory.UserHistoryEventType.FolderDeletedFromProject,
                            UserId = userId,
                            Notes = result.Filepath
                        };
                        UserHistoryController.Add(userHistory);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.DatabaseBusy;
            }
            return isDeleted;
        }

        /// <summary>
        /// Deletion is allowed only when no file in the folders is Locked. Any exception answers
        /// false, so deletion is refused.
        /// </summary>
        public bool CanDeleteFilesFromFolders(List<FolderItem> folders)
        {
            var canDelete = false;
            var sql = "select * from FileItem where (";
            // An empty folders list throws here, outside the try, so it does not turn into a false
            // answer.
            var lastFolder = folders.Last();
            foreach (var folder in folders)
            {
                if (folder.Equals(lastFolder))
                {
                    // The Status condition comes after the closing parenthesis, so it applies to
                    // the whole OR group: ids 3 and 7 give "(ParentFolder = 3 or ParentFolder = 7)
                    // and Status == " followed by the Locked value.
                    sql += string.Format("ParentFolder = {0}) and Status == {1}", folder.ID, (int)FileItem.FileStatus.Locked);
                }
                else
                {
                    sql += string.Format("ParentFolder = {0} or ", folder.ID);
                }
            }
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var lockedFiles = connection.Query<FileItem>(sql);
                    if (lockedFiles.Count == 0)
                    {
                        canDelete = true;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return false;
            }

            return canDelete;
        }



        /// <summary>
        /// Writes every column of fileItem to the row with the same primary key. It returns OK only
        /// when exactly one row changed. An id with no stored row gives Fail, and an exception
        /// gives DatabaseBusy. LockFileToUser and UnlockFile pass this result straight back.
        /// </summary>
        public RequestStatus UpdateFile(FileItem fileItem, string username)
        {
            var result = RequestStatus.OK;
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    if (connection.Update(fileItem) != 1)
                    {
                        result = RequestStatus.Fail;
                    }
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
        /// All updates share one transaction. When logging is on, each item logs an Add event with
        /// the same wording as AddFile. OK is returned unless an exception occurs.
        /// </summary>
        public RequestStatus UpdateFiles(List<FileItem> items, string username, bool shouldLogEvent = true)
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    // If any update or event insert throws, the transaction rolls back all of them
                    // and the caller gets DatabaseBusy.
                    connection.RunInTransaction(() =>
                    {
                        foreach (var item in items)
                        {
                            // An item whose id has no stored row changes nothing and does not stop
                            // the loop.
                            connection.Update(item);
                            if (shouldLogEvent)
                            {
                                var eve = new Event
                                {
                                    Username = username,
                                    Source = string.Format("File was added to the project. File = \"{0}\"", item.Filepath),
                                    Type = (int)EventType.AddFile
                                };
                                connection.Insert(eve);
                            }
                        }
                    });
                    connection.Commit();
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.DatabaseBusy;
            }
            return RequestStatus.OK;
        }

        /// <summary>
        /// Removes rows by id and adds a Deleted FileHistory through FileHistoryController for each
        /// row found. The result reflects only the last item: [found, missing] gives Fail,
        /// [missing, found] gives OK, and an empty list gives Fail. There is no transaction, so
        /// rows removed before an exception stay removed while the caller gets DatabaseBusy.
        /// </summary>
        public RequestStatus DeleteFileRecords(List<FileItem> fileItems, string username)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    RequestStatus result = RequestStatus.Fail;

                    foreach (var fileItem in fileItems)
                    {
                        // Existence is checked against the stored rows; the passed fileItem only
                        // supplies the id to match and the Filepath for the history.
                        var results = connection.Table<FileItem>().Where(v => v.Id == fileItem.Id);
                        if (results.Count() == 1)
                        {
                            fileItem.Status = (int)FileItem.FileStatus.Deleted;
                            connection.Delete(fileItem);

                            var history = new FileHistory
                            {
                                FileID = fileItem.Id,
                                User = username,
                                EventType = (int)FileHistory.FileHistoryEventType.Deleted,
                                FileName = fileItem.Filepath
                            };
                            FileHistoryController.Add(history);

                            result = RequestStatus.OK;
                        }
                        else
                        {
                            result = RequestStatus.Fail;
                        }
                    }
                    return result;
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// Sets Status to Deleted on one record and keeps the row. When canDeleteLockedFiles is
        /// false, a row whose stored Status is Locked is not found, so the call returns Fail and
        /// changes nothing. A record that is already Deleted still matches and is written again.
        /// With shouldLogEvent, a Deleted FileHistory and a FileRemoved FolderHistory for the
        /// file's ParentFolder are added.
        /// </summary>
        public RequestStatus DeleteFile(FileItem fileItem, string username, bool canDeleteLockedFiles, bool shouldLogEvent = true)
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    var isDeleted = RequestStatus.Fail;
                    // The test is on the status stored in the database, not on the status carried
                    // by the passed object.
                    TableQuery<FileItem> results;
                    if (canDeleteLockedFiles)
                    {
                        results = connection.Table<FileItem>().Where(v => v.Id == fileItem.Id);
                    }
                    else
                    {
                        results = connection.Table<FileItem>().Where(v => v.Id == fileItem.Id && v.Status != (int)FileItem.FileStatus.Locked);
                    }

                    if (results.Count() == 1)
                    {
                        fileItem.Status = (int)FileItem.FileStatus.Deleted;

                        // Update writes the caller's whole object, so any other field changed on
                        // fileItem is saved along with the new status.
                        connection.Update(fileItem);

                        if (shouldLogEvent)
                        {
                            var history = new FileHistory
                            {
                                FileID = fileItem.Id,
                                User = username,
                                EventType = (int)FileHistory.FileHistoryEventType.Deleted,
                                FileName = fileItem.Filepath
                            };
                            // Both history entries go through their own controllers after the
                            // update, so a failure there leaves the record Deleted but returns
                            // DatabaseBusy.
                            FileHistoryController.Add(history);

                            var folderHistory = new FolderHistory()
                            {
                                FolderId = fileItem.ParentFolder,
                                EventType = FolderHistory.FolderHistoryEventType.FileRemoved,
                                User = username,
                                FolderName = String.Empty,
                                Notes = fileItem.Filename
                            };
                            FolderHistoryController.Add(folderHistory);
                        }
                        isDeleted = RequestStatus.OK;
                    }
                    else
                    {
                        isDeleted = RequestStatus.Fail;
                    }
                    return isDeleted;
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.DatabaseBusy;
            }

        }

        /// <summary>
        /// Rewrites the SecuredFileName prefix of every matching file after a folder is renamed.
        /// The LIKE match is ASCII case-insensitive in SQLite, but the prefix check below is
        /// case-sensitive. For example, "A\x" with old "A" and new "B" becomes "B\x".
        /// </summary>
        public RequestStatus UpdateFolderRelativePaths(string oldPath, string newPath, string username)
        {
            try
            {
                using (var connection = DataObjects.ServerDatabase.Instance.Connection)
                {
                    string sql = "SELECT * FROM FileItem WHERE SecuredFileName LIKE ?";
                    // oldPath goes in unescaped, so % or _ in the path act as wildcards. "A" also
                    // matches "AB\file", which the prefix check below then leaves alone.
                    var results = connection.Query<FileItem>(sql, oldPath + "%");
                    // When no SecuredFileName matches, nothing is written and OK is returned.
                    if (results.Count > 0)
                    {
                        connection.RunInTransaction(() =>
                        {
                            foreach (var item in results)
                            {
                                var originalPath = item.SecuredFileName;
                                // Besides the separator-prefix check, the item is skipped when its
                                // SecuredFileName, ignoring case, equals newPath or contains
                                // newPath followed by a backslash. For example, with old "A" and
                                // new "B", the file "A\B\f" contains "b\" and is left unchanged.
                                if (originalPath.StartsWith(oldPath + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal) && !item.SecuredFileName.ToLower().Contains(newPath.ToLower() + @"\") && item.SecuredFileName.ToLower() != newPath.ToLower())
                                {
                                    // Only the leading oldPath is replaced. "A\A\f" renamed from A
                                    // to B becomes "B\A\f".
                                    item.SecuredFileName = newPath + originalPath.Substring(oldPath.Length);
                                    // This timestamp uses local time in the "f" long-date
                                    // short-time pattern, unlike the UTC round-trip stamps written
                                    // in DeleteFilesFromFolders.
                                    var hist = new FileHistory
                                    {
                                        Timestamp = string.Format("{0:f}", DateTime.Now),
                                        FileID = item.Id,
                                        User = username,
                                        EventType = (int)FileHistory.FileHistoryEventType.Moved,
                                        FileName = item.Filepath,
                                        Notes = string.Format("{0} -> {1}", oldPath, newPath)
                                    };
                                    // The history insert and the row update share the transaction,
                                    // so a failure on any item undoes every rename and every
                                    // history entry.
                                    connection.Insert(hist);
                                    connection.Update(item);
                                }
                            }
                        });
                        connection.Commit();
                    }
                }
                return RequestStatus.OK;
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.DatabaseBusy;
            }
        }
    }

}
