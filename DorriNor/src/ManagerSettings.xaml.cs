/*
 * Shows and saves a manager's server-wide settings: the inactivity timeout, the days before key
 * rotation and before users must refresh passwords, and whether users must validate their e-mail
 * address. The constructor fills three combo lists, then SetDefaults reads the current values over
 * a server channel and selects the matching items. On update, UpdateSettings_Click opens one
 * channel and runs UpdateTimeout, UpdateRotationTime and UpdatePasswordTimeout in turn. Each of
 * these compares the chosen value with the one loaded at open time to decide whether to write a
 * history event. Server failures are logged and rethrown as GhostServiceException, and the tour
 * flag moves the feature tour along.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorriNor
{
    public partial class ManagerSettings : Window
    {
        /// <summary>
        /// Built by SetupTimeoutCombo and used both as the combo's ItemsSource and as the list
        /// SetDefaults searches, so the selected item is always one of these instances.
        /// </summary>
        private List<TimeoutInfo> timeoutItems;
        /// <summary>
        /// Entries for the key rotation combo, matched against the server value by Days.
        /// </summary>
        private List<KeyRotationInfo> keyRotationTimes;
        /// <summary>
        /// Uses the KeyRotationInfo type as well, so this combo also holds day counts, with -1
        /// meaning never.
        /// </summary>
        private List<KeyRotationInfo> PasswordRefreshTimes;


        /// <summary>
        /// The combos must be filled before SetDefaults, because SetDefaults selects the current
        /// server values by searching these lists.
        /// </summary>
        public ManagerSettings(bool takingATour = false)
        {
            // Set first: Window_Initialized runs inside InitializeComponent.
            CurrentlyTouringTheApp = takingATour;
            InitializeComponent();
            SetupTimeoutCombo();
            SetupKeyRotationCombo();
            SetupKeyPasswordResetCombo();
            // SetDefaults contacts the server, so a failure there makes the constructor throw
            // GhostServiceException and no window object is returned.
            SetDefaults();

            // The single-user edition hides the e-mail check. Its checked state is still saved by
            // UpdateTimeout.
            if (Application.Context.Instance.LicenceClaim.IsSingleUserEdition())
            {
                // Collapsed removes the check box from the layout, so it takes no space, unlike
                // Hidden.
                validateUserEmailCheck.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Holds the server's settings object as SetDefaults loaded it, or null when the server has
        /// none.
        /// </summary>
        private DataObjects.Model.SystemSettings SettingsCache { get; set; }

        /// <summary>
        /// Timeout in minutes as loaded when the window opened, with -1 for never. After a
        /// successful save it decides whether a history event is written and supplies the "from"
        /// value of its message.
        /// </summary>
        private int CurrentTimeout { get; set; }

        /// <summary>
        /// Rotation days as loaded at open time, used the same way for the rotation history entry.
        /// </summary>
        private int CurrentRotation { get; set; }

        /// <summary>
        /// Password refresh days as loaded at open time, used the same way for the password history
        /// entry.
        /// </summary>
        private int CurrentPasswordRefresh { get; set; }

        /// <summary>
        /// True when the window is opened during the feature tour. Window_Initialized and
        /// CancelButton_Click then step the tour navigator.
        /// </summary>
        private bool CurrentlyTouringTheApp { get; set; }

        /// <summary>
        /// One timeout combo entry. Label is the displayed text and Minutes is the value saved to
        /// the server, with -1 for never.
        /// </summary>
        public class TimeoutInfo
        {
            public int Minutes { get; set; }
            public string Label { get; set; }
            public int Index { get; set; }
        }


        /// <summary>
        /// One entry for either day-count combo. Days is the value sent to the server, with -1 for
        /// never.
        /// </summary>
        public class KeyRotationInfo
        {
            public int Days { get; set; }
            public string Label { get; set; }
            public int Index { get; set; }
        }

        /// <summary>
        /// Opens a channel with one-minute timeouts, reads four values and the settings object, and
        /// selects the combo items equal to them. The lists must already exist, or Find would be
        /// called on null.
        /// </summary>
        private void SetDefaults()
        {
            try
            {
                // The using block disposes the factory when the block ends, including when a
                // server call throws.
                using (var factory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    DalmeTro.IEvviTia serverProxy = factory.CreateChannel();
                    SettingsCache = serverProxy.GetManagerSettingsOrNull();

                    // Kept so that UpdateTimeout can tell whether the user actually changed the
                    // value.
                    CurrentTimeout = serverProxy.GetInactivityTimeout();

                    // A server value that is not in the list makes Find return null, and the combo
                    // then shows no selection.
                    timeoutCombo.SelectedItem = timeoutItems.Find(z => z.Minutes == CurrentTimeout);

                    // For example, a server value of 90 makes Find return the third entry and the
                    // combo shows "90". A value of 45 matches nothing.
                    CurrentRotation = serverProxy.GetDaysBeforeRotationRequest();

                    KeyRotationCombo.SelectedItem = keyRotationTimes.Find(z => z.Days == CurrentRotation);

                    CurrentPasswordRefresh = serverProxy.GetDaysBeforeUsersMustRefreshPasswords();
                    // A server value of -1 selects the localized never entry.
                    PasswordExpireyCombo.SelectedItem = PasswordRefreshTimes.Find(z => z.Days == CurrentPasswordRefresh);

                    // The check box shows the server's flag. In the single-user edition it stays
                    // hidden but keeps this value.
                    validateUserEmailCheck.IsChecked = serverProxy.UsersShouldValidateEmailAddress();

                    ((System.ServiceModel.IClientChannel)serverProxy).Close();

                }
            }
            catch (System.Exception ex)
            {
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                // The original exception is only logged. Callers receive a new
                // GhostServiceException that does not carry it.
                throw new DalmeTro.GhostServiceException();
            }
        }

        private void SetupKeyRotationCombo()
        {
            // Days = -1 stands for the "TimeoutNever" choice. Items are matched by Days, and Index
            // is not read anywhere in this code.
            keyRotationTimes = new List<KeyRotationInfo>()
            {
                new KeyRotationInfo() { Label = "30",                                        Days = 30,  Index = 0 },
                new KeyRotationInfo() { Label = "60",                                        Days = 60,  Index = 1 },
                new KeyRotationInfo() { Label = "90",                                        Days = 90,  Index = 2 },          
                new KeyRotationInfo() { Label = "120",                                        Days = 120,  Index = 4 },
                new KeyRotationInfo() { Label = "150",                                        Days = 150,  Index = 5 },
                new KeyRotationInfo() { Label = "180",                                        Days = 180, Index = 6 },
                new KeyRotationInfo() { Label = ResourceStringManager.Instance.ResourceManager.GetString("TimeoutNever"), Days = -1,  Index = 7 },
            };

            // Binding to the list makes SelectedItem a KeyRotationInfo, which UpdateRotationTime
            // casts back with as.
            KeyRotationCombo.ItemsSource = keyRotationTimes;
        }



        /// <summary>
        /// Has the same entries as the rotation list but builds separate instances, so the two
        /// combos never share item objects.
        /// </summary>
        private void SetupKeyPasswordResetCombo()
        {
            PasswordRefreshTimes = new List<KeyRotationInfo>()
            {
                new KeyRotationInfo() { Label = "30",                                        Days = 30,  Index = 0 },
                new KeyRotationInfo() { Label = "60",                                        Days = 60,  Index = 1 },
                new KeyRotationInfo() { Label = "90",                                        Days = 90,  Index = 2 },          
                new KeyRotationInfo() { Label = "120",                                       Days = 120,  Index = 4 },
                new KeyRotationInfo() { Label = "150",                                       Days = 150,  Index = 5 },
                new KeyRotationInfo() { Label = "180",                                       Days = 180, Index = 6 },
                new KeyRotationInfo() { Label = ResourceStringManager.Instance.ResourceManager.GetString("TimeoutNever"), Days = -1,  Index = 7 },
            };

            // SetDefaults and UpdatePasswordTimeout both read this combo through this list's
            // items.
            PasswordExpireyCombo.ItemsSource = PasswordRefreshTimes;
        }

        /// <summary>
        /// Each label joins the number and a localized unit. Only the 1-minute entry uses the
        /// singular "TimeoutMinute", for example "1" plus that word. The others use
        /// "TimeoutMinutes".
        /// </summary>
        private void SetupTimeoutCombo()
        {
            timeoutItems = new List<TimeoutInfo>()
            {
                new TimeoutInfo() { Label = string.Format( "{0} {1}", 1, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinute")),
                                        Minutes = 1, Index = 0 },

                new TimeoutInfo() { Label = string.Format( "{0} {1}", 2, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinutes")),
                                        Minutes = 2, Index = 1 },

                new TimeoutInfo() { Label = string.Format( "{0} {1}", 3, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinutes")),
                                        Minutes = 3, Index = 2 },
                
                new TimeoutInfo() { Label = string.Format( "{0} {1}", 5, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinutes")),
                                        Minutes = 5, Index = 3 },

                new TimeoutInfo() { Label = string.Format( "{0} {1}", 10, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinutes")),
                                        Minutes = 10, Index = 4 },

                new TimeoutInfo() { Label = string.Format( "{0} {1}", 15, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinutes")),
                                        Minutes = 15, Index = 5 },
                
                new TimeoutInfo() { Label = string.Format( "{0} {1}", 20, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinutes")),
                                        Minutes = 20, Index = 6 },

                new TimeoutInfo() { Label = string.Format( "{0} {1}", 30, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinutes")),
                                        Minutes = 30, Index = 7 },

                new TimeoutInfo() { Label = string.Format( "{0} {1}", 60, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinutes")), 
                                        Minutes = 60, Index = 8 },
                
                new TimeoutInfo() { Label = ResourceStringManager.Instance.ResourceManager.GetString("TimeoutNever"), Minutes = -1,  Index = 9 },
            };

        // SelectedItem is then a TimeoutInfo, which SetDefaults sets and UpdateTimeout reads.
        timeoutCombo.ItemsSource = timeoutItems;
        }

        /// <summary>
        /// Closes without sending anything to the server.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The tour advances only when its current step is "SettingsClose". The window closes
            // either way.
            if (CurrentlyTouringTheApp)
            {
                ThinkSharp.FeatureTouring.Navigation.FeatureTour.GetNavigator().IfCurrentStepEquals("SettingsClose").GoNext();

            }
            this.Close();
        }
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens context help for the manager settings feature. Nothing in the window changes.
            DorriNor.Help.ContextHelp.Show(DorriNor.Help.ContextHelp.eFeature.ManagerSettings);
        }

        /// <summary>
        /// Only InactivityTimeout and the e-mail flag are written, and the other fields come from
        /// the fetched settings. Nothing is sent when no timeout is selected.
        /// </summary>
        private void UpdateTimeout(ref DalmeTro.IEvviTia proxy)
        {
            // Fetched again on the update channel instead of reading SettingsCache, so the object
            // sent back holds the server's values at save time.
            var settings = proxy.GetManagerSettingsOrNull();

            // The as cast yields null when nothing is selected, which skips the whole save below.
            var info = timeoutCombo.SelectedItem as TimeoutInfo;

            // A new settings object is created only when the server has none yet.
            if (settings == null && info != null)
            {
                settings = new DataObjects.Model.SystemSettings();
            }

            if (info != null)
            {
                // The never entry is saved as -1 minutes.
                settings.InactivityTimeout = info.Minutes;
                // IsChecked is a bool?, so an indeterminate state is saved as false.
                settings.UsersShouldValidateEmailAddress = validateUserEmailCheck.IsChecked ?? false;
                
                // Any status other than OK shows the error box, and neither a history event nor
                // Close follows.
                if (proxy.AddOrUpdateManagerSettings(settings) == DataControllers.RequestStatus.OK)
                {
                    // A history event is recorded only when the value actually changed, for
                    // example "FromTo" filled with 5, 10 and the minutes label.
                    if (CurrentTimeout != info.Minutes)
                    {
                        string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FromTo"),
                                         CurrentTimeout, info.Minutes, ResourceStringManager.Instance.ResourceManager.GetString("TimeoutMinutes"));

                        // The entry records this machine's name and the current user's id and
                        // name, with the from/to text as notes.
                        proxy.AddUserHistoryEvent(new DataObjects.Model.UserHistory()
                        {
                            ClientComputer = System.Environment.MachineName,
                            EventType = DataObjects.Model.UserHistory.UserHistoryEventType.ChangeAutoLogoutSettings,
                            UserId = Application.Context.Instance.UserContext.User.Id,
                            User = Application.Context.Instance.UserContext.CurrentUserName(),
                            Notes = message
                        });
                    }
                    // Closing here does not stop the rotation and password updates, which
                    // UpdateSettings_Click still runs afterwards on the same channel.
                    Close();
                }
                else
                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("SettingsCouldNotUpdate"), 
                                                    ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the selected rotation days. Unlike UpdateTimeout, it shows no message when the
        /// server does not return OK.
        /// </summary>
        private void UpdateRotationTime(ref DalmeTro.IEvviTia proxy)
        {
            var rotationInfo = KeyRotationCombo.SelectedItem as ManagerSettings.KeyRotationInfo;
            // Short-circuit evaluation means nothing is sent to the server when no item is
            // selected. A history entry is written only when the server reports Success.
            if (rotationInfo != null && proxy.SetDaysBeforeRotationRequest(rotationInfo.Days) == DataControllers.RequestStatus.OK)
            {
                // For example, with 90 loaded and 90 chosen, the value is still sent again but no
                // history entry is written.
                if (CurrentRotation != rotationInfo.Days)
                {
                    string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FromTo"),
                         CurrentRotation, rotationInfo.Days, ResourceStringManager.Instance.ResourceManager.GetString("Days"));


                    proxy.AddUserHistoryEvent(new DataObjects.Model.UserHistory()
                    {
                        ClientComputer = System.Environment.MachineName,
                        EventType = DataObjects.Model.UserHistory.UserHistoryEventType.CahngeKeyRotationTime,
                        UserId = Application.Context.Instance.UserContext.User.Id,
                        User = Application.Context.Instance.UserContext.CurrentUserName(),
                        Notes = message
                    });
                }
            }
        }

        /// <summary>
        /// Sends the selected password refresh days by the same steps as UpdateRotationTime.
        /// </summary>
        private void UpdatePasswordTimeout(ref DalmeTro.IEvviTia proxy)
        {
            var passwordInfo = PasswordExpireyCombo.SelectedItem as ManagerSettings.KeyRotationInfo;
            // Same rule as rotation: the server is called only with a selection, and the change is
            // logged only on Success when the value differs.
            if (passwordInfo != null && proxy.SetDaysBeforeUsersMustRefreshPasswords(passwordInfo.Days) == DataControllers.RequestStatus.OK)
            {
                // Compares with the value loaded at open time, not with what the server holds now.
                if (CurrentPasswordRefresh != passwordInfo.Days)
                {
                    string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FromTo"), CurrentPasswordRefresh,
                                             passwordInfo.Days, ResourceStringManager.Instance.ResourceManager.GetString("Days"));

                    proxy.AddUserHistoryEvent(new DataObjects.Model.UserHistory()
                    {
                        ClientComputer = System.Environment.MachineName,
                        EventType = DataObjects.Model.UserHistory.UserHistoryEventType.ChangePasswordExpireSettings,
                        UserId = Application.Context.Instance.UserContext.User.Id,
                        User = Application.Context.Instance.UserContext.CurrentUserName(),
                        Notes = message
                    });
                }
            }

        }

        /// <summary>
        /// Runs the three updates on one channel that is opened here and closed once at the end.
        /// </summary>
        private void UpdateSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var factory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {		   
                    DalmeTro.IEvviTia serverProxy = factory.CreateChannel();

                    // All three updates share one channel and run in this order. A non-Success
                    // result skips only its own history entry, while any exception aborts the rest
                    // and is rethrown as GhostServiceException.
                    UpdateTimeout(ref serverProxy);
                    // This runs even after UpdateTimeout has shown its error box, because that
                    // failure throws nothing.
                    UpdateRotationTime(ref serverProxy);
                    // Runs last, and only when neither earlier update threw.
                    UpdatePasswordTimeout(ref serverProxy);
                    ((System.ServiceModel.IClientChannel)serverProxy).Close();            	
                }
            }
            catch (System.Exception ex)
            {
                Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                throw new DalmeTro.GhostServiceException();
            }         
        }

        /// <summary>
        /// Raised from inside InitializeComponent, which is why the constructor sets the tour flag
        /// before calling it.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            if (CurrentlyTouringTheApp)
            {
                // The tour advances only when its current step is "ManagerSettingsButton".
                ThinkSharp.FeatureTouring.Navigation.FeatureTour.GetNavigator().IfCurrentStepEquals("ManagerSettingsButton").GoNext();
            }
        }
    }

}
