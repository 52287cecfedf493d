/*
 * Backs a panel that lists the files recorded locally as open for editing. It reads the records
 * from OpenFileController, wraps each one as an OpenFilesWindowItem bound to the list view, and
 * shows or hides the action buttons and the information panel depending on whether a record is
 * bereaved or has no process. The caller assigns the buttons and InformationPanel after
 * construction, and they must be set before Populate or SelectionChanged runs, because both use
 * them directly. DiscardChanges and AcceptChanges act on the selected item. They talk to the
 * server through a channel from EvviTia.GetServerChannelFactory, update the project listing
 * through the ProjectListController they are given, and refresh the list with Populate.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using DataControllers;
using DataObjects.Model;
using DalmeTro;
using EvviTia;
using Utils;
using ByteSizeLib;
using GVSecurity;
using DorriNor.ProjectList;
using FileController = DorriNor.Model.FileController;
using Password = GVSecurity.Password;
using SecurityContext = GVSecurity.SecurityContext;

namespace DorriNor
{
    public class OpenFilesWindow
    {
        /// <summary>
        /// The label that should be shown when there are no open files.
        /// </summary>
        public Label EmptyPlaceholderLabel { get; set; }

        /// <summary>
        /// The list view that shows the currently open files in the file database.
        /// </summary>
        public ListView OpenFilesListView { get; set; }

        /// <summary>
        /// The discard changes button that will destroy a temporary asset for a file being edited and
        /// remove the file lock on the server.
        /// </summary>
        public Button DiscardChangesButton { get; set; }

        /// <summary>
        /// The button that when clicked will clean up remenants of a file that the application
        /// thinks is being edited, but upon further investigation, is not.
        /// </summary>
        public Button AcceptChangesButton { get; set; }

        /// <summary>
        /// The save button that will update the server with the changes made to an open file.
        /// </summary>
        public Button SaveChangesButton { get; set; }

        /// <summary>
        /// The save and unlock button that will update the server with the changes made to an open file,
        /// unlock the file, and then destroy the temporary file to clean up.
        /// </summary>
        public Button SaveAndUnlockChangesButton { get; set; }

        /// <summary>
        /// The information panel that contains helpful guides on how to resolve problems that might have
        /// arisen when opening files.
        /// </summary>
        public StackPanel InformationPanel { get; set; }

        /// <summary>
        /// Indicates if the window is showing.
        /// </summary>
        public bool WindowIsShowing { get; set; }

        /// <summary>
        /// A collection of open files.
        /// </summary>
        private ObservableCollection<OpenFilesWindowItem> _openFiles = new ObservableCollection<OpenFilesWindowItem>();

        /// <summary>
        /// The list view's height from the layout, which the information panel shares.
        /// </summary>
        private readonly double _listHeight;

        /// <summary>
        /// Only the placeholder label and the list view are taken here. The action buttons and the
        /// information panel are assigned through their properties afterwards.
        /// </summary>
        public OpenFilesWindow(Label placeholderLabel, ListView openfileListView)
        {
            EmptyPlaceholderLabel = placeholderLabel;
            OpenFilesListView = openfileListView;
            // The list is bound once to the observable collection, so the Clear and Add calls in
            // Populate update the view without rebinding. Replacing _openFiles with a new
            // collection would break this binding.
            OpenFilesListView.ItemsSource = _openFiles;
            // The layout height is captured before Populate changes it. Each refresh then sets the
            // height from this fixed base, so the extra 32 units is added once and does not build
            // up over repeated calls.
            _listHeight = OpenFilesListView.Height;

            WindowIsShowing = false;
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        /// <param name="openFile">The open file.</param>
        /// <returns></returns>
        private string GetToolTip(OpenFile openFile)
        {
            // The bereaved check comes first, so a record that is both bereaved and without a
            // process gets the bereaved tooltip, which names the file.
            if (openFile.IsBereaved())
            {
                return string.Format(ResourceStringManager.Instance.ResourceManager.GetString("SystemShutdownWhilstEditWithChangeTooltip"), Path.GetFileName(openFile.Filepath));
            }
            if (openFile.HasNoProcess())
            {
                return ResourceStringManager.Instance.ResourceManager.GetString("FileOpenWithNoProcessMessage");
            }

            // Returns null for a normal editing record, so the row has no tooltip.
            return null;
        }

        /// <summary>
        /// Indicates if the window contains any action items that the user needs to resolve.
        /// </summary>
        /// <returns>True if it contains one or more action items, otherwise false.</returns>
        public bool ContainsActionableItems()
        {
            // Reads fresh records from the controller rather than the displayed collection, so the
            // result does not depend on Populate having run.
            var openfileController = new OpenFileController();
            // FirstOrDefault compared with null works as an "any" test. One bereaved or
            // process-less record is enough to return true.
            return openfileController.GetAll()
                .Where(x => x.IsBereaved() || x.HasNoProcess())
                .FirstOrDefault() != null;
        }

        /// <summary>
        /// Populates this instance.
        /// </summary>
        public void Populate()
        {
            // Clearing first means repeated refreshes replace the rows rather than duplicating
            // them.
            _openFiles.Clear();
            var openfileController = new OpenFileController();
            var openfiles = openfileController.GetAll();
            foreach (var openfile in openfiles)
            {
                // The item caches the status flags as they were at refresh time. SelectionChanged
                // and DiscardChanges call the DataObject methods again instead of reading these
                // cached values.
                _openFiles.Add(new OpenFilesWindowItem
                {
                    Filename = Path.GetFileName(openfile.Filepath),
                    OpenTime = openfile.Timestamp,
                    Status = ((OpenFileStatus.Status)openfile.Status).AsString(),
                    DataObject = openfile,
                    IsMissing = openfile.AssetIsMissing(),
                    Bereaved = openfile.IsBereaved(),
                    ToolTip = GetToolTip(openfile),
                    Process = openfile.Process
                });
            }

            // The placeholder is visible only when the collection is empty, for example when no
            // records exist.
            EmptyPlaceholderLabel.Visibility = (_openFiles.Count > 0) ? Visibility.Collapsed : Visibility.Visible;

            // All four action buttons are collapsed after a refresh, because the rebuilt list has
            // no selection. SelectionChanged shows them again for the next selected item.
            DiscardChangesButton.Visibility = Visibility.Collapsed;
            AcceptChangesButton.Visibility = Visibility.Collapsed;
            SaveAndUnlockChangesButton.Visibility = Visibility.Collapsed;
            SaveChangesButton.Visibility = Visibility.Collapsed;
            // Uses the same bereaved-or-no-process test as ContainsActionableItems, but over the
            // in-memory items, so the panel matches what the list shows.
            InformationPanel.Visibility = _openFiles
                .Where(x => x.DataObject.IsBereaved() || x.DataObject.HasNoProcess())
                .FirstOrDefault() == null ? Visibility.Collapsed : Visibility.Visible;

            // When the panel is collapsed, the list view takes its 32 units of height.
            OpenFilesListView.Height = InformationPanel.Visibility == Visibility.Collapsed ? _listHeight + 32 : _listHeight;
        }

        /// <summary>
        /// Discards the changes.
        /// </summary>
        public bool DiscardChanges(ref ProjectListController projectFileController)
        {
            // Stays false when nothing is selected, when the item is neither bereaved nor
            // process-less, when DestroyAsset fails, or when the first server call throws.
            bool success = false;
            var selectedItem = OpenFilesListView.SelectedItem as OpenFilesWindowItem;
            if (selectedItem != null)
            {
                var openFile = selectedItem;
                // Discarding applies only to records needing attention. For a normal editing
                // record the method returns false without any message.
                if (openFile.DataObject.IsBereaved() || openFile.DataObject.HasNoProcess())
                {
                    // The local temporary asset is destroyed first. If that fails, both the lock
                    // record and the server lock are left as they are, and the user is told the
                    // file is locked.
                    if (openFile.DataObject.DestroyAsset())
                    {
                        // Remove the file lock from the database.
                        var openfileController = new OpenFileController();
                        // The local record is deleted before the server is contacted, so a server
                        // failure below still leaves it deleted locally.
                        openfileController.Delete(openFile.DataObject);

                        // Update the server
                        try
                        {
                            using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                            {
                                var proxy = channelFactory.CreateChannel();
                                var fileItem = proxy.GetFileItemOrNull(new FileItem()
                                {
                                    Id = openFile.DataObject.FileId
                                });

                                // The server may have no item with this id. In that case the lock
                                // removal is skipped, but the step still counts as done.
                                if (fileItem != null)
                                {
                                    proxy.RemoveFileLockFromFile(fileItem, openFile.DataObject.UserName);
                                }

                                // Set before the listing is refreshed, so an exception from the
                                // calls that follow shows the warning but the method still returns
                                // true.
                                success = true;

                                // Update the file location with redefined details
                                fileItem = proxy.GetFileItemOrNull(new FileItem()
                                {
                                    Id = openFile.DataObject.FileId
                                });
                                // The item is fetched again after the lock removal, so the project
                                // list receives the server's updated details, placed under the
                                // item's parent folder.
                                projectFileController.UpdateProjectFileItem(fileItem.ParentFolder, fileItem);

                                // Refreshing removes the deleted record from the list and
                                // collapses the buttons.
                                this.Populate();
                                ((System.ServiceModel.IClientChannel)proxy).Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Log(ex, true);
                            // The caught exception is logged first. The warning's format slot is
                            // filled with the application title.
                            MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("CouldnotDiscardChangesServerError"), ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else
                    {
                        // The file name is inserted into the message, so the user can tell which
                        // file is still held open.
                        MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("CouldnotDiscardChangesFileLocked"), Path.GetFileName(openFile.DataObject.Filepath)), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Kills the open file controller process.
        /// </summary>
        /// <param name="processId">The process identifier.</param>
        /// <returns>True if the kill command succeeded, otherwise false.</returns>
        /// <exception cref="System.ArgumentException">No process is running with the ID provided.</exception>
        private bool KillOpenFileControllerProcess(int processId)
        {
            // Process.GetProcessById throws ArgumentException when no process has this ID. That
            // exception reaches the outer catch in AcceptChanges, which logs it and shows the
            // upload error message.
            var proc = Process.GetProcessById(processId);
            if (proc != null)
            {
                proc.Kill();
                // Waiting for the process to exit lets it release the file before the list is
                // refreshed from the records.
                proc.WaitForExit();
                this.Populate();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts the changes.
        /// </summary>
        /// <param name="shouldUnlockFile">if set to <c>true</c> [should unlock file].</param>
        /// <returns>True if the changes were successfully uploaded, otherwise false.</returns>
        public bool AcceptChanges(ref ProjectListController projectFileController, bool shouldUnlockFile, bool shouldKillProcess)
        {
            bool success = false;
            var selectedItem = OpenFilesListView.SelectedItem as OpenFilesWindowItem;
            if (selectedItem != null)
            {
                var openFile = selectedItem;
                try
                {
                    // When the caller asks for the process to be killed, a successful kill returns
                    // true at once. Nothing is uploaded, and the unlock cleanup at the end of the
                    // method is skipped.
                    if (shouldKillProcess)
                    {
                        if (KillOpenFileControllerProcess(openFile.DataObject.ProcessId))
                        {
                            return true;
                        }
                    }

                    using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        var proxy = channelFactory.CreateChannel();
                        var fileItem = proxy.GetFileItemOrNull(new FileItem()
                        {
                            Id = openFile.DataObject.FileId
                        });

                        if (fileItem != null)
                        {
                            var fileController = new FileController();
                            string cipherFilename;
                            // FileController encrypts the local file and returns the path of the
                            // encrypted copy. Any status other than OK leaves success false, and
                            // no message is shown at this level.
                            if (fileController.EncryptFile(ref proxy, openFile.DataObject, out cipherFilename) == RequestStatus.OK)
                            {
                                try
                                {
                                    // Uploads only while the server still shows the file as locked
                                    // by the current user. Otherwise the lock is treated as
                                    // removed by an administrator, and nothing is written.
                                    if (fileItem.Status == (int)FileItem.FileStatus.Locked && fileItem.CurrentUser == Application.Context.Instance.UserContext.CurrentUserName())
                                    {
                                        // The size and its readable label come from the encrypted
                                        // file, because that is what gets uploaded. For example,
                                        // 1536 bytes gives a label from ByteSize of about 1.5 KB.
                                        long filesize = new FileInfo(cipherFilename).Length;
                                        fileItem.Filesize = filesize;
                                        fileItem.FilesizeLabel = ByteSize.FromBytes(filesize).ToString();
                                        // The "g" format gives the general short date and time in
                                        // the current culture.
                                        fileItem.LastEditDate = (string.Format("{0:g}", DateTime.Now));

                                        // The stream stays open through the upload and both
                                        // history calls. It is closed before the encrypted copy is
                                        // shredded below.
                                        using (FileStream stream = new FileStream(cipherFilename, FileMode.Open))
                                        {
                                            UploadFileRequest uploadRequest = new UploadFileRequest()
                                            {
                                                Stream = stream,
                                                Path = fileItem.SecuredFileName
                                            };
                                            // The content goes to the server under the item's
                                            // secured file name, not the local name.
                                            proxy.UpdateFileToServer(uploadRequest);

                                            // Records a Changed event against the file for the
                                            // editing user.
                                            proxy.AddFileEvent(new FileHistory()
                                            {
                                                EventType = (int)FileHistory.FileHistoryEventType.Changed,
                                                FileID = fileItem.Id,
                                                User = openFile.DataObject.UserName
                                            });
                                            // Also records a user history entry with this
                                            // machine's name and the secured file name.
                                            proxy.AddUserHistoryEvent(new UserHistory()
                                            {
                                                ClientComputer = System.Environment.MachineName,
                                                EventType = UserHistory.UserHistoryEventType.ChangeFileContents,
                                                Notes = fileItem.SecuredFileName,
                                                UserId = openFile.DataObject.UserId
                                            });
                                        }

                                        // Removes the file lock and replace the file item on the file database
                                        GVSecurity.FileShredder.DeleteFile(cipherFilename, GVSecurity.FileShredder.ShredType.SevenPassShred);
                                        // A plain save keeps the server lock. Only the
                                        // save-and-unlock path removes it and refreshes the
                                        // project listing.
                                        if (shouldUnlockFile)
                                        {
                                            proxy.RemoveFileLockFromFile(fileItem, openFile.DataObject.UserName);
                                            projectFileController.UpdateProjectFileItem(fileItem.ParentFolder, fileItem);
                                        }

                                        success = true;
                                    }
                                    else
                                    {
                                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("AdminRemovedFileLock"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure from the size lookup through the upload is
                                    // logged and reported as the file being locked.
                                    Logger.Instance.Log(ex, true);
                                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("FileIsLockedCouldNotUpload"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                            }
                        }
                        else
                        {
                            // The server no longer has an item for this id, so nothing is
                            // encrypted or uploaded.
                            MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileHasBeenRemoved"), ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex, true);
                    MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ErrorWhilstUploadingChanges"), ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                }         

                // This runs only when the upload succeeded. With unlock requested, the local lock
                // record and the temp file are then removed, so unsaved edits are kept on failure.
                if (shouldUnlockFile && success)
                {
                    // Remove the file status from the folder listing.
                    var openfileController = new OpenFileController();
                    // Deleting the record is what removes the file's open status from the listing.
                    openfileController.Delete(openFile.DataObject);

                    // Remove the temp file.
                    openFile.DataObject.DestroyAsset();
                    // Refreshes the list so the saved and unlocked file disappears.
                    this.Populate();
                }
            }

            return success;
        }

        /// <summary>
        /// Chooses which action buttons to show for the selected item. Discard and accept are shown
        /// for records needing attention, and the save buttons only for a healthy editing session.
        /// </summary>
        public void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = OpenFilesListView.SelectedItem as OpenFilesWindowItem;
            if (item != null)
            {
                var isBereaved = item.DataObject.IsBereaved();
                var hasNoProcess = item.DataObject.HasNoProcess();
                if (item != null && item.DataObject != null)
                {
                    // Discard and accept are shown together for bereaved or process-less records
                    // and collapsed otherwise.
                    DiscardChangesButton.Visibility = (isBereaved || hasNoProcess) ? Visibility.Visible : Visibility.Collapsed;
                    AcceptChangesButton.Visibility = (isBereaved || hasNoProcess) ? Visibility.Visible : Visibility.Collapsed;

                    // For a normal editing session, each save button starts collapsed and is shown
                    // only if its own check passes.
                    if (!isBereaved && !hasNoProcess && item.DataObject.IsOpenForEdit())
                    {
                        SaveChangesButton.Visibility = Visibility.Collapsed;
                        SaveAndUnlockChangesButton.Visibility = Visibility.Collapsed;
                        // Saving is offered only when the local file is not locked by another
                        // process.
                        if (!Utils.FileManager.IsFileLocked(new FileInfo(item.DataObject.Filepath)))
                        {
                            SaveChangesButton.Visibility = Visibility.Visible;
                        }

                        try
                        {
                            // A ProcessId of -1 means no process. For a process that has exited,
                            // GetProcessById throws, the exception is logged, and save-and-unlock
                            // stays collapsed.
                            if (item.DataObject.ProcessId != -1 && Process.GetProcessById(item.DataObject.ProcessId) != null)
                            {
                                SaveAndUnlockChangesButton.Visibility = Visibility.Visible;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Log(ex, true);
                        }
                    }
                    else
                    {
                        if (hasNoProcess)
                        {
                            // A process-less record in the EditingUploadToServer state turns the
                            // discard button into a cleanup action, and accept is hidden.
                            if (item.DataObject.Status == (int)OpenFileStatus.Status.EditingUploadToServer)
                            {
                                DiscardChangesButton.Content = "Cleanup";
                                DiscardChangesButton.ToolTip = "Remove file lock and delete any temporary files";
                                AcceptChangesButton.Visibility = Visibility.Hidden;
                                SaveAndUnlockChangesButton.Visibility = Visibility.Hidden;
                            }
                        }
                        else
                        {
                            // Restores the resource text, because an earlier selection may have
                            // changed the button to "Cleanup".
                            DiscardChangesButton.Content = ResourceStringManager.Instance.ResourceManager.GetString("DiscardChanges");
                            DiscardChangesButton.ToolTip = ResourceStringManager.Instance.ResourceManager.GetString("DiscardChangesAndUnlockFile");
                        }

                        // Hidden, unlike Collapsed, keeps the buttons' space in the layout.
                        SaveChangesButton.Visibility = Visibility.Hidden;
                        SaveAndUnlockChangesButton.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        /// <summary>
        /// Encrypts the file before upload.
        /// </summary>
        /// <param name="proxy">The proxy.</param>
        /// <param name="openFile">The open file.</param>
        /// <param name="cipherFilename">The cipher filename.</param>
        private RequestStatus EncryptFile(ref IEvviTia proxy, OpenFilesWindowItem openFile, out string cipherFilename)
        {
            // cipherFilename stays null unless encryption actually produces a file.
            cipherFilename = null;
            RequestStatus status = RequestStatus.OK;

            // When the user has no share key for the folder, the status stays OK, no message is
            // shown, and cipherFilename is null.
            FolderShareKey folderKey = proxy.GetFolderShareKeyOrNull(openFile.DataObject.FolderId, openFile.DataObject.UserId);
            if (folderKey != null)
            {
                try
                {
                    // The user's stored private key is decrypted with the session password. That
                    // key then RSA-decrypts the folder password, and the folder password encrypts
                    // the file.
                    string plainTextPrivateKey = SecurityContext.Instance.DecryptString(Application.Context.Instance.UserContext.User.PrivateKey, Application.Context.Instance.UserContext.Password);
                    string plainTextFolderPassword = SecurityContext.Instance.DecryptStringRSA(folderKey.Key, plainTextPrivateKey);

                    if (SecurityContext.Instance.EncryptFile(new Password(plainTextFolderPassword, true), openFile.DataObject.Filepath, out cipherFilename) != SecurityResponse.Type.Success)
                    {
                        status = RequestStatus.CouldNotEncryptFile;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex, true);
                    // Any exception in the key or encryption chain is logged and turned into
                    // CouldNotEncryptFile.
                    status = RequestStatus.CouldNotEncryptFile;
                }
            }

            // The message text depends on the status. An AccessDenied status names the server, and
            // CouldNotEncryptFile names the file.
            if (status != RequestStatus.OK)
            {
                string message = string.Empty;
                if (status == RequestStatus.AccessDenied)
                {
                    message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("UploadFileErrorNoAccess"), openFile.Filename, Application.Context.Instance.ProgramInfo.ServerName);
                }
                else if (status == RequestStatus.CouldNotEncryptFile)
                {
                    message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("SecureFileError"), openFile.Filename);
                }
                MessageBox.Show(message, ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Returns the status, so the caller can go on to upload only when it is OK.
            return status;
        }
    }
}
