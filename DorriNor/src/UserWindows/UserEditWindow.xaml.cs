/*
 * A dialog for editing a user's email address, password hint and password, then saving the changes
 * to the server. One constructor loads a named user with a given password and runs in
 * forced-refresh mode. The other edits the signed-in user from the application context and fills
 * both password boxes with the current password. UpdateUserButton_Click checks the inputs, changes
 * User, puts User into the context, and sends it to the server inside a progress dialog. On
 * success it reloads the user, stores the new password in the context and closes with DialogResult
 * true.
 */
using DataObjects.Model;
using GVSecurity;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using DorriNor.Common;

namespace DorriNor.UserWindows
{
    public partial class UserEditWindow : System.Windows.Window
    {
        /// <summary>
        /// This is the user being edited. The update handler changes it in place before sending it,
        /// so the constructors must set it before SetupWindow or DPI read it.
        /// </summary>
        public User User { get; set; }
        /// <summary>
        /// This is set only by the first constructor. It switches the password labels, rejects
        /// reusing the current password, and asks for confirmation on close.
        /// </summary>
        public Boolean ForcedRefresh { get; set; }

        /// <summary>
        /// Opens the dialog for a named user after loading that user with the given password. If
        /// the lookup fails, the dialog result is set to false and the window closes as soon as it
        /// has loaded.
        /// </summary>
        public UserEditWindow(String userName, GVSecurity.Password userPassword, Boolean forceRefresh = false)
        {
            this.InitializeComponent();
            // This must be set before SetupWindow runs, because SetupWindow reads it to choose the
            // labels.
            this.ForcedRefresh = forceRefresh;

            User _user;
            DataControllers.RequestStatus result = Application.Context.Instance.UserContext.GetUser(userName, userPassword, out _user);
            if (result == DataControllers.RequestStatus.OK)
            {
                this.User = _user;
                this.SetupWindow();
            }
            else
            {
                // On a failed lookup User stays null and SetupWindow is skipped. Setting
                // DialogResult is only allowed once the window is showing as a dialog, so the
                // close waits for Loaded.
                this.Loaded += (sender, e) =>
                {
                    DialogResult = false;
                    Close();
                };
            }
        }

        public UserEditWindow()
        {
            this.InitializeComponent();
            this.User = Application.Context.Instance.UserContext.User;
            this.SetupWindow();

            // Both boxes hold the current password, so an unchanged pair passes verification. In
            // the update handler newPassword then equals oldPassword, and no password change is
            // sent.
            this.passwordEdit.Password = Application.Context.Instance.UserContext.Password.Plaintext;
            this.verifyPasswordEdit.Password = Application.Context.Instance.UserContext.Password.Plaintext;

            // This shows the strength or breach result for the password already filled in.
            CheckPassword();
        }

        private void SetupWindow()
        {
            // set the initial keyboard focus to the first item in the tabbed sequence
            this.Loaded += (sender, e) =>
              {
                  // Asking the window to move focus Next lands on the first control in tab order.
                  this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
              };

            this.userNameEdit.Text = this.User.Name;
            this.emailAddress.Text = this.User.Email;
            this.passwordHintEdit.Text = this.User.PasswordHint;

            if (this.ForcedRefresh)
            {
                this.label1.Content = ResourceStringManager.Instance.ResourceManager.GetString("NewLogonPasswordLabel");
                this.label2.Content = ResourceStringManager.Instance.ResourceManager.GetString("VerifyNewLogonPasswordLabel");
            }

            // DPI picks the validation icon from User.ShouldValidateEmail, so it must run after
            // User and the fields are set.
            DPI();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.ForcedRefresh)
            {
                // This reads the context's user, not this.User. The update handler clears the flag
                // on this.User when a different password is saved, and puts this.User into the
                // context before calling the server.
                if (Application.Context.Instance.UserContext.User.ShouldChangePassword)
                {
                    // The message string has a placeholder that takes the title. Answering No
                    // cancels the close and keeps the dialog open.
                    if (MessageBox.Show(String.Format
                                        (ResourceStringManager.Instance.ResourceManager.GetString("AreYouSureYouWantToClose"),
                                         ResourceStringManager.Instance.ResourceManager.GetString("Title")),
                                        ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                       e.Cancel = true;
                       return;
                    }
                }
            }
        }

