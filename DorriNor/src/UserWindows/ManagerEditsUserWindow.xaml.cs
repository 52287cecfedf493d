/*
 * Lets a manager edit another user's name, email, role, permission check boxes and per-folder
 * access, and reactivate a deactivated account. The constructor fills the form in order: it sets
 * the DPI image path, loads the folder tree with the user's access, builds the list of check
 * boxes, selects the role and then loads the stored rights from the server. Role changes reset the
 * check boxes to the role's defaults, and the select-all and select-none buttons work on the same
 * list. On update, the user record is saved first, and only when that returns OK are the access
 * rights and folder access saved and the window closed. Each server call opens its own channel
 * factory, closes the channel and disposes the factory.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DataObjects.Model;
using DataControllers;
using DorriNor.Common;
using DorriNor.Properties;
using GVSecurity;
using EvviTia;
using Utils;
using DalmeTro;
using System.ServiceModel;
using DorriNor.Controls.ProjectTree;

namespace DorriNor.UserWindows
{
    public partial class ManagerEditsUserWindow
    {
        #region Properties

        /// <summary>
        /// The user being edited; OnUpdateUserClick changes its name, email, role and master key in
        /// place before sending it.
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// Shows the success message after an update; it must be set before the update button is
        /// used, because OnUpdateUserClick calls it without a null check.
        /// </summary>
        public Controls.Toast.ToastManager ToastManager { get; set; }

        /// <summary>
        /// All 24 permission check boxes, used by BatchSelectAccessRights; it stays null until
        /// ConstructAccessControls runs.
        /// </summary>
        List<CheckBox> _allAccess;
        /// <summary>
        /// Owns the folder tree: it loads folder access in the constructor, selects or clears all
        /// folders, and saves folder access after a successful update.
        /// </summary>
        private ProjectTreeController ProjectTreeController { get; set; }

        #region DPI
        /// <summary>
        /// Set by DpiAware and used both for icon paths and for
        /// ProjectTreeController.LoadWithAccess, so DpiAware must run before the tree is loaded.
        /// </summary>
        public string DpiPath { get; set; }
        #endregion
        #endregion

        #region ctor

        /// <summary>
        /// The constructor's order matters: DpiPath must exist before the tree loads, and
        /// SetupAccess runs after the role is selected. If UserRoleCombo_SelectionChanged is
        /// attached to the combo, selecting the role runs ApplyUserRole, which sets the role
        /// defaults, and SetupAccess then overwrites the checked state with the stored rights. The
        /// enabled state still comes from the role.
        /// </summary>
        public ManagerEditsUserWindow(User user)
        {
            InitializeComponent();
            User = user;
            userNameEdit.Text = User.Name;
            emailEdit.Text = User.Email;

            DpiAware();

            ProjectTreeController = new ProjectTreeController(projectTree);
            // Loads the tree with the folder access held by this user's Id.
            ProjectTreeController.LoadWithAccess(DpiPath, User.Id);

            //Create collection of checkboxes
            ConstructAccessControls();

            //User Role combo
            var roles = UserRoleType.RolesAsList();
            // Role options are matched by Type, not by reference, because RolesAsList returns new
            // instances. If no entry has the user's role, Find returns null and nothing is
            // selected.
            userRoleCombo.ItemsSource = roles;
            var selected = user.UserRole;
            userRoleCombo.SelectedItem = roles.Find(z => z.Type == selected);

            //Show that the user is deactivated if they are.
            SetupAccess();

            // The reactivate button appears only for deactivated users, and ActivateButton_Click
            // hides it again after a successful reactivation.
            ActivateButton.Visibility = user.Deactivated ? Visibility.Visible : Visibility.Collapsed;

            if (user.Deactivated)
            {
                //Notify that the user is deactivated as well.
                MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("UserIsDeactivatedMessage"), ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            }

        }
        #endregion

        #region Ui
        #endregion

        #region General UI Role Defaults
        /// <summary>
        /// Maps the selected role to its default rights and applies each one with EnableAndCheck. A
        /// right the role lacks is left unchecked and disabled, so the manager cannot grant it. For
        /// example, if the role has CanAddUsers false, canAddNewUserCheck ends up unchecked and
        /// greyed out.
        /// </summary>
        private void ApplyUserRole(bool selectAllAvailable = false)
        {
            var role = BusinessObjects.BOAccessRight.FromUserRole((User.EUserRoles)(userRoleCombo.SelectedItem as UserRoleType).Type);

            //User Controls
            EnableAndCheck(canAddNewUserCheck, role.DataObject.CanAddUsers);
            EnableAndCheck(canEditUserCheck, role.DataObject.CanEditUsers);
            EnableAndCheck(canDeleteUserCheck, role.DataObject.CanDeleteUsers);
            EnableAndCheck(canChangeMasterKeyCheck, role.DataObject.CanChangeMasterKey);
            EnableAndCheck(canChangeSettingsCheck, role.DataObject.CanChangeSettings);
            EnableAndCheck(canExpireUserPasswordCheck, role.DataObject.CanExpireUserPassword);
            EnableAndCheck(canLockUserAccountCheck, role.DataObject.CanLockUserAccount);
            EnableAndCheck(canResetUserPasswordCheck, role.DataObject.CanResetUserPassword);

            //File Controls
            EnableAndCheck(canEditFiles, role.DataObject.CanEditFiles);
            EnableAndCheck(canDownloadFiles, role.DataObject.CanDownloadFiles);
            EnableAndCheck(canAddFilesCheck, role.DataObject.CanAddFiles);
            EnableAndCheck(canRemoveFilesCheck, role.DataObject.CanRemoveFiles);
            EnableAndCheck(canShredFilesCheck, role.DataObject.CanDestroyFiles);
            EnableAndCheck(canViewReports, role.DataObject.CanViewReports);
            EnableAndCheck(canSendToCloud, role.DataObject.CanSendToCloud);
            EnableAndCheck(canSendToDevice, role.DataObject.CanSendToDevice);

            EnableAndCheck(canAddProjectFolder, role.DataObject.CanAddProjectFolder);
            EnableAndCheck(canEditProjectFolder, role.DataObject.CanEditProjectFolder);
            EnableAndCheck(canRemoveProjectFolder, role.DataObject.CanRemoveProjectFolder);
            EnableAndCheck(canAddFolders, role.DataObject.CanAddFolders);
            EnableAndCheck(canOpenFiles, role.DataObject.CanViewFiles);
            EnableAndCheck(canManageRepo, role.DataObject.CanManageRepo);
            EnableAndCheck(canManageDatabaseCheck, role.DataObject.CanManageDatabase);
            EnableAndCheck(canViewDeletedFiles, role.DataObject.CanViewDeletedFilesAndFolders);
        }

        /// <summary>
        /// Sets the checked and enabled states from the same flag. A right the role allows starts
        /// ticked but can still be unticked, and a right it denies is forced off.
        /// </summary>
        private void EnableAndCheck(CheckBox checkBox, bool enable)
        {
            checkBox.IsChecked = enable;
            checkBox.IsEnabled = enable;
        }

        /// <summary>
        /// Must contain the same 24 check boxes that ApplyUserRole, GetSelectedAccessRights and
        /// SetupAccess handle. A box left out here is skipped by select-all and select-none.
        /// </summary>
        private void ConstructAccessControls()
        {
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

        #region Access Rights Ui
        /// <summary>
        /// Reads every permission check box into an AccessRight; OnUpdateUserClick sets UserId
        /// afterwards. IsChecked.Value requires each box to hold true or false, not the
        /// indeterminate null.
        /// </summary>
        private AccessRight GetSelectedAccessRights()
        {
            return new AccessRight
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

        /// <summary>
        /// Fetches the user's stored rights from the server and copies them onto the check boxes.
        /// Only the checked state changes, so boxes disabled by the role stay disabled. If the
        /// server returns null, the boxes keep the values they already had.
        /// </summary>
        private void SetupAccess()
        {
            try
            {
                using (var connection = EvviTia.EvviTia.GetServerChannelFactory("00:01:00","00:01:00"))                    
                {
                    var channel = connection.CreateChannel();
                    var userAccessRight = channel.GetUserAccessRight(User);

                    if (userAccessRight != null)
                    {
                        canEditUserCheck.IsChecked = userAccessRight.CanEditUsers;
                        canAddNewUserCheck.IsChecked = userAccessRight.CanAddUsers;
                        canDeleteUserCheck.IsChecked = userAccessRight.CanDeleteUsers;
                        canResetUserPasswordCheck.IsChecked = userAccessRight.CanResetUserPassword;
                        canLockUserAccountCheck.IsChecked = userAccessRight.CanLockUserAccount;
                        canExpireUserPasswordCheck.IsChecked = userAccessRight.CanExpireUserPassword;
                        canChangeMasterKeyCheck.IsChecked = userAccessRight.CanChangeMasterKey;
                        canChangeSettingsCheck.IsChecked = userAccessRight.CanChangeSettings;
                        canEditFiles.IsChecked = userAccessRight.CanEditFiles;
                        canDownloadFiles.IsChecked = userAccessRight.CanDownloadFiles;
                        canAddFilesCheck.IsChecked = userAccessRight.CanAddFiles;
                        canRemoveFilesCheck.IsChecked = userAccessRight.CanRemoveFiles;
                        canShredFilesCheck.IsChecked = userAccessRight.CanDestroyFiles;
                        canViewReports.IsChecked = userAccessRight.CanViewReports;
                        canSendToCloud.IsChecked = userAccessRight.CanSendToCloud;
                        canSendToDevice.IsChecked = userAccessRight.CanSendToDevice;

                        canAddProjectFolder.IsChecked = userAccessRight.CanAddProjectFolder;
                        canEditProjectFolder.IsChecked = userAccessRight.CanEditProjectFolder;
                        canRemoveProjectFolder.IsChecked = userAccessRight.CanRemoveProjectFolder;
                        canOpenFiles.IsChecked = userAccessRight.CanViewFiles;
                        canAddFolders.IsChecked = userAccessRight.CanAddFolders;
                        canViewDeletedFiles.IsChecked = userAccessRight.CanViewDeletedFilesAndFolders;

                        canManageRepo.IsChecked = userAccessRight.CanManageRepo;
                        canManageDatabaseCheck.IsChecked = userAccessRight.CanManageDatabase;
                    }

                    ((IClientChannel)channel).Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                // Any failure, including a failure to connect, is logged and replaced with
                // GhostServiceException, which propagates out of the constructor.
                throw new GhostServiceException();
            }
        }

        /// <summary>
        /// Select-none clears every box but leaves the enabled states unchanged. Select-all checks
        /// every box and then runs ApplyUserRole, so the result matches the role defaults. For
        /// example, a box the role denies is checked for a moment and then cleared again.
        /// </summary>
        private void BatchSelectAccessRights(bool selected)
        {
            foreach (var all in _allAccess)
            {
                all.IsChecked = selected;
            }
            if (selected)
            {
                ApplyUserRole(true);
            }
        }

        private void BatchSelectFolderAccess(bool selected)
        {
            // Folder selection is handled entirely by the tree controller; it is only sent to the
            // server in OnUpdateUserClick.
            ProjectTreeController.SelectAllFoldersForAccess(selected);
        }
        #endregion

        #region DPI Aware
        private void DpiAware()
        {
            // DpiAsPath returns a path segment that is placed between the base folder and each
            // file name. For example, the select-all icon loads from
            // "Resources/Images/common/16x16/" + DpiPath + "selectall.png" in the DorriNor
            // assembly.
            DpiPath = DPI.DpiAsPath(this);

            string path = "Resources/Images/common/16x16/" + DpiPath;
            selectNoneButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", path + "selectnone.png");
            selectAllButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", path + "selectall.png");
        }
        #endregion

        #region Commands
        #endregion

        #region Events
        private void VerifyPasswordEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            UserNameEdit_KeyDown(null, null);
        }

        /// <summary>
        /// Pressing Return in the name box submits the form the same way as clicking update; the
        /// null sender and arguments are not read by OnUpdateUserClick.
        /// </summary>
        private void UserNameEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                OnUpdateUserClick(null, null);
            }
        }
        #endregion

        #region Window Events
        private void Window_Initialized(object sender, EventArgs e)
        {
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Checks the name and email first, then asks for confirmation if the name is changing. If
        /// the manager declines, nothing is sent to the server. If the user update does not return
        /// OK, only a message is shown, and the rights and folder access are not saved.
        /// </summary>
        private void OnUpdateUserClick(object sender, RoutedEventArgs e)
        {

            // Only an exactly empty name is rejected; a name of spaces passes this check.
            if (userNameEdit.Text == string.Empty)
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("EnterValidUserName"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                userNameEdit.Focus();
                return;
            }

            if (!Email.IsValidEmail(emailEdit.Text))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("PleaseEnterAValidEmail"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation );
                emailEdit.Focus();
                return;
            }

            // Stays true unless the manager declines the credential-change prompt below.
            bool updateUser = true;

            if (User.Name != userNameEdit.Text)
            {
                //Name is changing so the credentials have changed.
                //User must re-log-in with the new credentials.
                if (MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("ChangeUserCredentialsWarning"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    updateUser = false;
                }
            }

            // The new email is written to User and ShouldValidateEmail is set whether or not
            // updateUser stays true.
            if (User.Email != emailEdit.Text)
            {
                //Change
                User.Email = emailEdit.Text;
                // Flags the changed address for validation by whatever reads ShouldValidateEmail.
                User.ShouldValidateEmail = true;
            }

            if (updateUser)
            {
                try
                {
                    using (var connection = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        var channel = connection.CreateChannel();
                        // The password is read before User is changed and passed to UpdateUser.
                        var currentPassword = User.Password;
                        var userRoleTypes = userRoleCombo.SelectedItem as UserRoleType;
                        User.Name = userNameEdit.Text;
                        // If no role is selected, the user's existing role is kept.
                        User.UserRole = userRoleTypes != null ? userRoleTypes.Type : User.UserRole;

                        //Assignment of master key is here because it doesn't rely on registry anywhere, the DL layer should handle where the key gets stored, its stored in the DB for now.
                        if (!(User.HasAccessToMasterKey()))
                        {
                            //Ensure no master key is saved.
                            User.MasterKey = null;
                        }
                        else if (string.IsNullOrEmpty(User.MasterKey))
                        {
                            //Added permission to have a master key
                            //Empty string indicates that a master key needs to be created

                            //Create a new key
                            User.MasterKey = Application.Context.Instance.UserContext.MasterKey.Plaintext;

                            //Encrypt the new key
                            Application.Context.Instance.UserContext.SecureMasterKey(User);
                        }

                        // The access rights and folder access are saved only after the user record
                        // update returns OK, and they use the same channel.
                        if (Application.Context.Instance.UserContext.UpdateUser(ref channel, User, new GVSecurity.Password(currentPassword)) == RequestStatus.OK)
                        {
                            var accessRights = GetSelectedAccessRights();
                            // GetSelectedAccessRights does not set UserId, so it is set here to
                            // point the rights at the edited user.
                            accessRights.UserId = User.Id;
                            channel.UpdateAccessRight(accessRights, Application.Context.Instance.UserContext.CurrentUserName());

                            // In WPF, setting DialogResult closes the window and requires it to
                            // have been opened with ShowDialog. The folder update and toast below
                            // still run in this handler.
                            DialogResult = true;

                            ProjectTreeController.UpdateFolderAccess(ref channel, User);
                            ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"), ResourceStringManager.Instance.ResourceManager.GetString("UserHasBeenUpdated"));
                            Close();
                        }
                        else
                        {
                            MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("CouldNotUpdateUser"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }

                        ((IClientChannel)channel).Close();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex);
                    // Errors during the save are logged and rethrown as GhostServiceException, as
                    // in SetupAccess.
                    throw new GhostServiceException();
                }
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the context help entry for this window.
            Help.ContextHelp.Show(Help.ContextHelp.eFeature.ManagerEditUserWindow);
        }

        //Batch select/deselect check boxes
        private void selectAllButton_Click(object sender, RoutedEventArgs e)
        {
            BatchSelectAccessRights(true);
        }
        private void SelectNoneButton_Click(object sender, RoutedEventArgs e)
        {
            BatchSelectAccessRights(false);
        }

        private void SelectAllFoldersAccessButton_Click(object sender, RoutedEventArgs e)
        {
            BatchSelectFolderAccess(true);
        }

        private void SelectNoneFoldersAccessButton_Click(object sender, RoutedEventArgs e)
        {
            BatchSelectFolderAccess(false);
        }

        /// <summary>
        /// Every role change resets all permission boxes to the new role's defaults, which discards
        /// manual edits made under the previous role.
        /// </summary>
        private void UserRoleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyUserRole();
        }

        /// <summary>
        /// Reactivates the user only if the licence claim allows another user for the current
        /// count. The record is fetched fresh by Id, and Deactivated and Notes are cleared before
        /// it is saved. If no user has that Id, nothing is changed and no message is shown.
        /// </summary>
        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var connection = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var channel = connection.CreateChannel();

                    // The licence check uses the server's user count; GetNumberofUsers takes false
                    // as shown.
                    if(Application.Context.Instance.LicenceClaim.CanAddUser(channel.GetNumberofUsers(false)))
                    {
                        var newUser = channel.GetUserOrNull(User.Id);

                        if (newUser != null)
                        {
                            newUser.Deactivated = false;
                            newUser.Notes = string.Empty;

                            if (channel.UpdateUser(newUser, Application.Context.Instance.UserContext.CurrentUserName()) == RequestStatus.OK)
                            {
                                //Log the users reactivation.
                                var history = new UserHistory() { ClientComputer = System.Environment.MachineName, EventType = UserHistory.UserHistoryEventType.Reactivated, UserId = Application.Context.Instance.UserContext.User.Id, User = Application.Context.Instance.UserContext.CurrentUserName(), Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ReactivatedUser"), newUser.Name) };
                                // Two history entries are written: this one under the acting
                                // user's Id, with a note naming the reactivated user, and the next
                                // one under the reactivated user's Id.
                                channel.AddUserHistoryEvent(history);
                                channel.AddUserHistoryEvent(new UserHistory() { ClientComputer = System.Environment.MachineName, EventType = UserHistory.UserHistoryEventType.Reactivated, UserId = newUser.Id, User = Application.Context.Instance.UserContext.CurrentUserName() });

                                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("SuccessfullyDeactivated"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);

                                // Hiding the button stops a second reactivation from this window.
                                ActivateButton.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ErrorDeactivatingUser"), ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            }
                        }
                    }
                    else
                    {
                        //Can't add more users so don't reactivate.
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("CannotDeactivateUserExceeded"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }

                    

                    ((IClientChannel)channel).Close();
                }
            }
            catch (Exception ex)
            {
                // Unlike SetupAccess and OnUpdateUserClick, this handler only logs the exception
                // and does not rethrow, so the window stays open.
                Logger.Instance.Log(ex);
            }
        }
        #endregion
    }
}
