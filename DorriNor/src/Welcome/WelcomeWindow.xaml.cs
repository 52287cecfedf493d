/*
 * A welcome dialog that keeps a newly signed-in user from finishing onboarding until their
 * password has been changed and, when the server requires it, their email address has been
 * verified. The constructor fills the fields, asks the server whether email validation is
 * required, draws the status icons and then enables the buttons from the current account flags.
 * After a successful child dialog, DPI reloads the user from the server and redraws the icons, and
 * GetCurrentUserAccountState then recomputes the buttons. Finishing marks the user onboarded on
 * the server and closes with a true result, while closing early asks for confirmation if anything
 * is still pending.
 */
using DataObjects.Model;
using DorriNor.Common;
using System;
using GVInterface = DalmeTro;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using GVSecurity;
using EvviTia;
using DorriNor.UserWindows;
using MessageBox = System.Windows.MessageBox;

namespace DorriNor.Welcome
{
    /// <summary>
    /// Interaction logic for WelcomeWindow.xaml
    /// </summary>
    public partial class WelcomeWindow : Window
    {
        /// <summary>
        /// The user handed in by the caller, used for the email field and passed to the child
        /// dialogs; the pending flags themselves are read from the user in the application context.
        /// </summary>
        private User User { get; set; }
        /// <summary>
        /// Server-wide setting loaded in UserSetup; when false, the user's ShouldValidateEmail flag
        /// is ignored by every check that decides whether the user may finish or close.
        /// </summary>
        private bool ShouldVerifyEmail { get; set; }
        /// <summary>
        /// Snapshots taken in GetCurrentUserAccountState and only read there.
        /// </summary>
        private bool EmailIsVerified { get; set; }
        private bool PasswordWasChanged { get; set; }

        public WelcomeWindow(User user)
        {
            InitializeComponent();

            User = user;

            // UserSetup must run before GetCurrentUserAccountState, which branches on
            // ShouldVerifyEmail; DPI(false) draws the icons from the context user without a server
            // refresh.
            UserSetup();
            DPI(false);

            // The application title fills the placeholder in the welcome headline.
            titleLabel.Content = String.Format(ResourceStringManager.Instance.ResourceManager.GetString("WelcomeHeadlineText"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));

            GetCurrentUserAccountState();
        }

        private void UserSetup()
        {
            emailAddress.Text = User.Email;

            passwordEdit.Text = Application.Context.Instance.UserContext.Password.Plaintext;

            try
            {
                // Both timeouts are 60 seconds passed as strings, so each argument is "00:01:00".
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory((new TimeSpan(0, 0, 60)).ToString(), (new TimeSpan(0, 0, 60)).ToString()))
                {
                    var serverChannel = channelFactory.CreateChannel();

                    ShouldVerifyEmail = serverChannel.UsersShouldValidateEmailAddress();
                    // When validation is optional, the headline switches to the optional-email
                    // text.
                    if (!ShouldVerifyEmail)
                    {
                        headlineText.Text = ResourceStringManager.Instance.ResourceManager.GetString("WelcomePageHeadlineOptionalEmail");
                    }

                    ((ICommunicationObject)serverChannel).Close();
                }
            }
            catch
            {
                // Any failure, including channel creation, surfaces to the caller as a
                // GhostServiceException.
                throw new GVInterface.GhostServiceException();
            }
        }

