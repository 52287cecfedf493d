/*
 * Keeps a per-folder cache of file list items for a WPF list view and carries out the file
 * operations that change it: adding, deleting, purging, moving and refreshing files over a WCF
 * channel to the EvviTia server. Most server operations open their own channel factory, create a
 * proxy and close it when done, while AddFiles, CanAddFileToFolder and Refresh use a proxy the
 * caller passes in. The methods with their own channel log any exception and throw
 * GhostServiceException instead. The cache maps folder ids to observable collections, and
 * LoadOrRefresh binds one of them to ProjectFileView, so edits to a collection show in the view.
 * Several operations post a job to the shared JobBoard while they run and remove it at the end.
 */
using Application;
using DataControllers;
using DataObjects.Model;
using DorriNor.Controls.Collections;
using DorriNor.Controls.ProgressBars;
using DorriNor.Controls.ProjectTree;
using DorriNor.Model;
using DorriNor.Properties;
using GVSecurity;
using DalmeTro;
using EvviTia;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Users;

namespace DorriNor.ProjectList
{
    /// <summary>
    /// It owns no UI of its own. It is given a list view and a progress bar, and list changes go
    /// through the cached collections so the bound view follows them.
    /// </summary>
    public class ProjectListController
    {
        #region Fields and Properties
        /// <summary>
        /// Maps a folder id to the collection of list items shown for that folder. Entries are
        /// created by LoadOrRefresh and AddFiles. Several other methods index the dictionary
        /// directly, so calling them for a folder with no entry throws KeyNotFoundException.
        /// </summary>
        private Dictionary<int, AsyncObservableCollection<ProjectListFileItem>> _projectItems = new
            Dictionary<int, AsyncObservableCollection<ProjectListFileItem>>();

        /// <summary>
        /// Set to true in the constructor. It is passed to the server listing and count queries.
        /// After a delete, it also decides whether the item stays in the list with its new status
        /// or is taken out.
        /// </summary>
        public bool ShowFilesMarkedAsDeleted { get; set; }

        /// <summary>
        /// Must be assigned before RemoveFiles or Refresh reach their toast calls, since neither
        /// checks it for null.
        /// </summary>
        public Controls.Toast.ToastManager ToastManager { get; set; }

        /// <summary>
        /// The file view. Used by several methods independently.
        /// </summary>
        public ListView ProjectFileView { get; set; }

        /// <summary>
        /// Only RemoveFileRecord uses it, hiding it once the purge has finished.
        /// </summary>
        public ProgressBar PrimaryProgress { get; set; }

        /// <summary>
        /// Instead of rebuilding the project folder everytime there is a refresh
        /// We keep track of everything in the folder and selectively update
        /// those files that need to be updated when a new search result list
        /// comes in (automatic).
        /// </summary>
        public ItemsChangeObservableCollection<ProjectListFileItem> Items { get; set; }

        /// <summary>
        /// The currently selected folder.
        /// </summary>
        public FolderItem ActiveFolder { get; set; }

        /// <summary>
        /// Shared job registry taken from JobBoard.Instance. Each Post returns an id that is passed
        /// to Remove when the operation ends, and LoadOrRefresh asks CanStartJob before it loads a
        /// folder.
        /// </summary>
        private JobBoard JobBoard { get; set; }
        #endregion

        #region CTORs

        /// <summary>
        /// Starts with an empty Items collection and with deleted files shown. The view and
        /// progress bar passed in are the ones the other methods drive.
        /// </summary>
        public ProjectListController(ListView projectListView, ProgressBar primaryProgress)
        {
            Items = new ItemsChangeObservableCollection<ProjectListFileItem>();

            ShowFilesMarkedAsDeleted = true;

            ProjectFileView = projectListView;
            PrimaryProgress = primaryProgress;

            JobBoard = JobBoard.Instance;
        }

        #endregion

        #region File Removal 

