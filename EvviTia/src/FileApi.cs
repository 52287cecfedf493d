/*
 * Serves file operations to clients: permission checks, uploads, and downloads of repository files
 * and of the database file. Each method starts a Log, hands the real work to a new FileManager,
 * and calls log.Finished only on success. Uploads and ordinary downloads first pass the path
 * through IsInsideRepo, which compares the resolved path with the stored repository root. A
 * refused call raises a FaultException with code 1. Ordinary downloads also need matching
 * credentials and record a FileHistory entry.
 */
using DalmeTro;
using System;
using System.ServiceModel;
using System.IO;
using DataControllers;
using DataObjects.Model;
using Utils;

namespace EvviTia
{
    public class FileApi
    {
        #region File
        /// <summary>
        /// Passes the check and its event type straight to FileManager and returns its status
        /// unchanged.
        /// </summary>
        public RequestStatus CanDownloadFile(string username, string passwordHash, int folderId, FileItem fileItem, FileHistory.FileHistoryEventType fileHistoryEventType)
        {
            Log log = new Log("Can download file, lock if available");

            FileManager fileManager = new FileManager();
            RequestStatus requestStatus = fileManager.CanDownloadFile(username, passwordHash, folderId, fileItem, fileHistoryEventType);

            log.Finished();

            return requestStatus;
        }

        public RequestStatus CanUploadFileToServer(string username, string passwordHash, int folderId, FileItem fileItem)
        {
            Log log = new Log("Can upload file ro server");

            FileManager fileManager = new FileManager();
            RequestStatus requestStatus = fileManager.CanUploadFileToServer(username, passwordHash, folderId, fileItem);

            log.Finished();

            return requestStatus;
        }

        public void AddFileToServer(UploadFileRequest uploadData)
        {
            Log log = new Log("Add file to server");

            // The path is checked before FileManager is created, so a path outside the root, or an
            // unset root, ends the call with a fault before anything is written.
            if (!IsInsideRepo(uploadData.Path))
            {
                log.AccessDenied();
                throw new FaultException<EvviTiaFault>(new EvviTiaFault("Error", 1));
            }

            FileManager fileManager = new FileManager();
            fileManager.AddFileToServer(uploadData);

            log.Finished();
        }

        public void UpdateFileToServer(UploadFileRequest uploadData)
        {
            Log log = new Log("Update file to server");

            if (!IsInsideRepo(uploadData.Path))
            {
                log.AccessDenied();
                throw new FaultException<EvviTiaFault>(new EvviTiaFault("Error", 1));
            }

            FileManager fileManager = new FileManager();
            fileManager.UpdateFileToServer(uploadData);

            log.Finished();
        }

        public bool DoesFileExist(string filename)
        {
            Log log = new Log("Does file exist on server");

            // File.Exists returns false rather than throwing for a null, empty or unreadable path.
            return File.Exists(filename);
        }

        public Stream GetDatabaseFromServer(string databasePath, User user)
        {
            Log log = new Log("Get database file from server");

            UserController userController = new UserController();
            // Credentials are matched against stored users, and only an administrator gets the
            // stream.
            User queryUser = userController.GetUserWithUsernameAndPasswordOrNull(user.Name, user.Password);
            
            try
            {
                if (queryUser != null && queryUser.IsAdministrator())
                {
                    FileManager fileManager = new FileManager();
                    Stream result = fileManager.GetFileFromServer(databasePath);

                    log.Finished();

                    return result;
                }
                else
                {
                    log.AccessDenied();
                    return null;
                }
            }
            catch
            {
                // Any exception from opening the file is logged as denied and yields null, so
                // callers see failure and refusal alike as a null stream.
                log.AccessDenied();
                return null;
            }
        }

        public Stream GetFileFromServer(int fileId, string filePath, string username, string passwordHash, FileHistory.FileHistoryEventType fileHistoryEventType,
            string clientComputer, string notes)
        {
            Log log = new Log($"Get file from server: {filePath}");

            // Unknown credentials and a path outside the repository raise the same fault, so the
            // client cannot tell which check failed.
            if (new UserController().GetUserWithUsernameAndPasswordOrNull(username, passwordHash) == null || !IsInsideRepo(filePath))
            {
                log.AccessDenied();
                throw new FaultException<EvviTiaFault>(new EvviTiaFault("Error", 1));
            }

            // The history entry is added after the stream opens, so an exception here leaves no
            // record.
            FileManager fileManager = new FileManager();
            Stream result = fileManager.GetFileFromServer(filePath);

            //event log
            FileHistoryController.Add(new FileHistory
            {
                FileID = fileId,
                User = username,
                EventType = (int)fileHistoryEventType,
                FileName = filePath,
                ClientComputer = clientComputer,
                Notes = notes
            });

            log.Finished();

            return result;
        }

        internal static bool IsInsideRepo(string filePath)
        {
            try
            {
                var repo = new RepoController().GetOrNull();
                if (repo == null || string.IsNullOrEmpty(repo.Path) || string.IsNullOrEmpty(filePath))
                    return false;

                // Example: a root of C:\Repo\ trims to C:\Repo and becomes C:\Repo\ again, so
                // C:\Repo\a.txt matches, while C:\RepoOld\a.txt and the bare root C:\Repo do not.
                string basePath = Path.GetFullPath(repo.Path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFullPath resolves ".." segments, so C:\Repo\..\x becomes C:\x and is
                // rejected.
                string fullPath = Path.GetFullPath(filePath);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Errors from the repository lookup or from malformed paths are logged and counted
                // as outside the repository.
                Logger.Instance.Log(ex);
                return false;
            }
        }
        #endregion
    }
}