        private void ValidationIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The validation dialog opens only while the address is flagged as not yet validated.
            if (this.User.ShouldValidateEmail)
            {
                EmailValidationWindow emailValidationWindow = new EmailValidationWindow(this.User);
                emailValidationWindow.Owner = this;

                bool? results = emailValidationWindow.ShowDialog();
                if (results == true)
                {
                    // After the validation dialog returns true, the flag is cleared on the local
                    // User and DPI swaps the icon to ok.
                    this.User.ShouldValidateEmail = false;
                    DPI();
                }
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            DorriNor.Help.ContextHelp.Show(DorriNor.Help.ContextHelp.eFeature.EditUserAccount);
        }

        //applications events 
        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        //password specific
        void OnPasswordKey(Object sender, EventArgs e)
        {
            // Both overloads just re-run CheckPassword, whatever arguments the event carries.
            CheckPassword();
        }

        void OnPasswordKey(Object sender, System.Windows.Forms.KeyEventArgs e)
        {
            CheckPassword();
        }

        //email specific
        private Boolean ValidateEmail()
        {
            // On an invalid address it shows a warning, puts focus back in the field and returns
            // false, so the caller can stop the update.
            if (!Email.IsValidEmail(this.emailAddress.Text))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("PleaseEnterAValidEmail"),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                this.emailAddress.Focus();

                return false;
            }

            return true;
        }

        private void UpdateUserButton_Click(object sender, RoutedEventArgs e)
        {
            String newPassword = this.passwordEdit.Password;
            // The comparison is against the context's stored plaintext, which is the signed-in
            // password, not whatever the first constructor was given.
            String oldPassword = Application.Context.Instance.UserContext.Password.Plaintext;

            // In forced-refresh mode the new password must differ from the current one, or the
            // update stops here.
            if ((this.ForcedRefresh) && (newPassword == oldPassword))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("SameUpdatePassword"),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            if (!Common.Password.Validate(ref this.passwordEdit, ref this.verifyPasswordEdit))
            {
                return;
            }

            //validate email
            if (this.emailAddress.Text != this.User.Email)
            {
                if (MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("UserChangedEmailAddressWarning"),
                                    ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (!this.ValidateEmail())
                    {
                        return;
                    }

                    // A newly saved address is flagged as unvalidated, so it needs validating
                    // again through the icon.
                    this.User.ShouldValidateEmail = true;
                    this.User.Email = this.emailAddress.Text;
                }
            }

            if (this.passwordHintEdit.Text != this.User.PasswordHint)
            {
                this.User.PasswordHint = this.passwordHintEdit.Text;
            }

            Boolean shouldupdatePassword = false;

            // The password is changed only when it differs. For example, if the prefilled text is
            // left as it is, shouldupdatePassword stays false and User.Password keeps its value.
            if (newPassword != oldPassword)
            {
                shouldupdatePassword = true;
                this.User.Password = newPassword;
                this.User.ShouldChangePassword = false;
            }

            // The context's user is replaced before the server call, whatever that call returns.
            Application.Context.Instance.UserContext.User = this.User;

            // This starts as Fail, and only the UpdateUser call inside the delegate changes it.
            DataControllers.RequestStatus updateResult = DataControllers.RequestStatus.Fail;

            Controls.ProgressBars.ProgressDialog.Execute(this, String.Format(ResourceStringManager.Instance.ResourceManager.GetString("UpdatingUser"), this.User.Name), () =>
            {
                try
                {
                    using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        var channel = channelFactory.CreateChannel();
                        // The current password goes along with the edited user.
                        // shouldupdatePassword tells UpdateUser whether a new password was set.
                        updateResult = Application.Context.Instance.UserContext.UpdateUser(ref channel, this.User, new GVSecurity.Password(oldPassword), shouldupdatePassword);
                        ((System.ServiceModel.IClientChannel)channel).Close();
                    }
                }
                catch (Exception exception)
                {
                    Utils.Logger.Instance.Log(exception, true);
                    // The exception is logged and replaced by a GhostServiceException, which does
                    // not carry the original exception.
                    throw new DalmeTro.GhostServiceException(); ;
                }
            });

