using DataControllers;
using DataObjects;
using DataObjects.Model;
using FileShredder;
using System;
using System.Collections.Generic;
using System.IO;
using Utils;
using static DataControllers.RequestStatus;

namespace EvviTia
{
    public class ProjectFileApi
    {
        /// <summary>
        /// Retrieves a list of recent files and checks the data for these files are available and compiles a list of
        /// available files
        /// </summary>
        /// <param name="recentFiles">A list of recent file database entries</param>
        public List<FileItem> GetRecentFiles(List<RecentFile> recentFiles)
        {
            var log = new Log("Get recent files");
            FileItemController controller = new FileItemController();
            List<FileItem> items = new List<FileItem>();
            foreach (RecentFile recentFile in recentFiles)
            {
                //check that the file record exists in db
                var dbFileItem = controller.GetFileOrNull(recentFile.FileItem);

                // Changed to just return whatever files exist here and don't access the file System
                if (dbFileItem != null) {
                    items.Add(dbFileItem);
                }
            }

            log.Finished();
            return items;
        }

        /// <summary>
        /// Gets a FileItem from a path if it has been updated on server.
        /// </summary>
        public FileItem GetFileItemFromPathOrNull(string path)
        {
            var log = new Log($"Get file item from path: {path}");
            FileItem fileItem = new FileItemController().GetFileItemFromPathOrNull(path);
            log.Finished();
            return fileItem;
        }

        /// <summary>
        /// Gets a FileItem from the database by its id.
        /// </summary>
        public FileItem GetFileItemOrNull(FileItem fileItem)
        {
            var log = new Log("Get file item or null");
            FileItem item = new FileItemController().GetFileOrNull(fileItem.Id);
            log.Finished();
            return item;
        }

        /// <summary>
        /// Updates the passed in items in database.
        /// </summary>
        public RequestStatus UpdateFiles(List<FileItem> items, string username, bool shouldLogEvent = true)
        {
            var log = new Log("Update files");
            RequestStatus status = new FileItemController().UpdateFiles(items, username, shouldLogEvent);
            log.Finished();
            return status;
        }

        /// <summary>
        /// Update a file item in the database with the passed in params.
        /// </summary>
        /// <param name="fileItem">The file we want to update.</param>
        /// <returns>Request status</returns>
        public RequestStatus UpdateFile(FileItem fileItem, string username)
        {
            var log = new Log("Update file");
            RequestStatus status = new FileItemController().UpdateFile(fileItem, username);
            log.Finished();
            return status;
        }

        /// <summary>
        /// Check if user has permission to delete files in folder
        /// </summary>
        /// <param name="folders">List of folders that we wan to check the access to.</param>
        /// <returns>True if the can delete all files</returns>
        public bool CanDeleteFilesFromFolders(List<FolderItem> folders)
        {
            var log = new Log("Can delete files from folders");
            bool canDelete = new FileItemController().CanDeleteFilesFromFolders(folders);
            log.Finished();
            return canDelete;
        }

        public RequestStatus RemoveFileLockFromFile(FileItem fileItem, string username)
        {
            var log = new Log($"Remove file lock from file {fileItem.Filename}");
            var fileItemController = new FileItemController();
            fileItem.Status = (int)FileItem.FileStatus.Ready;
            fileItem.CurrentUser = string.Empty;

            RequestStatus status = fileItemController.UpdateFile(fileItem, username);
            if (status == RequestStatus.OK) {
                DataControllers.FileHistoryController.Add(new FileHistory() { FileID = fileItem.Id, FileName = fileItem.Filename, User = username, EventType = (int)FileHistory.FileHistoryEventType.Unlocked });
            }
            log.Finished();
            return status;
        }

        /// <summary>
        /// Deletes file from database
        /// </summary>
        public RequestStatus DeleteFileRecord(FileItem fileItem, string username)
        {
            var log = new Log("Delete file record");
            //this is to make sure the file is deleted from the database also
            var result = new FileItemController().DeleteFile(fileItem, username, true, false);
            log.Finished();
            return result;
        }

