/*
 * Runs a window that collects a new user's name, email, role and permissions and then creates that
 * user through the server. The constructor loads the project tree, gathers the permission
 * checkboxes into one list and selects the Contributor role, which fills those boxes from the
 * role's defaults. It also fills in a generated temporary password and rates it. The add button
 * validates the form, asks the job board for permission and then runs the creation inside a
 * progress dialog. That run checks for a duplicate email, adds the user, saves the access right,
 * grants folder access on a separate thread and can send an invitation email. The hasErrors flag
 * set inside that run, together with UserWasCreated and UserWasInvited, decides afterwards whether
 * the window closes.
 */
using Application;
using BusinessObjects;
using DataControllers;
using DataObjects.Model;
using DorriNor.Common;
using DorriNor.Controls.ProgressBars;
using DorriNor.Controls.ProjectTree;
using DorriNor.Controls.Toast;
using DorriNor.Help;
using DorriNor.MessageWindows;
using DalmeTro;
using GVSecurity;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ThinkSharp.FeatureTouring.Navigation;
using Utils;

namespace DorriNor.UserWindows
{
    /// <summary>
    /// Interaction logic for NewUserWindow.xaml
    /// </summary>
    public partial class NewUserWindow : Window
    {
        /// <summary>
        /// Holds the 24 permission checkboxes, filled by ConstructAccessControls during
        /// construction. BatchSelect loops over it, so it stays null until then.
        /// </summary>
        private List<CheckBox> _allAccess;
        private ProjectTreeController ProjectTreeController { get; set; }

        /// <summary>
        /// Set only by AddNewUser, after the server has accepted the invitation email.
        /// </summary>
        public bool UserWasInvited { get; set; }
        /// <summary>
        /// Set by AddNewUser to !sendEmail || UserWasInvited once the account is added. It stays
        /// false if the add fails or the invitation could not be sent.
        /// </summary>
        public bool UserWasCreated { get; set; }


        /// <summary>
        /// Must be assigned by whoever opens the window before a successful add. AddNewUser calls
        /// ShowSuccess on it without a null check.
        /// </summary>
        public ToastManager ToastManager { get; set; }
        public string DpiPath { get; set; }

        private bool CurrentlyTouringTheApp { get; set; }

        /// <summary>
        /// The order of steps matters. DpiPath must exist before the tree loads, and the checkbox
        /// list must exist before any batch selection runs.
        /// </summary>
        public NewUserWindow(bool touringTheApp = false)
        {
            // Set first: OnPasswordKey runs on Initialized, inside InitializeComponent.
            CurrentlyTouringTheApp = touringTheApp;
            InitializeComponent();

            // DpiAware works out the DPI path itself and does not use DpiPath.
            DpiAware();
            DpiPath = DPI.DpiAsPath(this);

            // The project tree
            ProjectTreeController = new ProjectTreeController(projectTree);
            // Uses the DPI path computed on the line above, so the two lines cannot be swapped.
            ProjectTreeController.LoadWithAccess(DpiPath);

            // Batch selection of access rights
            ConstructAccessControls();

            // Populate the list of regular user roles to choose from
            var userRoles = UserRoleType.RolesAsList();
            userRoleCombo.ItemsSource = userRoles;

            // Set the default selection to Regular
            var selected = (int)User.EUserRoles.Contributor;
            // Assigning SelectedItem raises userRoleCombo_SelectionChanged, which runs
            // ApplyUserRole. That is how the checkboxes get the Contributor defaults when the
            // window opens.
            userRoleCombo.SelectedItem = userRoles.Find(z => z.Type == selected);

            // The password box gets a generated value first, so the CheckPassword call that
            // follows rates that value rather than an empty box.
            CreateTemporaryPassword();
            CheckPassword();
        }

        private void SelectAllFoldersAccessButton_Click(object sender, RoutedEventArgs e)
        {
            BatchSelectFolderAccess(true);
        }

        private void SelectNoneFoldersAccessButton_Click(object sender, RoutedEventArgs e)
        {
            BatchSelectFolderAccess(false);
        }

        private void userRoleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selecteditem = userRoleCombo.SelectedItem as UserRoleType;
            ApplyUserRole(selecteditem);
        }

        private void helpButton_Click(object sender, RoutedEventArgs e)
        {
            ContextHelp.Show(ContextHelp.eFeature.NewUserAccount);
        }

