/*
 * Lists users when more are active than the licence claim allows and lets the operator choose
 * which ones to deactivate until the count fits. The constructor reads the active count from the
 * server, loads users from the user context with already-deactivated ones preselected, works out
 * how many must go and renders the message. GetActiveUserCount must run before GetUsers because
 * the label refresh triggered there reads NumberOfActiveUsers. Checkbox clicks recount the
 * selected items into NumberOfDeactivations, which every later check compares with the
 * entitlement. Saving marks each selected user as deactivated on the server; cancelling while over
 * the limit offers to select more users automatically and then saves.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.ServiceModel;
using System.Diagnostics;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using DalmeTro;
using DorriNor.Common;
using DataObjects.Model;
using DataControllers;
using MessageBox = System.Windows.MessageBox;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for UserEntitlementExceededWindow.xaml
    /// </summary>
    public partial class UserEntitlementExceededWindow : Window
    {
        #region Properties
        /// <summary>
        /// Count returned by GetNumberofUsers(true); it stays 0 if the call fails, which makes the
        /// required number of deactivations zero or negative.
        /// </summary>
        private int                                    NumberOfActiveUsers                   { get; set; }
        /// <summary>
        /// Number of selected list items, including users that were already deactivated when the
        /// list loaded; recomputed by CheckBox_Click and increased by AutoDeactivate.
        /// </summary>
        private int                                    NumberOfDeactivations                 { get; set; }
        /// <summary>
        /// Fixed at construction as active minus entitled, so 12 active and 10 entitled gives 2; it
        /// is not recomputed when the selection changes.
        /// </summary>
        private int                                    NumberOfUsersToDeactivate             { get; set; }
        /// <summary>
        /// Backing list bound to userListView; GetUsers clears and refills it, and the counting
        /// methods walk it in order.
        /// </summary>
        private ObservableCollection<UserListItem>     _userCollection                       = new ObservableCollection<UserListItem>();
        #endregion

        #region Constructors
        public UserEntitlementExceededWindow()
        {
            InitializeComponent();
            NumberOfDeactivations = 0;
            GetActiveUserCount();
            DpiAware();
            GetUsers();
            NumberOfUsersToDeactivate = NumberOfActiveUsers - Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers;
            SetInformation();
        }
       
        #endregion

        #region Methods

        private void DpiAware()
        {
            var dpi  = DPI.DpiAsPath(this);
            var path = $"Resources/Images/common/32x32/{dpi}";
            // The DPI segment is joined directly to the image file name, so any separator has to
            // come from DpiAsPath.
            InformationIcon.Source = Resource.GetImageSourceFromResource("DorriNor", path + "stop.png");
        }

        private void SetInformation()
        {
            var formatString = ResourceStringManager.Instance.ResourceManager.GetString("UserEntitlementExceededMessage");
            // The placeholders receive the active count, the product title, the entitled count,
            // the active count again and the excess; with 12 active and 10 entitled, the excess is
            // 2.
            var message = string.Format(formatString, 
                                        NumberOfActiveUsers, 
                                        ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                        Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers,
                                        NumberOfActiveUsers,
                                        NumberOfActiveUsers-Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers);
            MessageLabel.Text = message;
            UpdateEntitlementInfo();
        }

        private void UpdateEntitlementInfo()
        {
            // Treats selected users as already gone, so 12 active with 3 selected shows 9.
            var numberOfUsers = NumberOfActiveUsers - NumberOfDeactivations;

            NumberOfUsersLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("LicencedForUsers"), Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers, numberOfUsers);
            // Strict comparison: the count matches the entitlement only when the remaining number
            // is at or below it.
            if (numberOfUsers > Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers)
                NumberOfUsersLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E82148"));
            else
                NumberOfUsersLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#45AAE1"));                
        }

        private void GetUsers()
        {
            try
            {
                // Clearing first lets GetUsers run again after a partial save and reload the list
                // from scratch.
                _userCollection.Clear();
                using (var httpChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var httpChannel = httpChannelFactory.CreateChannel();
                    // Which users come back depends on whether the current user is a manager, as
                    // passed to GetAllUsers.
                    foreach (var user in Application.Context.Instance.UserContext.GetAllUsers(Application.Context.Instance.UserContext.User.IsManager()))
                    {
                        // Selected mirrors the stored deactivated flag, so deactivated users start
                        // ticked and count toward NumberOfDeactivations.
                        var newUser = new UserListItem
                        {
                            User = user,
                            Enabled  = true,
                            Selected = user.Deactivated
                        };
                        _userCollection.Add(newUser);
                    }
                    // Recounts the selection and refreshes the label for the newly loaded items;
                    // that handler ignores its sender and arguments.
                    CheckBox_Click(null, null);
                    ((IClientChannel)httpChannel).Close();
                }
            }
            catch
            {
                // Any failure is rethrown as GhostServiceException, so the list is not bound, and
                // when this runs from the constructor the window is not created.
                throw new GhostServiceException();
            }
            userListView.ItemsSource = _userCollection;
        }

        private void GetActiveUserCount()
        {
            // Failures are swallowed silently, leaving NumberOfActiveUsers at its previous value,
            // which is 0 on first load.
            try
            {
                using (var httpChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var httpChannel = httpChannelFactory.CreateChannel();
                    NumberOfActiveUsers = httpChannel.GetNumberofUsers(true);
                    ((IClientChannel)httpChannel).Close();
                }
            }
            catch
            {
            }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the purchase link from the program info to Process.Start, which opens it with
            // the default handler.
            Process.Start(Application.Context.Instance.ProgramInfo.BuyNowLink);
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Recounting from zero, rather than adjusting by one, keeps the total right whatever
            // changed, including the preselection made by GetUsers.
            NumberOfDeactivations = 0;
            foreach (var user in _userCollection)
            {
                if (user.Selected) NumberOfDeactivations++;
            }
            UpdateEntitlementInfo();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to save while the remaining count is over the entitlement. For example, 12
            // active, 10 entitled and 1 selected leaves 11, so the warning asks for
            // NumberOfUsersToDeactivate, which is 2.
            if (NumberOfActiveUsers - NumberOfDeactivations >Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers)
            {
                MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("MustSelectMoreUsersForDeactivation"), NumberOfUsersToDeactivate), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var numberOfDeactivated = 0;
            try
            {
                using (var httpChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var httpChannel = httpChannelFactory.CreateChannel();
                    foreach (var usr in _userCollection)
                    {
                        if (usr.Selected)
                        {
                            // Each selected user is re-read from the server and updated, including
                            // users that were already deactivated when the list loaded.
                            var user = httpChannel.GetUserOrNull(usr.User.Id);
                            user.Deactivated = true;
                            user.Notes = ResourceStringManager.Instance.ResourceManager.GetString("Deactivated");
                            // Only updates the server accepts are counted. Two history events are
                            // then written: the first is keyed on the acting user and carries a
                            // message, the second is keyed on the deactivated user's id.
                            if (httpChannel.UpdateUser(user, Application.Context.Instance.UserContext.CurrentUserName()) == RequestStatus.OK)
                            {
                                var formatString = ResourceStringManager.Instance.ResourceManager.GetString("DeactivatedUser");
                                var message = string.Format(formatString, user.Name);
                                httpChannel.AddUserHistoryEvent(new UserHistory
                                {
                                    ClientComputer = Environment.MachineName,
                                    EventType = UserHistory.UserHistoryEventType.Deactivated,
                                    UserId = Application.Context.Instance.UserContext.User.Id,
                                    User = Application.Context.Instance.UserContext.CurrentUserName(),
                                    Notes = message
                                });

                                httpChannel.AddUserHistoryEvent(new UserHistory
                                {
                                    ClientComputer = Environment.MachineName,
                                    EventType = UserHistory.UserHistoryEventType.Deactivated,
                                    UserId = user.Id,
                                    User = Application.Context.Instance.UserContext.CurrentUserName()
                                });

                                numberOfDeactivated++;
                            }
                        }
                    }
                    ((IClientChannel)httpChannel).Close();
                }
                // This return, like the one in catch, still runs the finally block, which decides
                // between closing and reloading.
                return;
            }
            catch
            {
                // Exceptions anywhere in the loop are swallowed, and users processed before the
                // failure stay deactivated on the server.
                return;
            }
            finally
            {
                // Closing requires every selected user to have been updated: with 2 selected and 1
                // accepted, the list is reloaded through GetUsers instead.
                if (numberOfDeactivated == NumberOfDeactivations)
                {
                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("NowWithinEntitlment"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                }
                else
                {
                    GetUsers();
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }
        private void CloseWindow(bool closingDown = false)
        {
            // Over the limit, the user is offered automatic deactivation, and answering No leaves
            // the window open with nothing saved. Within the limit, the selection is saved, which
            // closes the window if every update succeeds.
            var numberRemaining = NumberOfActiveUsers - NumberOfDeactivations;
            if (numberRemaining>Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers)
            {
                if (MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AutoDeactivationOfUsersMessage"),
                                                  ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                                  numberRemaining), 
                                                  ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                                  MessageBoxButton.YesNo, 
                                                  MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    AutoDeactivate();
                    // closingDown lets a caller that is already closing the window skip the extra
                    // Close call.
                    if (!closingDown) Close();
                }
            }
            else
            {
                SaveButton_Click(null, null);
            }     
        }

        private void AutoDeactivate()
        {
            var numberDeactivated = 0;
            // Counts only what is needed beyond the current selection: 12 active, 10 entitled and
            // 1 selected gives 1, so the first unselected user in list order is ticked.
            var numberToDeactivate = NumberOfActiveUsers - Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers - NumberOfDeactivations;
            foreach (var user in _userCollection)
            {
                if (numberDeactivated < numberToDeactivate)
                {
                    if (!user.Selected)
                    {
                        user.Selected = true;
                        numberDeactivated++;
                    }
                }
            }
            // Adding to the total, rather than recounting, keeps NumberOfDeactivations in step
            // with the newly ticked items before the save checks it.
            NumberOfDeactivations += numberDeactivated;
            // If the list had fewer unselected users than needed, the save check still fails and
            // shows its warning.
            SaveButton_Click(null, null);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling every Closing event this handler receives keeps the window open,
            // including closes requested through Close().
            e.Cancel=true;
        }

        private bool CanCloseWindow()
        {
            // True when no deactivation is required or exactly the required number is selected;
            // selecting more than required returns false.
            if (NumberOfUsersToDeactivate <= 0) return true;
            return NumberOfDeactivations == NumberOfUsersToDeactivate;
        }
        private void CancelButton_Click(object sender, System.ComponentModel.CancelEventArgs e)
        {
            
        }

        #endregion
        
    }
}
