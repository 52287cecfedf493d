/*
 * A dialog for restoring keys from a backup file. Browse fills the path box from a file picker
 * limited to the program's key-file extension. Restore passes that path and the typed password to
 * the window's KeyStoreManager and tries to load the file. Only an OK load closes the dialog; a
 * wrong password or an unreadable file shows a warning and leaves the window open for another try.
 */
using System.Windows;
using DataControllers;
using Microsoft.Win32;

namespace DorriNor.BackupRestoreKeys
{
    /// <summary>
    /// Opens a key file made by the key backup. It closes with DialogResult true once the file
    /// has been read with the right password; KeyStoreManager then holds its contents.
    /// </summary>
    public partial class RestoreKeyfileWindow : Window
    {
        /// <summary>
        /// Created in the constructor, so it is not null; each Restore click overwrites its path
        /// and password before loading.
        /// </summary>
        public KeyStoreManager KeyStoreManager { get; private set; }

        public RestoreKeyfileWindow()
        {
            InitializeComponent();
            KeyStoreManager = new KeyStoreManager();
            Title = ResourceStringManager.Instance.ResourceManager.GetString("Title");
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            string extension = Application.Context.Instance.ProgramInfo.KeyfileExtension;
            // The filter's label and pattern are both "*" plus the extension, so only that
            // extension is listed; CheckFileExists makes the picker refuse names that do not
            // exist.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "*" + extension + "|*" + extension,
                CheckFileExists = true
            };

            if (dialog.ShowDialog(this) == true)
            {
                keyFileEdit.Text = dialog.FileName;
            }
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            // The path is used as typed, even if empty or never browsed; LoadFromFile decides
            // whether it can be read.
            KeyStoreManager.KeyStorePath = keyFileEdit.Text;
            KeyStoreManager.Password = new GVSecurity.Password(passwordEdit.Password);

            RequestStatus status = KeyStoreManager.LoadFromFile();
            if (status == RequestStatus.OK)
            {
                // Setting DialogResult on a window shown with ShowDialog closes it.
                DialogResult = true;
            }
            else if (status == RequestStatus.AccessDenied)
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("KeyFilePasswordInvalid"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                // AccessDenied is treated as a wrong password, so focus returns to the password
                // box for retyping.
                passwordEdit.Focus();
            }
            else
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("KeyFileCouldNotBeRead"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
