/*
 * Provides project folder operations for the service. Most methods log and forward to
 * FolderItemController or FileManager. MoveFolder, CanAddProjectFolder and UpdateProjectFolder
 * first fetch the caller's AccessRight through AccessRightApi and refuse with AccessDenied when it
 * is null or lacks the needed flag. Moves and renames change both disk and database in a fixed
 * order: the directory moves first, then the folder record is updated, then descendant folder and
 * file records have their stored path prefix rewritten. Deleting folders also removes their share
 * keys once the controller reports success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataControllers;
using System.Linq;
using DataObjects.Model;
using Utils;

namespace EvviTia
{
    public class ProjectFolderApi
    {
        #region Project Folder
        /// <summary>
        /// newFolder is passed on by ref, so if FileManager assigns a new object or changes it, the
        /// caller's variable reflects that.
        /// </summary>
        public RequestStatus CreateExplorerFolderAndProjectItem(ref FolderItem newFolder, string parentPath, string childPath, string userName)
        {
            Log log = new Log("CreateExplorerFolderAndProjectItem");

            FileManager fileManager = new FileManager();
            RequestStatus requestStatus = fileManager.CreateExplorerFolderAndProjectItem(ref newFolder, parentPath, childPath, userName);

            log.Finished();

            return requestStatus;
        }

        /// <summary>
        /// Add receives the same object, so any fields it sets on the folder are visible to the
        /// caller afterwards.
        /// </summary>
        public RequestStatus AddProjectFolder(ref FolderItem folder, string username, bool shouldLogEvent = true)
        {
            Log log = new Log("Add project folder " + folder.Name);

            RequestStatus requestStatus = new FolderItemController().Add(folder, username, shouldLogEvent);

            log.Finished();

            return requestStatus;
        }

        public RequestStatus AddProjectFolders(List<FolderItem> items, string username, bool shouldLogEvent = true)
        {
            Log log = new Log("Add project folders");

            RequestStatus requestStatus = new FolderItemController().Add(items, username, shouldLogEvent);

            log.Finished();

            return requestStatus;
        }


        /// <summary>
        /// Moves sourceFolder's directory under destinationFolder and updates the stored records.
        /// The checks run in order: a missing access right or a ReadOnlyLocked source gives
        /// AccessDenied, a Locked source or destination gives AssetIsLocked, and only then is
        /// CanEditProjectFolder consulted.
        /// </summary>
        public RequestStatus MoveFolder(string username, FolderItem sourceFolder, FolderItem destinationFolder, List<FolderItem> sourceChildrenFolders)
        {
            Log log = new Log($"Move folder from {sourceFolder.Name} to {destinationFolder.Name}");

            AccessRightApi accessRightApi = new AccessRightApi();
            AccessRight accessRight = accessRightApi.GetAccessForUser(username);
            if (accessRight == null)
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }

            // ReadOnlyLocked is tested before Locked, so a read-only source reports AccessDenied
            // even when the destination is also Locked.
            if (sourceFolder.FolderStatus == FolderItem.Status.ReadOnlyLocked)
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }

            if (sourceFolder.FolderStatus == FolderItem.Status.Locked || destinationFolder.FolderStatus == FolderItem.Status.Locked)
            {
                return RequestStatus.AssetIsLocked;
            }

            if (accessRight.CanEditProjectFolder)
            {
                RequestStatus requestStatus = RequestStatus.OK;

                try
                {
                    FolderItemController folderItemController = new FolderItemController();

                    // Any non-OK status from the children check returns immediately, before the
                    // disk or database is touched.
                    RequestStatus requestStatusFolders = folderItemController.CanMoveFolder(sourceChildrenFolders);
                    if (requestStatusFolders != RequestStatus.OK)
                    {
                        return requestStatusFolders;
                    }


                    string oldPath = sourceFolder.RelativeSource;
                    string folderName = sourceFolder.Name;
                    // For example, source RelativeSource Projects\A with Name A and destination
                    // RelativeSource Archive give newPath Archive\A.
                    string newPath = System.IO.Path.Combine(destinationFolder.RelativeSource, folderName);


                    // Paths that are equal apart from case count as the same, so the disk move is
                    // skipped but the record update below still runs. A path differing only in
                    // case also passes the case-sensitive test further down, so the stored paths
                    // are still rewritten.
                    if (newPath.ToLower() != oldPath.ToLower())
                    {
                        // An existing target directory yields AssetAlreadyExists, which also skips
                        // the record update below.
                        if (Directory.Exists(newPath))
                        {
                            requestStatus = RequestStatus.AssetAlreadyExists;
                        }
                        else
                        {
                            // The directory moves before any record changes. sourceFolder then
                            // receives its new path and parent so that UpdateFolder stores both.
                            Directory.Move(oldPath, newPath);
                            sourceFolder.RelativeSource = newPath;
                            sourceFolder.Parent = destinationFolder.ID;
                        }
                    }


                    #region update folder
                    if (requestStatus == RequestStatus.OK)
                    {
                        // The history note records the move as old path -> new path, for example
                        // Projects\A -> Archive\A.
                        requestStatus = folderItemController.UpdateFolder(sourceFolder, username, FolderHistory.FolderHistoryEventType.Moved, $"{oldPath} -> {newPath}");

                        // Descendant folder and file records are rewritten from the old prefix to
                        // the new one so they keep pointing into the moved directory. The status
                        // returned is the one from UpdateFolder.
                        if (oldPath != newPath)
                        {
                            //update folder children
                            folderItemController.UpdateFolderRelativePaths(oldPath, newPath);
                            //update file items in folder
                            FileItemController fileItemController = new FileItemController();
                            fileItemController.UpdateFolderRelativePaths(oldPath, newPath, username);
                        }
                    }
                    #endregion
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Permission errors, such as from Directory.Move, map to AccessDenied; any
                    // other exception maps to Fail.
                    Logger.Instance.Log(ex);
                    log.AccessDenied();
                    return RequestStatus.AccessDenied;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex);
                    return RequestStatus.Fail;
                }

                log.Finished();

                return requestStatus;
            }
            else
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }
        }

        public int GetProjectFolderCount(string username)
        {
            Log log = new Log("Get project folder count");

            int count = new FolderItemController().GetCount(username);

            log.Finished();

            return count;
        }

        public List<FolderItem> GetAllProjectFolders(bool shouldIncludeDeletedRecords)
        {
            Log log = new Log("Get all project folders");

            List<FolderItem> folders = new FolderItemController().GetAll(shouldIncludeDeletedRecords);

            log.Finished();

            return folders;
        }

        public List<FolderItem> GetAllDeletedProjectFolders()
        {
            Log log = new Log("Get all deleted project folders");

            List<FolderItem> folders = new FolderItemController().GetAllDeletedRecords();

            log.Finished();

            return folders;
        }

        /// <summary>
        /// folderItem is passed on by ref, so if the controller assigns a freshly loaded object,
        /// the caller's variable holds it.
        /// </summary>
        public RequestStatus RefreshFolderItem(ref FolderItem folderItem)
        {
            Log log = new Log($"Refreshing folder {folderItem.Name}");

            RequestStatus requestStatus = new FolderItemController().RefreshFolderItem(ref folderItem);

            log.Finished();

            return requestStatus;
        }

        /// <summary>
        /// Permission is checked before the controller's own parent and name validation. Without
        /// CanAddProjectFolder, the controller is never called.
        /// </summary>
        public RequestStatus CanAddProjectFolder(int parent, string folderName, string username)
        {
            Log log = new Log("Can add project folder check");

            AccessRightApi accessRightApi = new AccessRightApi();
            AccessRight accessRight = accessRightApi.GetAccessForUser(username);
            if (accessRight == null)
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }


            if (accessRight.CanAddProjectFolder)
            {
                RequestStatus result = new FolderItemController().CanAddFolder(parent, folderName);

                log.Finished();

                return result;
            }
            else
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }
        }

        /// <summary>
        /// Renames the folder's directory when Name no longer matches the last segment of
        /// RelativeSource, then saves the folder and rewrites descendant paths. For example,
        /// RelativeSource Projects\Old with Name New gives newPath Projects\New.
        /// </summary>
        public RequestStatus UpdateProjectFolder(ref FolderItem folder, string username)
        {
            Log log = new Log("Update project folder " + folder.Name);

            AccessRightApi accessRightApi = new AccessRightApi();
            AccessRight accessRight = accessRightApi.GetAccessForUser(username);
            if (accessRight == null)
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }

            if (accessRight.CanEditProjectFolder)
            {
                // This initial Fail is never what gets returned on a normal path: it is replaced
                // by AssetAlreadyExists or by UpdateFolder's result.
                RequestStatus requestStatus = RequestStatus.Fail;

                #region rename folder directory if there were changes to Name
                try
                {
                    string oldPath = folder.RelativeSource;
                    // GetDirectoryName gives the parent, so only the last segment is replaced by
                    // Name. A top-level path such as Old has an empty parent and yields just Name.
                    // A root path has a null parent, which makes Combine throw, so the method
                    // returns Fail.
                    string newPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(folder.RelativeSource), folder.Name);

                    // A Name differing only in case skips the disk rename and leaves
                    // RelativeSource as it was, yet it still passes the case-sensitive path check
                    // below.
                    if (newPath.ToLower() != folder.RelativeSource.ToLower())
                    {
                        if (Directory.Exists(newPath))
                        {
                            requestStatus = RequestStatus.AssetAlreadyExists;
                        }
                        else
                        {
                            if (newPath.ToLower() != folder.RelativeSource.ToLower())
                            {
                                Directory.Move(folder.RelativeSource, newPath);
                            }
                            folder.RelativeSource = newPath;
                        }
                    }

                    // Returns before any database write, so both the existing directory and the
                    // folder record stay as they were.
                    if (requestStatus == RequestStatus.AssetAlreadyExists)
                    {
                        log.Finished();
                        return requestStatus;
                    }

                    FolderItemController folderItemController = new FolderItemController();
                    requestStatus = folderItemController.UpdateFolder(folder, username, FolderHistory.FolderHistoryEventType.Changed);
                    // Descendant folder and file records get the same prefix rewrite as in
                    // MoveFolder, only after the folder itself has been saved.
                    if (oldPath != newPath)
                    {
                        //update folder children
                        folderItemController.UpdateFolderRelativePaths(oldPath, newPath);
                        //update file items in folder
                        FileItemController fileItemController = new FileItemController();
                        fileItemController.UpdateFolderRelativePaths(oldPath, newPath, username);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Instance.Log(ex);
                    log.AccessDenied();
                    return RequestStatus.AccessDenied;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex);
                    return RequestStatus.Fail;
                }
                #endregion

                log.Finished();

                return requestStatus;
            }
            else
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }
        }

        public RequestStatus UpdateProjectFolderKey(FolderItem folder, string username)
        {
            Log log = new Log($"Update project folder key {folder.ID}");

            RequestStatus requestStatus = new FolderItemController().UpdateFolderKey(folder, username);

            log.Finished();

            return requestStatus;
        }

        /// <summary>
        /// Forwards the whole list to the controller's UpdateFolders in one call and returns its
        /// status unchanged.
        /// </summary>
        public RequestStatus UpdateProjectFoldersKey(List<FolderItem> folders, string username)
        {
            Log log = new Log("Update project folders");

            RequestStatus requestStatus = new FolderItemController().UpdateFolders(folders, username);

            log.Finished();

            return requestStatus;
        }

        /// <summary>
        /// Share keys are removed only when the controller reports OK for the whole list, so a
        /// failure leaves every folder's keys in place. shouldDeleteRecords is passed to the
        /// controller unchanged.
        /// </summary>
        public RequestStatus DeleteProjectFolders(List<FolderItem> items, string username, bool shouldDeleteRecords)
        {
            Log log = new Log("Delete project folders");

            RequestStatus requestStatus = new FolderItemController().DeleteFolders(items, username, shouldDeleteRecords);

            if (requestStatus == RequestStatus.OK)
            {
                FolderShareKeyController folderShareKeyController = new FolderShareKeyController();
                foreach (FolderItem folder in items)
                {
                    // Share keys are removed with one call per folder ID in items.
                    folderShareKeyController.DeleteAllForFolders(folder.ID);
                }
            }

            log.Finished();

            return requestStatus;
        }

        public RequestStatus CanAddExplorerFolder(List<string> folders)
        {
            Log log = new Log("Can add explorer folder");

            RequestStatus requestStatus = new FolderItemController().CanAddExplorerFolder(folders);

            log.Finished();

            return requestStatus;
        }

        /// <summary>
        /// owningUser is passed through by ref so the controller can write a value back to the
        /// caller. The controller's status is returned as is.
        /// </summary>
        public RequestStatus LockProjectFolder(FolderItem folderItem, int userId, ref string owningUser)
        {
            Log log = new Log($"Attempting to lock project folder: {folderItem.Name}");

            return new FolderItemController().LockFolder(folderItem, userId, ref owningUser);
        }

        /// <summary>
        /// Unlike locking, unlocking identifies the caller by username rather than by user ID.
        /// </summary>
        public RequestStatus UnlockProjectFolder(FolderItem folderItem, string username)
        {
            Log log = new Log($"Attempting to unlock folder: {folderItem.Name}");

            return new FolderItemController().UnlockFolder(folderItem, username);
        }
        #endregion
    }
}
