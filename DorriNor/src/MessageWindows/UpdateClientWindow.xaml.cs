/*
 * Tells the user that the server runs a newer version than this client and offers an update. The
 * message is formatted with the application title and the DPI-matched stop icon is shown. The
 * Update button asks UpdateManager to check for an update through the configured updater
 * executable. If that check returns false, an error box is shown, and the window closes in every
 * case.
 */
using Ookii.Dialogs.Wpf;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace DorriNor.MessageWindows
{
    public partial class UpdateClientWindow
    {
        public UpdateClientWindow()
        {
            InitializeComponent();

            MessageBodyText.Text = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ServerHigherVersionThanClientMessage"),
                ResourceStringManager.Instance.ResourceManager.GetString("Title"));
            // The icon can only be set after InitializeComponent has created InformationIcon.
            DpiAware();
        }

        #region Dpi

        private void DpiAware()
        {
            string dpiValue = Common.DPI.DpiAsPath(this);
            string startPath = "Resources/Images/common/32x32/" + dpiValue;
            InformationIcon.Source = Common.Resource.GetImageSourceFromResource("DorriNor", startPath + "stop.png");
        }

        #endregion Dpi



        [SuppressMessage("ReSharper", "LocalisableElement")]
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            var updateManager = new UpdateManager();
            // A false result is treated as the updater being absent and reported with the
            // "GvUpdaterMissing" message.
            if (!updateManager.CheckForUpdate(Application.Context.Instance.ProgramInfo.AutoUpdateExeName, true))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("GvUpdaterMissing"), 
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The window closes whether or not the update started.
            Close();
        }
    }
}