            if (updateResult == DataControllers.RequestStatus.OK)
            {
                // This wraps the new plaintext so it can become the context password after the
                // refresh.
                GVSecurity.Password tmpPassword = new GVSecurity.Password(newPassword);

                try
                {
                    using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        var channel = channelFactory.CreateChannel();
                        // A failed refresh is only logged; the success path still stores the
                        // password, shows the message and closes.
                        Application.Context.Instance.UserContext.RefreshUser(ref channel);
                        ((System.ServiceModel.IClientChannel)channel).Close();
                    }
                } 
                catch (Exception exception)
                {
                    Utils.Logger.Instance.Log(exception, true);
                }

                Application.Context.Instance.UserContext.Password = tmpPassword;

                // After the refresh, the context user's Password holds the hash of newPassword,
                // not the plaintext assigned earlier. This also happens when the password did not
                // change.
                Application.Context.Instance.UserContext.User.Password = GVSecurity.SecurityContext.Instance.PasswordHash(newPassword);
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("EditUserSuccess"),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult true reports success to the code that opened the dialog.
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("ErrorUpdatingUser"),
                               ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }

        private void VerifyPasswordEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The handler never reads its arguments, so passing nulls here works the same as
                // clicking the button.
                this.UpdateUserButton_Click(null, null);
            }
        }

        private void DPI()
        {
            String dpiPath = "Resources/Images/common/16x16/";
            // The folder name from DpiAsPath is appended to the base path, so each image comes
            // from the folder for the window's DPI.
            dpiPath += Common.DPI.DpiAsPath(this);

            // The no icon means the address still needs validating, and the ok icon means it has
            // been validated.
            if (this.User.ShouldValidateEmail)
            {
                this.validationIcon.Source = Resource.GetImageSourceFromResource(Assembly.GetExecutingAssembly().GetName().Name, dpiPath + "no.png");
                this.validationIcon.ToolTip = ResourceStringManager.Instance.ResourceManager.GetString("EmailAddressNotValidatedLabel");
            }
            else
            {
                this.validationIcon.Source = Resource.GetImageSourceFromResource(Assembly.GetExecutingAssembly().GetName().Name, dpiPath + "ok.png");
                this.validationIcon.ToolTip = ResourceStringManager.Instance.ResourceManager.GetString("EmailAddressValidatedLabel");
            }

            this.PasswordInfoImage.Source = Resource.GetImageSourceFromResource(Assembly.GetExecutingAssembly().GetName().Name, dpiPath + "help_white.png");

        }


        private void LiveBreachCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        private void LiveBreachCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            CheckPassword();
        }

        private void PasswordInfoImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MessageWindows.PasswordHelpWindow passwordHelpWindow = new MessageWindows.PasswordHelpWindow();
            passwordHelpWindow.Owner = this;
            passwordHelpWindow.ShowDialog();
        }

        private void CheckPassword()
        {
            // IsChecked is a nullable bool, so both false and null fall through to the plain
            // strength check.
            if (LiveBreachCheckbox.IsChecked == true)
            {
                Common.Password.HaveIBeenPwned(this.passwordEdit, this.progressImage, this.passwordStrengthInfo, this.LiveBreachCheckbox, false);
            }
            else
            {
                Common.Password.PasswordStrength(this.passwordEdit, this.progressImage, this.passwordStrengthInfo);
            }
        }
    }
}
