/*
 * Lets the user write their encryption keys to a password-protected file in a folder they choose.
 * The constructor fills in a name stamped with the current time, and typing a password or ticking
 * the breach box reruns the password check. On backup, Validate must pass first. The window's
 * KeyStoreManager then gets a target path, collects the keys under a progress dialog, receives the
 * password and saves the file. A history event is then sent to the server and the window closes.
 * During the app tour, activation and Cancel each advance the tour by one matching step.
 */
using DataControllers;
using DataObjects.Model;
using DorriNor.BackupRestoreKeys;
using DorriNor.Common;
using DorriNor.Controls;
using DorriNor.Controls.ProgressBars;
using DorriNor.Help;
using DorriNor.MessageWindows;
using GVSecurity;
using ThinkSharp.FeatureTouring.Navigation;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System;
using System.IO;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for BackupKeysWindow.xaml
    /// </summary>
    public partial class BackupKeysWindow : Window
    {
        /// <summary>
        /// Set once from the constructor argument and read by Window_Activated and
        /// CancelButton_Click to decide whether to drive the feature tour.
        /// </summary>
        private bool CurrentlyTouringTheApp { get; set; }

        #region Members
        /// <summary>
        /// One manager per window: BackupButton_Click sets its KeyStorePath and Password on this
        /// instance, so CollectKeys and SaveToFile work on the same keys and target file.
        /// </summary>
        KeyStoreManager keyStoreManager = new KeyStoreManager();
        #endregion

        #region Constructor
        public BackupKeysWindow(bool touringTheApp = false)
        {
            InitializeComponent();
            CurrentlyTouringTheApp = touringTheApp;
            // The default name must be set before the window is shown, so the user can accept it
            // and only pick a folder.
            BackupNameEdit.Text = CreateUniqueFilename();
            DpiAware();
        }
        #endregion

        #region Event handlers
        private void Window_Activated(object sender, EventArgs e)
        {
            // Activated fires on every focus return, but IfCurrentStepEquals only moves on while
            // the tour is still at the "BackupKeysButton" step, so repeated activation does not
            // skip further steps.
            if (CurrentlyTouringTheApp)
            {
                FeatureTour.GetNavigator()
                    .IfCurrentStepEquals("BackupKeysButton")
                    .GoNext();
            }
        }

        private void OnPasswordKey(object sender, EventArgs e)
        {
            CheckPassword();
        }

        /// <summary>
        /// Same handler as above for events that carry Windows Forms key data; either way the check
        /// reruns on the current password text.
        /// </summary>
        private void OnPasswordKey(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            CheckPassword();
        }

        private void CheckPassword()
        {
            // IsChecked is a nullable bool, so the comparison with true treats both unchecked and
            // indeterminate as off and falls back to the local strength check.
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

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            ContextHelp.Show(ContextHelp.eFeature.BackupKeys);
        }

        /// <summary>
        /// Handles the backup button
        /// </summary>
        /// <param name="sender">who triggered the event</param>
        /// <param name="e">parameters</param>
        private void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate them.
            if (Validate())
            {
                // Collect the inputs.
                GVSecurity.Password basePassword = new GVSecurity.Password(passwordEdit.Password);

                // Builds folder + name + the program's key file extension, e.g. folder C:\Backups
                // and name Keys give Path.Combine("C:\Backups", "Keys" + extension); Validate has
                // already ensured both parts are non-empty and the folder exists.
                keyStoreManager.KeyStorePath = Path.Combine(BackupLocationEdit.Text, BackupNameEdit.Text + Application.Context.Instance.ProgramInfo.KeyfileExtension);

                // Starts as OK and is overwritten inside the lambda; the branch below reads
                // whatever CollectKeys returned once ProgressDialog.Execute has come back.
                RequestStatus status = RequestStatus.OK;
                ProgressDialog.Execute(this, ResourceStringManager.Instance.ResourceManager.GetString("BackingUpKeysPleaseWait"), () =>
                {
                    // Build the file with keys.
                    status = keyStoreManager.CollectKeys(Application.Context.Instance.UserContext.MasterKey, Application.Context.Instance.ProgramInfo.ServerName, Application.Context.Instance.ProgramInfo.ServerPort, Application.Context.Instance.UserContext.User);
                });

                if (status == RequestStatus.OK)
                {
                    // The password is given to the manager only after the keys were collected and
                    // just before SaveToFile, which uses it for the file.
                    keyStoreManager.Password = basePassword;
                    RequestStatus saveStatus = keyStoreManager.SaveToFile();
                    if (saveStatus == RequestStatus.OK)
                    {
                        System.Windows.MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("BackupFileSaveTo"), BackupLocationEdit.Text), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Asterisk);

                        // Sending the history event is done after the file is already saved; any
                        // failure here is only logged, so the backup still counts as done and the
                        // window still closes.
                        try
                        {
                            using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                            {
                                var proxy = channelFactory.CreateChannel();

                                proxy.AddUserHistoryEvent(new UserHistory
                                {
                                    ClientComputer = Environment.MachineName,
                                    EventType = UserHistory.UserHistoryEventType.BackedUpEncryptionkeys,
                                    UserId = Application.Context.Instance.UserContext.User.Id
                                });

                                ((ICommunicationObject)proxy).Close();
                            }
                        }
                        catch (Exception exc)
                        {
                            Utils.Logger.Instance.Log(exc);
                        }

                        // The window closes only on a successful save; every error path below
                        // leaves it open so the user can change the folder, name or password and
                        // try again.
                        Close();
                    }
                    else
                    {
                        // A save refused with AccessDenied points the user at the chosen folder;
                        // any other save status gets the generic error.
                        if (saveStatus == RequestStatus.AccessDenied)
                        {
                            System.Windows.MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToExplorerFolderError"), BackupLocationEdit.Text, ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("BackupUnexpectedError"), ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                    }
                }
                else
                {
                    // A collection refused with AccessDenied means the keys could not be gathered,
                    // so no file was written; other statuses get the generic error.
                    if (status == RequestStatus.AccessDenied)
                    {
                        System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToBackupKeys"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("BackupUnexpectedError"), ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
        }

        /// <summary>
        /// handles the cancle button
        /// </summary>
        /// <param name="sender">who called the function</param>
        /// <param name="e">routed</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentlyTouringTheApp)
            {
                // Moves the tour on only if it is waiting at the "CloseBackupWindow" step; the
                // window closes either way.
                FeatureTour.GetNavigator()
                    .IfCurrentStepEquals("CloseBackupWindow")
                    .GoNext();
            }
            this.Close();
        }

        /// <summary>
        /// Support for bigger screens and DPI
        /// </summary>
        private void DpiAware()
        {
            // Handle DPI
            string dpi = DPI.DpiAsPath(this);

            // Image.
            PasswordInfoImage.Source = Resource.GetImageSourceFromResource("DorriNor", "/Resources/Images/common/16x16/" + dpi + "help_white.png");
        }

        /// <summary>
        /// Builds a standard backup name for the backup file that's guaranteed to never be the same as another.
        /// </summary>
        /// <returns>Backup file name</returns>
        private string CreateUniqueFilename()
        {
            // The stamp is two-digit year, month, day, hour and minute, so its resolution is one
            // minute; the resource string supplies the pattern and the program title.
            return string.Format(ResourceStringManager.Instance.ResourceManager.GetString("BackupKeysFileName"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), DateTime.Now.ToString("yyMMddHHmm"));
        }

        /// <summary>
        /// Valdiates all user entries.
        /// </summary>
        /// <returns></returns>
        private bool Validate()
        {
            // Save folder.
            if (String.IsNullOrEmpty(BackupLocationEdit.Text))
            {
                // Checks run in order: folder text, file name, folder existence, then password.
                // The first failure shows a warning, focuses the offending field and returns
                // false, so only one problem is reported per click.
                System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("SelectionBackupLocation"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                BackupLocationEdit.Focus();
                return false;
            }

            // Verify file name was entered.
            if (String.IsNullOrEmpty(BackupNameEdit.Text))
            {
                System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("BackupFileInvalidName"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                BackupNameEdit.Focus();
                return false;
            }

            // Verify folder exists.
            if (!System.IO.Directory.Exists(BackupLocationEdit.Text))
            {
                System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("BackupLocationMissinPath"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                BackupLocationEdit.Focus();
                return false;
            }

            // Validate passwords.
            PasswordUtils.Status passwordStatus = SecurityContext.Instance.ValaidatePassword(verifyPasswordEdit.Password, passwordEdit.Password);
            if (passwordStatus == PasswordUtils.Status.Short)
            {
                System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("PasswordIsTooShort"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                passwordEdit.Focus();
                return false;
            }
            else
            {
                if (passwordStatus == PasswordUtils.Status.Different)
                {
                    System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("PasswordsDoNotMatch"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    passwordEdit.Focus();
                    return false;
                }
            }

            // Valid.
            return true;
        }


        /// <summary>
        /// Checks if LiveBreach is enabled
        /// </summary>
        /// <param name="sender">Sender checkbox</param>
        /// <param name="e">Routed parameter</param>
        private void LiveBreachCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // Ticking the box reruns the check at once so the breach result appears without
            // further typing.
            CheckPassword();
        }

        private void LiveBreachCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        private void PasswordInfoImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PasswordHelpWindow passwordHelpWindow = new PasswordHelpWindow();
            // Setting Owner keeps the help dialog centred on and above this window while it is
            // modal.
            passwordHelpWindow.Owner = this;
            passwordHelpWindow.ShowDialog();
        }

        private void ChooseBackupLocationButton_Click(object sender, RoutedEventArgs e)
        {
            // get location for the backup file
            var folderBrowser = new VistaFolderBrowserDialog
            {
                Description = ResourceStringManager.Instance.ResourceManager.GetString("SelectionBackupLocation"),
                UseDescriptionForTitle = true
            };

            // ShowDialog returns a nullable bool; only true (a folder was chosen) changes the
            // location, so cancelling keeps the previous text.
            if (folderBrowser.ShowDialog() == true)
            {
                BackupLocationEdit.Text = folderBrowser.SelectedPath;
            }
        }
    }
}
