/*
 * Lets the user name a new folder under a parent tree item and choose which users get access, then
 * creates it on the server through the tree controller. Before the window is shown, the
 * constructor fills the user list from the server: users who can reach the parent start selected,
 * and the others are listed disabled and unselected. Create, from the button or the Return key,
 * validates the name, creates the folder and adds it to the parent item's children. It then starts
 * a background worker that stores a public-key-encrypted copy of the folder key for each granted
 * user and logs each grant. When the worker finishes, the tree controller is given the unselected
 * users and the outcome is shown as a toast or a message box.
 */
using Application;
using DataControllers;
using DataObjects.Model;
using ThinkSharp.FeatureTouring.Navigation;
using DorriNor.Common;
using DorriNor.Controls.Toast;
using DorriNor.Controls.ProjectTree;
using DorriNor.Help;
using DalmeTro;
using EvviTia;
using GVSecurity;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;
using System.Resources;
using System.Collections.Generic;
using Utils;
using System.IO;

namespace DorriNor
{

    /// <summary>
    /// One row of the user list: the user, whether they will be granted access, and a Details note.
    /// Enabled false with Details set marks a user blocked in the parent folder. AccessId is not
    /// set anywhere in this window.
    /// </summary>
    public class UserListItem
    {
        public User User { get; set; }
        public bool Selected { get; set; }
        public int AccessId { get; set; }
        public bool Enabled { get; set; }
        public string Details { get; set; }

        public UserListItem()
        {

        }
    }

    /// <summary>
    /// Interaction logic for NewProjectFolder.xaml
    /// </summary>
    public partial class NewProjectFolderWindow : Window
    {
        /// <summary>
        /// The tree item the new folder is created under; each created folder is appended to its
        /// Items.
        /// </summary>
        private ProjectTreeFolderItem ParentItem { get; set; }

        private ResourceManager _resourceManager;
        private ToastManager ToastManager { get; set; }
        private ProjectTreeController TreeController { get; set; }

        /// <summary>
        /// When true, Window_Initialized and cancel each advance the feature tour by one step, but
        /// only if the tour is at the step each of them expects.
        /// </summary>
        private bool CurrentlyTouringTheApp { get; set; }

        // Used for column sorting
        private GridViewColumnHeader _userListViewSortCol;
        /// <summary>
        /// Arrow drawn on the currently sorted header. It is replaced on every header click, and
        /// its Direction decides whether the next click on the same column flips to descending.
        /// </summary>
        private SortAdorner _userListViewSortAdorner;
        /// <summary>
        /// Bound as the list's ItemsSource in the constructor. Rows are added only by
        /// PopulateUsers, so select all and select none change flags in place.
        /// </summary>
        private ObservableCollection<UserListItem> _userCollection = new ObservableCollection<UserListItem>();


        public NewProjectFolderWindow(ProjectTreeFolderItem item, ProjectTreeController treeController, bool touringTheApp = false)
        {
            // Set first: Window_Initialized runs inside InitializeComponent.
            CurrentlyTouringTheApp = touringTheApp;
            InitializeComponent();
            // A separate manager over this assembly's resources, used for this window's own
            // strings; shared strings come from ResourceStringManager.
            _resourceManager = new ResourceManager("DorriNor.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());

            ParentItem = item;
            TreeController = treeController;

            userListView.ItemsSource = _userCollection;
            ToastManager = new ToastManager(this, 14, 73, 2);


            // Runs synchronous server calls during construction. A failure there is logged and
            // rethrown as GhostServiceException, so the constructor throws.
            PopulateUsers(item);


            // Only the title changes for a monitored parent folder; creation works the same way.
            if (item.DataObject.Type == (int)FolderType.Type.Monitored)
            {
                WindowTitleLabel.Content = _resourceManager.GetString("NewMonitoredWindowsFolderLabel");
            }

            folderNameEdit.Focus();
            DpiAware();

            // The toast manager is released when the window unloads.
            Unloaded += OnUnload;

            // Personal and personal-root parents skip the user query and leave the collection
            // empty, so the placeholder shows for them.
            EmptyUserListPlaceholderLabel.Visibility = _userCollection.Count > 0 ? Visibility.Collapsed : Visibility.Visible;


        }

        private void OnUnload(object sender, RoutedEventArgs e)
        {
            ToastManager.OnUnloaded();
        }

        private void folderNameEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // Return acts like the Create button; the handler does not use the null sender and
            // args.
            if (e.Key == Key.Return)
            {
                createButton_Click(null, null);
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling during the tour moves it past the TourPlaceHolderBottomRight step before
            // the window closes.
            if (CurrentlyTouringTheApp)
            {
                FeatureTour.GetNavigator().IfCurrentStepEquals("TourPlaceHolderBottomRight").GoNext();
            }

            Close();
        }

        private void selectNoneButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (UserListItem item in _userCollection)
            {
                item.Selected = false;
            }

            // UserListItem raises no change notifications, so the default view is refreshed to
            // redraw the checkboxes.
            CollectionViewSource.GetDefaultView(_userCollection).Refresh();
        }

