/*
 * Dialog that collects a destination folder, a password typed twice and whether to include the
 * reader app. CheckPassword refreshes the password feedback when the window is activated, on key
 * events and when the live breach box is checked. It runs the breach check only while that box is
 * ticked and otherwise the local strength check. ShareButton_Click sets DialogResult true only
 * after Validate accepts an existing folder and a matching, long enough password, and that result
 * is what FileShareManager checks before reading the controls.
 */
using System;
using DorriNor.Common;
using System.IO;
using System.Windows;
using System.Windows.Input;
using GVSecurity;
using DorriNor.Help;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for FileSharingWindow.xaml
    /// </summary>
    public partial class FileSharingWindow : Window
    {
        public FileSharingWindow()
        {
            InitializeComponent();

            // The checkbox caption is a format string filled with the application title.
            IncludeGVReaderCheck.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileShareIncludeGVReader"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
            // Must follow InitializeComponent, because it sets the source of PasswordInfoImage.
            DpiAware();
        }

        /// <summary>
        /// Re-checking on activation keeps the feedback in step with the field whenever the window
        /// regains focus.
        /// </summary>
        void Window_Activated(object sender, EventArgs e)
        {
           CheckPassword();
        }

        /// <summary>
        /// Two overloads serve different handler signatures, and both only refresh the password
        /// feedback.
        /// </summary>
        void OnPasswordKey(object sender, EventArgs e)
        {
            CheckPassword();
        }
        void OnPasswordKey(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            CheckPassword();
        }

        void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            ContextHelp.Show(ContextHelp.eFeature.SharingFile);
        }

        void DpiAware()
        {

            // The DPI folder segment is inserted directly before the image file name to pick the
            // matching resolution.
            string folder = DorriNor.Common.DPI.DpiAsPath(this);
            PasswordInfoImage.Source = DorriNor.Common.Resource.GetImageSourceFromResource("DorriNor", "/Resources/Images/common/16x16/" + folder + "help_white.png");
        }


        void ChooseBackupLocationButton_Click(object sender, RoutedEventArgs e)
        {
            var FolderDialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();

            FolderDialog.Description = ResourceStringManager.Instance.ResourceManager.GetString("SelectFileShareLocation");

            FolderDialog.UseDescriptionForTitle = true; // This applies to the Vista style dialog only, not the old dialog.

            // Only a confirmed choice replaces the text, so cancelling keeps the path already
            // entered.
            if (FolderDialog.ShowDialog() == true)
            {
                BackupLocationEdit.Text = FolderDialog.SelectedPath;
            }
        }

        void ShareButton_Click(object sender, RoutedEventArgs e)
        {
            if (Validate())
            {
                // Setting DialogResult true on a modal window is what makes ShowDialog return true
                // to the caller.
                DialogResult = true;
                Close();
            }
            else
                return;
        }




        /// <summary>
        /// Checks run in order: empty path, missing directory, then password. The first failure
        /// shows its message, focuses the offending field and returns false, which leaves the
        /// dialog open.
        /// </summary>
        bool Validate()
        {
            if (string.IsNullOrEmpty(BackupLocationEdit.Text))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("SelectFileShareLocationError"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                BackupLocationEdit.Focus();
                return false;
            }

            if (Directory.Exists(BackupLocationEdit.Text) == false)
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("FileShareLocationMissingError"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                BackupLocationEdit.Focus();
                return false;
            }


            // The verify field is passed first and the main field second; only the two statuses
            // below block, and any other status is accepted.
            PasswordUtils.Status passwordStatus = SecurityContext.Instance.ValaidatePassword(VerifyPasswordEdit.Password, PasswordEdit.Password); ;

            if (passwordStatus == PasswordUtils.Status.InsufficentLength)
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("PasswordIsTooShort"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                PasswordEdit.Focus();
                return false;

            }
            else if (passwordStatus == PasswordUtils.Status.PasswordsDoNotMatch)
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("PasswordsDoNotMatch"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                PasswordEdit.Focus();
                return false;
            }

            return true;
        }

        void CheckPassword()
        {
            // Only check breach database if the option is selected - to protect user from sending
            // password to server
            if (LiveBreachCheckbox.IsChecked == true)
            {
                // Returning here skips the local strength check while the live breach option is
                // on.
                DorriNor.Common.Password.HaveIBeenPwned(PasswordEdit, progressImage, passwordStrengthInfo, LiveBreachCheckbox, false);
                return;
            }

            DorriNor.Common.Password.PasswordStrength(PasswordEdit, progressImage, passwordStrengthInfo);
        }

        void LiveBreachCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            CheckPassword();
        }
        /// <summary>
        /// Unchecking triggers nothing, so the last feedback stays until the next key event or
        /// activation.
        /// </summary>
        void LiveBreachCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        void PasswordInfoImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MessageWindows.PasswordHelpWindow passwordHelp = new MessageWindows.PasswordHelpWindow();
            passwordHelp.Owner = this;
            passwordHelp.ShowDialog();
        }
    }
}