        /// <summary>
        /// Purges the database records of the given files in a single server call, whereas
        /// RemoveFiles marks files deleted one at a time. Items leave the folder's cached list only
        /// when the server answers OK. AccessDenied shows a warning box, and any other status
        /// leaves the list unchanged.
        /// </summary>
        public void RemoveFileRecord(
            List<ProjectListFileItem> filesToRemove,
            ProjectTreeFolderItem folder)
        {
            try
            {
                using (ChannelFactory<IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia serverProxy = channelFactory.CreateChannel();

                    // The job is tied to the folder id for the whole purge.
                    int jobId = JobBoard.Post(new JobBoard.Job { Type = JobBoard.JobType.RemovingFiles, AssetId = folder.DataObject.ID });

                    //Selection adjustment
                    int selectedIndex = ProjectFileView.SelectedIndex;
                    // The server call takes the underlying FileItem records, not the list items
                    // wrapping them.
                    List<FileItem> files = new List<FileItem>();

                    foreach (var item in filesToRemove)
                    {
                        files.Add(item.DataObject);                        
                    }

                    // The user's Name and Password fields go with the request, and the server's
                    // status decides which branch runs below.
                    RequestStatus status = serverProxy.DeleteFileRecords(files, Context.Instance.UserContext.User.Name, Context.Instance.UserContext.User.Password);

                    if (status == RequestStatus.OK)
                    {
                        foreach (var item in filesToRemove)
                        {
                            // One history event is written per purged file, with the file path as
                            // its note, before that item is taken out of the cache.
                            serverProxy.AddUserHistoryEvent(new UserHistory
                            {
                                ClientComputer = Environment.MachineName,
                                EventType = UserHistory.UserHistoryEventType.PurgeFileRecord,
                                UserId = Context.Instance.UserContext.User.Id,
                                Notes = item.DataObject.Filepath
                            });

                            // Throws KeyNotFoundException if the folder has no cached list. The
                            // catch below turns that into GhostServiceException.
                            _projectItems[folder.DataObject.ID].Remove(item);
                        }
                    }
                    else if (status == RequestStatus.AccessDenied)
                    {
                        System.Windows.MessageBox.Show(
                            ResourceStringManager.Instance.ResourceManager.GetString("RecordPurgeAccessDenied"),
                            ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    // The job is removed for OK, AccessDenied and any other status alike.
                    JobBoard.Remove(jobId);
                    // Moves the selection up by one and clamps it at the top. For example, index 5
                    // becomes 4, and index 0 or -1 (nothing selected) becomes 0.
                    ProjectFileView.SelectedIndex = (selectedIndex - 1) < 0 ? 0 : selectedIndex - 1;
                    // ScrollIntoView keeps the adjusted selection visible after the list has
                    // shrunk.
                    ProjectFileView.ScrollIntoView(ProjectFileView.SelectedItem);
                    PrimaryProgress.Visibility = System.Windows.Visibility.Hidden;
                    ((IClientChannel)serverProxy).Close();
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                // Callers only ever see GhostServiceException. The original exception survives
                // only in the log entry.
                throw new GhostServiceException();
            }
        }

        /// <summary>
        /// Delete ProjectFileItems but DON'T strip the underlying file from the database.
        /// Set the flag to deleted so that if the sercure file is still on the file system
        /// the delete function will work.
        /// </summary>
        /// <param name="parent">Owner of the progress dialog.</param>
        /// <param name="filesToRemove">A list of files to remove.</param>
        /// <param name="folder">The project folder.</param>
        public void RemoveFiles(
            Window parent,
            List<ProjectListFileItem> filesToRemove,
            ProjectTreeFolderItem folder)
        {
            try
            {               
                // The job is posted before the progress dialog opens and removed after the report
                // or toast has been shown.
                int jobId = JobBoard.Post(new JobBoard.Job { Type = JobBoard.JobType.RemovingFiles, AssetId = folder.DataObject.ID });

                //Selection adjustment
                int selectedIndex = ProjectFileView.SelectedIndex;

                // The work lambda fills this with one message per file that could not be deleted.
                // An empty list means every file was handled.
                List<string> results = new List<string>();
                // The server work runs inside ProgressDialog.Execute on its own channel. The
                // settings object also receives the number of files.
                Controls.ProgressBars.ProgressDialog.Execute(parent, ResourceStringManager.Instance.ResourceManager.GetString("DeletingFilesPleaseWait"),
                       () =>
                       {
                           using (ChannelFactory<IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                           {
                               IEvviTia serverProxy = channelFactory.CreateChannel();
                               // RemoveFilesIfReady does the per-file work on this proxy and
                               // returns the failure messages.
                               results = RemoveFilesIfReady(ref serverProxy, filesToRemove, folder);
                               ((IClientChannel)serverProxy).Close();
                           }
                       },
                       new ProgressDialogSettings(true, false, false, filesToRemove.Count));
                // Any failure opens an IssueReportWindow that lists each message. With no
                // failures, a success toast is shown instead.
                if (results.Count > 0)
                {
                    Controls.IssueReportWindow window = new Controls.IssueReportWindow(results, ResourceStringManager.Instance.ResourceManager.GetString("NotAllFilesCouldBeDeleted"), "");
                    window.ShowDialog();
                   
                }
                else
                {
                    ToastManager.ShowSuccess(
                        ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                        ResourceStringManager.Instance.ResourceManager.GetString("SelectedFilesWereDeleted"));
                }
                JobBoard.Remove(jobId);
                // This is the same clamped one-up selection move as in RemoveFileRecord.
                ProjectFileView.SelectedIndex = (selectedIndex - 1) < 0 ? 0 : selectedIndex - 1;
                ProjectFileView.ScrollIntoView(ProjectFileView.SelectedItem);
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                throw new GhostServiceException();
            }
        }

        /// <summary>
        /// Processes the files one at a time on the given proxy. Locked files are skipped with a
        /// status message. Other files are deleted on the server, logged, and dropped from the
        /// local recent-file list, and their cached item is then either refreshed in place or
        /// removed. It returns the messages for every file that was not deleted.
        /// </summary>
        private List<string> RemoveFilesIfReady(
            ref IEvviTia serverProxy,
            List<ProjectListFileItem> filesToRemove,
            ProjectTreeFolderItem folder)
        {
            List<string> failures = new List<string>();           

            int total = filesToRemove.Count;
            int numerator = 0;
            // The value starts at 0, and the value given to the dialog grows by one after each
            // file.
            int percentageComplete = (int)Math.Round((double)(100 * numerator) / total);
            RecentFileController recentFileController = new RecentFileController();

            foreach (var item in filesToRemove)
            {
                // The status is fetched fresh from the server, so a file that became locked after
                // the list was loaded is still caught here.
                FileItem.FileStatus status = serverProxy.GetFileStatus(item.DataObject);
                // The progress report shows only the file name, not the full path.
                Controls.ProgressBars.ProgressDialog.Current.ReportWithCancellationCheck(percentageComplete, System.IO.Path.GetFileName(item.DataObject.Filename));

                if (status != FileItem.FileStatus.Locked)
                {
                    // DeleteFile is called here with three true flags. The orphan path in
                    // AddFileDeleteErrorMessageToCollection repeats the call with the first two
                    // flags false.
                    RequestStatus result = serverProxy.DeleteFile(item.DataObject, Context.Instance.UserContext.CurrentUserName(), true, true, true);

                    if (result == RequestStatus.OK)
                    {
                        // The local recent-file entry for this id is dropped, so GetRecentFiles
                        // will no longer ask the server for it.
                        recentFileController.Delete(item.DataObject.Id);
                        serverProxy.AddUserHistoryEvent(new UserHistory
                        {
                            ClientComputer = Environment.MachineName,
                            EventType = UserHistory.UserHistoryEventType.FileDeletedFromFolder,
                            UserId = Context.Instance.UserContext.User.Id,
                            Notes = item.DataObject.SecuredFileName
                        });

                        if (ShowFilesMarkedAsDeleted)
                        {
                            // The status is read back after the delete so the row shows what the
                            // server now records, and UpdateProjectFileItem pushes it to the
                            // matching cached item.
                            item.DataObject.Status = (int)serverProxy.GetFileStatus(item.DataObject);
                            UpdateProjectFileItem(folder.DataObject.ID, item);
                        }
                        else
                        {
                            _projectItems[folder.DataObject.ID].Remove(item);
                        }
                    }
                    else
                    {
                        // Non-OK results go to the helper, which turns them into messages, may ask
                        // the user first, and may remove the item itself.
                        AddFileDeleteErrorMessageToCollection(ref folder, ref serverProxy, ref failures, item, result);
                    }
                }
                else
                {
                    // AsErrorString picks a format string for the status, and the file name fills
                    // its first placeholder.
                    string result = string.Format(FileitemStatus.AsErrorString(status), item.DataObject.Filename);
                    failures.Add(result);
                }
                percentageComplete++;
            }           
            return failures;
        }

        /// <summary>
        /// Asks the server whether rootFolder and every directory beneath it, at any depth, can be
        /// added, and returns true only for OK. For example, C:\A containing C:\A\B and C:\A\B\C
        /// sends all three paths, with the root last.
        /// </summary>
        public bool CanAddExplorerFoldersOnServer(string rootFolder)
        {
            // Directory.GetDirectories runs before the try, so a missing or unreadable root throws
            // its own exception to the caller rather than GhostServiceException.
            List<string> pathCollection = new List<string>(Directory.GetDirectories(rootFolder, "*", System.IO.SearchOption.AllDirectories)) { rootFolder };

            try
            {
                using (ChannelFactory<IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia serverProxy = channelFactory.CreateChannel();
                    bool result = serverProxy.CanAddExplorerFolder(pathCollection) == RequestStatus.OK;
                    ((IClientChannel)serverProxy).Close();
                    return result;
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                throw new GhostServiceException();
            }
        }

        /// <summary>
        /// This turns a failed delete status into a message. For AssetDoesNotExist the user is offered the
        /// chance to drop the orphaned record instead, and a successful drop adds no message and
        /// removes the list item.
        /// </summary>
        private void AddFileDeleteErrorMessageToCollection(
            ref ProjectTreeFolderItem folder,
            ref IEvviTia serverProxy,
            ref List<string> failures,
            ProjectListFileItem pi, RequestStatus status)
        {
            // AccessDenied adds a message and leaves the item in the list. Nothing is shown to the
            // user at this point.
            if (status == RequestStatus.AccessDenied)
            {
                string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileDeleteAccessDenied"),
                    pi.DataObject.Filename);
                failures.Add(message);
            }
            else if (status == RequestStatus.AssetDoesNotExist)
            {
                // These are two texts from different resources: one for the question in the
                // dialog, and one for the report if the record stays.
                string messageForMessageBox = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileDeleteAssetDoesNotExist"),
                     pi.DataObject.Filename, Context.Instance.ProgramInfo.ServerName);
                string failureMessage = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileDeleteAssetDoesNotExist1"),
                     pi.DataObject.Filename, Context.Instance.ProgramInfo.ServerName);

                // The modal message box is raised inside the deletion loop, so the loop waits for
                // the user's answer.
                MessageBoxResult result = System.Windows.MessageBox.Show(
                    messageForMessageBox,
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    // The retry passes false for the first two flags. Only an OK answer removes
                    // the cached item, and in that case no message is added.
                    if (serverProxy.DeleteFile(pi.DataObject, Context.Instance.UserContext.CurrentUserName(), false, false, true) == RequestStatus.OK)
                    {
                        _projectItems[folder.DataObject.ID].Remove(pi);
                    }
                    else
                    {
                        { failures.Add(failureMessage); } //Couldn't remove database entry for invalid file.
                    }
                }
                else
                {
                    failures.Add(failureMessage);
                }
            }
            else
            {
                // Any other status is reported as an unexpected error naming the file.
                string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileDeleteUnexpectedError"),
                    pi.DataObject.Filename);
                failures.Add(message);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException if folderId has no cached list.
        /// </summary>
        public void RemoveProjectFileItem(int folderId, ProjectListFileItem projectListFileItem)
        {
            _projectItems[folderId].Remove(projectListFileItem);
        }
        #endregion

        #region Project Item Management

        /// <summary>
        /// Finds the cached item with the same file id, which may be the very object passed in, and
        /// copies the user and status from the passed item's DataObject onto it. A missing match
        /// does nothing, but an uncached folder throws KeyNotFoundException.
        /// </summary>
        public void UpdateProjectFileItem(int folderId, ProjectListFileItem projectListFileItem)
        {
            ProjectListFileItem item = _projectItems[folderId].Where(x => x.DataObject.Id == projectListFileItem.DataObject.Id).FirstOrDefault();
            if (item != null)
            {
                item.UpdateUser(projectListFileItem.DataObject.CurrentUser);
                item.UpdateStatus((FileItem.FileStatus)projectListFileItem.DataObject.Status);
               
            }
        }

        /// <summary>
        /// This is the same as the overload above, but it takes the server's FileItem directly,
        /// for a folder that may not have been loaded in this session (the open-files panel lists
        /// files opened earlier); such a folder has no item to update.
        /// </summary>
        public void UpdateProjectFileItem(int folderId, FileItem fileitem)
        {
            if (!_projectItems.ContainsKey(folderId))
            {
                return;
            }
            ProjectListFileItem item = _projectItems[folderId].Where(x => x.DataObject.Id == fileitem.Id).FirstOrDefault();
            if (item != null)
            {
                item.UpdateUser(fileitem.CurrentUser);
                item.UpdateStatus((FileItem.FileStatus)fileitem.Status);
               
            }
        }

        #endregion

        #region File Addition Methods 

        //Check that the user exists on the server and has access to the destination folder.
        public bool CanAddFileToFolder(
            ref IEvviTia serverProxy,
            ref List<string> issueCollection,
            ProjectTreeFolderItem folder)
        {
            UserContext context = Context.Instance.UserContext;

            // A user record missing on the server and a user without access to the folder both add
            // the same message and return false. The first failing check ends the method.
            if (serverProxy.GetUserOrNull(Context.Instance.UserContext.User.Id) == null)
            {
                issueCollection.Add(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToFolderAddingFiles"));
                return false;
            }

            if (!serverProxy.UserHasAccessToProjectFolder(Context.Instance.UserContext.User.Id, folder.DataObject.ID))
            {
                issueCollection.Add(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToFolderAddingFiles"));
                return false;
            }
            return true;
        }

        /// <summary>
        ///  Add Files to the project folder in the secure datebase.
        /// </summary>
        /// <param name="backgroundWorker">A reference to the background task worker.</param>
        /// <param name="ProgressWindow">The window showing the progress.</param>
        /// <param name="serverProxy">The server channel.</param>
        /// <param name="filepaths">user selected paths to open</param>
        /// <param name="folder">The destination project folder.</param>
        public List<string> AddFiles(ref BackgroundWorker backgroundWorker, ProgressWindow ProgressWindow, ref IEvviTia serverProxy, List<string> filepaths,  ProjectTreeFolderItem folder)
        {
            // Collects one message per file that was not added. The list is returned to the caller
            // for display.
            List<string> issueCollection = new List<string>();
            UserContext context = Context.Instance.UserContext;

            // Without a share key for this user and folder, nothing is attempted: the method
            // returns before posting a job or touching the cache.
            FolderShareKey destinationFolderKey = serverProxy.GetFolderShareKeyOrNull(folder.DataObject.ID, context.User.Id);
            if (destinationFolderKey == null)
            {
                issueCollection.Add(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToFolderAddingFiles"));
                return issueCollection;
            }

            int jobId = JobBoard.Post(new JobBoard.Job { Type = JobBoard.JobType.AddingFiles, AssetId = folder.DataObject.ID });

            List<FileItem> addedItems = new List<FileItem>();

            // Makes sure the folder has a cached list, so the items added after the loop have
            // somewhere to go.
            if (!_projectItems.ContainsKey(folder.DataObject.ID)) _projectItems[folder.DataObject.ID] = new AsyncObservableCollection<ProjectListFileItem>();

            // New files that succeed are gathered here and only added to the visible list once
            // every path has been processed.
            List<ProjectListFileItem> projectFileItemsToAdd = new List<ProjectListFileItem>();

            var itemCount = filepaths.Count;
            // The user's private key is decrypted with their password and then used to RSA-decrypt
            // the folder share key. That key encrypts every file in the batch, so it is worked out
            // once, before the loop.
            string privateKey = GVSecurity.SecurityContext.Instance.DecryptString(Context.Instance.UserContext.User.PrivateKey, Context.Instance.UserContext.Password);
            Password userShareKey = new Password(GVSecurity.SecurityContext.Instance.DecryptStringRSA(destinationFolderKey.Key, privateKey));
            string username = Context.Instance.UserContext.User.Name;
            string passwordHash = Context.Instance.UserContext.Password.ToPBKDF2_String();
            // These two flags carry the answer to "do this for all conflicts" from
            // CanOverwriteFile across iterations. Both start false, so the first conflict always
            // shows the dialog.
            bool suppressMoreOverwriteDialogs = false;
            bool overwriteAllDuplicates = false;
            foreach (var fileRef in filepaths)
            {
                //Check to see if the file has already been encrypted.
                if (Path.GetExtension(fileRef) == Context.Instance.ProgramInfo.EncryptedFileExension)
                {
                    // The extension comparison is exact and case-sensitive. A matching file is
                    // reported and skipped without any server call.
                    string message = string.Format("{0} : {1}", Path.GetFileName(fileRef), ResourceStringManager.Instance.ResourceManager.GetString("FileAlreadyEncrypted"));
                    issueCollection.Add(message);
                }
                else
                {
                    bool doOverwrite = false;
                    bool serverCollision = false;
                    bool databaseCollision = false;
                    // FileInfo.Length throws if the path no longer exists. AddFiles does not catch
                    // that, so it ends the whole batch.
                    long numFileSize = new FileInfo(fileRef).Length;
                    // The new record starts as Uploading with this user as CurrentUser. Both
                    // values are reset to Ready and empty once the upload completes.
                    FileItem fi = new FileItem
                    {
                        Filepath = fileRef,
                        Filename = Path.GetFileName(fileRef),
                        Status = (int)FileItem.FileStatus.Uploading,
                        ParentFolder = folder.DataObject.ID,
                        CurrentUser = username,
                        SecuredFileName = Path.Combine(folder.DataObject.RelativeSource, Path.GetFileName(fileRef) + Context.Instance.ProgramInfo.EncryptedFileExension),
                        LastEditDate = String.Format("{0:g}", DateTime.Now),
                        Filesize = numFileSize,
                        FilesizeLabel = ByteSizeLib.ByteSize.FromBytes(numFileSize).ToString()
                    };

                    // fi is passed by ref, so the rest of the loop uses the FileItem that the call
                    // leaves in fi.
                    RequestStatus result = serverProxy.AddFileToDatabase(ref fi, username);

                    // AddFileToDatabase reports AssetAlreadyExists when a record already exists.
                    // Both collision flags are set before any dialog so that the branches below
                    // know the record predates this upload. That means the file is not added to
                    // the list again, and no issue message is added if the user declines.
                    if (result == RequestStatus.AssetAlreadyExists)
                    {
                        serverCollision = true;
                        databaseCollision = true;
                        // Once the user ticks "do this for all conflicts", the answer is reused
                        // for every later duplicate in this batch. A remembered "yes" still goes
                        // through CanOverwriteFile's checks, without the dialog.
                        if (suppressMoreOverwriteDialogs)
                        {
                            // With a remembered "no", the && short-circuits, so CanOverwriteFile
                            // is not called and the duplicate is skipped without a message.
                            doOverwrite = overwriteAllDuplicates && CanOverwriteFile(ref fi, ref serverProxy, username, ref suppressMoreOverwriteDialogs, ref overwriteAllDuplicates);
                            if (doOverwrite) { result = RequestStatus.OK; }
                        }
                        else if (CanOverwriteFile(ref fi, ref serverProxy, username, ref suppressMoreOverwriteDialogs, ref overwriteAllDuplicates))
                        {
                            result = RequestStatus.OK;
                            doOverwrite = true;
                        }
                    }

                    // The record is wrapped for the list whether or not it will be uploaded. It is
                    // only kept if it reaches projectFileItemsToAdd.
                    ProjectListFileItem pfi = new ProjectListFileItem(fi);

                    if (result == RequestStatus.OK)
                    {
                        // Files over 30,000,000 bytes set ShowLongRunningProcess on the progress
                        // window.
                        ProgressWindow.ShowLongRunningProcess = fi.Filesize > 30000000L ? true : false;
                        ProgressWindow.CurrentProcessLabel = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AddingFilesProgressUploading"), fi.Filename, "");

                        backgroundWorker.ReportProgress(0);

                        // doOverwrite lets SecureAndUploadFileToServer accept an
                        // AssetAlreadyExists answer from its own upload check.
                        if (SecureAndUploadFileToServer(
                             ref serverProxy,
                             ref userShareKey,
                             ref destinationFolderKey,
                             ref folder,
                             ref fi,
                             ref pfi,
                             ref issueCollection,
                             username,
                             passwordHash,
                             doOverwrite,
                             ref ProgressWindow,
                             ref backgroundWorker) == RequestStatus.OK)
                        {
                            // Only a brand-new record adds a list row, writes a FileAddedToFolder
                            // history event and shreds the local source. An overwrite keeps both
                            // the local file and the existing row.
                            if (!databaseCollision)
                            {
                                projectFileItemsToAdd.Add(pfi);
                                string loggedPath = Path.Combine(folder.DataObject.RelativeSource, pfi.DataObject.Filename);
                                serverProxy.AddUserHistoryEvent(new UserHistory
                                {
                                    ClientComputer = Environment.MachineName,
                                    EventType = UserHistory.UserHistoryEventType.FileAddedToFolder,
                                    UserId = Context.Instance.UserContext.User.Id,
                                    Notes = loggedPath
                                });

                                // The unencrypted file at Filepath is shredded once the encrypted
                                // copy is on the server, so after a successful new add the local
                                // source no longer exists.
                                GVSecurity.FileShredder.DeleteFile(pfi.DataObject.Filepath, GVSecurity.FileShredder.ShredType.Once);
                            }
                        }
                        else if (!databaseCollision)
                        {
                            // A failed encrypt or upload removes the record so that the database
                            // does not keep an Uploading entry with no encrypted file behind it.
                            serverProxy.DeleteFileRecord(fi, username);
                        }
                        else
                        {
                            // The record predates this upload: it is released, not removed.
                            fi.Status = (int)FileItem.FileStatus.Ready;
                            fi.CurrentUser = string.Empty;
                            // On this path fi already holds the server record's id from
                            // CanOverwriteFile, so this update targets the existing row.
                            serverProxy.UpdateFile(fi, username);
                        }

                        //increment the number of bytes we've uploaded
                        ProgressWindow.StepCurrent();
                        // Both counters step for every attempted upload, whether it succeeded or
                        // failed.
                        ProgressWindow.StepOverall();

                        backgroundWorker.ReportProgress(0);
                    }
                    else if (!serverCollision)
                    {
                        // This is reached only when AddFileToDatabase failed without a collision.
                        // A declined overwrite has set serverCollision and adds nothing here.
                        string message = string.Empty;
                        if (result == RequestStatus.AssetAlreadyExists)
                        {
                            message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileAlreadyExistsOnDb"), pfi.DataObject.Filename, ResourceStringManager.Instance.ResourceManager.GetString("Title"));
                        }
                        else
                        {
                            message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AddFileToDbError"), pfi.DataObject.Filename);
                        }
                        issueCollection.Add(message);
                    }
                }
            }

            // Parallel.ForEach keeps no order, so the new items of the batch can arrive in the
            // list in any order, and only those whose upload succeeded are added.
            Parallel.ForEach(projectFileItemsToAdd, (f) =>
            {
                _projectItems[folder.DataObject.ID].Add(f);
            });
            // The job stays posted for the whole batch, including any dialogs it raises.
            JobBoard.Remove(jobId);
            return issueCollection;
        }

        /// <summary>
        /// This asks whether to replace an existing file, unless suppressMore already holds a "yes".
        /// It returns true only when the answer is yes, the server record is Ready, and updating it
        /// succeeds. The suppressMore and overwriteAllDuplicates values it sets are reused by the
        /// caller for later conflicts.
        /// </summary>
        private bool CanOverwriteFile(ref FileItem fi, ref IEvviTia serverProxy, string username, ref bool suppressMore, ref bool overwriteAllDuplicates)
        {
            bool result = false;
            string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileAlreadyExistsReplaceMessage"), fi.Filename);

            // TaskDialog is disposable, so the dialog's resources are released when this block
            // ends.
            using (TaskDialog dialog = new TaskDialog())
            {
                dialog.WindowTitle = ResourceStringManager.Instance.ResourceManager.GetString("Title");
                dialog.MainInstruction = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileAlreadyExists"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
                dialog.Content = message;
                // The verification checkbox is the "do this for all conflicts" option, which is
                // read into suppressMore below.
                dialog.VerificationText = ResourceStringManager.Instance.ResourceManager.GetString("DoThisForAllConflicts");

                TaskDialogButton yesButton = new TaskDialogButton(ButtonType.Yes);
                TaskDialogButton noButton = new TaskDialogButton(ButtonType.No);
                dialog.Buttons.Add(yesButton);
                dialog.Buttons.Add(noButton);

                // A remembered "yes" answers without showing the dialog again.
                var response = suppressMore ? yesButton : dialog.ShowDialog(null);

                // Because of the ||, suppressMore stays true for the rest of the batch once it has
                // been set.
                suppressMore = suppressMore || dialog.IsVerificationChecked;

                if (response == yesButton)
                {
                    // A yes is remembered even when the checks below then refuse it, so later
                    // remembered conflicts still try to overwrite.
                    overwriteAllDuplicates = true;

                    string messageBoxText = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ErrorReplacingFileOnServer"), fi.Filename);
                    string caption = ResourceStringManager.Instance.ResourceManager.GetString("Title"); 

                    // The existing record is looked up by the local path. If none is found, the
                    // method returns false without showing a message.
                    FileItem serverItem = serverProxy.GetFileItemFromPathOrNull(fi.Filepath);
                    if (serverItem != null)
                    {
                        // Only a Ready record can be replaced. Any other status shows the error
                        // box and returns false.
                        if (serverItem.Status == (int)FileItem.FileStatus.Ready)
                        {
                            // Copying the id makes UpdateFile target the existing row. fi still
                            // carries Uploading and this user from AddFiles, so the row is marked
                            // as being replaced by this user, and AddFiles releases it again if
                            // the upload fails.
                            fi.Id = serverItem.Id;
                            fi.Filesize = serverItem.Filesize;
                            fi.FilesizeLabel = serverItem.FilesizeLabel;
                            fi.LastEditDate = serverItem.LastEditDate;
                            if (serverProxy.UpdateFile(fi, username) != RequestStatus.OK)
                            {
                                MessageBoxButton button = MessageBoxButton.OK;
                                MessageBoxImage icon = MessageBoxImage.Error;
                                System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
                            }
                            else
                            {
                                result = true;
                            }
                        }
                        else
                        {
                            MessageBoxButton button = MessageBoxButton.OK;
                            MessageBoxImage icon = MessageBoxImage.Error;
                            System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
                        }
                    }
                }
                else
                {
                    // A no clears the remembered answer, so once the checkbox is ticked, every
                    // later conflict is declined without a dialog.
                    overwriteAllDuplicates = false;
                }
            }

            return result;
        }

        #endregion

        #region Database Queries

        /// <summary>
        /// Counts from the cache only. It returns 0 when no folder is active or when that folder's
        /// list has not been loaded.
        /// </summary>
        public int CurrentFolderItemCount()
        {
            if (ActiveFolder != null && _projectItems.ContainsKey(ActiveFolder.ID))
            {
                return _projectItems[ActiveFolder.ID].Count;
            }

            return 0;
        }

        /// <summary>
        /// Asks the server for the count, applying the filter and the deleted-files setting.
        /// Without an active folder it returns 0 and makes no call.
        /// </summary>
        public int CurrentFolderItemCountFromDB(string filter)
        {
            if (ActiveFolder != null)
            {

                try
                {
                    using (ChannelFactory<IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        IEvviTia serverProxy = channelFactory.CreateChannel();
                        int result1 = serverProxy.CountFilesInfolder(ActiveFolder.ID, filter, ShowFilesMarkedAsDeleted);
                        ((IClientChannel)serverProxy).Close();
                        return result1;
                    }
                }
                catch (Exception ex)
                {
                    Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                    throw new GhostServiceException();
                }
            }

            return 0;
        }



        #endregion

        #region Listing Methods




        /// <summary>
        /// Reset the underling member collections. This will prevent
        /// X-thread errors since we're using async collections.
        /// </summary>
        public void ResetFiles()
        {
            // Each collection is emptied before the dictionary drops it, so a view still bound to
            // one of them shows an empty list.
            foreach (var reference in _projectItems)
            {
                reference.Value.Clear();
            }
            _projectItems.Clear();
        }

        /// <summary>
        /// Replaces the active folder's cached list with the server's filtered result. ActiveFolder
        /// is set even when folder is null. The folder must already have a cached list, or the
        /// Clear below throws and surfaces as GhostServiceException.
        /// </summary>
        public void LoadWithFilter(string searchText, FolderItem folder)
        {
            ActiveFolder = folder;
            if (ActiveFolder == null) return;

            try
            {
                using (ChannelFactory<IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia serverProxy = channelFactory.CreateChannel();

                    int jobId = JobBoard.Post(new JobBoard.Job { AssetId = folder.ID, Type = JobBoard.JobType.FilteringFiles });

                    System.Collections.Generic.IEnumerable<FileItem> files = null;
                    // Personal folders use a separate query that takes the user name before the
                    // search text and has no deleted-files switch.
                    if ((ActiveFolder.Type == (int)FolderType.Type.Personal) || (ActiveFolder.Type == (int)FolderType.Type.PersonalRoot))
                    {
                       files = serverProxy.GetAllFilesForPersonalFolderWithFilter(
                         ActiveFolder.ID, Context.Instance.UserContext.CurrentUserName(), searchText);
                    }
                    else
                    {
                        files = serverProxy.GetAllFilesForFolderWithFilter(
                        ActiveFolder.ID, searchText, Context.Instance.UserContext.CurrentUserName(), ShowFilesMarkedAsDeleted);
                    }

                    // A null answer leaves the cached list untouched.
                    if (files != null)
                    {
                        List<DataObjects.Model.FileItem> items = files.ToList();
                        _projectItems[ActiveFolder.ID].Clear();

                        foreach (var file in items)
                        {
                            ProjectListFileItem item = new ProjectListFileItem(file);
                            _projectItems[ActiveFolder.ID].Add(item);
                        }
                    }

                    JobBoard.Remove(jobId);

                    ((IClientChannel)serverProxy).Close();
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                throw new GhostServiceException();
            }
        }

        /// <summary>
        /// Takes a snapshot of the selected file ids, used to restore the selection after a list is
        /// rebuilt with new item objects.
        /// </summary>
        private List<int> GetSelectedItemsIDs()
        {
            System.Collections.IList selectedItems = this.ProjectFileView.SelectedItems;

            List<int> selectedIDs = new List<int>();
            foreach (var item in selectedItems)
            {
                ProjectListFileItem pstem;
                // Entries that are not ProjectListFileItem are skipped.
                if ((pstem = item as ProjectListFileItem) != null)
                {
                    selectedIDs.Add(pstem.DataObject.Id);
                }
            }
            return selectedIDs;
        }

        private void SelectItems(List<int> fileIds)
        {
            // The old selection is cleared first, so ids no longer present in the view simply end
            // up unselected. Each id is checked against every view item.
            ProjectFileView.SelectedItems.Clear();

            foreach (var id in fileIds)
            {
                foreach (var item in ProjectFileView.Items)
                {
                    ProjectListFileItem pstem;
                    if ((pstem = item as ProjectListFileItem) != null && pstem.DataObject.Id == id)
                    {
                        ProjectFileView.SelectedItems.Add(pstem);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the cached folder listings with the changes on the server.
        /// </summary>
        /// <param name="serverProxy"></param>
        /// <param name="filter"></param>
        public void Refresh(ref IEvviTia serverProxy, string filter, int currentFolderId)
        {
            // This is set from folders whose count changed. It triggers one toast that names
            // ActiveFolder, which must then be non-null.
            bool wasUpdated = false;

            //remove packages from the cache if they've been updated
            foreach (var item in _projectItems)
            {
                int folderId = item.Key;
                if (folderId == 2 || folderId == 1) continue; //these will only update on reload - their contents are based on search results, not all of the contents of the folder.

                if (item.Value != null) //stop the re-enter.
                {
                    // A count that differs from the server means files were added or removed, so
                    // the whole folder is reloaded. An equal count only looks for files that
                    // became locked. For example, a cache of 10 and a server count of 11 triggers
                    // a reload.
                    if (serverProxy.CountFilesInfolder(item.Key, filter, ShowFilesMarkedAsDeleted) != item.Value.Count())
                    {
                        wasUpdated = UpdateFolderForAdditionsAndRemovals(ref serverProxy, folderId, currentFolderId);
                    }
                    else
                    {
                        UpdateFilesToLockedStatusifRequired(ref serverProxy, folderId);
                    }

                    // This runs for every checked folder after either branch, to catch cached
                    // Locked items whose server status has since changed.
                    UpdateLockedFilesStatusIfRequired(ref serverProxy, folderId);
                }
            }

            if (wasUpdated)
            {
                string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ProjectFolderAssetsUpdateMessage"), ActiveFolder.Name);
                ToastManager.ShowInformation(ResourceStringManager.Instance.ResourceManager.GetString("Title"), message);
            }
        }

        private bool UpdateFolderForAdditionsAndRemovals(ref IEvviTia serverProxy, int folderId, int currentFolderId)
        {
            bool wasUpdated = false;
            // The selection is captured before Clear, because clearing the bound list drops it,
            // and it is restored by id, because the rebuilt list holds new objects.
            List<int> selectedIds = GetSelectedItemsIDs();

            var files = serverProxy.GetAllFilesForFolder(folderId, Context.Instance.UserContext.CurrentUserName(),
                ShowFilesMarkedAsDeleted);
            if (files != null)
            {
                List<FileItem> items = files.ToList();
                _projectItems[folderId].Clear();

                foreach (var file in items)
                {
                    ProjectListFileItem projectItem = new ProjectListFileItem(file);
                    _projectItems[folderId].Add(projectItem);
                }

                // Only the folder on screen restores its selection and counts as updated for the
                // toast.
                if (folderId == currentFolderId)
                {
                    SelectItems(selectedIds);
                    wasUpdated = true;
                }
            }

            return wasUpdated;
        }

        /// <summary>
        /// Walks the cached items marked Locked and re-reads each one from the server. When the
        /// status has changed, it copies the user, status, size and edit date onto the cached
        /// record, and UpdateProjectFileItem then applies the user and status to the item found by
        /// id.
        /// </summary>
        private void UpdateLockedFilesStatusIfRequired(ref IEvviTia serverProxy, int folderId)
        {
            var lockedItems = _projectItems[folderId].Where(x => x.DataObject.Status == (int)FileItem.FileStatus.Locked);
            foreach (var item in lockedItems)
            {
                // A null answer leaves the item unchanged.
                FileItem lockedFile = serverProxy.GetFileItemOrNull(item.DataObject);
                if (lockedFile != null)
                {
                    if (lockedFile.Status != item.DataObject.Status)
                    {
                        item.DataObject.CurrentUser = lockedFile.CurrentUser;
                        item.DataObject.Status = lockedFile.Status;
                        item.DataObject.FilesizeLabel = lockedFile.FilesizeLabel;
                        item.DataObject.Filesize = lockedFile.Filesize;
                        item.DataObject.LastEditDate = lockedFile.LastEditDate;
                        UpdateProjectFileItem(folderId, item);
                    }
                }
            }
        }

        /// <summary>
        /// This is the reverse check. Files the server reports as locked in this folder are matched
        /// by id in the cache and updated the same way when their cached status differs. Files
        /// missing from the cache are ignored.
        /// </summary>
        private void UpdateFilesToLockedStatusifRequired(ref IEvviTia serverProxy, int folderId)
        {
            List<FileItem> lockedFiles = serverProxy.GetAllLockedFilesForFolder(folderId, Context.Instance.UserContext.CurrentUserName());
            if (lockedFiles != null)
            {
                foreach (var lf in lockedFiles)
                {
                    ProjectListFileItem itemToUpdate = _projectItems[folderId].Where(x => x.DataObject.Id == lf.Id).FirstOrDefault();
                    if (itemToUpdate != null)
                    {
                        if (itemToUpdate.DataObject.Status != lf.Status)
                        {
                            itemToUpdate.DataObject.CurrentUser = lf.CurrentUser;
                            itemToUpdate.DataObject.Status = lf.Status;
                            itemToUpdate.DataObject.FilesizeLabel = lf.FilesizeLabel;
                            itemToUpdate.DataObject.Filesize = lf.Filesize;
                            itemToUpdate.DataObject.LastEditDate = lf.LastEditDate;
                            UpdateProjectFileItem(folderId, itemToUpdate);
                        }
                    }
                }
            }
        }

        private List<FileItem> GetRecentFiles(ref IEvviTia proxy)
        {
            // The order comes from the local recent list, newest LastViewed first, and the
            // server's answer is only used to look up each id. For example, recent ids 7, 3 and 9,
            // with 9 deleted and 7 missing on the server, give just file 3.
            List<RecentFile> recentfiles = new RecentFileController().GetAll(Context.Instance.UserContext.User.Id).OrderByDescending(o => o.LastViewed).ToList();
            List<FileItem> recentFileItems = new List<FileItem>();
            recentFileItems = proxy.GetRecentFiles(recentfiles);
            List<FileItem> finalRecentFiles = new List<FileItem>();
            foreach (var recentId in recentfiles)
            {
                FileItem item = recentFileItems.Where(x => x.Id == recentId.FileItem).FirstOrDefault();
                if (item != null && !item.Deleted)
                {
                    finalRecentFiles.Add(item);
                }
            }
            return finalRecentFiles;
        }


        /// <summary>
        /// folder must not be null. Its ID is read before the try, so a null throws
        /// NullReferenceException directly rather than GhostServiceException.
        /// </summary>
        public void LoadOrRefresh(FolderItem folder)
        {
            ActiveFolder = folder;
            int folderId = ActiveFolder.ID;

            // A folder that is already cached is shown as it is. Folder id 2 is always rebuilt,
            // and it is one of the ids that Refresh leaves alone.
            if (!_projectItems.ContainsKey(folderId) || (_projectItems.ContainsKey(folderId) && folderId == 2))
            {
                // The new collection replaces any old one under this id, so a view bound to the
                // old object keeps it until ItemsSource is set below.
                _projectItems[folderId] = new AsyncObservableCollection<ProjectListFileItem>();

                // If the job board refuses, the empty collection is still stored. Later calls for
                // this id then find it cached and show it empty.
                if (JobBoard.CanStartJob(new JobBoard.JobQuery { Type = JobBoard.JobType.RefreshingFiles, Zone = JobBoard.JobZone.ProjectFiles, AssetId = folder.ID }))
                {
                    try
                    {
                        using (ChannelFactory<IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                        {
                            IEvviTia serverProxy = channelFactory.CreateChannel();


                            _projectItems[folderId].Clear();

                            List<FileItem> files = new List<FileItem>();

                            // Recent folders list files from the local recent history instead of
                            // the folder's contents.
                            if (ActiveFolder.Type == (int)FolderType.Type.Recent)
                            {
                                files = GetRecentFiles(ref serverProxy);
                            }
                            else
                            {
                                var result = serverProxy.GetAllFilesForFolder(folderId, Context.Instance.UserContext.CurrentUserName(),
                               ShowFilesMarkedAsDeleted);
                                if (result != null)
                                {
                                    files = result.ToList();
                                }
                            }

                            {
                                foreach (var file in files)
                                {
                                    ProjectListFileItem item = new ProjectListFileItem(file);
                                    _projectItems[folderId].Add(item);
                                }
                            }

                            ((IClientChannel)serverProxy).Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                        throw new GhostServiceException();
                    }
                }
            }

            // Dispatcher.Invoke runs the assignment on the view's own thread, which WPF requires
            // for control changes, and waits for it to finish.
            ProjectFileView.Dispatcher.Invoke(new Action(() =>
            {

                ProjectFileView.ItemsSource = _projectItems[folderId];
               
            }));


        }


        #endregion



        /// <summary>
        /// Secures the specified file and uploads it to the server.
        /// </summary>
        /// <param name="backgroundWorker">A reference to the background task worker.</param>
        /// <param name="fi">A reference to the file item to secure and upload</param>
        private RequestStatus SecureAndUploadFileToServer(ref DalmeTro.IEvviTia serverProxy, ref Password userShareKey, ref FolderShareKey folderShareKey, ref ProjectTreeFolderItem folder, ref FileItem fi,
            ref ProjectListFileItem projectListFileItem, ref List<String> reportableItems, string username, string passwordHash, bool canOverwrite, ref ProgressWindow ProgressWindow, ref BackgroundWorker backgroundWorker)
        {
            // Checks, encrypts, uploads and records, in that order. Each step runs only if the one
            // before gave OK.
            RequestStatus result = RequestStatus.Fail;
            try
            {
                // The server checks the user, password hash, folder and file before anything is
                // encrypted.
                result = serverProxy.CanUploadFileToServer(username, passwordHash, folder.DataObject.ID, fi);

                // For example, a replacement the user answered yes to arrives here with
                // AssetAlreadyExists and canOverwrite true, and continues as OK.
                if (result == RequestStatus.AssetAlreadyExists & canOverwrite)
                {
                    result = RequestStatus.OK;
                }

                if (result == RequestStatus.OK)
                {

                    //Let the user know we are encrypting the files.
                    ProgressWindow.CurrentProcessLabel = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AddingFilesProgressSecure"), fi.Filename, "");
                    backgroundWorker.ReportProgress(0);

                    //update status and encrypt file to path.
                    string cipherFilename;
                    // On success this has already marked the record Ready. cipherFilename is the
                    // temporary encrypted copy to send.
                    result = SecureFileAndUpdateFileStatus(ref serverProxy, ref userShareKey, ref folderShareKey, projectListFileItem, folder, out cipherFilename);

                    //Upload file to the server and clean up when done.
                    if (result == RequestStatus.OK)
                    {
                        ProgressWindow.CurrentProcessLabel = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AddingFilesProgressUploading"), fi.Filename, "");
                        backgroundWorker.ReportProgress(0);

                        // The temporary encrypted file is streamed, and the stream is closed
                        // before the record is finalised.
                        using (FileStream reader = new FileStream(cipherFilename, FileMode.Open))
                        {
                            UploadFileRequest uploadFileData = new UploadFileRequest
                            {
                                Stream = reader,
                                Path = fi.SecuredFileName
                            };

                            serverProxy.AddFileToServer(uploadFileData);
                        }

                        // Ready with no current user releases the record that AddFiles set to
                        // Uploading.
                        fi.Status = (int)FileItem.FileStatus.Ready;
                        fi.CurrentUser = string.Empty;
                        serverProxy.UpdateFile(fi, Context.Instance.UserContext.CurrentUserName());
                        // Two history entries follow: a file event carrying the local source path,
                        // and a folder event carrying the file name.
                        serverProxy.AddFileEvent(new FileHistory
                        {

                            FileID = fi.Id,
                            User = Context.Instance.UserContext.CurrentUserName(),
                            EventType = (int)FileHistory.FileHistoryEventType.Added,
                            FileName = fi.Filepath,
                            ClientComputer = Environment.MachineName
                        });

                        serverProxy.AddFolderEvent(new FolderHistory
                        {
                            FolderId = fi.ParentFolder,
                            User = Context.Instance.UserContext.CurrentUserName(),
                            EventType = FolderHistory.FolderHistoryEventType.FileAdded,
                            FolderName = string.Empty,
                            ClientComputer = Environment.MachineName,
                            Notes = fi.Filename
                        });

                        //remove the temp encrypted file - we don't need it anymore.
                        GVSecurity.FileShredder.DeleteFile(cipherFilename, GVSecurity.FileShredder.ShredType.Once);
                    }
                }

                // This is deliberately not an else. The overwrite case above may have turned
                // AssetAlreadyExists into OK, and the encryption step may have turned OK into
                // CouldNotEncryptFile, so the final value of result decides which message is reported.
                if (result != RequestStatus.OK) //not else - result might have been updated above to ok.
                {
                    string message = string.Empty;
                    // AccessDenied, AssetAlreadyExists and any unlisted failure each get a message
                    // naming the file and the server.
                    if (result == RequestStatus.AccessDenied)
                    {
                        message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("UploadFileErrorNoAccess"), fi.Filename, Context.Instance.ProgramInfo.ServerName);
                    }
                    else if (result == RequestStatus.AssetAlreadyExists)
                    {
                        message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileAlreadyExistsOnServer"), fi.Filename, Context.Instance.ProgramInfo.ServerName);
                    }
                    else if (result == RequestStatus.CouldNotEncryptFile)
                    {
                        reportableItems.Add(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("SecureFileError"), projectListFileItem.DataObject.Filename));
                    }
                    else
                    {
                        message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("UploadFileErrorGeneral"), fi.Filename, Context.Instance.ProgramInfo.ServerName);
                    }

                    reportableItems.Add(message);
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                // Any exception is logged and ends as Fail without adding a message. AddFiles then
                // deletes or releases the record.
                return RequestStatus.Fail;
            }
            return result;
        }

        /// <summary>
        /// This encrypts the file with the folder key. On success the cached item and the server
        /// record are marked Ready with no current user; any encryption failure becomes
        /// CouldNotEncryptFile.
        /// </summary>
        private RequestStatus SecureFileAndUpdateFileStatus(ref IEvviTia proxy, ref Password userShareKey, ref FolderShareKey folderKey, 
            ProjectListFileItem fileToSecure,
            ProjectTreeFolderItem folder, out string cipherFilename)
        {
            UserContext context = Context.Instance.UserContext;
            cipherFilename = null;

            SecurityResponse.Type encryptStatus = this.EncryptFile(
                ref userShareKey,
                folderKey,
                fileToSecure,
                out cipherFilename);

            // Any result other than Ok becomes CouldNotEncryptFile, including the BadDataLength
            // that EncryptFile returns after an exception.
            if (encryptStatus == SecurityResponse.Type.Ok)
            {
                //now update file status on db

                fileToSecure.UpdateStatus(FileItem.FileStatus.Ready);
                fileToSecure.DataObject.CurrentUser = string.Empty;
                fileToSecure.CurrentUser = string.Empty;
                // The server record is updated with the cleared user in the same step.
                proxy.UpdateFile(fileToSecure.DataObject, context.CurrentUserName());
            }
            else
            {
                return RequestStatus.CouldNotEncryptFile;
            }

            return RequestStatus.OK;
        }

        /// <summary>
        /// Wraps SecurityContext.EncryptFile so that an exception is logged and returned as
        /// BadDataLength with a null file name, instead of being thrown.
        /// </summary>
        private SecurityResponse.Type EncryptFile(ref Password folderShareKey, FolderShareKey folderKey,
            ProjectListFileItem fileToSecure,
                    out string cipherFilename)
        {

            try
            {
                return SecurityContext.Instance.EncryptFile(
                   folderShareKey,
                   fileToSecure.DataObject.Filepath,
                   out cipherFilename);
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                cipherFilename = null;
                return SecurityResponse.Type.BadDataLength;
            }
        }

        #region Move 

        /// <summary>
        /// Moves files between two folders inside a progress dialog and returns the list items that
        /// moved. Both folder share keys must exist for the user and decrypt to non-empty strings.
        /// Otherwise a single access-denied message is reported and nothing moves.
        /// </summary>
        public List<ProjectListFileItem> Move(Window parent, List<ProjectListFileItem> filesToMove, ProjectTreeFolderItem sourceFolder, ProjectTreeFolderItem destinationFolder)
        {
            List<string> filesThatCanNotBeMoved = new List<string>();
            List<ProjectListFileItem> filesThatWereMoved = new List<ProjectListFileItem>();

            try
            {
                Controls.ProgressBars.ProgressDialog.Execute(parent, ResourceStringManager.Instance.ResourceManager.GetString("MovingfilesPleaseWait"),
                  () =>
                  {
                       using (ChannelFactory<IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                        {
                            IEvviTia proxy = channelFactory.CreateChannel();
                            User user = Context.Instance.UserContext.User;

                            // The user's private key unlocks both folder keys, so
                            // FileController.MoveFile receives both as decrypted strings.
                            string privateKey = SecurityContext.Instance.DecryptString(user.PrivateKey, Context.Instance.UserContext.Password);

                            FolderShareKey destinationFolderKey = proxy.GetFolderShareKeyOrNull(destinationFolder.DataObject.ID, user.Id);
                            FolderShareKey sourceFolderKey = proxy.GetFolderShareKeyOrNull(sourceFolder.DataObject.ID, user.Id);

                            if (sourceFolderKey != null && destinationFolderKey != null)
                            {
                                string destinationFolderKeyStr = SecurityContext.Instance.DecryptStringRSA(destinationFolderKey.Key, privateKey);
                                string sourceFolderKeyStr = SecurityContext.Instance.DecryptStringRSA(sourceFolderKey.Key, privateKey);

                                if (string.IsNullOrEmpty(destinationFolderKeyStr) || string.IsNullOrEmpty(sourceFolderKeyStr))
                                {
                                    filesThatCanNotBeMoved.Add(ResourceStringManager.Instance.ResourceManager.GetString("MoveFileAccessDenied")); //no public key match for user.
                                }
                                else
                                {
                                    FileController controller = new FileController();

                                    foreach (var file in filesToMove)
                                    {
                                        // Null entries in filesToMove are skipped without a
                                        // message.
                                        if (file != null)
                                        {
                                            // The record is re-read from the server so the status
                                            // check below sees the current lock state, not the
                                            // cached one. A file deleted by another client is reported
                                            // and skipped.
                                            FileItem currentFile = proxy.GetFileItemOrNull(file.DataObject);
                                            if (currentFile == null)
                                            {
                                                filesThatCanNotBeMoved.Add(file.DataObject.Filename + ": " + ResourceStringManager.Instance.ResourceManager.GetString("FileDoesNotExist"));
                                                continue;
                                            }
                                            // The cached item's DataObject is replaced with the
                                            // fresh server record, and that same item is what goes
                                            // into the destination list.
                                            file.DataObject = currentFile;
                                            // Only Ready files move. Any other current status is
                                            // reported as not ready.
                                            if (file.DataObject.Status == (int)FileItem.FileStatus.Ready)
                                            {

                                                // The move runs on the same proxy with the two
                                                // decrypted folder keys.
                                                RequestStatus moveResult = controller.MoveFile(ref proxy, sourceFolder.DataObject, destinationFolder.DataObject, file.DataObject, sourceFolderKeyStr, destinationFolderKeyStr);

                                                if (moveResult == RequestStatus.OK)
                                                {
                                                    filesThatWereMoved.Add(file);

                                                    // Each cache is changed only if it is loaded. The
                                                    // same item object moves across, now carrying the
                                                    // record read above.
                                                    if (_projectItems.ContainsKey(sourceFolder.DataObject.ID))
                                                    {
                                                        _projectItems[sourceFolder.DataObject.ID].Remove(file);
                                                    }
                                                    if (_projectItems.ContainsKey(destinationFolder.DataObject.ID))
                                                    {
                                                        _projectItems[destinationFolder.DataObject.ID].Add(file);

                                                    }
                                                }

                                                else if (moveResult == RequestStatus.EndpointNotFoundException || moveResult == RequestStatus.CouldNotDownloadFile)
                                                {
                                                    // Transport and download failures share one message,
                                                    // while encrypt and decrypt failures share another.
                                                    string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileCannotBeMovedServerMoveIssue"), file.DataObject.Filename);
                                                    filesThatCanNotBeMoved.Add(message);
                                                }
                                                else if (moveResult == RequestStatus.CouldNotEncryptFile || moveResult == RequestStatus.CouldNotDecryptFile)
                                                {
                                                    string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileCannotBeMovedSecurity"), file.DataObject.Filename);
                                                    filesThatCanNotBeMoved.Add(message);

                                                }
                                            }
                                            else
                                            {
                                                string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileCannotBeMovedStatusNotReady"), file.DataObject.Filename);
                                                filesThatCanNotBeMoved.Add(message);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                filesThatCanNotBeMoved.Add(ResourceStringManager.Instance.ResourceManager.GetString("MoveFileAccessDenied")); //no public key match for user.
                            }
                            ((IClientChannel)proxy).Close();

                        }
                  });

                // The report shows every collected message in one window.
                if (filesThatCanNotBeMoved.Count > 0)
                {
                    Controls.IssueReportWindow window = new Controls.IssueReportWindow(filesThatCanNotBeMoved, ResourceStringManager.Instance.ResourceManager.GetString("NotAllFilesCouldBeMoved"), "");
                    window.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                throw new GhostServiceException();
            }
            // Moved items are returned even when some files failed. An exception instead ends in
            // GhostServiceException and returns nothing.
            return filesThatWereMoved;
        }

        #endregion


    }
}
