/*
 * Dialog that asks for a destination folder. The folder button fills Location and mirrors it into
 * the text box. The confirm button closes the dialog with a true result only when Location names
 * an existing directory.
 */
using Ookii.Dialogs.Wpf;
using System.IO;
using System.Windows;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for DownloadAndDecryptFileWindow.xaml
    /// </summary>
    public partial class DownloadAndDecryptFileWindow : Window
    {
        public string Location { get; set; }

        public DownloadAndDecryptFileWindow()
        {
            InitializeComponent();
        }

        private void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            
            // Rechecked here because Location has a public setter and may be unset, and the chosen
            // folder may be gone by now.
            if(string.IsNullOrEmpty(Location) || !Directory.Exists(Location))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("SelectValidDownloadLocation"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // A true DialogResult tells the ShowDialog caller that the choice was confirmed.
            DialogResult = true;

            // close the window
            Close();

        }

        private void ChooseLocationButton_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog();

            bool? response = folderBrowserDialog.ShowDialog();

            // Cancel or an empty path keeps the earlier Location and text unchanged.
            if(response == true && !string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath))
            {
                Location = folderBrowserDialog.SelectedPath;

                CloneLocationEdit.Text = Location;
            }

        }
    }
}
