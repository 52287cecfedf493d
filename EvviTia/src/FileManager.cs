/*
 * Does the server's disk work for the file repository and turns most disk errors into
 * RequestStatus values. It checks folders, files and download or upload rights, writes and reads
 * uploaded file streams, reports repository size and does a timed check for missing files. A
 * rotation upload whose path contains ".gv_rotate" is written as is by UpdateFileToServer.
 * PromoteRotatedFilesToLive then makes it the live file, or DestroyRotatedFiles shreds it. The
 * only shared state is in the database, reached through the controllers, including the last
 * validation time. Upload and read failures are rethrown instead of being turned into statuses.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;
using System.IO;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;
using DataControllers;
using DataObjects.Model;
using DalmeTro;
using GVSecurity;
using DataObjects;
using Utils;

namespace EvviTia
{
    public class FileManager
    {
        /// <summary>
        /// Compared with the int Status of each FileItem. Shredded files are skipped by
        /// ValidateRepo, and missing ones are marked with the second value.
        /// </summary>
        private const int FileStatusShredded = (int)FileItem.FileStatus.Deleted;
        private const int FileStatusMissingFromHardDisk = (int)FileItem.FileStatus.Missing;
        /// <summary>
        /// ValidateRepo runs a full scan at most once in this many hours, unless the caller asks
        /// for an immediate one.
        /// </summary>
        private const double RepoValidationPeriodInHours = 2;

        public void PromoteRotatedFilesToLive(string folder)
        {
            // Matched with Contains anywhere in the path, not only as the extension.
            string extension = ".gv_rotate";
            if (Directory.Exists(folder))
            {
                // Only the top level of the folder is searched; subfolders are left as they are.
                IEnumerable<string> filepaths = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Where(s => s.Contains(extension));
                foreach (string s in filepaths)
                {
                    // Removing the last extension gives the live name, e.g. "a.docx.gv_rotate"
                    // becomes "a.docx" in the same folder.
                    string newFilePath = Path.Combine(folder, Path.GetFileNameWithoutExtension(s));
                    // The live file is shredded first because File.Move throws when the
                    // destination already exists.
                    GVSecurity.FileShredder.DeleteFile(newFilePath);
                    File.Move(s, newFilePath);
                }
            }
        }

        public void DestroyRotatedFiles(string folder)
        {
            string extension = ".gv_rotate";
            if (Directory.Exists(folder))
            {
                IEnumerable<string> filepaths = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Where(s => s.Contains(extension));
                foreach (string s in filepaths)
                {
                    GVSecurity.FileShredder.DeleteFile(s);
                }
            }
        }

        public RequestStatus CreateExplorerFolderAndProjectItem(ref FolderItem newFolder, string parentPath, string childPath, string userName)
        {
            RequestStatus result = RequestStatus.OK;
            try
            {
                // The directory is created before the database record is added. Any exception from
                // either step is logged and reported as AccessDenied.
                if (!Directory.Exists(newFolder.RelativeSource))
                {
                    Directory.CreateDirectory(newFolder.RelativeSource);
                }

                result = new FolderItemController().Add(newFolder, userName, true);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                result = RequestStatus.AccessDenied;
            }

            return result;
        }

        public RequestStatus CheckFolderExists(string folder)
        {
            RequestStatus status = RequestStatus.OK;
            try
            {
                // A missing folder maps to RepositoryFolderDoesNotExist. Exceptions are mapped by
                // type, and any other exception becomes RepositoryFolderError.
                if (!Directory.Exists(folder))
                {
                    status = RequestStatus.RepositoryFolderDoesNotExist;
                }
            }
            catch (DriveNotFoundException ex)
            {
                Logger.Instance.Log(ex);
                status = RequestStatus.RepositoryFolderDoesNotExist;
            }
            catch (DirectoryNotFoundException ex)
            {
                Logger.Instance.Log(ex);
                status = RequestStatus.RepositoryFolderDoesNotExist;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Instance.Log(ex);
                status = RequestStatus.AssessToRepositoryFolderIsDenied;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                status = RequestStatus.RepositoryFolderError;
            }
            return status;
        }

        /// <summary>
        /// Checks run in this order, and the first failure is returned: the credentials, access to
        /// the folder, the secured file on disk, and then whether the file is ready for this event
        /// type.
        /// </summary>
        public RequestStatus CanDownloadFile(string username, string passwordHash, int folderId, FileItem fileItem, FileHistory.FileHistoryEventType fileHistoryEventType)
        {
            UserController userController = new UserController();
            User user = userController.GetUserWithUsernameAndPasswordOrNull(username, passwordHash);
            if (user == null)
                return RequestStatus.AccessDenied;

            FolderItemAccessController folderItemAccessController = new FolderItemAccessController();
            if (!folderItemAccessController.UserHasAccess(user.Id, folderId))
                return RequestStatus.AccessDenied;

            try
            {
                if (!File.Exists(fileItem.SecuredFileName))
                {
                    return RequestStatus.AssetDoesNotExist;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.AccessDenied;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.Fail;
            }

            FileItemController fileItemController = new FileItemController();
            // A status other than OK from this check is passed to the caller unchanged.
            RequestStatus lockResult = fileItemController.FileIsReadyForDownload(fileItem, fileHistoryEventType);
            if (lockResult != RequestStatus.OK)
                return lockResult;

            return RequestStatus.OK;
        }

        public RequestStatus CanUploadFileToServer(string username, string passwordHash, int folderId, FileItem fileItem)
        {
            RequestStatus result = RequestStatus.OK;

            try
            {
                // An existing secured file gives AssetAlreadyExists. Exceptions from the check
                // become AccessDenied or Fail.
                if (File.Exists(fileItem.SecuredFileName))
                {
                    return RequestStatus.AssetAlreadyExists;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.AccessDenied;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.Fail;
            }

            return result;
        }

        public void AddFileToServer(UploadFileRequest uploadData)
        {
            try
            {
                // FileMode.Create overwrites any file already at the path. Errors are logged and
                // rethrown, so the caller sees the failure.
                using (FileStream outputFileStream = new FileStream(uploadData.Path, FileMode.Create))
                {
                    uploadData.Stream.CopyTo(outputFileStream);
                }
            }
            catch (Exception error)
            {
                Logger.Instance.Log(error);
                throw;
            }
        }

        public void UpdateFileToServer(UploadFileRequest uploadData)
        {
            try
            {
                // A rotation upload is written straight to its own path and left for
                // PromoteRotatedFilesToLive. Other uploads go first to a temporary file beside the
                // live one, e.g. "x.docx.GV_temp_data", so the live file is replaced only after
                // the whole stream has been copied.
                bool isFileRotation = uploadData.Path.Contains(".gv_rotate");
                string path = uploadData.Path;
                string tempPath = uploadData.Path + ".GV_temp_data";

                if (isFileRotation)
                    tempPath = uploadData.Path;

                using (FileStream outputFileStream = new FileStream(tempPath, FileMode.Create))
                {
                    uploadData.Stream.CopyTo(outputFileStream);
                }

                if (!isFileRotation)
                {
                    try
                    {
                        // The live file is replaced only when both files exist. If there is no
                        // live file, the temporary file stays where it is and nothing is moved.
                        if (File.Exists(path) && File.Exists(tempPath))
                        {
                            GVSecurity.FileShredder.DeleteFile(path);
                            File.Move(tempPath, path);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Log(ex);
                        Logger.Instance.Warning(string.Format("An attempt to update file {0} failed during a move operation.", path));
                        throw;
                    }
                }
            }
            catch (Exception error)
            {
                Logger.Instance.Log(error);
                Logger.Instance.Warning(string.Format("An attempt to update file {0} failed.", uploadData.Path));
                throw;
            }
        }

        public Stream GetFileFromServer(string filePath)
        {
            try
            {
                // The whole file is read into memory, so the returned stream does not hold the
                // file open. Any failure reaches the caller as an EvviTiaFault with code 1, and
                // the exception itself is only written to the log.
                return new MemoryStream(File.ReadAllBytes(filePath));
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                throw new FaultException<EvviTiaFault>(new EvviTiaFault("Error", 1));
            }
        }

        public RepoInformation GetRepoInformation(string repoRoot)
        {
            // The free space reported is that of the drive holding repoRoot.
            DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(repoRoot));

            return new RepoInformation
            {
                Path = repoRoot,
                Folders = Directory.GetDirectories(repoRoot, "*", SearchOption.AllDirectories).Length,
                Files = Directory.GetFiles(repoRoot, "*", SearchOption.AllDirectories).Length,
                Size = DirSize(new DirectoryInfo(repoRoot)),
                Available = driveInfo.AvailableFreeSpace
            };
        }

        /// <summary>
        /// Adds up the file lengths in d and, through recursion, in every subdirectory. A tree with
        /// no files gives 0.
        /// </summary>
        public long DirSize(DirectoryInfo d)
        {
            long size = 0;
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }

            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                size += DirSize(di);
            }

            return size;
        }

        public RequestStatus ValidateRepo(
            bool immediate,
            string username,
            string passwordHash,
            ref List<FileItem> errors)
        {
            ApplicationInfoController appInfoController = new ApplicationInfoController();
            // The value is a Windows file time, and zero or less means no validation has been
            // recorded yet. The local variable keeps that old value, so FromFileTimeUtc gives the
            // year 1601 and the first call always scans.
            long lastValidationFileTime = appInfoController.GetlastRepoValidationDate();
            if (lastValidationFileTime <= 0)
            {
                appInfoController.SetlastRepoValidationDate();
            }

            DateTime lastValidationDate = DateTime.FromFileTimeUtc(lastValidationFileTime);
            // For example, a last run 3 hours ago gives 3 > 2, so the scan runs. A run 1 hour ago
            // skips it unless immediate is set, and errors is left unchanged.
            if ((DateTime.UtcNow - lastValidationDate).TotalHours > RepoValidationPeriodInHours || immediate)
            {
                // The time is stamped before the credentials are checked, so a call with wrong
                // credentials still starts a new period.
                appInfoController.SetlastRepoValidationDate();
                UserController userController = new UserController();
                User user = userController.GetUserWithUsernameAndPasswordOrNull(username, passwordHash);
                if (user == null)
                    return RequestStatus.AccessDenied;

                FileItemController fileItemController = new FileItemController();
                List<FileItem> fileItems = fileItemController.GetAllFiles().ToList();
                foreach (FileItem fileItem in fileItems)
                {
                    if (fileItem.Status == FileStatusShredded)
                        continue;

                    // Each file that is not shredded and whose secured file is absent is marked
                    // missing, saved under username and added to errors. Files that are found are
                    // left unchanged.
                    if (!File.Exists(fileItem.SecuredFileName))
                    {
                        fileItem.Status = FileStatusMissingFromHardDisk;
                        fileItemController.UpdateFile(fileItem, username);
                        errors.Add(fileItem);
                    }
                }
            }

            // OK is returned both after a scan and when the scan was skipped.
            return RequestStatus.OK;
        }
    }
}
