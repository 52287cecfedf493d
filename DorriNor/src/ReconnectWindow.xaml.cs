/*
 * Lets the user regain access to an account with a master key: they enter a username and a master
 * key, either typed or filled in from a restored key file, and the unlock button checks both with
 * the server and then asks it to reset the account. Validation and the reset run inside a progress
 * dialog. Their outcome comes back through captured locals and is shown once the work returns. A
 * Busy flag covers that span and makes both the cancel and unlock buttons ignore clicks. On
 * success, Username and Password hold the new credentials and the dialog ends with a true result.
 */
using DalmeTro;
using System;
using System.Windows;

namespace DorriNor
{
    public partial class ReconnectWindow : Window
    {
        /// <summary>
        /// Set while the reset work runs and cleared once its result has been shown; cancel and
        /// unlock return at once while it is true.
        /// </summary>
        private bool Busy { get; set; }

        public ReconnectWindow()
        {
            InitializeComponent();
            Busy = false;
            PasswordHasBeenReset = false;

            // Both info texts are resource format strings, with the application's Title string
            // passed as the only format argument.
            PasswordRecoveryUserInfo.Text = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("PasswordRecoveryInfo"),
                                            ResourceStringManager.Instance.ResourceManager.GetString("Title"));
            noAccessEdit.Text = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("PasswordRecoveryNoMasterKeyInfo"),
                                    ResourceStringManager.Instance.ResourceManager.GetString("Title"));

