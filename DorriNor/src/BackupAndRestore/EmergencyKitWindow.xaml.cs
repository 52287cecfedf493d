using System;
using System.IO;
using System.Windows;
using DorriNor.Reports;
using Ookii.Dialogs.Wpf;

namespace DorriNor.BackupAndRestore
{
    /// <summary>
    /// Makes the emergency login kit: a PDF with the account's user name, e-mail, server and
    /// master key, saved in a folder the user picks and then opened for printing.
    /// </summary>
    public partial class EmergencyKitWindow : Window
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public string MasterKey { get; set; }
        public string Server { get; set; }

        public EmergencyKitWindow()
        {
            InitializeComponent();
            kitLocationEdit.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UsernameLabel.Content = Username;
            EmailLabel.Content = Email;
            ServerLabel.Content = Server;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowser = new VistaFolderBrowserDialog
            {
                Description = ResourceStringManager.Instance.ResourceManager.GetString("SelectionBackupLocation"),
                UseDescriptionForTitle = true
            };

            if (folderBrowser.ShowDialog() == true)
            {
                kitLocationEdit.Text = folderBrowser.SelectedPath;
            }
        }

        /// <summary>
        /// The PDF class reports its own failures; the window closes only once the file exists.
        /// </summary>
        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Directory.Exists(kitLocationEdit.Text))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("BackupLocationMissinPath"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                kitLocationEdit.Focus();
                return;
            }

            var kit = new EmergencyLoginKitPdf
            {
                CreatedBy = Username,
                Username = Username,
                Email = Email,
                MasterKey = MasterKey,
                Server = Server,
                KitLocation = kitLocationEdit.Text
            };
            kit.Create(true);

            if (File.Exists(Path.Combine(kit.KitLocation, kit.ReportName)))
            {
                DialogResult = true;
            }
        }
    }
}
