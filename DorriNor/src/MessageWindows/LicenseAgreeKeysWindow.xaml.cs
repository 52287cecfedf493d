/*
 * Shows a license agreement dialog and records whether the user accepted it. The accept handler
 * sets Accepted and a true DialogResult before closing, while the close handler clears Accepted
 * and leaves DialogResult unset. The caller sets Username, Email, MasterKey and Server before
 * showing the dialog. The backup button passes those four values unchanged to a modal emergency
 * kit window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Application;
using SystemInfo;
using Clipboard = System.Windows.Clipboard;

namespace DorriNor.MessageWindows
{
    /// <summary>
    /// Interaction logic for LicenseAgreeKeysWindow.xaml
    /// </summary>
    public partial class LicenseAgreeKeysWindow : Window
    {
        #region Properties

        public string Username { get; set; }
        public string Email { get; set; }
        public string MasterKey { get; set; }
        public string Server { get; set; }

        public bool Accepted { get; set; }

        #endregion Properties

        #region Constructors

        public LicenseAgreeKeysWindow()
        {
            InitializeComponent();
            Accepted = false;
        }

        #endregion Constructors

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            Accepted = true;
            DialogResult = true;
            Close();
        }

        private void Hyperlink_Click(object sender, MouseButtonEventArgs e)
        {
            // Opens the configured terms of service link through the shell via Process.Start.
            Process.Start(Context.Instance.ProgramInfo.TermsOfServiceLink);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            Close();
        }

        private void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new BackupAndRestore.EmergencyKitWindow();
            // The kit window is owned by this dialog. Its four values must be set before
            // ShowDialog, which blocks until that window closes.
            window.Owner = this;
            window.Username = Username;
            window.Email = Email;
            window.MasterKey = MasterKey;
            window.Server = Server;
            window.ShowDialog();
        }
    }
}
