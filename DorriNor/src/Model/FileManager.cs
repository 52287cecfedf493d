/*
 * Downloads files and the server database into local folders by copying a stream from the server
 * proxy into a local FileStream. The two file methods send the user name and a PBKDF2 string of
 * the password with each request. They report percentage progress to ProgressDialog.Current when
 * one is open and return a RequestStatus. DownloadFile stages the file in a new hidden subfolder
 * of the client repository and locks moved or edited files to the user. DownloadFileToLocalFolder
 * writes to a folder the caller chooses and records a user history event.
 */
using System;
using System.Windows;
using System.IO;
using DataControllers;
using DalmeTro;
using DataObjects.Model;
using GVSecurity;
using Utils;
using Application;
using DorriNor.Controls.ProgressBars;
using DorriNor.Common;

namespace DorriNor.Model
{
    public class FileManager
    {
        /// <summary>
        /// destinationPath is assigned before the try, so the caller gets the intended path even
        /// when the download fails; only the file name part of SecuredFileName is kept.
        /// </summary>
        public RequestStatus DownloadFileToLocalFolder(ref IEvviTia serverProxy, int folderId, FileItem fileItem, FileHistory.FileHistoryEventType fileHistoryEventType, string eventHistory, string destinationFolder, out string destinationPath)
        {
            RequestStatus stat = RequestStatus.Fail;

            destinationPath = Path.Combine(destinationFolder, Path.GetFileName(fileItem.SecuredFileName));

            try
            {

                // FileMode.Create overwrites any existing file of that name.
                using (var fs = new FileStream(destinationPath, FileMode.Create))
                {
                    var source = serverProxy.GetFileFromServer(fileItem.Id,
                                                               fileItem.SecuredFileName,
                                                               Context.Instance.UserContext.User.Name,
                                                               Context.Instance.UserContext.Password.ToPBKDF2_String(),
                                                               fileHistoryEventType, Environment.MachineName,
                                                               eventHistory);

                    // Read may return fewer bytes than this 16 KB buffer holds, so each pass
                    // writes only numread bytes.
                    var bytes = new byte[16384];
                    int numread;

                    double byteswritten = 0;
                    string title = ResourceStringManager.Instance.ResourceManager.GetString("DownloadingPercent");

                    while ((numread = source.Read(bytes, 0, bytes.Length)) > 0)
                    {
                        fs.Write(bytes, 0, numread);

                        byteswritten += numread;

                        // update progress bar

                        if (ProgressDialog.Current == null) continue;

                        // Files of 1024 bytes or less get no progress updates. Example: with a
                        // Filesize of 50000 and 16384 bytes written, progress is 0.32768, which
                        // Convert.ToInt32 rounds to 33 percent.
                        if (fileItem.Filesize <= 1024) continue;

                        double progress = (byteswritten / fileItem.Filesize);

                        var perc = Convert.ToInt32(100.0 * progress);

                        ProgressDialog.Current.Report(perc, title, perc);
                    }
                }

                // Success rests on the file existing after the copy; only then is the download
                // logged to user history and OK returned.
                if (File.Exists(destinationPath))
                {
                    // log this event...
                    serverProxy.AddUserHistoryEvent(new UserHistory()
                                                        {
                                                            ClientComputer = Environment.MachineName,
                                                            EventType =
                                                                UserHistory.UserHistoryEventType.DownloadedFileToLocal,
                                                            UserId = Context.Instance.UserContext.User.Id,
                                                            Notes = fileItem.Filepath
                                                        });

                    return RequestStatus.OK;
                }

                return RequestStatus.Fail;
            }
            catch (Exception e)
            {
                Logger.Instance.Log(e);

                return stat;
            }
        }

