/*
 * Lets the user choose which users can reach a project folder and sends that choice to the server.
 * The constructor loads every user and the folder's access records over a WCF channel into an
 * observable collection bound to the list view. Users without access to the parent folder are
 * shown disabled. Select-all, select-none and column sorting only change that collection or its
 * view. The invite button inverts each Selected flag, passes the whole collection to
 * ProjectTreeController.UpdateFolderAccess, reports the outcome through ToastManager and closes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Application;
using DataControllers;
using DataObjects.Model;
using DorriNor.Common;
using DorriNor.Controls.ProjectTree;
using DorriNor.Controls.Toast;
using DalmeTro;
using EvviTia;
using User = DataObjects.Model.User;

namespace DorriNor.ProjectTree.UI
{
    /// <summary>
    /// Interaction logic for InviteUserWindow.xaml
    /// </summary>
    public partial class InviteUserWindow : Window
    {
        #region Class Members

        /// <summary>
        /// Header and arrow adorner of the currently sorted column; both stay null until the first
        /// header click.
        /// </summary>
        private GridViewColumnHeader _userListViewSortCol;
        private SortAdorner _userListViewSortAdorner;
        private readonly ObservableCollection<UserListItem> _userCollection = new ObservableCollection<UserListItem>();

        #endregion Class Members

        #region Properties

        public ProjectTreeFolderItem ParentItem { get; set; }
        /// <summary>
        /// Must be assigned by the caller before the invite button is clicked, since the handler
        /// uses it without a null check.
        /// </summary>
        public ToastManager ToastManager { get; set; }

        #endregion Properties

        #region Constructors

        public InviteUserWindow(ProjectTreeFolderItem projectTreeFolderItem)
        {
            InitializeComponent();

            // The title text from XAML is a format string that receives the folder name as
            // argument 0.
            WindowTitleLabel.Content = string.Format(WindowTitleLabel.Content.ToString(),
                projectTreeFolderItem.DataObject.Name);

            ParentItem = projectTreeFolderItem;

            GetUserInfo();

            DpiAware();

            userListView.ItemsSource = _userCollection;
        }

        #endregion Constructors

        #region UpdateFileAccess

        private void InviteUserButton_Click(object sender, RoutedEventArgs e)
        {
            var controller = new ProjectTreeController();
            var usersToInvite = new ObservableCollection<UserListItem>();
            foreach (var user in _userCollection)
            {
                // Each item's Selected flag is inverted before sending. An item shown as selected
                // goes to UpdateFolderAccess with Selected false, and an unselected one goes with
                // Selected true.
                var toInvite = user;
                toInvite.Selected = !user.Selected;
                usersToInvite.Add(toInvite);
            }

            if (controller.UpdateFolderAccess(ParentItem, usersToInvite) == RequestStatus.OK)
            {
                ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                    ResourceStringManager.Instance.ResourceManager.GetString("ProjectFolderUpdated"));
            }
            else
            {
                ToastManager.ShowError(ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                    ResourceStringManager.Instance.ResourceManager.GetString("ProjectFolderUpdatedAccessFailed"));
            }

            // The window closes after both success and failure.
            Close();
        }

        #endregion UpdateFileAccess

        #region DeSelectAll

        private void SelectNoneButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var user in _userCollection)
            {
                user.Selected = false;
            }

            // Refresh rebuilds the default view so the changed flags are redrawn.
            CollectionViewSource.GetDefaultView(_userCollection).Refresh();
        }

        #endregion DeSelectAll

        #region SelectAll

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var user in _userCollection)
            {
                user.Selected = true;
            }

            CollectionViewSource.GetDefaultView(_userCollection).Refresh();
        }

        #endregion SelectAll

        private void GetUserInfo()
        {
            try
            {
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var channel = channelFactory.CreateChannel();
                    var allUsers = Context.Instance.UserContext.GetAllUsers(true);
                    var folderAccess = channel.GetFolderAccess(ParentItem.DataObject.ID);
                    foreach (User user in allUsers)
                    {
                        var item = new UserListItem();
                        // Matches the access record's User field against the user's Id;
                        // FirstOrDefault yields null when the folder has no record for this user.
                        var userAccess = folderAccess.FirstOrDefault(access => access.User == user.Id);
                        item.User = user;
                        // A user with no access record starts selected with AccessId -1. A user
                        // with a record starts unselected and keeps that record's ID.
                        if (userAccess == null)
                        {
                            item.Selected = true;
                            item.AccessId = -1;
                            item.Enabled = true;
                        }
                        else
                        {
                            item.Selected = false;
                            item.AccessId = userAccess.ID;
                            item.Enabled = true;
                        }

                        // Access is checked against the folder's Parent. A user blocked there is
                        // disabled and unselected whatever the access record said. Any such user
                        // also disables both bulk-select buttons for the whole window.
                        if (!channel.UserHasAccessToProjectFolder(user.Id, ParentItem.DataObject.Parent))
                        {
                            item.Enabled = false;
                            item.Selected = false;
                            item.Details = ResourceStringManager.Instance.ResourceManager.GetString("BlockedInParent");
                            selectNoneButton.IsEnabled = false;
                            selectAllButton.IsEnabled = false;
                        }

                        _userCollection.Add(item);
                    }

                    ((IClientChannel)channel).Close();
                }
                // The placeholder label is visible only when no users were loaded.
                EmptyUserListPlaceholderLabel.Visibility = _userCollection.Count > 0
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            catch
            {
                // The bare catch drops the original exception, so nothing about the failure is
                // logged here.
                throw new GhostServiceException();
            }
        }

        #region Utility Functions

        private void DpiAware()
        {
            string dpi = DPI.DpiAsPath(this);
            string path = "Resources/Images/common/16x16/" + dpi;
            selectNoneButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", path + "selectnone.png");
            selectAllButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", path + "selectall.png");
        }

        #endregion Utility Functions

        #region ListViewColumnSorter

        /// <summary>
        /// Sorts by the clicked header's Tag used as a property path. Clicking the same column
        /// while it is ascending switches it to descending, and any other click sorts ascending.
        /// For example, Name gives ascending, Name again gives descending, and a third click on
        /// Name gives ascending.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var headerClicked = sender as GridViewColumnHeader;
            string header = headerClicked.Tag.ToString();

            // first make sure to remove sort arrow on last sorted column
            if (_userListViewSortCol != null)
            {
                // Only one column carries an arrow and a sort description at a time.
                AdornerLayer.GetAdornerLayer(_userListViewSortCol).Remove(_userListViewSortAdorner);
                userListView.Items.SortDescriptions.Clear();
            }

            ListSortDirection sortDirection = ListSortDirection.Ascending;

            // check to see whether the sort-adorner already showing up on same column,
            // and toggle between ascending & descending sort direction
            if (_userListViewSortCol == headerClicked && _userListViewSortAdorner.Direction == sortDirection)
            {
                sortDirection = ListSortDirection.Descending;
            }

            // show arrow on current sorting column
            _userListViewSortCol = headerClicked;
            _userListViewSortAdorner = new SortAdorner(_userListViewSortCol, sortDirection);
            AdornerLayer.GetAdornerLayer(_userListViewSortCol).Add(_userListViewSortAdorner);
            //and finally sort the control
            userListView.Items.SortDescriptions.Add(new SortDescription(header, sortDirection));
        }

        #endregion ListViewColumnSorter
    }
}
