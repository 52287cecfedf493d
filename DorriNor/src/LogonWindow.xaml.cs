/*
 * Signs a user in to a chosen server and reports the outcome as the window's DialogResult. The
 * server combo is filled from ServerItemManager, and picking an entry stores it as the default.
 * Logon sets the server details on the shared Context, runs the user logon behind a progress
 * dialog, runs start-up checks on success and then branches on the returned status. Some outcomes
 * close the window; others open follow-up dialogs, such as a password change, e-mail validation or
 * a key-rotation prompt, which may call Logon again. Repeated bad credentials lead to a login
 * suspension.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataObjects.Model;
using DorriNor.UserWindows;
using DorriNor.Common;
using DalmeTro;
using EvviTia;
using DataControllers;
using Utils;
using BusinessObjects;
using Application;

namespace DorriNor
{
    public partial class LogonWindow : Window
    {
        /// <summary>
        /// Kept false while PopulateServer fills the combo, because setting ItemsSource and
        /// SelectedItem raises SelectionChanged and would otherwise write the default server back
        /// during the load.
        /// </summary>
        private bool ShouldUpdateServerSelection { get; set; }
        private ServerItemManager _serverManager = new ServerItemManager();
        /// <summary>
        /// Counts only logons that fall to the final invalid-credentials branch; nothing here
        /// resets it, so it grows for the life of this window.
        /// </summary>
        private int _numberOfLoginAttempts = 0;

        public LogonWindow()
        {
            InitializeComponent();

            // The combo is filled and the stored default selected before the window is shown.
            PopulateServer();
            DpiAware();
        }

        private void PopulateServer()
        {
            ShouldUpdateServerSelection = false;

            // Reloaded on every call, so after the server selection window closes the list shows
            // what is stored now.
            _serverManager.Load();

            List<ServerItemManager.ServerItem> serverItems = _serverManager.Projects;
            ServerListCombo.ItemsSource = serverItems;

            var defaultItem = _serverManager.DefaultItem;
            if (defaultItem != null)
            {
                // Matched by ServerComputerName; if no entry has that name, Find returns null and
                // the combo is left with no selection.
                ServerListCombo.SelectedItem = serverItems.Find(z => z.ServerComputerName == defaultItem.ServerComputerName);
            }

            ShouldUpdateServerSelection = true;
        }

        private void DpiAware()
        {
            string fullPath = DPI.DpiAsPath(this);
            string commonPath = "Resources/Images/common/16x16/" + fullPath;
            addServerIcon.Source = Resource.GetImageSourceFromResource("DorriNor", commonPath + "add.png");
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            Logon();
        }

        private void PasswordEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                Logon();
            }
        }

        private void UserNameEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // Shares the password box's handler, so Return in either field starts a logon.
            PasswordEdit_KeyDown(sender, e);
        }
        
        private void Label1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ReconnectWindow appbox = new ReconnectWindow();
                appbox.Owner = this;
                
                // Checked after the ReconnectWindow is built but before it is shown, so no dialog
                // opens when no server is selected.
                var item = ServerListCombo.SelectedItem as ServerItemManager.ServerItem;
                if (item == null)
                {
                    MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("AttemptToLogonToNullServer"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title")), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The selected server's details are set on the context before the reconnect dialog
                // is shown.
                Application.Context.Instance.SetDatabaseAndServerDetails(item.ServerComputerName, item.IpAddress);

                bool? result = appbox.ShowDialog();
                if (result == true)
                {
                    // A true result only fills the two credential fields; no logon is started
                    // here.
                    PasswordEdit.Password = appbox.Password;
                    UserNameEdit.Text = appbox.Username;
                }
            }
            catch
            {
            }
        }

        private void NewServerButton_Click(object sender, RoutedEventArgs e)
        {
            // Adding servers depends on the Servers entitlement; a status other than the three
            // handled here shows nothing.
            FunctionalEntitlement.Status status = FunctionalEntitlement.Instance.HasFunctionalEntitlement(FunctionalEntitlement.Area.Servers);
            if (status == FunctionalEntitlement.Status.OK)
            {
                // The window is dimmed while the modal server window is open and restored after it
                // closes.
                Opacity = 0.9;
                ServerSelectionWindow appbox = new ServerSelectionWindow();
                appbox.Owner = this;
                appbox.ShowDialog();
                Opacity = 1.0;

                // Re-reading the list picks up changes made in the server window and reselects the
                // stored default.
                PopulateServer();
            }
            else if (status == FunctionalEntitlement.Status.HigherEdition)
            {
                MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToFeatureUpgrade"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("WebSiteUpgrade")), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (status == FunctionalEntitlement.Status.NoAccess)
            {
                MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToFeature"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ServerListCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The null check covers a call made before the combo field is assigned; selections
            // made while the flag is false, during PopulateServer, are not saved.
            if (ServerListCombo != null && !String.IsNullOrEmpty(ServerListCombo.Text) && ShouldUpdateServerSelection)
            {
                var item = ServerListCombo.SelectedItem as ServerItemManager.ServerItem;
                if (item != null)
                {
                    _serverManager.SetDefaultServer(item.ServerComputerName);
                }
            }
        }

        /// <summary>
        /// This always closes the window. DialogResult is true only when signing in again with the
        /// new password from UserEditWindow succeeds and passes the start-up checks, which also load
        /// the licence claim.
        /// </summary>
        private void PasswordRefresh()
        {
            MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("PasswordNeedsToBeChanged"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title")), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);

            // The current password is stored on the user context before the edit window opens and
            // is passed to it as the old password.
            GVSecurity.Password oldPassword = new GVSecurity.Password(PasswordEdit.Password);
            Context.Instance.UserContext.Password = oldPassword;
            UserEditWindow userEditWindow = new UserEditWindow(UserNameEdit.Text, oldPassword, true);
            userEditWindow.Owner = this;
            bool? result = userEditWindow.ShowDialog();
            if (result == true)
            {
                // Signs in again with the new password, read from the edit window's own password
                // box, not from PasswordEdit.
                if(Context.Instance.UserContext.Logon(UserNameEdit.Text, new GVSecurity.Password(userEditWindow.passwordEdit.Password))== DataControllers.RequestStatus.OK)
                {
                    // The same checks as a plain logon; they also load the licence claim.
                    bool passed = StartupChecks();
                    if (!passed)
                        Context.Instance.UserContext.Logout();
                    this.DialogResult = passed;
                }
                else
                {
                    this.DialogResult = false;
                    MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("CouldNotUpdateUserPassword"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                this.DialogResult = false;
            }
            // Reached on every path, each of which has set DialogResult first.
            this.Close();
        }

        /// <summary>
        /// Opens the e-mail validation window with the entered credentials; on a true result the
        /// whole Logon runs again, so that second attempt decides whether this window closes.
        /// </summary>
        private void ValidateUsersEmailAddress()
        {
            EmailValidationWindow win = new EmailValidationWindow(UserNameEdit.Text, new GVSecurity.Password(PasswordEdit.Password));
            win.Owner = this;
            bool? result = win.ShowDialog();
            if (result == true)
            {
                Logon();
            }
        }

        private void RefreshPassword()
        { 
        }

        /// <summary>
        /// Returns false only when the context reports a missing repository folder and the user is
        /// not an administrator. An administrator is instead shown the repository root location
        /// from the server service, and the method returns true. Any other non-OK status also
        /// returns true.
        /// </summary>
        private bool StartupChecks()
        {
            bool returnValue = true;

            DataControllers.RequestStatus reqstatus = Context.Instance.StartUpChecks();
            if (reqstatus != DataControllers.RequestStatus.OK)
            {
                if (reqstatus == DataControllers.RequestStatus.RepositoryFolderDoesNotExist)
                {
                    bool userIsAdmin = Context.Instance.UserContext.User.IsAdministrator();
                    Logger.Instance.Error("Could not find GV Repo", true);

                    string location = string.Empty;
                    if (userIsAdmin)
                    {
                        try
                        {
                            // Get the service information
                            using (ChannelFactory<IEvviTia> cf = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                            {
                                IEvviTia service = cf.CreateChannel();
                                location = service.GetRepoLocationRoot();
                                MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("RepositoryNotFoundManagerInfo"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), location, Context.Instance.ProgramInfo.ServerName), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                                ((IClientChannel)service).Close();
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Instance.Log(ex, true);
                            // The exception is logged, then replaced by GhostServiceException;
                            // Logon and PasswordRefresh do not catch it, but when Logon runs from
                            // HandleLogonWhilstKeyRotation, that method's catch takes it.
                            throw new GhostServiceException();
                        }
                    }
                    else
                    {
                        MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("RepositoryNotFoundError"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), Context.Instance.ProgramInfo.ServerName), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        returnValue = false;
                    }
                }
            }
            return returnValue;
        }

        private void Logon()
        {
            // While CanLogin is false the attempt is refused before the server details are
            // touched; the message is formatted with RemainingSuspensionPeriod.
            if (!Context.Instance.UserContext.CanLogin())
            {
                MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("TooManayPasswordAttempts"), Context.Instance.UserContext.RemainingSuspensionPeriod()), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var item = ServerListCombo.SelectedItem as ServerItemManager.ServerItem;
            if (item == null)
            {
                MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("AttemptToLogonToNullServer"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title")), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            string serverComputerName = item.ServerComputerName;
            // Server details are set on the shared context before the logon request is made.
            Context.Instance.SetDatabaseAndServerDetails(serverComputerName, item.IpAddress);

            // Fail stays the result if the delegate never assigns it. It then falls through
            // to the final branch and counts as a failed attempt.
            DataControllers.RequestStatus logonResult = RequestStatus.Fail;

            string username = UserNameEdit.Text;
            // Only the password is trimmed, and only here: the password refresh, e-mail validation
            // and key rotation paths read PasswordEdit.Password untrimmed.
            string password = PasswordEdit.Password.Trim();


            // The lambda writes its status into the captured logonResult, which the branches below
            // read after Execute returns.
            DorriNor.Controls.ProgressBars.ProgressDialog.Execute(this,
                DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("ConnectingToServer"),
                () => { logonResult = Context.Instance.UserContext.Logon(username, new GVSecurity.Password(password)); });

            // An accepted logon that fails the start-up checks is undone: the session is logged
            // out and the window closes with false.
            if (logonResult == RequestStatus.OK && !StartupChecks())
            {
                Context.Instance.UserContext.Logout();
                DialogResult = false; 
                Close();
                return;
            }

            // OK accepts the sign-in; the two later OK branches are never reached.
            if (logonResult == DataControllers.RequestStatus.OK)
            {
                DialogResult = true;
                Close();
            }
            else if (logonResult == DataControllers.RequestStatus.OK)
            {
                DialogResult = true;
                Close();
            }
            else if (logonResult == DataControllers.RequestStatus.PasswordRefresh)
            {
                PasswordRefresh();
            }
            else if (logonResult == DataControllers.RequestStatus.OK)
            {
                DialogResult = true;
                Close();
            }
            else if (logonResult == DataControllers.RequestStatus.AccessDenied)
            { 
                MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("NoLogonPrivilage"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                // Setting DialogResult to false closes the dialog, so access-denied and
                // deactivated accounts end this window; most of the remaining branches set no
                // DialogResult and leave it open for another try.
                DialogResult = false; 
            }
            else if (logonResult == DataControllers.RequestStatus.AccountDeactivated)
            {
                MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("AccountDeactivatedContactAdmin"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false;
            }
            else if (logonResult == DataControllers.RequestStatus.Lime_TrialExpiredException || logonResult == DataControllers.RequestStatus.Lime_InvalidProductKeyException || logonResult == DataControllers.RequestStatus.Lime_NotActivatedException)
            {
                // The three licensing statuses are passed by enum name, for example
                // "Lime_TrialExpiredException", for ServiceError to show.
                MessageWindows.ServiceError.ShowMessage(this, (logonResult.ToString()));
            }
            else if (logonResult == DataControllers.RequestStatus.ServerBusyRotatingKeys)
            {
                HandleLogonWhilstKeyRotation();
            }
            else if (logonResult == DataControllers.RequestStatus.DatabaseBusy)
            {
                MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("DatabaseBusyMessage"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title")), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (logonResult == DataControllers.RequestStatus.ServerVersionIsHigher)
            {
                // A version mismatch opens the matching update window, client or server; the logon
                // window stays open after either one closes.
                MessageWindows.UpdateClientWindow win = new MessageWindows.UpdateClientWindow();
                win.Owner = this;
                win.ShowDialog();
            }
            else if (logonResult == DataControllers.RequestStatus.ServerVersionIsLower)
            {
                MessageWindows.UpdateServerWindow win = new MessageWindows.UpdateServerWindow();
                win.Owner = this;
                win.ShowDialog();
            }
            else if (logonResult == DataControllers.RequestStatus.AssetDoesNotExist)
            {
                MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("DatabaseFileIsMissing"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), Context.Instance.ProgramInfo.ServerName), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (logonResult == DataControllers.RequestStatus.ValidateEmailRequired)
            {
                ValidateUsersEmailAddress();
            }
            else
            {
                // With MaxLoginAttempts at 3, the first three failures only warn; the fourth makes
                // the count 4, which is greater than 3, and suspends logins. Each later failure in
                // this window calls SuspendLogins again, because the count is never reset.
                _numberOfLoginAttempts = _numberOfLoginAttempts + 1;
                MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("UsernameOrPasswordInvalid"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                PasswordEdit.Focus();
                PasswordEdit.SelectAll();
                if (_numberOfLoginAttempts > Context.Instance.ProgramInfo.MaxLoginAttempts)
                {
                    Context.Instance.UserContext.SuspendLogins();
                }
            }

        }

       
       

        /// <summary>
        /// Looks up the user with the entered credentials to decide who may clear the key-rotation
        /// state. An administrator who answers Yes sets the server status back to OK through the
        /// service, and Logon then runs again inside the channel's using block. If anything in that
        /// block throws, the nested Logon included, the failure is logged and reported.
        /// Non-administrators, and credentials that return no user, only see the busy message.
        /// </summary>
        private void HandleLogonWhilstKeyRotation()
        {            
            var userName = this.UserNameEdit.Text;
            var password = this.PasswordEdit.Password;
            // The combo's display text, not the selected item's computer name, fills the messages
            // below.
            var serverName = this.ServerListCombo.Text;
            User user = null;
            Context.Instance.UserContext.GetUser(userName, new GVSecurity.Password(password), out user);

            var notAdminMessage = string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("ServerBusyRotatingKeysMessage"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), serverName);

            if (user != null)
            {
                if (user.IsAdministrator())
                { 
                    bool userChoice = (MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("ServerBusyRotatingKeysManagerMessage"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), serverName), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes) ? true : false;
                    if (userChoice)
                    {
                        try
                        {
                            // Get the service information
                            using (ChannelFactory<IEvviTia> cf = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                            {
                                IEvviTia service = cf.CreateChannel();
                                service.SetServerStatus(ApplicationInfo.ServerStatus.OK);
                                MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("ServerStatusWasUpdated"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                                Logon();
                                ((IClientChannel)service).Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Log(ex, true);
                            MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("ServerStatusUpdateFailed"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                else
                {
                    MessageBox.Show(notAdminMessage, DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            else
            {
                MessageBox.Show(notAdminMessage, DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