        /// <summary>
        /// Each call creates a new GUID-named folder under the client repository and marks it
        /// hidden and system, so repeated downloads of the same file don't collide; destinationPath
        /// points into it whether or not the download goes ahead.
        /// </summary>
        public RequestStatus DownloadFile(ref IEvviTia serverProxy, FolderItem folder, FileItem fileItem, FileHistory.FileHistoryEventType fileHistoryEventType, string eventHistory, bool shouldCheckAccess, out string destinationPath)
        {
            var stat = RequestStatus.Fail;

            string subDir = Guid.NewGuid().ToString();

            string tempInputFolder = Path.Combine(Context.Instance.ProgramInfo.ClientRepositoryLocation, subDir);

            Directory.CreateDirectory(tempInputFolder);

            File.SetAttributes(tempInputFolder, FileAttributes.Hidden | FileAttributes.System);

            destinationPath = Path.Combine(tempInputFolder, Path.GetFileName(fileItem.SecuredFileName));

            // With shouldCheckAccess false, the server's CanDownloadFile check is skipped and the
            // download proceeds as permitted.
            if (shouldCheckAccess)
            {
                stat = serverProxy.CanDownloadFile(Context.Instance.UserContext.User.Name, Context.Instance.UserContext.Password.ToPBKDF2_String(), folder.ID, fileItem, fileHistoryEventType);

            }
            else
                stat = RequestStatus.OK;

            // A refused access check returns the server's status at once, before any file is
            // written.
            if (stat == RequestStatus.OK)
            {
                // If setting up the repository as a limited-access directory returns false, the
                // download stops with AssessToRepositoryFolderIsDenied.
                if (!DirectoryManager.CreateLimitedAccessDirectory(Context.Instance.ProgramInfo.ClientRepositoryLocation, true))
                    return RequestStatus.AssessToRepositoryFolderIsDenied;

                try
                {
                    using (var fs = new FileStream(destinationPath, FileMode.Create))
                    {
                        var source = serverProxy.GetFileFromServer(fileItem.Id,
                                                                   fileItem.SecuredFileName,
                                                                   Context.Instance.UserContext.User.Name, Context.Instance.UserContext.Password.ToPBKDF2_String(), fileHistoryEventType,
                                                                   Environment.MachineName, eventHistory);

                        // Progress is only reported for files larger than this 128 KB buffer.
                        // Example: with a Filesize of 262144, one full read of 131072 bytes
                        // reports 50 percent.
                        long bufferSize = (128 * 1024);
                        var bytes = new byte[bufferSize];
                        int numread;

                        double bytesread = 0;
                        string title = ResourceStringManager.Instance.ResourceManager.GetString("DownloadingPercent");

                        while ((numread = source.Read(bytes, 0, (int)bufferSize)) > 0)
                        {
                            fs.Write(bytes, 0, numread);

                            bytesread += numread;

                            // update progress bar

                            if (fileItem.Filesize > bufferSize)
                            {
                                double progress = (bytesread / fileItem.Filesize);

                                var perc = Convert.ToInt32(100.0 * progress);

                                if (ProgressDialog.Current != null)
                                {
                                    ProgressDialog.Current.Report(perc, title, perc);
                                }
                            }
                        }
                    }

                    if (File.Exists(destinationPath))
                    {
                        stat = RequestStatus.OK;

                        //// set a lock on the file...
                        if (fileHistoryEventType == FileHistory.FileHistoryEventType.Moved ||
                            fileHistoryEventType == FileHistory.FileHistoryEventType.Edited)
                        {
                            serverProxy.LockFileToUser(fileItem.Id,
                                                       Context.Instance.UserContext.User.Name);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Log(e);

                    // A download broken off part way leaves no usable file.
                    return RequestStatus.CouldNotDownloadFile;
                }
            }
            else
            {
                return stat;
            }

            return stat;
        }

        /// <summary>
        /// destinationFile is used as a folder and combined with the configured database file name;
        /// destinationFileName returns that full path, or stays empty if the repository check
        /// fails.
        /// </summary>
        public RequestStatus DownloadServerDatabase(ref IEvviTia serverProxy, string destinationFile, out string destinationFileName)
        {
            var stat = RequestStatus.Fail;

            // create a temporary directory in the local repository.
            destinationFileName = string.Empty;

            if (!DirectoryManager.CreateLimitedAccessDirectory(Context.Instance.ProgramInfo.ClientRepositoryLocation, true))
                return RequestStatus.AssessToRepositoryFolderIsDenied;

            string sourceFile = Context.Instance.ProgramInfo.ServerDatabasePath;

            string destination = Path.Combine(destinationFile, Context.Instance.ProgramInfo.ServerDatabaseFileName);

            destinationFileName = destination;

            try
            {
                using (var fs = new FileStream(destination, FileMode.Create))
                {
                    // This request passes the user object rather than a name and password, and
                    // CopyTo copies the whole stream without progress reports.
                    var source = serverProxy.GetDatabaseFromServer(sourceFile, Context.Instance.UserContext.User);

                    source.CopyTo(fs);
                }

                if (File.Exists(destination))
                {
                    stat = RequestStatus.OK;
                }
            }
            catch
            {
                // Any exception returns Fail without logging.
                return stat;
            }

            return stat;
        }
    }
}