        public RequestStatus DeleteFileRecords(List<FileItem> fileItems, string username)
        {
            var log = new Log("Delete file records");
            //this is to make sure the file is deleted from the database also
            var result = new FileItemController().DeleteFileRecords(fileItems, username);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Mark all files as deleted
        /// </summary>
        public RequestStatus MarkFilesAsDeleteDFromFolders(List<FolderItem> folders, bool shouldDeleteRecords, string username, int userId)
        {
            var log = new Log("Mark files as Deleted from folder");
            FileItemController controller = new FileItemController();
            if (shouldDeleteRecords)
            {
                var status = controller.DeleteFilesFromFolders(folders, username, userId);
                log.Finished();
                return status;
            }

            var result = controller.MarkFilesAsDeleteDFromFolders(folders, username, userId);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Select count(*) from FileItem Where FolderId = folderId
        /// </summary>
        public int CountFilesInfolder(int folderId, string filter, bool shouldIncludeDeletedFiles)
        {
            var log = new Log("Count files in folder");
            int result = new FileItemController().CountFilesInfolder(folderId, filter, shouldIncludeDeletedFiles);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Gets all localtion items for a given folder with the files filtered by the given filter.
        /// </summary>
        public IEnumerable<FileItem> GetAllFilesForFolderWithFilter(int folderId, string filter, string username, bool shouldIncludeDeleted)
        {
            var log = new Log("Get all files for folder with filter");
            User user = new UserController().GetUserWithUsernameOrNull(username);
            if (user == null)
            {
                log.AccessDenied();
                return null;
            }

            if (new FolderItemAccessController().UserHasAccess(user.Id, folderId) == true)
            {
                FileItemController controller = new FileItemController();
                log.Finished();
                return controller.GetAllFilesForFolderWithFilter(folderId, filter, shouldIncludeDeleted);
            }
            else
            {
                log.Failed();
            }

            return null;
        }

        /// <summary>
        /// Gets all file items for a given folder.
        /// </summary>
        public List<FileItem> GetAllFilesForFolder(int folderId, string username, bool shouldIncludeDeleted)
        {
            var log = new Log("Get all file for folder");
            User user = new UserController().GetUserWithUsernameOrNull(username);
            if (user == null)
            {
                log.AccessDenied();
                return null;
            }

            if (new FolderItemAccessController().UserHasAccess(user.Id, folderId) == true)
            {
                FileItemController controller = new FileItemController();
                log.Finished();
                return controller.GetAllFilesForFolder(folderId, shouldIncludeDeleted);
            }
            else
            {
                log.Failed();
            }

            return null;
        }

        /// <summary>
        /// Get all locked files in a given folder.
        /// </summary>
        /// <returns>A list of FileItems that are locked.</returns>
        public List<FileItem> GetAllLockedFilesForFolder(int folderId, string username)
        {
            var log = new Log($"Get all locked files for folder {folderId}");
            User user = new UserController().GetUserWithUsernameOrNull(username);
            if (user == null)
            {
                log.AccessDenied();
                return null;
            }

            if (new FolderItemAccessController().UserHasAccess(user.Id, folderId) == true)
            {
                FileItemController controller = new FileItemController();
                log.Finished();
                return controller.GetAllLockedFilesForFolder(folderId);
            }
            else
            {
                log.Failed();
            }

            return null;
        }

        /// <summary>
        /// Gets all files of a personal folder filtered.
        /// </summary>
        public IEnumerable<FileItem> GetAllFilesForPersonalFolderWithFilter(int folderId, string username, string filter)
        {
            var log = new Log("Get all personal files with filtder");
            var result = new FileItemController().GetAllFilesForPersonalFolderWithFilter(folderId, username, filter);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Gets all files for a given personal folder unfiltered.
        /// </summary>
        public IEnumerable<FileItem> GetAllFilesForPersonalFolder(int folderId, string username)
        {
            var log = new Log("Get all files for personal folder");
            var result = new FileItemController().GetAllFilesForPersonalFolder(folderId, username);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Adds the passed in items to thte database.
        /// </summary>
        public RequestStatus AddFiles(List<FileItem> items, string username, out List<FileItem> itemsAdded, out List<FileItem> itemsRejected)
        {
            var log = new Log("Add files");
            RequestStatus statusCode = new FileItemController().AddFiles(items, username, out itemsAdded, out itemsRejected);
            log.Finished();
            return statusCode;
        }

        /// <summary>
        /// Adds a single file to the database.
        /// </summary>
        public RequestStatus AddFileToDatabase(ref FileItem fileItem, string username)
        {
            var log = new Log($"Add file to database {fileItem.Filename}");
            RequestStatus statusCode = new FileItemController().AddFile(fileItem, username);
            log.Finished();
            return statusCode;
        }

        /// <summary>
        /// Gets all the history of events of a given file.
        /// </summary>
        /// <returns>A list of history events.</returns>
        public List<FileHistory> GetHistoryForFile(int fileId)
        {
            var log = new Log($"Get file history for file {fileId}");
            List<FileHistory> fileHistories = new FileHistoryController().GetHistoryForFile(fileId);
            log.Finished();
            return fileHistories;
        }

        public RequestStatus GetHistoryForFilePaged(Dto.AuditEvents auditEventsFile, out List<FileHistory> fileHistories)
        {
            var log = new Log($"Get paged file history for file {auditEventsFile.AssetId}");
            var fileHistoryController = new FileHistoryController();
            fileHistories = fileHistoryController.GetHistoryForFilePaged(auditEventsFile);
            log.Finished();
            return RequestStatus.OK;
        }

        public long GetHistoryForFileCount(Dto.AuditEventsCount auditEventsCount)
        {
            var log = new Log($"Get file history count for file {auditEventsCount.AssetId}");
            long fileHistoryCount = new FileHistoryController().GetHistoryCount(auditEventsCount);
            log.Finished();
            return fileHistoryCount;
        }

        public FileItem.FileStatus GetFileStatus(FileItem fileItem)
        {
            var log = new Log($"Can delete file: {fileItem}");
            var item = new FileItemController().GetFileOrNull(fileItem.Id);
            if (item != null)
            {
                log.Finished();
                return (FileItem.FileStatus)item.Status;
            }

            return FileItem.FileStatus.Failed;
        }

        public RequestStatus DeleteFileFromServer(string filename, string username, string passwordHash)
        {
            RequestStatus status = RequestStatus.Fail;

            var log = new Log($"Deleting file {filename}");

            var user = new UserController().GetUserWithUsernameAndPasswordOrNull(username, passwordHash);
            if (user == null || !FileApi.IsInsideRepo(filename))
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }

            try
            {
                /* Delete physical document. */
                var result = FileDestoyer.Instance.Destroy(filename, FileDestoyer.DestructionType.DeepShred);

                if (result == FileDestoyer.DestroyResult.OK)
                {
                    status = RequestStatus.OK;
                }
                else
                {
                    log.Failed();
                    return RequestStatus.AssetDoesNotExist;
                }
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Instance.Log(e);
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }
            catch (Exception e)
            {
                Logger.Instance.Log(e);
                log.Failed();
                return RequestStatus.Fail;
            }

            log.Finished();
            return status;
        }

        /// <summary>
        /// Deletes all data on file.
        /// </summary>
        public RequestStatus DeleteFile(FileItem fileItem, string username, bool shouldRemoveLockedFiles, bool shouldRemoveFromFileSystem = true, bool shouldLogEvent = true)
        {
            var log = new Log($"Deleting file {fileItem.Filepath}");

            try
            {
                if (shouldRemoveFromFileSystem)
                {
                    if (!FileApi.IsInsideRepo(fileItem.SecuredFileName))
                    {
                        log.AccessDenied();
                        return RequestStatus.AccessDenied;
                    }

                    /* Delete physical document. */
                    if (File.Exists(fileItem.SecuredFileName))
                    {
                        File.Delete(fileItem.SecuredFileName);
                    }
                    else
                    {
                        log.Failed();
                        return RequestStatus.AssetDoesNotExist;
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Instance.Log(e);
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }
            catch (Exception e)
            {
                Logger.Instance.Log(e);
                log.Failed();
                return RequestStatus.Fail;
            }

            RequestStatus statusCode = new FileItemController().DeleteFile(fileItem, username, shouldRemoveLockedFiles, shouldLogEvent);
            log.Finished();
            return statusCode;
        }
    }
}