        private void OnAddUserClick(object sender, RoutedEventArgs e)
        {
            AddNewUser();
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Wired to the window's Initialized event. During the tour it moves the tour on from the
        /// NewUserButton step.
        /// </summary>
        private void OnPasswordKey(object sender, EventArgs e)
        {
            CheckPassword();

            if (CurrentlyTouringTheApp)
            {
                // The tour moves on only when its current step is exactly "NewUserButton". Any
                // other step is left alone.
                FeatureTour.GetNavigator().IfCurrentStepEquals("NewUserButton").GoNext();
            }
        }

        /// <summary>
        /// Runs on both KeyDown and KeyUp, so the strength display updates as each key goes down
        /// and again as the edited text settles.
        /// </summary>
        private void passwordEdit_KeyDown(object sender, KeyEventArgs e)
        {
            CheckPassword();
        }

        private void passwordEdit_KeyUp(object sender, KeyEventArgs e)
        {
            CheckPassword();
        }

        private void selectAllButton_Click(object sender, RoutedEventArgs e)
        {
            var selecteditem = userRoleCombo.SelectedItem as UserRoleType;
            BatchSelect(true, selecteditem);
        }

        private void selectNoneButton_Click(object sender, RoutedEventArgs e)
        {
            var selecteditem = userRoleCombo.SelectedItem as UserRoleType;
            BatchSelect(false, selecteditem);
        }


        private void DpiAware()
        {
            var dpi = DPI.DpiAsPath(this);
            // The DPI segment is joined to the folder and file names with no separator added, so
            // whatever DpiAsPath returns sits directly in front of each file name.
            var path = "Resources/Images/common/16x16/" + dpi;

            selectNoneButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", path + "selectnone.png");
            selectAllButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", path + "selectall.png");
            PasswordInfoImage.Source = Resource.GetImageSourceFromResource("DorriNor", path + "help_white.png");
        }


        #region Password stuff

        private void CheckPassword()
        {
            // Comparing with true treats an unchecked or indeterminate box alike, so either one
            // falls back to the local strength check.
            if (LiveBreachCheckbox.IsChecked == true)
            {
                Common.Password.HaveIBeenPwned(passwordEdit, progressImage, passwordStrengthInfo, LiveBreachCheckbox, false);
            }
            else
            {
                Common.Password.PasswordStrength(passwordEdit, progressImage, passwordStrengthInfo);
            }
        }

        #endregion


        #region Users folder access control

        private void BatchSelectFolderAccess(bool selected)
        {
            ProjectTreeController.SelectAllFoldersForAccess(selected);
        }

        #endregion


        #region Access Rights

        /// <summary>
        /// Each box here has a matching flag in ApplyUserRole and GetSelectedAccessRights. A new
        /// permission box has to be added in all three places.
        /// </summary>
        private void ConstructAccessControls()
        {
            // All the access controls in a handy list
            _allAccess = new List<CheckBox>
            {
                canAddNewUserCheck,
                canEditUserCheck,
                canDeleteUserCheck,
                canViewDeletedFiles,
                canLockUserAccountCheck,
                canExpireUserPasswordCheck,
                canResetUserPasswordCheck,
                canViewReports,
                canChangeSettingsCheck,
                canChangeMasterKeyCheck,
                canAddFilesCheck,
                canRemoveFilesCheck,
                canAddFolders,
                canShredFilesCheck,
                canAddProjectFolder,
                canEditProjectFolder,
                canRemoveProjectFolder,
                canOpenFiles,
                canEditFiles,
                canDownloadFiles,
                canSendToCloud,
                canSendToDevice,
                canManageRepo,
                canManageDatabaseCheck
            };
        }

        #endregion



        /// <summary>
        /// Generate a temporary password.
        /// </summary>
        private void CreateTemporaryPassword()
        {
            // The default temporary password
            var temporaryPassword = SecurityContext.Instance.GenerateAESKey();

            // The new user record marks this password as temporary and flags that it must be
            // changed.
            passwordEdit.Text = temporaryPassword;
        }

        /// <summary>
        /// Add the new user to the DB
        /// </summary>
        private void AddNewUser()
        {
            // Only an exactly empty name is rejected; a name made only of spaces passes this
            // check.
            if (userNameEdit.Text == string.Empty)
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("EnterValidUserName"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);

                userNameEdit.Focus();
                return;
            }

            if (!Email.IsValidEmail(emailAddress.Text))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("PleaseEnterAValidEmail"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);

                emailAddress.Focus();
                return;
            }

