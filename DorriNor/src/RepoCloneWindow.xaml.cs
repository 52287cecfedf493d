/*
 * Dialog for choosing a folder to clone the repository into or, in backup mode, to back the server
 * up to. Backup mode changes the title and labels, hides the decrypt and zip options, and forces
 * zip output with no decryption. The checkboxes write DecryptRepo and CloneToZipFile directly when
 * clicked. BackupButton_Click accepts only after Validate confirms an existing folder and, if
 * decryption was chosen, a confirmed warning. During a feature tour, initialization and cancel
 * move the tour navigator forward at named steps.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using DorriNor.Help;
using Ookii.Dialogs.Wpf;
using ThinkSharp.FeatureTouring.Navigation;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for RepoCloneWindow.xaml
    /// </summary>
    public partial class RepoCloneWindow
    {
        /// <summary>
        /// Validate sets this from the text box, so after a true DialogResult it holds the accepted
        /// path.
        /// </summary>
        public string CloneLocation { get; set; }
        public bool DecryptRepo { get; set; }
        public bool CloneToZipFile { get; set; }
        public bool CloneDatabaseFile { get; set; }
        public bool BackupMode { get; set; }
        bool CurrentlyTouringTheApp { get; set; }

        public RepoCloneWindow(bool backupMode, bool touringTheApp = false)
        {
            // Set first: Window_Initialized runs inside InitializeComponent.
            CurrentlyTouringTheApp = touringTheApp;
            InitializeComponent();
            // Defaults for clone mode; PutWindowInBackupMode overrides them when backupMode is
            // true.
            DecryptRepo = false;
            CloneToZipFile = false;
            BackupMode = backupMode;
            // Called after InitializeComponent because it changes labels, visibility and size on
            // the loaded controls.
            PutWindowInBackupMode();
        }

        void PutWindowInBackupMode()
        {
            if(BackupMode)
            {
                WindowTitleLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("BackupServer"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
                LocationLabel.Content = ResourceStringManager.Instance.ResourceManager.GetString("BackupLocation");
                DecryptCloneCheck.Visibility = Visibility.Hidden;
                CloneToZipCheck.Visibility = Visibility.Hidden;
                // Forced values; with their checkboxes hidden, the user cannot change them in
                // backup mode.
                CloneToZipFile = true;
                DecryptRepo = false;
                Height = 266;
                Width = 594.675;
                BackupButton.Content = ResourceStringManager.Instance.ResourceManager.GetString("Backup");
            }
        }



        private bool Validate()
        {
            CloneLocation = CloneLocationEdit.Text;

            // An empty path and a path with no existing directory are both rejected, with a
            // message chosen by mode.
            if (string.IsNullOrEmpty(CloneLocation) || !Directory.Exists(CloneLocation))
            {
                string errorMessage = ResourceStringManager.Instance.ResourceManager.GetString("CloneLocationInvalid");
                if(BackupMode)
                {
                    errorMessage = ResourceStringManager.Instance.ResourceManager.GetString("BackupLocationInvalidPath");
                }
                MessageBox.Show(errorMessage, ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                CloneLocationEdit.Focus();
                return false;
            }

            if (DecryptRepo)
            {
                MessageBoxResult warnMsgResult = MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("CloneRepoDecryptWarning"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning);

                // Answering No keeps the dialog open so the user can untick decryption or cancel.
                if (warnMsgResult == MessageBoxResult.No)
                    return false;
            }

            return true;
        }



        void GetClientLocation()
        {
            var FolderDialog = new VistaFolderBrowserDialog();


            if(BackupMode)
            {
                FolderDialog.Description = ResourceStringManager.Instance.ResourceManager.GetString("BackupLocationInvalidPath");
            }
            else
            {
                FolderDialog.Description = ResourceStringManager.Instance.ResourceManager.GetString("CloneLocationInfo");
            }

            FolderDialog.UseDescriptionForTitle = true; // This applies to the Vista style dialog only, not the old dialog.

            
            // A blank or whitespace-only selection is ignored, leaving the text box as it was.
            if (FolderDialog.ShowDialog() == true && !String.IsNullOrWhiteSpace(FolderDialog.SelectedPath))
            {
                CloneLocation = FolderDialog.SelectedPath;
                CloneLocationEdit.Text = CloneLocation;
            }

            CloneLocation = null;
        }

        void CloneToZipCheck_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; only true maps to true, while null and false both map
            // to false.
            CloneToZipFile = CloneToZipCheck.IsChecked == true ? true : false; ;
        }

        void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            if(BackupMode)
            {
                DorriNor.Help.ContextHelp.Show(ContextHelp.eFeature.BackupServer);
            }
            else
            {
                DorriNor.Help.ContextHelp.Show(ContextHelp.eFeature.CloneRepo);
            }
        }

        void ChooseCloneLocationButton_Click(object sender, RoutedEventArgs e)
        {
            GetClientLocation();
        }

        
        
        void DecryptCloneCheck_Click(object sender, RoutedEventArgs e)
        {
            DecryptRepo = DecryptCloneCheck.IsChecked == true ? true : false; ;
        }

        void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            // When validation fails, the dialog simply stays open.
            if (Validate())
            {
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Runs inside InitializeComponent; the tour advances only when its current step is
        /// RepositoryButton.
        /// </summary>
        void Window_Initialized(object sender, System.EventArgs e)
        {
            if (CurrentlyTouringTheApp)
            {
                //the RepositoryButton step handles the start of this step
                FeatureTour.GetNavigator().IfCurrentStepEquals("RepositoryButton").GoNext();
            }
        }

        void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentlyTouringTheApp)
            {
                // Cancelling moves the tour past its CloseCloneWindow step, if that is the current
                // step, before the window closes.
                FeatureTour.GetNavigator().IfCurrentStepEquals("CloseCloneWindow").GoNext();
            }
            Close();
        }
    }
}