        private void selectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Sets every row, including disabled ones. PopulateUsers disables this button whenever
            // any user is blocked, so it is clickable only when all rows are enabled.
            foreach (UserListItem item in _userCollection)
            {
                item.Selected = true;
            }

            CollectionViewSource.GetDefaultView(_userCollection).Refresh();
        }

        private void createButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens one channel per click. The proxy is passed by ref into AddNewFolder and on
                // to the tree controller.
                using (ChannelFactory<IEvviTia> serverProxyFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia serverProxy = serverProxyFactory.CreateChannel();
                    // The name box is cleared only when the folder was created, ready for another
                    // name. Validation and server errors leave the text in place for correction.
                    if (AddNewFolder(ref serverProxy))
                    {
                        folderNameEdit.Text = string.Empty;
                        folderNameEdit.Focus();
                    }
                    ((IClientChannel)serverProxy).Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                // Any failure, including one from channel setup or Close, is logged and surfaces
                // as GhostServiceException from the click handler.
                throw new GhostServiceException();
            }
        }

        private void helpButton_Click(object sender, RoutedEventArgs e)
        {
            ContextHelp.Show(ContextHelp.eFeature.ProjectFolderWindow);
        }


        //***********************************************************
        //
        // Display a progress meter while background job is going on
        //
        //***********************************************************
        private void AddUserAccessToNewFolder(ref IEvviTia serverProxy, FolderItem folder)
        {
            // Progress reporting is enabled but nothing reports progress. The visible meter is
            // NewFolderProgress, shown before the work starts and collapsed on completion.
            var asyncRequest = new BackgroundWorker { WorkerReportsProgress = true };
            // Stays disabled while the worker runs and is re-enabled in RunWorkerCompleted.
            createButton.IsEnabled = false;
            int parentFolderId = folder.ID;
            
            List<User> usersWithNoAccess = new List<User>();
            List<User> usersWithAccess = new List<User>();

            // current user has access because it created the folder
            usersWithAccess.Add(Application.Context.Instance.UserContext.User);

            // Each row goes into exactly one list. Blocked rows are unselected, so they land in
            // usersWithNoAccess.
            foreach (UserListItem userStruct in _userCollection)
            {
                if (!userStruct.Selected)
                {
                    usersWithNoAccess.Add(userStruct.User);
                }
                else
                {
                    usersWithAccess.Add(userStruct.User);
                }
            }

            RequestStatus status = RequestStatus.OK;
            NewFolderProgress.Visibility = Visibility.Visible;

            asyncRequest.DoWork += (ds, e1) =>
            {
                try
                {
                    // The worker opens its own channel instead of using serverProxy, because
                    // createButton_Click closes the caller's channel as soon as AddNewFolder
                    // returns.
                    using (ChannelFactory<IEvviTia> serverProxyFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        IEvviTia workerProxy = serverProxyFactory.CreateChannel();

                        // The plaintext folder key is encrypted separately with each granted
                        // user's public key and stored as that user's share key for this folder.
                        string folderKeyAsPT = folder.EncryptionKeyPT;
                        foreach (User user in usersWithAccess)
                        {
                            string PKI_ro_folderKey = SecurityContext.Instance.EncryptStringRSA(folderKeyAsPT, user.PublicKey);
                            FolderShareKey newFolderShareKey = new FolderShareKey { User = user.Id, FolderID = parentFolderId, Key = PKI_ro_folderKey };
                            workerProxy.AddFolderShareKey(newFolderShareKey);

                            // Records one AccessRightGranted history event per user, attributed to
                            // the current user on this machine.
                            FolderHistory fh = new FolderHistory()
                            {
                                EventType = FolderHistory.FolderHistoryEventType.AccessRightGranted,
                                FolderName = folder.Name,
                                User = Application.Context.Instance.UserContext.CurrentUserName(),
                                ClientComputer = Environment.MachineName,
                                FolderId = folder.ID,
                                Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AccessGrantedTo"), user.Name),
                            };

                            workerProxy.AddFolderEvent(fh);
                        }

                        ((IClientChannel)workerProxy).Close();
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.Log(ex);
                    // BackgroundWorker captures exceptions thrown in DoWork, so this throw ends
                    // the worker with e2.Error set.
                    throw new GhostServiceException();
                }
            };

            // Runs on the UI thread that called RunWorkerAsync. If DoWork failed, the tree
            // controller is not told about the unselected users and status becomes Fail.
            asyncRequest.RunWorkerCompleted += (s2, e2) =>
            {
                // must be on UI thread to perform GUI changes

                // A share key the worker could not store leaves the grant incomplete.
                status = e2.Error != null ? RequestStatus.Fail : TreeController.AddUserAccessToNewFolder(usersWithNoAccess, folder);
                createButton.IsEnabled = true;
                NewFolderProgress.Visibility = Visibility.Collapsed;

                // The outcome is known only once the background work has finished.
                if (status == RequestStatus.OK)
                {
                    ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"), _resourceManager.GetString("ProjectFolderCreated"));
                }
                else
                {
                    MessageBox.Show(_resourceManager.GetString("ProjectFolderCreatedNoAcessRights"), _resourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };

            // Returns at once, so AddNewFolder reports success before the grants finish; their
            // outcome is shown only by the completion handler.
            asyncRequest.RunWorkerAsync();


        }


        /// <summary>
        /// Returns true only when the server accepted the folder. Each rejection shows a message
        /// and refocuses the name box.
        /// </summary>
        private bool AddNewFolder(ref IEvviTia serverProxy)
        {
            var created = false;


            ProjectTreeFolderItem newFolder = null;
            string name = folderNameEdit.Text;

            // Validation
            //
            if (name == string.Empty)
            {
                // An empty name is rejected before any server call. A whitespace-only name passes
                // this check.
                MessageBox.Show(_resourceManager.GetString("EmptyFolderNameError"), _resourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                folderNameEdit.Focus();
                return false;
            }

            // Rejects characters in Path.GetInvalidPathChars, such as a control character. Path
            // separators are not in that set and are not rejected here.
            if (string.IsNullOrEmpty(name) == false && name.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                MessageBox.Show(_resourceManager.GetString("InvalidFolderCharMessage"), _resourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                folderNameEdit.Focus();
                return false;
            }

            // Add folder
            //
            RequestStatus result;
            string ptVersion = "";

            // Create folder on server
            newFolder = TreeController.AddFolder(ref serverProxy, name, ParentItem, out result, ptVersion);
            if (result == RequestStatus.OK)
            {
                // On OK the new item joins the parent's children before access grants start, so it
                // appears in the tree even if granting later fails.
                ParentItem.Items.Add(newFolder);
                created = true;

                // Passes the folder's data object, whose EncryptionKeyPT is the key encrypted for
                // each granted user.
                AddUserAccessToNewFolder(ref serverProxy, newFolder.DataObject);
                
            }

            else if (result == RequestStatus.AccessDenied)
            {
                MessageBox.Show(_resourceManager.GetString("AccessDeniedFolderCreation"), _resourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                folderNameEdit.Focus();
            }
            else if (result == RequestStatus.AssetAlreadyExists) // duplicate name
            {
                // The duplicate message is formatted with the rejected name and the window title.
                MessageBox.Show(string.Format(_resourceManager.GetString("DuplicateFolderName"), name, _resourceManager.GetString("Title")), _resourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                folderNameEdit.Focus();
            }
            else
            {
                // Any other status ends up here and is shown as a warning rather than an error.
                MessageBox.Show(_resourceManager.GetString("CouldNotCreateFolder"), _resourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                folderNameEdit.Focus();
            }
            return created;
        }

        //fix for selectAll and selectNone due to dpi settings
        private void DpiAware()
        {
            // The select-none and select-all icons come from a subfolder named by DPI.DpiAsPath
            // for this window, appended directly after the 16x16 folder.
            var dpiPath = DPI.DpiAsPath(this);
            string resourceLocationInString = "Resources/Images/common/16x16/" + dpiPath;
            selectNoneButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", resourceLocationInString + "selectnone.png");
            selectAllButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", resourceLocationInString + "selectall.png");
        }

        void PopulateUsers(ProjectTreeFolderItem parentFolderItem)
        {
            // home folder does not have acess table, so cannot have user list
            if(parentFolderItem.DataObject.Type == (int)FolderType.Type.Personal ||
                parentFolderItem.DataObject.Type == (int)FolderType.Type.PersonalRoot)
            {
                userListView.IsEnabled = false;
                return;
            }

            try
            {
                using (ChannelFactory<IEvviTia> serverProxyFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia serverProxy = serverProxyFactory.CreateChannel();

                    // Asks the server about each user separately, one call per user, on the UI
                    // thread during construction.
                    IReadOnlyList<User> users = Application.Context.Instance.UserContext.GetAllUsers(true);
                    foreach (User user in users)
                    {
                        // Users who can reach the parent start selected. The rest are shown
                        // unselected, disabled and marked blocked, and any one such user disables
                        // both bulk-selection buttons.
                        if (serverProxy.UserHasAccessToProjectFolder(user.Id, parentFolderItem.DataObject.ID))
                        {
                            _userCollection.Add(new UserListItem { User = user, Selected = true, Enabled = true });
                        }
                        else
                        {
                            _userCollection.Add(new UserListItem { User = user, Selected = false, Enabled = false, Details = ResourceStringManager.Instance.ResourceManager.GetString("BlockedInParent") });
                            selectNoneButton.IsEnabled = false;
                            selectAllButton.IsEnabled = false;
                        }
                    }

                    ((IClientChannel)serverProxy).Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                throw new GhostServiceException();
            }
        }

        //****************************************************
        //
        // SORTABLE COLUMNS FOR LIST
        //
        //****************************************************
        void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = (sender as GridViewColumnHeader);
            // Each column header's Tag holds the property name used as the sort key.
            string sortBy = column.Tag.ToString();
            // Only one column is sorted at a time, so the previous arrow and sort are removed
            // first.
            if (_userListViewSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(_userListViewSortCol).Remove(_userListViewSortAdorner);
                userListView.Items.SortDescriptions.Clear();
            }

            ListSortDirection newDir = ListSortDirection.Ascending;

            // Clicking the sorted column again flips ascending to descending. A third click, or a
            // click on any other column, goes back to ascending.
            if (_userListViewSortCol == column && _userListViewSortAdorner.Direction == newDir)
            {
                newDir = ListSortDirection.Descending;
            }

            _userListViewSortCol = column;
            _userListViewSortAdorner = new SortAdorner(_userListViewSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_userListViewSortCol).Add(_userListViewSortAdorner);

            userListView.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));

        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Advances the tour only if it is waiting on the addProjectFolderButton step; opening
            // the window at any other step leaves the tour alone.
            if (CurrentlyTouringTheApp)
            {
                FeatureTour.GetNavigator().IfCurrentStepEquals("addProjectFolderButton").GoNext();
            }
        }
    }
}
