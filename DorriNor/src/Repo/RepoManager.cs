/*
 * Copies the server repository to a folder the user picks, optionally as a zip and with the server
 * database, and asks the server to validate the repository. CloneToLoacal takes the clone location
 * and options from a modal dialog in GetClientLocation. It then runs the download loop on a
 * BackgroundWorker and reports the outcome in the worker's completion handler. CloneLocation,
 * DecryptRepo and CloneToZipFile are set by that dialog step and read later by DownloadFile,
 * CloneServerDatabaseToLocal and MoveClonedFilesIntoZip. ProgressWindow, ToastManager and Owner
 * must be assigned before cloning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.ServiceModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Application;
using DataControllers;
using DorriNor.Controls;
using DorriNor.Controls.ProgressBars;
using DorriNor.Controls.Toast;
using DorriNor.MessageWindows;
using DorriNor.Model;
using EvviTia;
using FileShredder;

using DataObjects;
using DataObjects.Model;
using DalmeTro;

using GVSecurity;
using Utils;
using ByteSizeLib;

namespace DorriNor.Repo
{
    /// <summary>
    /// Handles interation with the actual servers Repo
    /// </summary>
    public class RepoManager
    {
        #region Properties

        /// <summary>
        /// CloneToLoacal resets and shows this window, steps it from the worker thread, and hides
        /// it on completion.
        /// </summary>
        public ProgressWindow ProgressWindow { get; set; }

        /// <summary>
        /// Display toast message
        /// </summary>
        public ToastManager ToastManager { get; set; }

        /// <summary>
        /// Tells the toast manager which window object to lock
        /// </summary>
        public Window Owner { get; set; }

        /// <summary>
        /// Local folder where repo clone is to be stored
        /// </summary>
        string CloneLocation { get; set; }

        /// <summary>
        /// True if the repo is to be decrypted
        /// </summary>
        bool DecryptRepo { get; set; }

        /// <summary>
        /// True if repo should not be cloned 
        /// to a folder, but rather a zip file
        /// </summary>
        bool CloneToZipFile { get; set; }

        /// <summary>
        /// True if the database file should be cloned, as well
        /// </summary>
        public bool CloneDatabaseFile { get; set; }

        /// <summary>
        /// True if the clone should include all users folders
        /// </summary>
        public bool SecureClone { get; set; }

        /// <summary>
        /// True if we are backing up local backup
        /// just the users where > as default > root accessible folders
        /// </summary>
        public bool BackupMode { get; set; }

        /// <summary>
        /// The name of the zip file if clone is to file
        /// it will be %clone folder%\%Dorrinor Folder name%_DateStamp.zip
        /// </summary>
        string ZipFileName { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Atempts to clone our project repo to another folder specified by user
        /// </summary>
        /// <returns>RequetStatus</returns>
        public RequestStatus CloneToLoacal(bool touringTheApp = false)
        {
            // The method returns as soon as the worker starts, so the clone's outcome reaches the
            // user through the completion handler's messages rather than through this value.
            var retVal = RequestStatus.Fail;
            
            // If the user dismisses the location dialog without confirming, nothing is downloaded
            // and Canceled is returned.
            if (!GetClientLocation(touringTheApp))
                return RequestStatus.Canceled;

            var localPath = CloneLocation;
            if (localPath == null)
                return RequestStatus.Fail;

            ProgressWindow.Reset();
            ProgressWindow.Show();

            // The worker and the completion handler both capture these three locals. The flags
            // start true and only turn false on a failed check. If CloneDatabaseFile is off,
            // serverDbWasCloned stays true.
            var filesThatFailedToClone = new List<string>();
            var clientHasEnoughDiskSpace = true;
            var serverDbWasCloned = true;

            try
            {
                // WorkerReportsProgress must be true for the ReportProgress calls inside DoWork.
                // Without it those calls throw.
                var bw = new BackgroundWorker { WorkerReportsProgress = true };
                // The job stays posted until the worker completes, so the job board sees the
                // clone or backup for its whole run.
                int jobId = JobBoard.Instance.Post(new JobBoard.Job { Type = BackupMode ? JobBoard.JobType.BackingUpDatabase : JobBoard.JobType.CloneRepoToLocal, Zone = JobBoard.JobZone.Repo });
                bw.DoWork += new DoWorkEventHandler(
                    delegate (object s, DoWorkEventArgs ee)
                    {
                        // The factory is disposed at the end of the using block, and the channel
                        // is closed explicitly before that.
                        using (var serverProxyFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                        {
                            var serverProxy = serverProxyFactory.CreateChannel();
                            var repoInformation = serverProxy.GetRepoInformation(Context.Instance.ProgramInfo.ClientRepositoryLocation);
                            // When free space is short, no files are copied and no database or zip
                            // step runs. The user history event below is still added.
                            clientHasEnoughDiskSpace = ClientHasEnoughSpaceForRepo(ref repoInformation, localPath);

                            if (clientHasEnoughDiskSpace)
                            {

                                // StepOverall is called once per folder and once per file, so the
                                // maximum is their sum. For example, 3 folders with 10 files gives
                                // 13. Folders that are skipped before stepping leave the bar short
                                // of this maximum.
                                ProgressWindow.OverallProgressMaximum = repoInformation.Files + repoInformation.Folders;
                                var folders = serverProxy.GetAllProjectFolders(false);

                                var fileManager = new Model.FileManager();

                                // show the overal progress
                                ProgressWindow.OverallLabel = ResourceStringManager.Instance.ResourceManager.GetString("CloneToClientProgressLabel");

                                foreach (var folderItem in folders)
                                {
                                    // Folders without a relative source are skipped and not
                                    // counted as failures.
                                    if (string.IsNullOrEmpty(folderItem.RelativeSource))
                                        continue;

                                    // Relative source includes the root dir, but were going to create our own root
                                    var relative = folderItem.RelativeSource.Substring(Path.GetPathRoot(folderItem.RelativeSource).Length);
                                    // Every folder lands under CloneLocation\ApplicationName\Repo.
                                    // CloneServerDatabaseToLocal writes its database folder as a
                                    // sibling of this Repo folder.
                                    var repoFolder = Path.Combine(localPath, Context.Instance.ProgramInfo.ApplicationName, "Repo");
                                    var clientFolderPath = Path.Combine(repoFolder, relative);
                                    // A relative path that resolves outside the Repo folder, such
                                    // as one containing "..", is not created. It is listed as a
                                    // failure so that it appears in the issue report.
                                    if (!IsWithinFolder(repoFolder, clientFolderPath))
                                    {
                                        filesThatFailedToClone.Add(folderItem.RelativeSource);
                                        continue;
                                    }
                                    // CreateDirectory returns the existing directory when it is
                                    // already present, so re-cloning into the same location does
                                    // not fail here.
                                    var clientFolder = Directory.CreateDirectory(clientFolderPath);
                                    // The share key can be null, and then a null key is passed to
                                    // DownloadFile.
                                    var fsk = serverProxy.GetFolderShareKeyOrNull(folderItem.ID, Context.Instance.UserContext.User.Id);

                                    ProgressWindow.StepOverall();

                                    if (clientFolder != null)
                                    {
                                        var files = serverProxy.GetAllFilesForFolder(folderItem.ID, Context.Instance.UserContext.CurrentUserName(), false);

                                        // The per-folder bar is resized and reset for each folder.
                                        // ReportProgress only makes the UI thread redraw, and its
                                        // percentage argument is not used.
                                        ProgressWindow.CurrentProcessProgressBarMaximum = files.Count;
                                        ProgressWindow.ResetCurrent();
                                        bw.ReportProgress(0);

                                        foreach (var fileItem in files)
                                        {
                                            ProgressWindow.CurrentProcessLabel = fileItem.Filename;

                                            // BackupMode chooses the history event type recorded
                                            // on the server. A file that does not end as
                                            // RequestStatus.OK is collected by its server path.
                                            if (DownloadFile(ref serverProxy, fileItem, clientFolder, fsk != null ? fsk.Key : null, BackupMode ? FileHistory.FileHistoryEventType.BackedUp : FileHistory.FileHistoryEventType.ClonedToLocal) != RequestStatus.OK)
                                            {
                                                filesThatFailedToClone.Add(fileItem.Filepath);
                                            }

                                            ProgressWindow.StepOverall();
                                            ProgressWindow.StepCurrent();
                                            bw.ReportProgress(0);
                                        }
                                    }
                                }


                                // The database is copied only after all files have been processed.
                                // A failure here takes priority over file failures when the
                                // completion handler chooses its message.
                                if (CloneDatabaseFile)
                                {
                                    if (CloneServerDatabaseToLocal() != RequestStatus.OK)
                                    {
                                        serverDbWasCloned = false;
                                    }
                                }


                                // Zipping runs last, so the archive holds both the Repo folder and
                                // the Server_Database folder, because both sit under
                                // CloneLocation\ApplicationName.
                                if (CloneToZipFile)
                                {
                                    MoveClonedFilesIntoZip(ref bw);
                                }

                                // A backup that copied every file and the database is recorded as
                                // the server's last backup.
                                if (BackupMode && serverDbWasCloned && filesThatFailedToClone.Count == 0)
                                {
                                    serverProxy.SetlastServerBackupBackupDate();
                                }
                            }

                            // The event type is BackedUpProject in both clone and backup mode, and
                            // the event is recorded even when the disk-space check failed.
                            serverProxy.AddUserHistoryEvent(new UserHistory
                            {
                                ClientComputer = System.Environment.MachineName,
                                EventType = UserHistory.UserHistoryEventType.BackedUpProject,
                                UserId = Context.Instance.UserContext.User.Id,
                            });

                            ((ICommunicationObject)serverProxy).Close();
                        }
                    });

                // ProgressChanged is raised on the thread that started the worker, so the window
                // is redrawn there.
                bw.ProgressChanged += new ProgressChangedEventHandler(
                    delegate (object s, ProgressChangedEventArgs ew)
                        {
                            ProgressWindow.Update();
                        });

                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                    delegate (object s, RunWorkerCompletedEventArgs ee)
                    {
                        // The job is removed before anything else so that every exit path,
                        // including the error path, clears it from the job board.
                        JobBoard.Instance.Remove(jobId);
                        ProgressWindow.Complete = true;
                        ProgressWindow.Hide();

                        // An exception thrown inside DoWork arrives here as ee.Error. It is logged
                        // and shown as a generic message, and the summary below is skipped.
                        if (ee.Error != null)
                        {
                            Logger.Instance.Log(ee.Error);
                            System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("NotAllFilesCouldBeCloned"),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return;
                        }

                        // When disk space was short, ClientHasEnoughSpaceForRepo has already shown
                        // its message, so nothing more is shown.
                        if (clientHasEnoughDiskSpace)
                        {
                            if ((filesThatFailedToClone.Count == 0 ) & serverDbWasCloned)
                            {
                                if (BackupMode)
                                {
                                    this.ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"), string.Format(ResourceStringManager.Instance.ResourceManager.GetString("BackupSavedTo"), localPath));
                                }
                                else
                                {
                                    this.ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"), string.Format(ResourceStringManager.Instance.ResourceManager.GetString("RepoClonedTo"), localPath));
                                }
                            }
                            else
                            {
                                // When the database copy failed, only the access-denied message is
                                // shown, even if files also failed, and any zip that was made is
                                // shredded. ZipFileName is set only when MoveClonedFilesIntoZip
                                // ran.
                                if (!serverDbWasCloned)
                                {
                                    System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("CloneServerDbAccessDenied"),
                                        ResourceStringManager.Instance.ResourceManager.GetString("Title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);

                                    if (CloneToZipFile)
                                        FileDestoyer.Instance.Destroy(ZipFileName, FileDestoyer.DestructionType.DeepShred);
                                }
                                else
                                {
                                    var title = ResourceStringManager.Instance.ResourceManager.GetString("NotAllFilesCouldBeCloned");
                                    var message = ResourceStringManager.Instance.ResourceManager.GetString("RepoCloneFailedMessage");

                                    // The issue report lists the server paths collected in
                                    // filesThatFailedToClone.
                                    var alert = new IssueReportWindow(filesThatFailedToClone, title, message);
                                    alert.ShowDialog();
                                }
                            }
                        }
                    });

                // RunWorkerAsync returns at once, and CloneToLoacal returns while the copy
                // continues in the background.
                bw.RunWorkerAsync();
            }
            catch (Exception e)
            {
                // Only exceptions from setting up the worker reach this handler. Exceptions inside
                // DoWork surface as ee.Error instead.
                Logger.Instance.Log(e);
            }

            return retVal;
        }

        /// <summary>
        /// Creates CloneLocation\ApplicationName\Server_Database and asks FileController to back up
        /// the server database there for the current user. The returned status decides
        /// serverDbWasCloned, and the actual file location from the out parameter is discarded.
        /// </summary>
        RequestStatus CloneServerDatabaseToLocal()
        {
            // create a new backup folder first 
            var serverDbController = new FileController();
            var serverDbPath = Path.Combine(CloneLocation, Context.Instance.ProgramInfo.ApplicationName, "Server_Database");
            var newBackupDirectory = Directory.CreateDirectory(serverDbPath);

            string actualBackupFileLocation; // not sure we care about this here
            return serverDbController.BackupServerDatabaseToLocal(Context.Instance.UserContext.User, serverDbPath, out actualBackupFileLocation);
        }

        bool ClientHasEnoughSpaceForRepo(ref RepoInformation repoInformation, string localPath)
        {
            // The drive is taken from the root of localPath. Its free space available to the
            // current user is compared with the total repository size reported by the server.
            var di = new DriveInfo(Path.GetPathRoot(Path.GetPathRoot(localPath)));

            if (di.AvailableFreeSpace < repoInformation.Size)
            {
                // The required size is shown in readable units through ByteSize.
                System.Windows.MessageBox.Show(
                    String.Format(ResourceStringManager.Instance.ResourceManager.GetString("CloneToClientNotEnoughDiskSpace"), ByteSize.FromBytes(repoInformation.Size).ToString()),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);

                return false;
            }

            return true;
        }

        /// <summary>
        /// The zip is written next to the clone folder as CloneLocation\ApplicationName_date.zip.
        /// The date format packs the day name, month abbreviation, day and year with no separators,
        /// so a second zip made on the same day replaces the first.
        /// </summary>
        void MoveClonedFilesIntoZip(ref BackgroundWorker bw)
        {
            ProgressWindow.ShowLongRunningProcess = true;
            ProgressWindow.CurrentProcessLabel = ResourceStringManager.Instance.ResourceManager.GetString("CreatingZipFile");
            bw.ReportProgress(0);

            ZipFileName = Path.Combine(CloneLocation, Context.Instance.ProgramInfo.ApplicationName);

            var folderToZip = Path.Combine(CloneLocation, Context.Instance.ProgramInfo.ApplicationName);
            string dateFormat = String.Format("{0:dddMMMdyyyy}", DateTime.Now);

            ZipFileName = String.Format("{0}_{1}.zip", ZipFileName, dateFormat);

            // ZipFile.CreateFromDirectory throws if the target file already exists, so any earlier
            // zip of the same name is removed first.
            GVSecurity.FileShredder.DeleteFile(ZipFileName, GVSecurity.FileShredder.ShredType.Normal);               
            
            // Passing false leaves the ApplicationName folder itself out of the archive, so its
            // contents sit at the archive root.
            ZipFile.CreateFromDirectory(folderToZip, ZipFileName, CompressionLevel.Fastest, false);

            // The cloned folder is deleted only when the zip file exists. It acts as the only copy
            // once zipped.
            if (File.Exists(ZipFileName))
            {
                System.IO.Directory.Delete(folderToZip, true);
            }
        }

        /// <summary>
        /// ShowDialog returns a nullable bool. Only true is accepted. For false or null, the stored
        /// clone options keep their previous values and false is returned.
        /// </summary>
        bool GetClientLocation(bool touringTheApp = false)
        {
            var retVal = false;
            var cloneFolderLocationWindow = new RepoCloneWindow(BackupMode, touringTheApp) { Owner = Owner };
            // null is exit dialog
            var result = cloneFolderLocationWindow.ShowDialog();

            // Process File
            if (result == true)
            {
                CloneLocation = cloneFolderLocationWindow.CloneLocation;
                DecryptRepo = cloneFolderLocationWindow.DecryptRepo;
                CloneToZipFile = cloneFolderLocationWindow.CloneToZipFile;
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Writes the server's encrypted copy of the file into the folder under its secured file
        /// name, overwriting any existing file. When DecryptRepo is set, it also decrypts the file
        /// and moves the result to the file's real name. RequestStatus.OK is returned only after
        /// every requested step succeeds.
        /// </summary>
        public RequestStatus DownloadFile(ref IEvviTia serverProxy, FileItem fileItem, DirectoryInfo directoryInfo, string folderShareKey, FileHistory.FileHistoryEventType fileHistoryEventType)
        {
            var retVal = RequestStatus.CouldNotDownloadFile;
            var clientPath = directoryInfo.FullName;
            var encryptedFileName = Path.GetFileName(fileItem.SecuredFileName);

            var localFile = Path.Combine(clientPath, encryptedFileName);

            try
            {
                var fileHistoryNote = string.Empty;

                // The note records where the file was copied. For any other event type it stays
                // empty.
                if (fileHistoryEventType == FileHistory.FileHistoryEventType.BackedUp)
                    fileHistoryNote = String.Format(ResourceStringManager.Instance.ResourceManager.GetString("BackedUpTo"), CloneLocation);
                else if (fileHistoryEventType == FileHistory.FileHistoryEventType.ClonedToLocal)
                    fileHistoryNote = String.Format(ResourceStringManager.Instance.ResourceManager.GetString("ClonedTo"), CloneLocation);


                using (var outStream = new System.IO.FileStream(localFile, FileMode.Create))
                {
                    // The server is given the user name and the PBKDF2 form of the password, and
                    // the returned stream is copied into the local file.
                    serverProxy.GetFileFromServer(fileItem.Id, fileItem.SecuredFileName, Context.Instance.UserContext.User.Name, Context.Instance.UserContext.Password.ToPBKDF2_String(), fileHistoryEventType,
                        System.Environment.MachineName, fileHistoryNote).CopyTo(outStream);
                }

                retVal = RequestStatus.OK;

                if (DecryptRepo)
                {
                    // The status is reset to failure so that any decryption path that does not
                    // reach the move reports a failure.
                    retVal = RequestStatus.CouldNotDownloadFile;

                    if (File.Exists(localFile))
                    {
                        var folderController = new FileController();
                        var decryptedFilename = string.Empty;

                        var status = SecurityContext.Instance.DecryptFileWithShareKey(folderShareKey,
                                         Context.Instance.UserContext.User.PrivateKey,
                                         Context.Instance.UserContext.Password,
                                         localFile,
                                         encryptedFileName,
                                         out decryptedFilename);

                        if (status == SecurityResponse.Type.Success)
                        {
                            try
                            {
                                var decryptedTarget = Path.Combine(clientPath, fileItem.Filename);
                                // The file name could contain path parts. The decrypted file is
                                // only placed when the target stays inside the download folder;
                                // otherwise the status remains CouldNotDownloadFile.
                                if (IsWithinFolder(clientPath, decryptedTarget))
                                {
                                    // File.Move throws when the destination exists, so an earlier
                                    // decrypted copy is shredded first.
                                    if (File.Exists(decryptedTarget))
                                        FileDestoyer.Instance.Destroy(decryptedTarget, FileDestoyer.DestructionType.DeepShred);

                                    File.Move(decryptedFilename, decryptedTarget);
                                    retVal = RequestStatus.OK;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Log(ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Download and write errors are logged, and the status is still
                // CouldNotDownloadFile because OK is only set after the stream copy completes.
                Logger.Instance.Log(ex);
                return retVal;
            }

            return retVal;
        }

        /// <summary>
        /// Both paths are made absolute and given exactly one trailing separator, so the prefix
        /// test respects folder boundaries. For example, C:\Repo\X\ starts with C:\Repo\, but
        /// C:\RepoX\ does not, and the base folder counts as inside itself. The comparison ignores
        /// case.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var basePath = Path.GetFullPath(baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks the server to check the repository and fills filesWithIssues through the ref
        /// argument. In immediate mode the call runs under a progress dialog, and a message
        /// confirms when nothing is missing. The result is true only when issues were found and the
        /// missing-files window was shown. A failed check or a clean repository returns false.
        /// </summary>
        public bool Validate(bool immediate, Window parent)
        {
            using (ChannelFactory<IEvviTia> serverProxyFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
            {
                var proxy = serverProxyFactory.CreateChannel();

                var filesWithIssues = new List<FileItem>();

                var status = RequestStatus.Fail;

                if (immediate)
                {
                    ProgressDialog.Execute(parent, ResourceStringManager.Instance.ResourceManager.GetString("CheckingRepo"), () =>
                    {
                        status = proxy.ValidateRepo(immediate, Context.Instance.UserContext.User.Name, Context.Instance.UserContext.User.Password, ref filesWithIssues);
                    });
                }
                else
                {
                    // In non-immediate mode the call runs directly, and a clean result produces no
                    // message.
                    status = proxy.ValidateRepo(immediate, Context.Instance.UserContext.User.Name, Context.Instance.UserContext.User.Password, ref filesWithIssues);
                
                }

                ((ICommunicationObject)proxy).Close();

                if (status == RequestStatus.OK)
                {
                    if (filesWithIssues.Count > 0)
                    {
                        var window = new MissingFilesWindow(filesWithIssues) { Owner = parent };
                        window.ShowDialog();

                        return true;
                    }
                    else
                    {
                        if (immediate)
                        {
                            System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("ValidateRepoNoMissingFiles"),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Asterisk);

                        }
                    }
                }

                // A non-OK status ends here silently with false.
                return false;
            }
        }

        #endregion
    }
}