        private void UpdateUserCloseWindowOnSuccess()
        {
            // If the server does not require email validation, the pending-email flag counts as
            // false.
            var shouldValidateEmail = ShouldVerifyEmail ? Application.Context.Instance.UserContext.User.ShouldValidateEmail : false;
            if (!Application.Context.Instance.UserContext.User.ShouldChangePassword && !shouldValidateEmail)
            {

                try
                {
                    using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory((new TimeSpan(0, 0, 60)).ToString(), (new TimeSpan(0, 0, 60)).ToString()))
                    {
                        var serverChannel = channelFactory.CreateChannel();

                        // OnBoarded is set on the context user before it is sent, so the server
                        // receives the updated value.
                        Application.Context.Instance.UserContext.User.OnBoarded = true;
                        serverChannel.UpdateUser(Application.Context.Instance.UserContext.User, Application.Context.Instance.UserContext.User.Name);

                        ((ICommunicationObject)serverChannel).Close();

                        // Setting DialogResult triggers Window_Closing, and ShouldCloseWindow
                        // returns true there without prompting because the same conditions have
                        // just passed.
                        DialogResult = true;
                        Close();
                    }
                }
                catch
                {
                    throw new GVInterface.GhostServiceException();
                }
            }
            else
            {
                // When both requirements are pending, only the email warning is shown because it
                // is checked first.
                string errorMessage = String.Empty;
                if (ShouldVerifyEmail && Application.Context.Instance.UserContext.User.ShouldValidateEmail)
                {
                    errorMessage = String.Format(ResourceStringManager.Instance.ResourceManager.GetString("EmailMustBeVerifiedWarning"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
                }
                else if (Application.Context.Instance.UserContext.User.ShouldChangePassword)
                {
                    errorMessage = String.Format(ResourceStringManager.Instance.ResourceManager.GetString("PasswordMustBeResetWarning"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
                }

                MessageBox.Show(errorMessage, ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true at once if nothing is pending; otherwise the user's Yes or No decides
        /// whether the window may close.
        /// </summary>
        private bool ShouldCloseWindow()
        {
            var shouldValidateEmail = ShouldVerifyEmail ? Application.Context.Instance.UserContext.User.ShouldValidateEmail : false;
            if (Application.Context.Instance.UserContext.User.ShouldChangePassword || shouldValidateEmail)
            {
                string confirmationMessage = String.Empty;
                if (ShouldVerifyEmail)
                {
                // The title is supplied three times to fill up to three placeholders; this text is
                // used whenever the server requires validation, even if only the password is
                // pending.
                confirmationMessage =  String.Format(ResourceStringManager.Instance.ResourceManager.GetString("PasswordAndEmailWarning"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
                }
                else
                {
                    confirmationMessage = String.Format(ResourceStringManager.Instance.ResourceManager.GetString("PasswordMustBeResetWarningWithClose"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
                }


                if (MessageBox.Show(confirmationMessage, ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        private void RefreshUser()
        {
            try
            {
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory((new TimeSpan(0, 0, 60)).ToString(), (new TimeSpan(0, 0, 60)).ToString()))
                {
                    var serverChannel = channelFactory.CreateChannel();

                    // The channel is passed by reference so the context can reload the user
                    // through it.
                    Application.Context.Instance.UserContext.RefreshUser(ref serverChannel);

                    ((ICommunicationObject)serverChannel).Close();
                }
            }
            catch (Exception ex)
            {
                // The original exception is logged before it is replaced by the service exception.
                Utils.Logger.Instance.Log(ex);
                throw new GVInterface.GhostServiceException();
            }
        }

        /// <summary>
        /// By default the user is reloaded first, so the icons reflect the server's current flags.
        /// </summary>
        private void DPI(bool shouldRefreshUser =true)
        {
            if(shouldRefreshUser)
                RefreshUser();

            string baseImagePath = "Resources/Images/common/16x16/";
            // The DPI-specific subfolder is appended, giving for example
            // "Resources/Images/common/16x16/" plus the path DpiAsPath returns.
            baseImagePath += Common.DPI.DpiAsPath(this);

            // no.png marks a pending requirement and ok.png a met one; this icon follows the email
            // flag even when validation is optional.
            if (Application.Context.Instance.UserContext.User.ShouldValidateEmail)
                validationIcon.Source = Resource.GetImageSourceFromResource("DorriNor", baseImagePath + "no.png");
            else
                validationIcon.Source = Resource.GetImageSourceFromResource("DorriNor", baseImagePath + "ok.png");

            // Despite its name, emailChangedIcon shows the password-change state.
            if (Application.Context.Instance.UserContext.User.ShouldChangePassword)
                emailChangedIcon.Source = Resource.GetImageSourceFromResource("DorriNor", baseImagePath + "no.png");
            else
                emailChangedIcon.Source = Resource.GetImageSourceFromResource("DorriNor", baseImagePath + "ok.png");
        }

        private void GetCurrentUserAccountState()
        {
            // Both snapshots are inverted from the context user's pending flags.
            EmailIsVerified = !Application.Context.Instance.UserContext.User.ShouldValidateEmail;
            PasswordWasChanged = !Application.Context.Instance.UserContext.User.ShouldChangePassword;

            if (ShouldVerifyEmail)
            {
                // Finishing is allowed only when both requirements are met; once they are, Cancel
                // is disabled, and this method never re-enables it.
                if(!EmailIsVerified || ! PasswordWasChanged)
                {
                    updateUserButton.IsEnabled = false;
                }
                else
                {
                    updateUserButton.IsEnabled = true;
                    CancelButton.IsEnabled = false;
                }
                
            }
            else
            {
                // Without required email validation, only the password state gates the buttons.
                if(!PasswordWasChanged)
                {
                    updateUserButton.IsEnabled = false;
                }
                else
                {
                    updateUserButton.IsEnabled = true;
                    CancelButton.IsEnabled = false;
                }
                
            }
        }
        #region System Message Event Handlers

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Refusing the confirmation cancels the close and leaves DialogResult false.
            if (! ShouldCloseWindow())
            {
                DialogResult = false;
                e.Cancel = true;
            }
        }
        #endregion

        #region Button Event Handlers

        private void updateUserButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateUserCloseWindowOnSuccess();
        }

        private void validateEmailButton_Click(object sender, RoutedEventArgs e)
        {
            // The buttons are recomputed after the dialog whatever its result, but the user is
            // reloaded only on success.
            var window = new EmailValidationWindow(User) { Owner = this };
            bool? result = window.ShowDialog();
            if (result == true)
            {
                DPI();
            }

            GetCurrentUserAccountState();
        }

        private void ValidatePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            bool? dialogResult = new UserEditWindow(User.Name, Application.Context.Instance.UserContext.Password, true) { Owner = this }.ShowDialog();
            if (dialogResult == true)
            {
                // These flags are cleared on the local User object; DPI then reloads the context
                // user from the server.
                User.ResetPassword = false;
                // Temporary password is issued AND user resets password, so should clear TPI flag
                User.TemporaryPasswordIssued = false;
                DPI();
            }
            GetCurrentUserAccountState();
        }
        #endregion
    }
}
