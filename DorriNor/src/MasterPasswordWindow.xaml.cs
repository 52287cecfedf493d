/*
 * Lets a user replace the master key, then re-encrypt project folder keys and files under it, with
 * a background worker doing the work while this window shows progress. On open, a separate thread
 * counts users, folders and files on the server to size the progress total, and the update button
 * is refused while that count is marked busy. After the user confirms, a job is posted to the job
 * board and the window shrinks to a progress panel. The worker first re-wraps the master key for
 * users and folder keys, and only on success gives each keyed folder a new key and re-encrypts its
 * files. Progress counters are plain fields that the worker writes and UpdateProgress reads;
 * failures gather in ReportedErrors and are shown once the worker completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows;
using System.Windows.Input;
using Application;
using DataControllers;
using DataObjects.Model;
using DorriNor.Common;
using DorriNor.Controls;
using DorriNor.Help;
using DorriNor.MessageWindows;
using DorriNor.Model;
using DalmeTro;
using EvviTia;
using GVSecurity;
using ThinkSharp.FeatureTouring.Navigation;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Password = GVSecurity.Password;
using TextBox = System.Windows.Controls.TextBox;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for MasterPasswordWindow.xaml
    /// </summary>
    public partial class MasterPasswordWindow
    {
        /// <summary>
        /// Total number of progress steps, used as the divisor in UpdateProgress: users plus one,
        /// plus two per folder, plus every file, as counted by CollectProgressFigures.
        /// </summary>
        private int CurrentOverallProgressValue
        {
            get; set;
        }

        /// <summary>
        /// Whole-number percentage pushed to the OverallProgress bar, rounded from
        /// OverallProgressValue over CurrentOverallProgressValue.
        /// </summary>
        private int OverallProgressPrecent
        {
            get; set;
        }

        /// <summary>
        /// Steps completed so far. It is raised once per user and per folder in the first pass, and
        /// once per folder and per file in the second pass.
        /// </summary>
        private int OverallProgressValue
        {
            get; set;
        }

        /// <summary>
        /// Twice the folder count, because each folder costs one step when its key is re-wrapped
        /// and one when it is rotated.
        /// </summary>
        private int NumberOfFoldersToChange
        {
            get; set;
        }

        private int NumberOfFilesToChange
        {
            get; set;
        }

        private string CurrentFileLabel
        {
            get; set;
        }

        private string CurrentWorkItemLabel
        {
            get; set;
        }

        /// <summary>
        /// Size of the current folder's file list. It sets the maximum of the per-folder bar, and
        /// RotateFilesForFolder resets it for each folder.
        /// </summary>
        private int NumberOfFilesInCurrentFolder
        {
            get; set;
        }

        private int CurrentFileInCurrentFolder
        {
            get; set;
        }

        /// <summary>
        /// Key typed or generated in masterPaswordBox. It is rebuilt from the box when a new key is
        /// generated and again when the update is confirmed.
        /// </summary>
        private Password NewMasterPassword
        {
            get; set;
        }

        /// <summary>
        /// Key currently in use, taken from the read-only field filled in the constructor. The
        /// first pass uses it to decrypt existing folder keys, and a rollback uses it to restore
        /// the manager settings hash.
        /// </summary>
        private Password OldMasterPassword
        {
            get; set;
        }

        /// <summary>
        /// Owner's Top position, saved before the owner is moved off screen for the progress view
        /// and restored when the worker completes.
        /// </summary>
        private double ParentWindowTopPosition
        {
            get; set;
        }

        /// <summary>
        /// Messages added when a folder's files could not all be rotated. A non-empty list makes
        /// the completion handler show an issue report.
        /// </summary>
        private List<string> ReportedErrors = new List<string>();
        /// <summary>
        /// Set while CollectProgressFigures runs. The update button refuses to start while it is
        /// true, so the progress total is complete before any work is counted against it.
        /// </summary>
        private bool BusyCollectingData { get; set; }
        private bool CurrentlyTouringTheApp { get; set; }

        public MasterPasswordWindow(bool touringTheApp = false)
        {
            // Set first: Window_Initialized runs inside InitializeComponent.
            CurrentlyTouringTheApp = touringTheApp;
            InitializeComponent();

            Loaded += (sender, e) =>
                      {
                          MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                      };

            // The old key field shows the plaintext of the master key currently held in the user
            // context. A fresh AES key is proposed as the new one, and its strength is checked at
            // once so the update button state matches.
            oldMasterPasswordEdit.Text = Context.Instance.UserContext.MasterKey.Plaintext;
            masterPaswordBox.Text = SecurityContext.Instance.GenerateAESKey();
            CheckPassword();

            // Retrieve list of users from the data store
            new System.Threading.Thread(() => CollectProgressFigures()).Start();
            NewMasterPassword = new Password(masterPaswordBox.Text);
            OldMasterPassword = new Password(oldMasterPasswordEdit.Text);
            DPI();
            // Shows the entry layout at 736 by 390. This has to run before the single-user check
            // below, because it makes ForceUsersToUpdatePasswordsCheck visible again.
            UpdateWindowBasedOnState(false);
            if (Context.Instance.LicenceClaim.IsSingleUserEdition())
            {
                ForceUsersToUpdatePasswordsCheck.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Switches between two layouts. With true, the entry controls are hidden and the progress
        /// controls are shown; with false, the reverse. Owner must be set before this is called
        /// with true, because Owner's position and taskbar entry are changed.
        /// </summary>
        private void UpdateWindowBasedOnState(bool shouldStartProcess)
        {
            ProgressTitleLabel.Visibility = shouldStartProcess
                ? Visibility.Visible
                : Visibility.Collapsed;

            OverallProgress.Visibility = shouldStartProcess
                ? Visibility.Visible
                : Visibility.Collapsed;

            ProgressTitleLabel.Visibility = shouldStartProcess
                ? Visibility.Visible
                : Visibility.Collapsed;

            CurrentFolderProgressLabel.Visibility = shouldStartProcess
                ? Visibility.Visible
                : Visibility.Collapsed;

            CurrentFileProgressLabel.Visibility = shouldStartProcess
                ? Visibility.Visible
                : Visibility.Collapsed;

            OverallFileProgressBar.Visibility = shouldStartProcess
                ? Visibility.Visible
                : Visibility.Collapsed;

            MinimiseButton.Visibility = shouldStartProcess
                ? Visibility.Visible
                : Visibility.Collapsed;

            ButtonBarStackPanel.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            masterPaswordBox.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            label8.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            oldMasterPasswordEdit.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            PasswordRectangle.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            oldMasterPasswordLabel.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            label1.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            ForceUsersToUpdatePasswordsCheck.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            PwnedGroup.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            MasterKetStrengthGrid.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            RotateKeyImage.Visibility = shouldStartProcess
                ? Visibility.Collapsed
                : Visibility.Visible;

            // In progress mode the owner is parked at Top 9000 and dropped from the taskbar, after
            // its position has been saved. This window becomes a borderless 596.463 by 219.762
            // panel in the bottom-right corner of the work area; with a work area right edge of
            // 1920, Left becomes 1920 - 596.463 = 1323.537.
            if (shouldStartProcess)
            {
                ParentWindowTopPosition = Owner.Top;
                Owner.Top = 9000;
                Owner.ShowInTaskbar = false;
                Height = 219.762;
                Width = 596.463;

                WindowStyle = WindowStyle.None;
                var screenWorkingArea = SystemParameters.WorkArea;
                Left = screenWorkingArea.Right - Width;
                Top = screenWorkingArea.Bottom - Height;
                ShowInTaskbar = true;
            }
            else
            {
                Height = 390;
                Width = 736;
            }
        }

        /// <summary>
        /// Runs on the UI thread through the worker's ProgressChanged event and copies the shared
        /// counters onto the controls. Example: 7 steps done of 21 gives 100*7/21 = 33.33, rounded
        /// to 33.
        /// </summary>
        private void UpdateProgress()
        {
            OverallProgressPrecent = (int) Math.Round((double) (100*OverallProgressValue)/CurrentOverallProgressValue);
            OverallProgress.Value = OverallProgressPrecent;
            CurrentFileProgressLabel.Content = CurrentFileLabel;
            OverallFileProgressBar.Value = CurrentFileInCurrentFolder;
            OverallFileProgressBar.Maximum = NumberOfFilesInCurrentFolder;
            CurrentFolderProgressLabel.Content = CurrentWorkItemLabel;
        }

        /// <summary>
        /// Sizes the progress total before any rotation starts. Example: 4 users, 3 folders and 10
        /// files give 4+1 = 5, then 5 + 10 + 6 = 21. On any exception the error is logged and the
        /// busy flag is cleared anyway, so the update button is not blocked for good.
        /// </summary>
        private void CollectProgressFigures()
        {
            try
            {
                BusyCollectingData = true;
                // Which users are listed depends on whether the current user is a manager, so the
                // user part of the total follows that role.
                var availableUsers = Context.Instance.UserContext.GetAllUsers(Context.Instance.UserContext.User.IsManager());
                CurrentOverallProgressValue = availableUsers.Count + 1; // User count plus one extra for the MPW table

                using (var serviceChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var proxy = serviceChannelFactory.CreateChannel();
                    var folders = proxy.GetAllProjectFolders(false);

                    NumberOfFoldersToChange = folders.Count * 2; // for each folder we need to change the folder key, then change all of its files
                    NumberOfFilesToChange = 0;

                    // Need to act on this to get correct progress for file changes
                    foreach (var folder in folders)
                    {
                        // A folder with no file list (null) adds nothing to the file count.
                        var files = proxy.GetAllFilesForFolder(folder.ID, Context.Instance.UserContext.User.Name, false);
                        if (files != null)
                        {
                            NumberOfFilesToChange += files.Count;
                        }
                    }

                    CurrentOverallProgressValue += NumberOfFilesToChange + NumberOfFoldersToChange;
                    ((IClientChannel) proxy).Close(); // There seems to be an issue when using clear instead of close causing issues on the server after killing channel
                }

                BusyCollectingData = false;
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                BusyCollectingData = false;
            }
        }

        /// <summary>
        /// Raised from within InitializeComponent. During a guided tour it advances the tour past
        /// the step that opened this window.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            if (CurrentlyTouringTheApp)
            {
                FeatureTour.GetNavigator().IfCurrentStepEquals("ChangeMasterPasswordButton")
                    .GoNext();
            }
        }

        /// <summary>
        /// Chooses the image variants for the current DPI by inserting the DPI folder segment into
        /// the resource paths for the 32x32 key image and the 16x16 help image.
        /// </summary>
        private void DPI()
        {
            string dpiPath = Common.DPI.DpiAsPath(this);
            string imagepath = "/Resources/Images/common/32x32/" + dpiPath;

            RotateKeyImage.Source = Common.Resource.GetImageSourceFromResource("DorriNor", imagepath + "rotatekeySmall.png");
            PasswordInfoImage.Source = Common.Resource.GetImageSourceFromResource("DorriNor", "/Resources/Images/common/16x16/" + dpiPath + "help_white.png");
        }

        /// <summary>
        /// Replaces the proposed key with a freshly generated AES key and re-runs the strength
        /// check, which also decides whether the update button is enabled.
        /// </summary>
        private void NewPasswordButton_Click(object sender, RoutedEventArgs e)
        {            
            masterPaswordBox.Text = SecurityContext.Instance.GenerateAESKey();
            NewMasterPassword = new Password(masterPaswordBox.Text);
            CheckPassword();
        }

        /// <summary>
        /// During a tour, the tour moves on only if its current step is the close-window step. The
        /// window closes in either case.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentlyTouringTheApp)
            {
                FeatureTour.GetNavigator().IfCurrentStepEquals("CloseKeyRotationWindow")
                    .GoNext();
            }
            Close();
        }

        /// <summary>
        /// Runs four gates in order before any change is made: counting must be finished, the job
        /// board must allow a master key rotation in the project folders zone, the new key is read
        /// from the box, and the user must answer Yes. Declining or being blocked leaves everything
        /// untouched.
        /// </summary>
        private void UpdateMasterPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            if (BusyCollectingData)
            {
                // We need to wait for the mpw data to be collected so users don't get out of sync

                MessageBox.Show(
                    string.Format(
                        ResourceStringManager.Instance.ResourceManager.GetString("BusyCollectingEncKeyData"),
                        ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (!JobBoard.Instance.CanStartJob(new JobBoard.JobQuery() { Type = JobBoard.JobType.RotatingMasterPassword, Zone = JobBoard.JobZone.ProjectFolders}))
            {
                return;
            }

            NewMasterPassword = new Password(masterPaswordBox.Text);

            var result =
                MessageBox.Show(
                    string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ChangeMasterPasswordAndFolderKeysQuestion"),
                        ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The job is posted as program-exclusive and is removed only at the end of the
            // completion handler.
            var job = JobBoard.Instance.Post(new JobBoard.Job() { Type = JobBoard.JobType.RotatingMasterPassword, IsProgramExclusive = true, Zone = JobBoard.JobZone.ProjectFolders });
            

            UpdateWindowBasedOnState(true);
            // The checkbox is read here on the UI thread, because DoWork runs on a pool thread
            // that cannot touch WPF controls.
            bool shouldForceUserPasswordChange = ForceUsersToUpdatePasswordsCheck.IsChecked == true;

            var worker = new BackgroundWorker() { WorkerReportsProgress = true };
            // ReportProgress(0) is only a signal. The percentage argument is ignored, and
            // UpdateProgress reads the shared counters instead.
            worker.DoWork += (s, ee) =>
            {
                var bw = s as BackgroundWorker;
                RotateKeys(ref bw, shouldForceUserPasswordChange);
            };

            worker.ProgressChanged += (s, ew) =>
            {
                UpdateProgress();
            };

            // After the work ends, any folder failures are reported, the user is offered a key
            // backup, and the owner's position and taskbar entry are restored. Then this window
            // closes and the job is released.
            worker.RunWorkerCompleted += (s, ee) =>
            {

                if (ReportedErrors.Count > 0)
                {
                    new IssueReportWindow(ReportedErrors, ResourceStringManager.Instance.ResourceManager.GetString("NotAllEncrypionKeysWereRotated"), ResourceStringManager.Instance.ResourceManager.GetString("NotAllEncryptionKeysRotatedHelp"))
                        { Owner = Owner }.ShowDialog();
                }
                // Offer to back those keys up

                if (MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("MasterPasswordChanged"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    new BackupKeysWindow(false) { Owner = Owner }.ShowDialog();
                }

                Owner.Top = ParentWindowTopPosition;
                Owner.ShowInTaskbar = true;
                Visibility = Visibility.Collapsed;
                Close();
                JobBoard.Instance.Remove(job);
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs the two passes in order. Folder and file keys are rotated only when the master key
        /// update returned OK, so access denial or a failed commit stops the whole rotation.
        /// </summary>
        private void RotateKeys(ref BackgroundWorker worker, bool shouldForceUserPasswordChange)
        {
            if (UpdateMasterEncryptionPassword(ref worker) == RequestStatus.OK)
            {
                RotateFolderKeysAndRequestUserPasswordReset(ref worker, NewMasterPassword, shouldForceUserPasswordChange);
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            ContextHelp.Show(ContextHelp.eFeature.MasterPasswordHelp);
        }

        /// <summary>
        /// First pass. It checks that the current user may rotate keys, stores the new key's hash
        /// in the manager settings, re-encrypts the new key with RSA for each user who holds it,
        /// and re-wraps each folder key from the old master key to the new one. Folders are
        /// committed first and users only if that commit succeeded; any other outcome leaves status
        /// as Fail and starts the rollback. Exceptions are logged and rethrown as
        /// GhostServiceException.
        /// </summary>
        public RequestStatus UpdateMasterEncryptionPassword(ref BackgroundWorker worker)
        {
            try
            {
                using (var serviceChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var proxy = serviceChannelFactory.CreateChannel();

                    if (!proxy.CanRotateKeys(Context.Instance.UserContext.User.Name, Context.Instance.UserContext.Password.ToPBKDF2_String()))
                    {
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToKeyRotation"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                            MessageBoxImage.Stop);
                        return RequestStatus.AccessDenied;
                    }

                    var status = RequestStatus.Fail;
                    var userRollbackCache = new List<User>();
                    var folderRollbackCache = new List<FolderItem>();

                    // Update the MPW
                    if (!UpdateManagerSettings(ref proxy, NewMasterPassword))
                    {
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("CouldNotUpdateMasterPassword"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                            MessageBoxImage.Stop);
                        return RequestStatus.Fail;
                    }

                    // Update all users who have their RSA encrypted MPW available
                    var availableUsers = Context.Instance.UserContext.GetAllUsers(true);
                    // The current user is added to the list, so their own stored master key is
                    // re-encrypted with the rest.
                    availableUsers.Add(Context.Instance.UserContext.User);
                    var usersToUpdate = new List<User>();

                    foreach (var user in availableUsers)
                    {
                        // Only users with master key access and an existing encrypted copy are
                        // changed; the others still count one progress step each.
                        if (user.HasAccessToMasterKey() && !string.IsNullOrEmpty(user.MasterKey))
                        {
                            userRollbackCache.Add(user);
                            user.MasterKey =
                                SecurityContext.Instance.EncryptStringRSA(NewMasterPassword.Plaintext, user.PublicKey);
                            lock (usersToUpdate)
                            {
                                usersToUpdate.Add(user);
                            }

                            // The in-memory current user receives the same new value, so the
                            // session context matches what is about to be sent to the server.
                            if (user.Id == Context.Instance.UserContext.User.Id)
                            {
                                Context.Instance.UserContext.User.MasterKey = user.MasterKey;
                            }
                        }

                        CurrentWorkItemLabel = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("UpdatingUser"), user.Name);
                        OverallProgressValue++;
                        worker.ReportProgress(0);
                    }

                    // Update all folders that are not using user-specific encryption
                    var folders = proxy.GetAllProjectFolders(false);
                    var foldersToUpdate = new List<FolderItem>();

                    foreach (var folder in folders)
                    {
                        // Folders with no folder key are skipped. A key that fails to decrypt with
                        // the old master key (null) is left as it is and not sent.
                        if (!string.IsNullOrEmpty(folder.FolderKey))
                        {
                            var currentFolderKey = SecurityContext.Instance.DecryptString(folder.FolderKey,
                                OldMasterPassword);
                            if (currentFolderKey != null)
                            {
                                folderRollbackCache.Add(folder);
                                folder.FolderKey = SecurityContext.Instance.EncryptString(currentFolderKey, NewMasterPassword);
                                lock (foldersToUpdate)
                                {
                                    foldersToUpdate.Add(folder);
                                }
                            }
                        }

                        CurrentWorkItemLabel = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("UpdatingFolder"), folder.Name);
                        OverallProgressValue++;
                        worker.ReportProgress(0);
                    }

                    //Commit changes to the server
                    if (proxy.UpdateProjectFoldersKey(foldersToUpdate, Context.Instance.UserContext.User.Name) ==
                        RequestStatus.OK)
                    {
                        status = proxy.UpdateUsers(ref usersToUpdate, Context.Instance.UserContext.CurrentUserName());
                        Context.Instance.UserContext.RefreshMasterKey(); // Refresh global cached value with new key
                        Context.Instance.UserContext.RefreshUser(ref proxy);

                        var mpw = Context.Instance.UserContext.MasterKey;

                        foreach (var folder in foldersToUpdate)
                        {
                            proxy.AddFolderEvent(new FolderHistory()
                            {
                                EventType = FolderHistory.FolderHistoryEventType.FolderKeyChanged,
                                FolderName = folder.Name,
                                User = Context.Instance.UserContext.CurrentUserName(),
                                ClientComputer = Environment.MachineName,
                                FolderId = folder.ID,
                                Notes = ResourceStringManager.Instance.ResourceManager.GetString("FolderKeyRotated")
                            });
                        }
                    }

                    // If committing failed, the manager settings hash is set back to the old
                    // password and the folder and user lists gathered in the loops are sent to the
                    // server again.
                    if (status != RequestStatus.OK)
                    {
                        // Something went wrong, roll back to previous state
                        UpdateManagerSettings(ref proxy, OldMasterPassword);
                        proxy.UpdateProjectFoldersKey(folderRollbackCache, Context.Instance.UserContext.User.Name);
                        proxy.UpdateUsers(ref userRollbackCache, Context.Instance.UserContext.CurrentUserName());
                    }

                    ((IClientChannel) proxy).Close(); // There seems to be an issue when using clear instead of close causing issues on the server after killing channel
                    return status;
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                throw new GhostServiceException();
            }
        }

        /// <summary>
        /// Replaces the master key hash in the server's manager settings. It returns false when
        /// there are no settings or the save does not return OK, and the caller treats false as a
        /// failed update.
        /// </summary>
        private bool UpdateManagerSettings(ref IEvviTia proxy, Password newMasterPassword)
        {
            var settings = proxy.GetManagerSettingsOrNull();
            if (settings != null)
            {
                settings.MasterKeyHash = SecurityContext.Instance.PasswordHash(newMasterPassword.Plaintext);

                if (proxy.AddOrUpdateManagerSettings(settings) == RequestStatus.OK)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Second pass, with the server marked as rotating keys for its duration. Each keyed
        /// folder's current key is decrypted with the new master key, because the first pass has
        /// just stored it under that key. A new AES key is generated and the files are rotated to
        /// it, and only if every file succeeded are the share keys and the folder key saved.
        /// Otherwise the folder keeps its old key and an error is recorded.
        /// </summary>
        private RequestStatus RotateFolderKeysAndRequestUserPasswordReset(ref BackgroundWorker worker, Password newMasterPassword, bool shouldForceUserPasswordChange)
        {
            try
            {
                using (var serviceChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var proxy = serviceChannelFactory.CreateChannel();

                    proxy.SetServerStatus(ApplicationInfo.ServerStatus.RotatingKeys);
                    var overallRotationStatus = RequestStatus.OK;
                    // Get each project folder and its files
                    var folders = proxy.GetAllProjectFolders(false);
                    foreach (var folder in folders)
                    {
                        if (!string.IsNullOrEmpty(folder.FolderKey))
                        {
                            CurrentWorkItemLabel = string.Format(
                                ResourceStringManager.Instance.ResourceManager.GetString("ChangingFolderKeyProgress"),
                                folder.Name);
                            var currentFolderKey = SecurityContext.Instance.DecryptString(folder.FolderKey, newMasterPassword);
                            var newFolderKey = SecurityContext.Instance.GenerateAESKey();
                            var files = proxy.GetAllFilesForFolder(folder.ID, Context.Instance.UserContext.User.Name, false);

                            var rotationStatus = RotateFilesForFolder(ref worker, ref proxy, folder, currentFolderKey, newFolderKey,
                                newMasterPassword, ref files);

                            if (rotationStatus == RequestStatus.OK)
                            {
                                UpdateFolderShareKeys(ref proxy, newFolderKey, folder.ID);
                                folder.FolderKey = SecurityContext.Instance.EncryptString(newFolderKey, newMasterPassword);
                                proxy.UpdateProjectFolderKey(folder, Context.Instance.UserContext.User.Name);
                            }
                            else
                            {
                                overallRotationStatus = RequestStatus.Fail;
                                ReportedErrors.Add(String.Format(ResourceStringManager.Instance.ResourceManager.GetString("FolderKeyRoationFailedWithFileFailure"), folder.Name));
                            }
                        }

                        // Each folder counts one step here whether it was rotated, skipped or
                        // failed, matching the second half of the doubled folder count.
                        OverallProgressValue++;
                        worker.ReportProgress(0);
                    }

                    proxy.SetServerStatus(ApplicationInfo.ServerStatus.OK);
                    // The forced password change is requested whenever the box was ticked, even if
                    // some folders failed. The rotation date and history entry are written only
                    // when every folder succeeded.
                    if (shouldForceUserPasswordChange)
                    {
                        proxy.ForceAllUsersToUpdatePassword(Context.Instance.UserContext.User.Name,
                            Context.Instance.UserContext.User.Password);
                    }

                    if (overallRotationStatus == RequestStatus.OK)
                    {
                        proxy.SetlastRotationDate();

                        proxy.AddUserHistoryEvent(new UserHistory()
                        {
                            ClientComputer = Environment.MachineName,
                            EventType = UserHistory.UserHistoryEventType.RotatedMasterKeys,
                            UserId = Context.Instance.UserContext.User.Id
                        }); // Central history log
                    }

                    ((IClientChannel) proxy).Close(); // There seems to be an issue when using clear instead of close causing issues on the server after killing channel

                    return overallRotationStatus;


                }
            }
            catch (Exception e)
            {
                Utils.Logger.Instance.Log(e);
                return RequestStatus.Fail;
            }
        }

        /// <summary>
        /// Re-encrypts a folder's files one by one and stops at the first failure. The server then
        /// destroys all rotated copies for the folder's relative source, or promotes them to live
        /// if none failed. With an empty list no file is touched, the copies are promoted, and OK
        /// is returned.
        /// </summary>
        private RequestStatus RotateFilesForFolder(ref BackgroundWorker worker, ref IEvviTia proxyServer, FolderItem folder, string currentFolderKey, string newFolderKey, Password newMasterPassword, ref List<FileItem> files)
        {
            var fileController = new FileController();

            NumberOfFilesInCurrentFolder = files.Count;
            CurrentFileInCurrentFolder = 0;
            var anyFileFailedToEncrypt = false;

            foreach(var file in files)
            {
                // Progress is stepped before each change, so a file that fails still counts as one
                // step.
                StepFileProgress(ref worker, file.Filename);
                var rotationStatus = fileController.ChangeFilePassword(ref proxyServer, folder, file, currentFolderKey, newFolderKey,
                    newMasterPassword);

                // We should abort early if we're already experiencing failures
                if (rotationStatus != RequestStatus.OK)
                {
                    anyFileFailedToEncrypt = true;
                    break;
                }
            }

            // Whether the rotated copies are saved back to live, or destroyed, depends on this flag
            if (anyFileFailedToEncrypt)
            {
                proxyServer.DestroyRotatedFiles(folder.RelativeSource);
            }
            else
            {
                proxyServer.PromoteRotatedFilesToLive(folder.RelativeSource);
            }

            return !anyFileFailedToEncrypt ? RequestStatus.OK : RequestStatus.Fail;
        }

        /// <summary>
        /// Advances both the per-folder counter and the overall counter by one, then signals the UI
        /// to redraw.
        /// </summary>
        private void StepFileProgress(ref BackgroundWorker worker, string filename)
        {
            CurrentFileInCurrentFolder++;
            CurrentFileLabel = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ChangingFileKeyProgress"), filename);
            OverallProgressValue++;
            worker.ReportProgress(0);
        }

        /// <summary>
        /// Re-encrypts the new folder key with RSA under each share holder's public key. Share keys
        /// whose user cannot be found are left out of the update, and the rest are sent to the
        /// server in one call.
        /// </summary>
        private RequestStatus UpdateFolderShareKeys(ref IEvviTia proxyServer, string newFolderKey, int folderId)
        {
            var folderShareKeys = proxyServer.GetFolderShareKeysForFolder(folderId);
            var userShareKeys = new List<FolderShareKey>();
            foreach(var folderShareKey in folderShareKeys)
            {
                var user = proxyServer.GetUserOrNull(folderShareKey.User);
                if (user != null)
                {
                    folderShareKey.Key = SecurityContext.Instance.EncryptStringRSA(newFolderKey, user.PublicKey);
                    userShareKeys.Add(folderShareKey);
                }
            }

            return proxyServer.UpdateUserShareKeys(userShareKeys);
        }

        /// <summary>
        /// Minimises the compact progress panel; the minimise button is shown only in progress
        /// mode.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// The check runs on both key down and key up, so the strength display follows each
        /// keystroke.
        /// </summary>
        private void MasterPaswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            CheckPassword();
        }

        private void MasterPaswordBox_KeyUp(object sender, KeyEventArgs e)
        {
            CheckPassword();
        }

        private void PasswordInfoImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            new PasswordHelpWindow(){Owner = this}.ShowDialog();
        }

        private void LiveBreachCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            CheckPassword();
        }

        /// <summary>
        /// Enables the update button only when the new key passes the master key strength check. If
        /// live breach checking is ticked, the key is also checked against the Have I Been Pwned
        /// service, using the same image and info controls.
        /// </summary>
        private void CheckPassword()
        {
            updateMasterPasswordButton.IsEnabled = Common.Password.MasterKeyStrength(masterPaswordBox, MasterKeyProgressImage,
                MasterKeyPasswordStrengthInfo);

            if (LiveBreachCheckbox.IsChecked == true)
            {
                Common.Password.HaveIBeenPwned(masterPaswordBox, MasterKeyProgressImage, MasterKeyPasswordStrengthInfo, LiveBreachCheckbox, true);
            }
        }

        private void LiveBreachCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