            // Runs after PasswordHasBeenReset has just been set to false, so every control it
            // touches ends up Visible.
            ArangeWindowForState();
        }
        
        public bool PasswordHasBeenReset { get; set; } /* public so the call can tell if they successfully recovered */

        /// <summary>
        /// Set only after an OK reset, to the new password returned by the server; it stays null
        /// after any other result.
        /// </summary>
        public string Password { get; set; }

        public string Username { get; set; }
            

        /// <summary>
        /// With PasswordHasBeenReset every input, help and alternative-action control collapses.
        /// It runs only from the constructor, before any reset: a successful reset closes the
        /// window at once with DialogResult true, so the unlock button's reset branch is not reached.
        /// </summary>
        private void ArangeWindowForState()
        {
            // Collapsed hides a control and also frees its layout space; with the flag false, as
            // in the constructor, the result is Visible.
            Visibility visible = PasswordHasBeenReset ? Visibility.Collapsed : Visibility.Visible;

            PasswordRecoveryUserInfo.Visibility =
            headerLabel.Visibility =
            helpImage.Visibility =
            NoMasterKeyLabeel.Visibility =
            cancelButton.Visibility =
            RestoreKeyButton.Visibility =
            passwordHintButton.Visibility =
            usernameEdit.Visibility = 
            masterKeyEdit.Visibility = visible;
                        
            noAccessEdit.Visibility = visible;            
        }


        private void RestoreKeyButton_Click(object sender, RoutedEventArgs e)
        {
            BackupRestoreKeys.RestoreKeyfileWindow rk = new BackupRestoreKeys.RestoreKeyfileWindow();
            rk.Owner = this;
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as cancelled and leaves the master key box unchanged.
            if (rk.ShowDialog() == true)
            {                
                // The key from the restored key store's header replaces any typed text, and focus
                // moves to the box so the user can go straight on to unlock.
                masterKeyEdit.Text = rk.KeyStoreManager.KeyStore.Header.MasterKey;
                masterKeyEdit.Focus();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a reset is running, so the window cannot be closed in the middle of
            // the operation.
            if (Busy)
                return;

            Close();
        }

        /// <summary>
        /// Runs up to three checks in order and stops at the first that fails, showing one
        /// exclamation message: empty username, a hash shorter than 15 characters, then the
        /// server's MasterKeyIsValid. Only when all three pass is the user looked up, and a null
        /// user becomes an invalid-account message. Example: username "" gives the empty-details
        /// message, user stays null, and false is returned without any call to the server.
        /// </summary>
        private bool ValidateUserNameAndKey(ref IEvviTia serverProxy, string username, string masterKeyHash, out DataObjects.Model.User user)
        {
            bool validInput = true;
            user = null;

            if (username == string.Empty)
            {
                MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("PasswordRecoveryEmptyDetails"),
                                     ResourceStringManager.Instance.ResourceManager.GetString("Title")), 
                                     ResourceStringManager.Instance.ResourceManager.GetString("Title"), 
                                     MessageBoxButton.OK, MessageBoxImage.Exclamation);

                validInput = false;
            }
            else if (masterKeyHash.Length < 15)
            {
                // The length test applies to the hash string from PasswordHash, not to the typed
                // key, and a short hash gets the same message as a key the server rejects.
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("MasterKeyIsInvalid"),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);

                validInput = false;
            }
            else if (serverProxy.MasterKeyIsValid(masterKeyHash) == false)
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("MasterKeyIsInvalid"),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);

                validInput = false;
            }
            else 
                user = serverProxy.GetUserWithUsernameOrNull(username);

            // validInput guards this test because an earlier failure also leaves user null, and
            // without the guard a second message would follow.
            if (validInput && user == null)
            {
                // The format gets the typed username first and the Title string second.
                MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("PasswordRecoveryInvalidAccount"), 
                                username,
                                ResourceStringManager.Instance.ResourceManager.GetString("Title")),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"), 
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                validInput = false;
            }

            return validInput;
        }

        private void PasswordHintButton_Click(object sender, RoutedEventArgs e)
        {
            // This check runs before any server contact. It compares only with string.Empty.
            if (usernameEdit.Text == string.Empty)
            {
                MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("PasswordRecoveryEmptyDetails"),
                                 ResourceStringManager.Instance.ResourceManager.GetString("Title")),
                                 ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                 MessageBoxButton.OK, MessageBoxImage.Exclamation);
                usernameEdit.Focus();
                return;
            }

            try
            {
                // The using block disposes the factory even when the lookup throws, although the
                // explicit channel Close below is then skipped.
                using (var factory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia serverProxy = factory.CreateChannel();

                    DataObjects.Model.User user = serverProxy.GetUserWithUsernameOrNull(usernameEdit.Text);
                    if( user == null)
                    {
                        MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("PasswordRecoveryInvalidAccount"),
                                        usernameEdit.Text,
                                        ResourceStringManager.Instance.ResourceManager.GetString("Title")),                        
                                        ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    else if (user.PasswordHint == null || user.PasswordHint == string.Empty)
                    {
                        // Both a null hint and an empty hint end up here.
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("YouDoNotHaveAPasswordHint"),
                                        ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    else
                    {
                        MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("YourPasswordHintIs"), user.PasswordHint),
                                        ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }

                    ((System.ServiceModel.IClientChannel)serverProxy).Close();
                }                
            }
            catch (System.Exception ex)
            {
                // Any failure in the block, whether in the connection, the lookup or a message
                // box, is logged and then replaced by a GhostServiceException built without the
                // original exception.
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                throw new GhostServiceException();
            }         
        }

        private void MasterKeyUnlockButton_Click(object sender, RoutedEventArgs e)
        {

            if (Busy)
                return;

            if( PasswordHasBeenReset == true )
            {
                this.DialogResult = true;
                Close();    
            }
            else/* means we need to collect the username and masterkey */
            {
                Busy = true;
                // The inputs are read on this thread before Execute, so the work lambda uses local
                // copies and never reads the text boxes itself.
                string username = usernameEdit.Text;
                // The hashed form is used for validation, while the raw text in masterKeyPlaintext is what
                // ResetUserAccount receives.
                string masterKeyHash = GVSecurity.SecurityContext.Instance.PasswordHash(masterKeyEdit.Text);
                DataObjects.Model.User user = null;
                // Starts as Fail, so every path that never reaches ResetUserAccount ends as Fail.
                // user is filled through the out parameter of ValidateUserNameAndKey.
                DataControllers.RequestStatus passwordResetResult = DataControllers.RequestStatus.Fail;
                string masterKeyPlaintext = masterKeyEdit.Text;


                // The lambda writes to the captured locals user and passwordResetResult, and the
                // code after Execute reads them, so that code relies on the work having finished
                // when Execute returns.
                Controls.ProgressBars.ProgressDialog.Execute(this,
                                           ResourceStringManager.Instance.ResourceManager.GetString("UpdatingPasswordPleaseWaitMessage"),
                                           () =>
                                            {

                                                try
                                                {
                                                     // Each Report call updates the progress status text
                                                     // as the work moves through its steps: contacting
                                                     // the server, validating, then resetting.
                                                     Controls.ProgressBars.ProgressDialog.Current.Report(ResourceStringManager.Instance.ResourceManager.GetString("ProgressStatusTextContactingServer"));

                                                    using (var factory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                                                    {
                                                        IEvviTia serverProxy = factory.CreateChannel();

                                                        Controls.ProgressBars.ProgressDialog.Current.Report(ResourceStringManager.Instance.ResourceManager.GetString("ProgressStatusTextValidateData"));

                                                        // The same channel is used for validation and for
                                                        // the later reset, so the server is contacted
                                                        // through one connection per attempt.
                                                        if (ValidateUserNameAndKey(ref serverProxy, username, masterKeyHash, out user))
                                                        {
                                                            // The reset goes ahead only after the user confirms
                                                            // the e-mail address that the new password will be
                                                            // sent to. Answering No leaves passwordResetResult
                                                            // as Fail.
                                                            if (MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ResetAccountQuestion"),
                                                                                 user.Email),
                                                                                 ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                                                                 MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                                            {

                                                                Controls.ProgressBars.ProgressDialog.Current.Report(ResourceStringManager.Instance.ResourceManager.GetString("ProgressStatusTextResetPassword"));

                                                                string subject = ResourceStringManager.Instance.ResourceManager.GetString("EmailPasswordResetSubject");
                                                                string body = ResourceStringManager.Instance.ResourceManager.GetString("EmailPasswordResetBody");
                                                                string newPassword = null;

                                                                // The call receives the user that was found, the
                                                                // current user's name from the user context, the
                                                                // master key text as typed, and the localised e-mail
                                                                // subject and body. The new password comes back
                                                                // through the ref argument.
                                                                passwordResetResult = serverProxy.ResetUserAccount(user, Application.Context.Instance.UserContext.CurrentUserName(), masterKeyPlaintext, subject, body, ref newPassword);
                                                                if (passwordResetResult == DataControllers.RequestStatus.OK)
                                                                {
                                                                    // Only OK marks the reset. CouldNotSendEmail
                                                                    // leaves PasswordHasBeenReset false, so the window
                                                                    // stays in input mode.
                                                                    PasswordHasBeenReset = true;
                                                                    // These are set only together with the flag, so
                                                                    // after any result other than OK, Username and
                                                                    // Password keep their earlier values.
                                                                    Username = username;
                                                                    Password = newPassword;
                                                                }
                                                            }
                                                        }

                                                        ((System.ServiceModel.IClientChannel)serverProxy).Close();
                                                    }
                                                }
                                                catch (System.Exception ex)
                                                {
                                                    Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                                                    // As in the hint handler, the error is logged and a
                                                    // GhostServiceException is thrown in its place.
                                                    throw new GhostServiceException();
                                                }
                                            },
                                           Controls.ProgressBars.ProgressDialogSettings.WithSubLabel
                                        );

                // OK closes the window. CouldNotSendEmail means the password changed but the e-mail
                // failed, and the window stays open. Fail shows nothing more, because any
                // validation message was already shown inside the work.
                if (passwordResetResult == DataControllers.RequestStatus.OK)
                {
                    // user is non-null here, because OK can only be set after validation returned
                    // a user.
                    MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ManagerAccountPasswordSChangedAndSent"), user.Email),
                                     ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    // The logon window takes the username and new password from a true result.
                    DialogResult = true;
                }
                else if (passwordResetResult == DataControllers.RequestStatus.CouldNotSendEmail)
                {
                    // user is non-null here too, because CouldNotSendEmail can only come from
                    // ResetUserAccount, which runs only after a user was found.
                    MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ManagerAccountPasswordChangedEmailFail"),
                                     user.Email), ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                        MessageBoxButton.OK, MessageBoxImage.Hand);                    
                }
                // Reached on every path where Execute returns normally, and it makes cancel and
                // unlock respond again.
                Busy = false;
            }
        }
    }
}