            // When Validate returns false, AddNewUser ends here without showing a message of its
            // own.
            if (Common.Password.Validate(ref passwordEdit, ref passwordEdit))
            {
                var selecteditem = userRoleCombo.SelectedItem as UserRoleType;
                var username = userNameEdit.Text;
                var password = passwordEdit.Text;
                var usersEmail = emailAddress.Text;
                var hasErrors = false;
                // The permissions are read from the checkboxes now, on the calling thread, before
                // the progress dialog runs the creation.
                var access = GetSelectedAccessRights(selecteditem);
                // Reading Value on the bool? throws InvalidOperationException if the box is
                // indeterminate. The same holds for every IsChecked.Value read in
                // GetSelectedAccessRights.
                var sendEmail = autoSendEmailCheck.IsChecked.Value;

                // If the job board refuses an AddingNewUser job in the ProjectFolders zone,
                // nothing is created and the form is left as it is.
                if (!JobBoard.Instance.CanStartJob(new JobBoard.JobQuery { Type = JobBoard.JobType.AddingNewUser, Zone = JobBoard.JobZone.ProjectFolders }))
                {
                    return;
                }

                // The lambda writes to the captured hasErrors variable, and the code after Execute
                // reads it. An early return inside the lambda only leaves the lambda, not
                // AddNewUser.
                ProgressDialog.Execute(this, ResourceStringManager.Instance.ResourceManager.GetString("ProgressStatusTitleCreateUser"), () =>
                {
                    try
                    {
                        using (var svcFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                        {
                            var serverProxy = svcFactory.CreateChannel();
                            ProgressDialog.Current.Report(ResourceStringManager.Instance.ResourceManager.GetString("ProgressStatusTextCreateUser"));

                            // If no role is selected, the user falls back to Contributor.
                            // LastPasswordChangeTimestamp converts the current local time to a UTC
                            // file time.
                            var newUser = new User
                            {
                                UserRole = selecteditem != null ? selecteditem.Type : (int) User.EUserRoles.Contributor,
                                Name = username,
                                Password = password,
                                PasswordHint = String.Empty,
                                AccountLocked = false,
                                LoggedIn = false,
                                ShouldChangePassword = true,
                                TemporaryPasswordIssued = true,
                                ResetPassword = false,
                                Email = usersEmail,
                                ShouldValidateEmail = true,
                                UID = Guid.NewGuid().ToString(),
                                OnBoarded = false,
                                LastPasswordChangeTimestamp = DateTime.Now.ToFileTimeUtc(),
                                ShowKeyRotationMessages = true
                            };

                            // Only a user whose role grants the master key gets a copy of the
                            // current user's plaintext master key.
                            if (newUser.HasAccessToMasterKey())
                            {
                                var plainTextMasterKey = Context.Instance.UserContext.MasterKey.Plaintext;
                                newUser.MasterKey = plainTextMasterKey;
                            }

                            // Does the email already exist..
                            var existingUser = serverProxy.GetUserWithEmailOrNull(usersEmail);
                            // Returning here happens before AddUser, so no account is created.
                            // hasErrors being true keeps the window open afterwards.
                            if (existingUser != null)
                            {
                                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("UserWithThisEmailAddressAlreadyExists"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                hasErrors = true;
                                return;
                            }

                            // newUser is passed by ref, and its Id is read afterwards to tie the
                            // access right to the stored account.
                            var status = Context.Instance.UserContext.AddUser(ref newUser);
                            if (status == RequestStatus.OK)
                            {
                                access.UserId = newUser.Id;
                                serverProxy.AddUserAccessRight(access, Context.Instance.UserContext.CurrentUserName());

                                // A foreground thread keeps the process alive until the folder
                                // access has been written. Nothing waits for it, so the window can
                                // close while that work is still running.
                                new Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = false;
                                    // Take every accessitem tied to a role, and update the new user access for each and save..
                                    ProjectTreeController.AddFolderAccess(newUser);

                                }).Start();


                                // let's try and send the email?
                                if (sendEmail)
                                {
                                    // At this point the account and its access right already exist
                                    // on the server.
                                    ProgressDialog.Current.Report(ResourceStringManager.Instance.ResourceManager.GetString("ProgressStatusTextSendingInvitationEmail"));
                                    // If the invitation fails, the new account is deleted again, so
                                    // UserWasCreated stays false and the window stays open to try again.
                                    if (SendInvitationEmail(password, ref serverProxy, ref newUser))
                                    {
                                        UserWasInvited = true;
                                    }
                                    else
                                    {
                                        // The server is asked to delete the account that was just
                                        // added.
                                        var users = new List<User>() { newUser };
                                        List<User> deletedUsers;
                                        serverProxy.DeleteUsers(users, username, out deletedUsers);
                                    }
                                }

                                // Flag the fact that we actually created a new user, so we can close out if everything is done when we chose to send the email
                                UserWasCreated = !sendEmail || UserWasInvited;
                            }
                            else
                            {
                                hasErrors = true;

                                // AssetAlreadyExists is the one status with its own message; every
                                // other status that is not OK gets the generic failure message.
                                if (status == RequestStatus.AssetAlreadyExists)
                                {
                                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("DuplicateUserName"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                }
                                else
                                {
                                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("CouldNotCreateNewUser"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                }
                            }

                            ((System.ServiceModel.ICommunicationObject)serverProxy).Close();
                        }
                    }
                    catch (Exception e)
                    {
                        // Whatever went wrong is logged, and a GhostServiceException is thrown in
                        // its place, so callers never see the original exception.
                        Logger.Instance.Log(e);
                        throw new GhostServiceException();
                    }
                }, ProgressDialogSettings.WithSubLabel);

                if (!hasErrors)
                {
                    // Because UserWasCreated was set to !sendEmail || UserWasInvited, this holds
                    // exactly when UserWasCreated is true. For example, sendEmail true with the
                    // invite sent gives true and closes the window, while sendEmail false closes
                    // it directly.
                    if ((UserWasCreated && !sendEmail) || (UserWasCreated && sendEmail && UserWasInvited))
                    {
                        DialogResult = true;
                        ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"), ResourceStringManager.Instance.ResourceManager.GetString("UserHasBeenCreated"));
                        Close();
                    }

                    // Reached when an invitation was requested but not sent. DialogResult is not
                    // set, so the window stays open.
                    if (sendEmail && !UserWasInvited)
                    {
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("UserCreatedButInviteEmailFailed"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
            }
        }

        private bool SendInvitationEmail(string password, ref IEvviTia serverProxy, ref User user)
        {
            // The EmailWelcomeBody template receives six arguments in this order: {0} title, {1}
            // download link, {2} server name, {3} user name, {4} password and {5} home page link.
            var body = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("EmailWelcomeBody"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), Context.Instance.ProgramInfo.DownloadAppFromWebLink, Context.Instance.ProgramInfo.ServerName, user.Name, password, Context.Instance.ProgramInfo.HomePageLink);
            var subject = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("EmailWelcomeSubject"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));

            // The server's return value decides whether AddNewUser marks the user as invited or
            // deletes the account again.
            return serverProxy.SendEmail(user.Email, subject, body);
        }

        /// <summary>
        /// Selecting none unchecks every box but leaves IsEnabled as it is, so boxes the role
        /// allows stay editable.
        /// </summary>
        private void BatchSelect(bool selected, UserRoleType selecteditem)
        {
            // Checkboxes ONLY
            foreach (var check in _allAccess)
            {
                check.IsChecked = selected;
            }

            // After checking all boxes, ApplyUserRole sets each one back to the role's value. For
            // example, a role without CanAddUsers ends with that box unchecked and disabled, so
            // "select all" yields exactly the role's allowed set.
            if (selected)
            {
                // When we select all, we want to honor the user selected...
                ApplyUserRole(selecteditem, true);
            }
        }

        /// <summary>
        /// A permission the role denies is unchecked and locked. A permission it allows is checked
        /// and can still be unchecked by hand.
        /// </summary>
        private void EnableAndCheck(CheckBox checkBox, bool enable)
        {
            checkBox.IsChecked = enable;
            checkBox.IsEnabled = enable;
        }

        private void ApplyUserRole(UserRoleType selecteditem, bool selectAllAvailable = false)
        {
            // The role is read from the combo's current selection, so an item must be selected
            // when this runs. Each of the 24 boxes is then set from the matching role flag.
            var access = BOAccessRight.FromUserRole((User.EUserRoles)((userRoleCombo.SelectedItem as UserRoleType).Type));

            EnableAndCheck(canAddNewUserCheck, access.DataObject.CanAddUsers);
            EnableAndCheck(canEditUserCheck, access.DataObject.CanEditUsers);
            EnableAndCheck(canDeleteUserCheck, access.DataObject.CanDeleteUsers);

            EnableAndCheck(canChangeMasterKeyCheck, access.DataObject.CanChangeMasterKey);
            EnableAndCheck(canChangeSettingsCheck, access.DataObject.CanChangeSettings);

            EnableAndCheck(canExpireUserPasswordCheck, access.DataObject.CanExpireUserPassword);
            EnableAndCheck(canLockUserAccountCheck, access.DataObject.CanLockUserAccount);
            EnableAndCheck(canResetUserPasswordCheck, access.DataObject.CanResetUserPassword);

            EnableAndCheck(canEditFiles, access.DataObject.CanEditFiles);
            EnableAndCheck(canDownloadFiles, access.DataObject.CanDownloadFiles);
            EnableAndCheck(canAddFilesCheck, access.DataObject.CanAddFiles);
            EnableAndCheck(canRemoveFilesCheck, access.DataObject.CanRemoveFiles);
            EnableAndCheck(canShredFilesCheck, access.DataObject.CanDestroyFiles);
            EnableAndCheck(canViewReports, access.DataObject.CanViewReports);
            EnableAndCheck(canSendToCloud, access.DataObject.CanSendToCloud);
            EnableAndCheck(canSendToDevice, access.DataObject.CanSendToDevice);

            EnableAndCheck(canAddProjectFolder, access.DataObject.CanAddProjectFolder);
            EnableAndCheck(canEditProjectFolder, access.DataObject.CanEditProjectFolder);
            EnableAndCheck(canRemoveProjectFolder, access.DataObject.CanRemoveProjectFolder);
            EnableAndCheck(canAddFolders, access.DataObject.CanAddFolders);
            EnableAndCheck(canOpenFiles, access.DataObject.CanViewFiles);
            EnableAndCheck(canManageRepo, access.DataObject.CanManageRepo);
            EnableAndCheck(canManageDatabaseCheck, access.DataObject.CanManageDatabase);
            EnableAndCheck(canViewDeletedFiles, access.DataObject.CanViewDeletedFilesAndFolders);
    }


        /// <summary>
        /// Copies each checkbox into the field of the same meaning. canOpenFiles maps to
        /// CanViewFiles and canShredFilesCheck to CanDestroyFiles, and UserId is filled in later by
        /// AddNewUser.
        /// </summary>
        private AccessRight GetSelectedAccessRights(UserRoleType selecteditem)
        {
            return new AccessRight()
            {
                CanAddUsers = canAddNewUserCheck.IsChecked.Value,
                CanEditUsers = canEditUserCheck.IsChecked.Value,
                CanDeleteUsers = canDeleteUserCheck.IsChecked.Value,

                CanChangeMasterKey = canChangeMasterKeyCheck.IsChecked.Value,
                CanChangeSettings = canChangeSettingsCheck.IsChecked.Value,

                CanExpireUserPassword = canExpireUserPasswordCheck.IsChecked.Value,
                CanLockUserAccount = canLockUserAccountCheck.IsChecked.Value,
                CanResetUserPassword = canResetUserPasswordCheck.IsChecked.Value,

                CanEditFiles = canEditFiles.IsChecked.Value,
                CanDownloadFiles = canDownloadFiles.IsChecked.Value,
                CanAddFiles = canAddFilesCheck.IsChecked.Value,
                CanRemoveFiles = canRemoveFilesCheck.IsChecked.Value,
                CanDestroyFiles = canShredFilesCheck.IsChecked.Value,
                CanViewReports = canViewReports.IsChecked.Value,
                CanSendToCloud = canSendToCloud.IsChecked.Value,
                CanSendToDevice = canSendToDevice.IsChecked.Value,

                CanAddProjectFolder = canAddProjectFolder.IsChecked.Value,
                CanEditProjectFolder = canEditProjectFolder.IsChecked.Value,
                CanRemoveProjectFolder = canRemoveProjectFolder.IsChecked.Value,
                CanAddFolders = canAddFolders.IsChecked.Value,
                CanViewFiles = canOpenFiles.IsChecked.Value,
                CanViewDeletedFilesAndFolders = canViewDeletedFiles.IsChecked.Value,
                CanManageRepo = canManageRepo.IsChecked.Value,
                CanManageDatabase = canManageDatabaseCheck.IsChecked.Value
            };
        }

        private void Image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the help window modally, with this window as its owner, when the password info
            // image is right-clicked.
            new PasswordHelpWindow
            {
                Owner = this
            }.ShowDialog();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // CheckPassword picks its checker from LiveBreachCheckbox's current state, so toggling
            // the box switches the check right away.
            CheckPassword();
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
