/*
 * Fills the About window's labels from the licence claim in the application context and from a
 * single server query that returns the active user count and the last key rotation, key backup and
 * server backup times. The constructor calls GetActiveUserCount first because every later label
 * reads the four properties it sets. If that query throws, the properties stay at zero, so the
 * user count shows 0 and each date shows the Never text. Both hyperlink handlers open the same
 * terms-of-service link.
 */
using System;
using System.Resources;
using System.Windows;
using System.Diagnostics;
using System.ServiceModel;
using DalmeTro;
using System.Windows.Media;
using EvviTia;

namespace DorriNor
{
    public partial class AboutWindow : Window
    {

        /// <summary>
        /// Set only by GetActiveUserCount and compared with the entitled user count to decide
        /// whether the users label is recoloured.
        /// </summary>
        private int NumberOfActiveUsers { get; set; }
        /// <summary>
        /// Server timestamps held as Windows file times, read back with DateTime.FromFileTimeUtc. A
        /// value of 0 is displayed as Never, and 0 is also what remains when the server query
        /// fails.
        /// </summary>
        private long LastKeyRotationDate { get; set; }
        private long LastKeysBackupDate { get; set; }
        private long LastBackupDate { get; set; }

        public AboutWindow()
        {
            InitializeComponent();


            // Must run before the labels are formatted, since they read the properties this call
            // fills.
            GetActiveUserCount();

            ResourceManager resources = ResourceStringManager.Instance.ResourceManager;
            LicencedToLabel.Content = string.Format(resources.GetString("LicencedTo"), Application.Context.Instance.LicenceClaim.CompanyName);
            NumberOfUsersLabel.Content = string.Format(resources.GetString("LicencedForUsers"), Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers, NumberOfActiveUsers);
            NumberOfServersLabel.Content = string.Format(resources.GetString("LicencedForServers"), Application.Context.Instance.LicenceClaim.NumberOfEntitledServers);

            if (Application.Context.Instance.LicenceClaim.IsActivated)
            {
                NextSubDateLabel.Content = string.Format(resources.GetString("SubsriptionExpiryDate"), Application.Context.Instance.LicenceClaim.LicenceExpireDate.ToShortDateString());
                // An activated licence whose expiry date is before today has its text rebuilt as
                // the Expired text followed by the date, drawn in the #E82148 brush. An expiry
                // date equal to today does not count as expired.
                if (Application.Context.Instance.LicenceClaim.LicenceExpireDate < DateTime.Today)
                {
                    string nextRenewalDate = string.Format(resources.GetString("SubsriptionExpiryDate"), resources.GetString("Expired"));
                    nextRenewalDate = nextRenewalDate + " : " + Application.Context.Instance.LicenceClaim.LicenceExpireDate.ToShortDateString();
                    NextSubDateLabel.Content = nextRenewalDate;
                    NextSubDateLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E82148"));
                }
            }
            else
            {
                // Without activation there is no expiry date to show, so the label is removed from
                // the layout.
                NextSubDateLabel.Visibility = Visibility.Collapsed;
            }

            EditionLAbel.Content = $"{resources.GetString("Title")} {Application.Context.Instance.LicenceClaim.LicencedEdition.ToLabel()} edition ({(Application.Context.Instance.LicenceClaim.IsTrialMode ? resources.GetString("Trial") : resources.GetString("Licenced"))})";
            VersionLabel.Content = String.Format("Version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // Each of the three date labels shows Never for 0 and otherwise the UTC file time as a
            // short date. For example, a stored 0L gives the Never text without calling
            // FromFileTimeUtc.
            LastRotationLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("LastRotationDateLabel"),
                                                LastKeyRotationDate == 0L ? ResourceStringManager.Instance.ResourceManager.GetString("Never") : DateTime.FromFileTimeUtc(LastKeyRotationDate).ToShortDateString());

            LastKeysBackupLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("LastEncryptionKeyBackupLabel"),
                                                LastKeysBackupDate == 0L ? ResourceStringManager.Instance.ResourceManager.GetString("Never") : DateTime.FromFileTimeUtc(LastKeysBackupDate).ToShortDateString());

            LastBackupLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("LastServerBackupLabel"),
                                                LastBackupDate == 0L ? ResourceStringManager.Instance.ResourceManager.GetString("Never") : DateTime.FromFileTimeUtc(LastBackupDate).ToShortDateString());
            
            // Only strictly more active users than entitled triggers the recolour; equal counts
            // leave the label unchanged.
            if(NumberOfActiveUsers > Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers)
            {
                NumberOfUsersLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E82148"));
            }
        }

        private void GetActiveUserCount()
        {

            try
            {
                // Both timeouts are one minute. The factory is disposed on leaving the block,
                // after the channel has been closed.
                using(ChannelFactory<IEvviTia> serverProxyFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia serverProxy = serverProxyFactory.CreateChannel();
                    NumberOfActiveUsers = serverProxy.GetNumberofUsers(false);
		    LastKeyRotationDate = serverProxy.GetLastRotationDate();
		    LastKeysBackupDate = serverProxy.GetlastEncryptionKeyBackupDate();
		    LastBackupDate = serverProxy.GetlastServerBackupBackupDate();

                    ((IClientChannel)(serverProxy)).Close();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Two overloads share this name so that both a RoutedEventArgs source and a mouse-button
        /// event can open the terms link.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Application.Context.Instance.ProgramInfo.TermsOfServiceLink);
        }

        private void Hyperlink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Process.Start(Application.Context.Instance.ProgramInfo.TermsOfServiceLink);
        }
    }
}
