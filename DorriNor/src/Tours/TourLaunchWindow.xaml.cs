/*
 * Lets the user pick one guided tour from three check boxes and starts it, recording in client
 * settings which tours have been seen. The caller passes the tab that is now showing. After the
 * window closes, the caller can read TourLaunched and WhatTour to learn whether a tour began and
 * which one.
 */
using System.Windows;
using System.Windows.Controls;
using DataControllers.Client;
using DataObjects.Model.Client;

namespace DorriNor.Tours
{
    /// <summary>
    /// Interaction logic for TourLaunchWindow.xaml
    /// </summary>
    public partial class TourLaunchWindow : Window
    {
        public bool TourLaunched { get; set; }
        public TourStarter.TourType WhatTour { get; set; }

        public enum MainTab
        {
            Home,
            Admin,
            User
        }

        /// <summary>
        /// Compared with each tour's own tab, so the tour starter is told whether that tab is
        /// already on screen.
        /// </summary>
        private MainTab _whatTabIsShowing;

        public TourLaunchWindow(MainTab mainTab)
        {
            InitializeComponent();

            _whatTabIsShowing = mainTab;

            TourLaunched = false;

            // Each label fills a resource template with the application's Title string.
            ManageGVTourCheck.Content =
                string.Format(ResourceStringManager.Instance.ResourceManager.GetString("TourManageGV"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"));

            TitleLabel.Content =
                string.Format(ResourceStringManager.Instance.ResourceManager.GetString("TourWindowTitle"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"));

            TourWindowSubTitle.Text =
                string.Format(ResourceStringManager.Instance.ResourceManager.GetString("TourWindowSubTitle"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"));

            // HadTheTour is saved as soon as the window is built, whether or not a tour is then
            // launched.
            SettingsController settingsController = new SettingsController();
            DataObjects.Model.Client.Settings settings = settingsController.GetOrNew();
            settings.HadTheTour = true;
            settingsController.AddOrUpdate(settings);
        }

        /// <summary>
        /// The boxes are tested in the order Files, Team, GV, and the first one ticked wins. If
        /// none is ticked, nothing is saved and the window stays open. Each branch saves its own
        /// tour flag before closing.
        /// </summary>
        private void LaunchTourButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsController settingsController = new SettingsController();
            DataObjects.Model.Client.Settings settings = settingsController.GetOrNew();
            if (ManageFilesTourCheck.IsChecked == true)
            {
                TourLaunched = true;
                WhatTour = TourStarter.TourType.Files;
                DialogResult = true;
                settings.HadTheFileTour = true;
                settingsController.AddOrUpdate(settings);
                TourStarter.StartDialogTour(_whatTabIsShowing == MainTab.Home);
                Close();
                return;
            }

            if (ManageTeamTourCheck.IsChecked == true)
            {
                TourLaunched = true;
                WhatTour = TourStarter.TourType.Users;
                TourStarter.StartManageUsersTour(_whatTabIsShowing == MainTab.User);
                // DialogResult can only be set when the window was opened with ShowDialog, and
                // setting it there also ends the dialog.
                this.DialogResult = true;
                settings.HadTheUserTour = true;
                settingsController.AddOrUpdate(settings);
                Close();
                return;
            }

            if (ManageGVTourCheck.IsChecked == true)
            {
                TourLaunched = true;
                WhatTour = TourStarter.TourType.Admin;
                TourStarter.StartDorriNorAdminTour(_whatTabIsShowing == MainTab.Admin);
                this.DialogResult = true;
                settings.HadTheSettingsTour = true;
                settingsController.AddOrUpdate(settings);
                Close();
                return;
            }
        }

        /// <summary>
        /// Ticking the box has no immediate effect; LaunchTourButton_Click reads IsChecked only
        /// when the button is pressed.
        /// </summary>
        private void ManageFilesTourCheck_Checked(object sender, RoutedEventArgs e)
        {
        }
    }
}
