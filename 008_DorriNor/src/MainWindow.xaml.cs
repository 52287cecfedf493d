using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Resources;
using DorriNor.Common;
using DorriNor.Controls;
using DataObjects;
using DataObjects.Model;
using DorriNor.Controls.ProgressBars;
using DorriNor.Controls.ProjectTree;
using DorriNor.Controls.Toast;
using DorriNor.ProjectList;
using DorriNor.Repo;
using Microsoft.Win32;
using DorriNor.Tours;
using DorriNor.Licencing;

namespace DorriNor
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        #region Fields and Properties

        private JobBoard JobBoard { get; set; }
        private ResourceManager StringManager { get; set; }
        private ToastManager ToastManager { get; set; }
        private ProgressWindow ProgressWindow { get; set; }
        private SliderMessageWindow SliderMessageWindow { get; set; }
        private OpenFilesWindow OpenFilesWindow { get; set; }

        /// <summary>
        /// The folder tree on the left and the file list of the selected folder.
        /// </summary>
        private ProjectTreeController ProjectFolderController { get; set; }
        private ProjectListController ProjectFileController { get; set; }
        private ProjectTreeFolderItem CurrentProjectFolder { get; set; }

        private bool CurrentlyTouringTheApp { get; set; }
        private TourStarter.TourType WhatTour { get; set; }

        /// <summary>
        /// Folder drags: set on a left press over a tree item when folder moves are allowed. The
        /// lists are fields because the tree controller fills them by ref.
        /// </summary>
        private bool DragDropEnabledForFolderMove { get; set; }
        private bool PerformingDragOperation { get; set; }
        private List<ProjectTreeFolderItem> SelectedFoldersDragItem = new List<ProjectTreeFolderItem>();
        private List<ProjectTreeFolderItem> SelectedDragFolderChildren = new List<ProjectTreeFolderItem>();
        private Point treeViewDragStartPoint;

        #endregion Fields and Properties

        #region Constructor

        /// <summary>
        /// Builds the drivers of the panels the window holds. The tree and file list are loaded
        /// once the window is shown, for the user who is logged on.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            JobBoard = JobBoard.Instance;
            StringManager = ResourceStringManager.Instance.ResourceManager;
            ToastManager = new ToastManager(this);

            ProgressWindow = new ProgressWindow()
            {
                Resources = Resources,
                ProgressPanel = ProgressPanel,
                OverallProgressBar = OverallProgressBar,
                OverallProgressLabel = OverallProgressLabel,
                CurrentProcessProgressBar = CurrentProcessProgressBar,
                CurrentProcessProgressLabel = CurrentProcessProgressLabel,
                LongRunningProgressBar = LongRunningProgressBar,
                SlideIcon = SlideIcon
            };

            SliderMessageWindow = new SliderMessageWindow()
            {
                Resources = Resources,
                SliderPanel = SliderPanel,
                SlideIcon = SliderSlideIcon,
                MessageText = SliderMessageText,
                MessageIcon = SliderMessageIcon,
                ActionButton1 = SliderActionButton1,
                ActionButton2 = SliderActionButton2,
                Title = SliderTitle
            };
            SliderActionButton2.Click += SliderMessageWindow.SliderButtonHandler;

            OpenFilesWindow = new OpenFilesWindow(OpenFilesPlaceholderLabel, OpenFilesListView)
            {
                DiscardChangesButton = DiscardChangesButton,
                AcceptChangesButton = AcceptChangesButton,
                SaveChangesButton = SaveChangesButton,
                SaveAndUnlockChangesButton = SaveAndUnlockChangesButton,
                InformationPanel = OpenFilesInformationPanel
            };

            ProjectFolderController = new ProjectTreeController(projectTree) { ToastManager = ToastManager };
            ProjectFileController = new ProjectListController(projectListView, PrimaryProgress) { ToastManager = ToastManager };
        }

        #endregion Constructor

        #region Window

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MakeEdition();
            ArrangeWindowForCurrentUser();
            OpenFilesWindow.Populate();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ProjectFolderController.SaveTreeViewState();
            Dispose();
        }

        public void Dispose()
        {
            ToastManager.Dispose();
        }

        /// <summary>
        /// Shows the licensed edition in the title, and offers activation or deactivation to
        /// match the licence.
        /// </summary>
        private void MakeEdition()
        {
            var claim = Application.Context.Instance.LicenceClaim;
            Title = $"{StringManager.GetString("Title")} {claim.LicencedEdition.ToLabel()} ({(claim.IsTrialMode ? StringManager.GetString("Trial") : StringManager.GetString("Licenced"))})";
            ActivateButton.Visibility = claim.IsActivated ? Visibility.Collapsed : Visibility.Visible;
            DeactivateServerButton.Visibility = claim.IsActivated ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the users and manager tabs to managers only, sets who may move folders
        /// (administrators) and files (everyone but readers), and loads the folder tree afresh.
        /// </summary>
        private void ArrangeWindowForCurrentUser()
        {
            DataObjects.Model.User user = Application.Context.Instance.UserContext.User;

            UsersRibbonTab.Visibility = user.IsManager() ? Visibility.Visible : Visibility.Collapsed;
            ManagerTab.Visibility = user.IsManager() ? Visibility.Visible : Visibility.Collapsed;

            DragDropEnabledForFolderMove = user.IsAdministrator();
            projectListView.DragDropEnabledForFileMove = !DataObjects.Model.User.IsReader(user.UserRole);

            CurrentProjectFolder = null;
            projectListView.ItemsSource = null;
            ProjectFileController.ResetFiles();
            ProjectFolderController.Load(DPI.DpiAsPath(this));
            UpdateFolderCount();
        }

        private void ProjectTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ProjectFolderWasChanged(projectTree.SelectedItem as ProjectTreeFolderItem, false);
        }

        /// <summary>
        /// Shows the files of folder. After the tree has been reloaded, folder is an item of the
        /// old tree, so its counterpart in the new one takes its place. A folder the user has no
        /// access to shows no files.
        /// </summary>
        private void ProjectFolderWasChanged(ProjectTreeFolderItem folder, bool forceRefresh)
        {
            if (folder == null || (!forceRefresh && folder == CurrentProjectFolder))
            {
                return;
            }

            CurrentProjectFolder = ProjectFolderController.ProjectFolderCollection.Find(x => x.DataObject.ID == folder.DataObject.ID) ?? folder;

            if (CurrentProjectFolder.DataObject.Enabled)
            {
                ProjectFileController.LoadOrRefresh(CurrentProjectFolder.DataObject);
            }
            else
            {
                projectListView.ItemsSource = null;
            }

            UpdateFolderCount();
        }

        /// <summary>
        /// Shows how many files the current folder holds.
        /// </summary>
        private void UpdateFolderCount()
        {
            FolderCountLabel.Content = string.Format(StringManager.GetString("FolderFileCount"), ProjectFileController.CurrentFolderItemCount());
        }

        private void SlideIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ProgressWindow.Minimize();
        }

        #endregion Window

        #region Methods
       
        /// <summary>
        /// The handler acts only when exactly one file is selected.
        /// </summary>
        private void ToggleFavouriteFile(object sender, MouseButtonEventArgs e)
        {
            if (projectListView.SelectedItems.Count == 1)
            {
                var item = projectListView.SelectedItem;          
            }
        }
         
        private void ValidateRepo(bool immediate)
        {
            
            // Validation runs only for managers, and only when no open file needs action, no
            // slider message is visible and the job board is idle. If any check fails, the call
            // does nothing.
            if (Application.Context.Instance.UserContext.User.IsManager() && !OpenFilesWindow.ContainsActionableItems() && !SliderMessageWindow.IsVisable && JobBoard.Instance.Idle())
            {
                if (immediate.Equals(true))
                {
                    var rm = new RepoManager();
                    if (rm.Validate(immediate, this))
                    {
                        RefreshProjectFoldersButton_Click(null, null);
                    }
                }
                else
                {
                    Task.Factory.StartNew(delegate
                    {
                        // Invoke blocks the worker task until the delegate has run on the UI
                        // thread. Validation and the refresh therefore still run on the UI thread,
                        // only later than in the immediate branch.
                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(delegate
                        {
                            var rm = new RepoManager();
                            if (rm.Validate(immediate, this))
                            {
                                RefreshProjectFoldersButton_Click(null, null);
                            }
                        }));
                    });
                }
            }
        }


        private void CloneRepoToLocalButton_Click(object sender, RoutedEventArgs e)
        {
            // The job board must allow a clone in the Repo zone before the job is posted.
            if (JobBoard.Instance.CanStartJob(new JobBoard.JobQuery() { Type = JobBoard.JobType.CloneRepoToLocal, Zone = JobBoard.JobZone.Repo }))
            {
                var JobId = JobBoard.Post(new JobBoard.Job() { Type = JobBoard.JobType.CloneRepoToLocal });

                // The clone runs synchronously, so the CloneRepoToLocal job stays posted for its
                // whole run.
                var rm = new RepoManager(){ProgressWindow = ProgressWindow, ToastManager = ToastManager, BackupMode = false, Owner = this, CloneDatabaseFile = false};
                rm.CloneToLoacal(false);
                JobBoard.Remove(JobId);
            }
        }



        private void MoveRepoButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private void RepoDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            RepoInformation repo = null;

            try
            {
                // Both time-span arguments are one minute.
                using (var serviceClient = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                     var proxy = serviceClient.CreateChannel();

                    // repo is assigned inside the dialog's action and read only after Execute
                    // returns. A null result and any exception, including one from creating the
                    // channel, show the same warning.
                    ProgressDialog.Execute(this, StringManager.GetString("RepoGatheringInfo"), () =>
                    {
                        repo = proxy.GetRepoInformation(Application.Context.Instance.ProgramInfo.ClientRepositoryLocation);
                    });

                    if ((repo != null))
                    {
                        var screen = new RepoInfoWindow(repo);
                        screen.Owner = this;
                        screen.ShowDialog();
                    }
                    else
                    {
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("RepoDataCollectionError"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    ((IClientChannel)proxy).Close();
                }
            }
            catch
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("RepoDataCollectionError"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
               

        private void DeactivateServerButton_Click(object sender, RoutedEventArgs e)
        {
            // DeactivateServerMessage receives the title as {0} and the server name as {1}.
            if (MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("DeactivateServerMessage"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), Application.Context.Instance.ProgramInfo.ServerName), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    using (var serviceClient = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        var proxy = serviceClient.CreateChannel();

                        // Starts as Failed, so if the call throws inside the dialog, the catch
                        // shows the error and nothing is treated as deactivated.
                        var serverWasDeactivated = DataControllers.RequestStatus.Fail;

                        ProgressDialog.Execute(this, StringManager.GetString("DeactivatingProgressMessage"), () =>
                        {
                            serverWasDeactivated = proxy.DeactivateServerLicence(Application.Context.Instance.UserContext.User);
                        });

                        if (serverWasDeactivated == DataControllers.RequestStatus.OK)
                        {
                            // Claims are refreshed through the same proxy, passed by ref. The
                            // Close below acts on whatever proxy the variable holds afterwards.
                            // The edition and the history event are updated only when the refresh
                            // returns OK.
                            var result = Application.Context.Instance.RefreshLicenceClaims(ref proxy);
                            if (result == DataControllers.RequestStatus.OK)
                            {
                                MakeEdition();
                                proxy.AddUserHistoryEvent(new UserHistory()
                                {
                                    EventType = UserHistory.UserHistoryEventType.SoftwareDeactivated,
                                    UserId = Application.Context.Instance.UserContext.User.Id,
                                    User = string.Empty,
                                    ClientComputer = Environment.MachineName
                                });
                                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("DeactivationSuccessMessage"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else if (result != DataControllers.RequestStatus.OK)
                            {
                                DorriNor.Licencing.LicenceErrorMessage.ShowError(result);
                            }
                        }
                        else
                        {
                            MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("DeactivateServerDenied"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        ((IClientChannel)proxy).Close();
                    }
                }
                catch
                {
                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("DeactivationServerError"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void UpdateLicenceButton_Click(object sender, RoutedEventArgs e)
        {
            if (JobBoard.Instance.CanStartJob(new JobBoard.JobQuery() { Type = JobBoard.JobType.UpdateLicence, Zone = JobBoard.JobZone.Licence }))
            {
                // The licence job stays posted while the update window is open. The edition is
                // rebuilt after the window closes, whatever its result.
                var JobId = JobBoard.Post(new JobBoard.Job() { Type = JobBoard.JobType.UpdateLicence });

                var window = new UpdateVersionWindow();
                window.Owner = this;
                window.ShowDialog();

                MakeEdition();
                JobBoard.Remove(JobId);
            }
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new ActivationWindow(ActivationWindow.Mode.New);
            window.Owner = this;
            window.ShowDialog();

            // The edition is rebuilt after the activation window closes, whatever its outcome.
            MakeEdition();
        }
 
        private void ProjectTree_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (CurrentlyTouringTheApp && WhatTour == TourStarter.TourType.Files)
            {               
                // The tour advances only during a files tour, when the current folder is named
                // "Repository". IfCurrentStepEquals makes GoNext fire only while the tour is on
                // the "projectTree" step.
                if (CurrentProjectFolder != null && CurrentProjectFolder.DataObject.Name == "Repository")
                    ThinkSharp.FeatureTouring.Navigation.FeatureTour.GetNavigator().IfCurrentStepEquals("projectTree").GoNext();
            }
        }



        private void AppToursButton_Click(object sender, RoutedEventArgs e)
        {
            // The tour window opens on the tab matching the selected ribbon tab, or Home when
            // neither the users tab nor the manager tab is selected.
            var tab = TourLaunchWindow.MainTab.Home;

            if (UsersRibbonTab.IsSelected == true)
            {
                tab = TourLaunchWindow.MainTab.User;
            }
            else if (ManagerTab.IsSelected == true)
            {
                tab = TourLaunchWindow.MainTab.Admin;
            }

            var API = new TourLaunchWindow(tab);
            API.Owner = this;
            var result = API.ShowDialog();
            // ShowDialog returns a nullable bool. Only true updates the tour state, so cancelling
            // keeps the earlier values.
            if (result == true)
            {

                CurrentlyTouringTheApp = API.TourLaunched;

                WhatTour = API.WhatTour;
            }
        }

        private void DropList_DragEnter(object sender, DragEventArgs e)
        {
            // Drag events are ignored unless a drag began in the tree or in the file list.
            if (!PerformingDragOperation && !projectListView.PerformingDragOperation)
                return;
          

            if (!e.Data.GetDataPresent("DragFromFilesToTree") || sender == e.Source)
                e.Effects = DragDropEffects.None;

            if (!e.Data.GetDataPresent("DragFromTreeToTree") || sender == e.Source)
                e.Effects = DragDropEffects.None;
        }




        private void MoveFilesAfterDrop(ref ProjectListFileItem[] files, ref TreeViewItem treeViewItem)
        {
            var folder = (ProjectTreeFolderItem)treeViewItem.DataContext;

            if (files != null)
            {
                if (projectListView.DragDropEnabledForFileMove)
                {
                    var filesToMove = new List<ProjectListFileItem>();


                    foreach (var file in files)
                    {
                        // Files the job board refuses are left out silently. Move is still called
                        // when none remain, and the folder counts are updated either way.
                        if (JobBoard.Instance.CanStartJob(new JobBoard.JobQuery() { Type = JobBoard.JobType.MovingFiles, AssetId = file.DataObject.Id, Zone = JobBoard.JobZone.Database }))
                        {
                            filesToMove.Add(file);
                        }
                    }

                    // The ProjectFiles job stays posted only while Move runs. Files go from the
                    // current folder to the folder under the drop point.
                    var JobId = JobBoard.Post(new JobBoard.Job() { Zone = JobBoard.JobZone.ProjectFiles, Type = JobBoard.JobType.MovingFiles });

                    var movedFiles = ProjectFileController.Move(this, filesToMove, CurrentProjectFolder, folder);

                    JobBoard.Remove(JobId);

                    if (movedFiles.Count > 0)
                        {
                            // {0} is the moved count and {1} the target name. For example, 3 files
                            // dropped on "Drawings" give the arguments (3, "Drawings").
                            var toastMessage = String.Format(ResourceStringManager.Instance.ResourceManager.GetString("NumberOfFilesMovedToast"), movedFiles.Count, folder.DataObject.Name);
                            ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"), toastMessage);
                        }
                    UpdateFolderCount();               
                }                
                else
                {
                    MessageBox.Show(String.Format(ResourceStringManager.Instance.ResourceManager.GetString("CantDragFilesNoAccess"),ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }                       
        }

        private void MoveFolderAfterDrag(ref ProjectTreeFolderItem[] folders, ref ProjectTreeFolderItem folder)
        {
            // The whole move is refused if any collected child folder is disabled. Only the first
            // dragged folder is moved. Any status other than OK is reported with the
            // duplicate-name message.
            if (DragDropEnabledForFolderMove && folders != null && folders.Count() > 0)
            {
                foreach (var childsFolder in SelectedDragFolderChildren)
                {
                    if (!childsFolder.DataObject.Enabled)
                    {
                        MessageBox.Show(StringManager.GetString("CantMoveFolderAccessDeniedForChild"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                var JobId = JobBoard.Post(new JobBoard.Job() { Zone = JobBoard.JobZone.ProjectFolders, Type = JobBoard.JobType.MovingFolders });

                var folderToMove = folders.ElementAt(0);
                if (ProjectFolderController.MoveFolderToNewDestination(folderToMove, folder, ref SelectedDragFolderChildren) != DataControllers.RequestStatus.OK)
                {
                    MessageBox.Show(string.Format(StringManager.GetString("CouldNotMoveFolderDuplicate"), folderToMove.DataObject.Name, folder.DataObject.Name), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                }

                JobBoard.Remove(JobId);
            }
        }

        private void DropList_Drop(object sender, DragEventArgs e)
        {
            if (!PerformingDragOperation && !projectListView.PerformingDragOperation)
                return;

            // The drop target is the nearest TreeViewItem above the element hit. Drops outside a
            // tree item are ignored after the highlight is cleared.
            var treeViewItem = FindAncestor<TreeViewItem>((DependencyObject)e.OriginalSource);
            if (treeViewItem != null)
                treeViewItem.Background = (Brush)FindResource("TreeViewBackgroundColor");
            else
                return;

            // The file payload is checked before the folder payload. A cast or move failure is
            // caught and leaves the drop with no effect.
            if (e.Data.GetDataPresent("DragFromFilesToTree"))
            {
                try
                {
                    var dataObject = (ProjectListFileItem[])e.Data.GetData("DragFromFilesToTree");
                    MoveFilesAfterDrop(ref dataObject, ref treeViewItem);
                }
                catch
                {                    
                }
            }
            else if (e.Data.GetDataPresent("DragFromTreeToTree"))
            {
                try
                {
                    var folders = (ProjectTreeFolderItem[])e.Data.GetData("DragFromTreeToTree");
                    var folder = (ProjectTreeFolderItem)treeViewItem.DataContext;

                    MoveFolderAfterDrag(ref folders, ref folder);
                }
                catch
                {                    
                }
            }
        }

        private void ProjectTree_DragOver(object sender, DragEventArgs e)
        {
            if (!PerformingDragOperation && !projectListView.PerformingDragOperation)
                return;

            var treeViewItem = FindAncestor<TreeViewItem>((DependencyObject)e.OriginalSource);
            if (treeViewItem != null)
            {
                try
                {
                    var folder = (ProjectTreeFolderItem)treeViewItem.DataContext;
                    if (folder != null)
                    {
                        // Dropping onto the folder already shown, or onto a deleted folder, is
                        // refused. Otherwise the effect follows CanDropFiles.
                        if (CurrentProjectFolder != null && folder.DataObject.ID == CurrentProjectFolder.DataObject.ID)
                        {
                            e.Effects = DragDropEffects.None;
                        }
                        else if (folder.IsDeleted())
                        {
                            e.Effects = DragDropEffects.None;
                        }
                        else if (folder.CanDropFiles())
                        {
                            e.Effects = DragDropEffects.Move;
                            treeViewItem.Background = (Brush)FindResource("TreeViewBorderColor");
                        }
                        else
                        {
                            e.Effects = DragDropEffects.None;
                        }

                        // For folder drags, the target must also accept folders and pass
                        // CanDropSourceToChild. The check uses the first dragged folder and its
                        // collected children.
                        if (e.Data.GetDataPresent("DragFromTreeToTree"))
                        {
                            if (!folder.CanDropFolders())
                            {
                                e.Effects = DragDropEffects.None;
                            }
                            if (SelectedFoldersDragItem.Count > 0)
                            {
                                var folderDrag = SelectedFoldersDragItem[0];
                                if(!ProjectFolderController.CanDropSourceToChild(ref folderDrag, ref folder, ref SelectedDragFolderChildren))
                                {
                                    e.Effects = DragDropEffects.None;
                                }
                            }
                        }

                        e.Handled = true;
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                        e.Handled = true;
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Returns the element itself when it is already of type T, and null after passing the
        /// root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private void ProjectTree_DragLeave(object sender, DragEventArgs e)
        {
            if (!PerformingDragOperation && !projectListView.PerformingDragOperation)
                return;

            var treeViewItem = FindAncestor<TreeViewItem>((DependencyObject)e.OriginalSource);
            if (treeViewItem != null)
                treeViewItem.Background = (Brush)FindResource("TreeViewBackgroundColor");
        }

        /// <summary>
        /// Every left press resets the drag state. A folder drag is recorded only when folder moves
        /// are enabled and the press lands inside a TreeViewItem. The children list is filled from
        /// the tree's selected item at the time of the press.
        /// </summary>
        private void ProjectTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PerformingDragOperation = false;
            SelectedFoldersDragItem.Clear();
            if (DragDropEnabledForFolderMove)
            {
                DependencyObject dependencyObject = VisualTreeHelper.HitTest(projectTree, Mouse.GetPosition(projectTree)).VisualHit;
                while ((dependencyObject != null) && !(dependencyObject is TreeViewItem))
                {
                    dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
                }

                if ((dependencyObject != null) && (dependencyObject is TreeViewItem))
                {
                    // Window coordinates are used here and in the move handler, so the two
                    // positions compare directly.
                    treeViewDragStartPoint = e.GetPosition(null);

                    SelectedDragFolderChildren.Clear();

                    var item = ((dependencyObject as TreeViewItem).Header as ProjectTreeFolderItem);
                    SelectedFoldersDragItem.Add(item);
                    projectListView.PerformingDragOperation = PerformingDragOperation;
                    ProjectFolderController.CollectAllChildren(ref SelectedDragFolderChildren, projectTree.SelectedItem as ProjectTreeFolderItem);                
                }
            }

            // This stays true only when the press recorded a folder, so the drag handlers ignore
            // presses outside tree items.
            PerformingDragOperation = SelectedFoldersDragItem.Count > 0 ? true : false;
        }

        private void ProjectTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (PerformingDragOperation || projectListView.PerformingDragOperation)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Point currentTreeViewDragStartPoint = e.GetPosition(null);
                    Vector diff = this.treeViewDragStartPoint - currentTreeViewDragStartPoint;

                    // A drag starts only after the pointer moves beyond the system minimum
                    // distance on either axis.
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        if (sender is TreeView)
                        {
                            // A drag needs a selected tree item.
                            if (projectTree.SelectedItem == null)
                                return;

                            // The array is sized to the whole list, but null entries are skipped.
                            // Any null in the list leaves unused null slots at the end of the
                            // array.
                            ProjectTreeFolderItem[] items = new ProjectTreeFolderItem[SelectedFoldersDragItem.Count];
                            int i = 0;
                            foreach (var fld in SelectedFoldersDragItem)
                            {
                                if (fld != null)
                                {
                                    items[i] = fld;
                                    ++i;
                                }
                            }

                            DataObject dragData = new DataObject("DragFromTreeToTree", items);  
                            
                            if (dragData != null)
                                DragDrop.DoDragDrop(projectListView, dragData, DragDropEffects.Move);
                        }
                    }
                }
            }
        }

        private void RibbonWin_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled suppresses the ribbon's context menu.
            e.Handled = true;
        }

        private void RibbonWin_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click always leaves the ribbon expanded. Marking it handled keeps the
            // ribbon from acting on it further.
            var ribbon = sender as Ribbon;
            if (ribbon != null)
                ribbon.IsMinimized = false;
            e.Handled = true;
        }

        private void RefreshProjectFoldersButton_Click(object sender, RoutedEventArgs e)
        {
            // Reloading is refused while CanAutoLogout is false. The tree state is saved, and the
            // selected folder captured, before the window is rearranged, so that folder can be
            // reopened afterwards.
            if (JobBoard.CanAutoLogout())
            {
                ProjectFolderController.SaveTreeViewState();
                var folder = projectTree.SelectedItem as ProjectTreeFolderItem;
            
                ArrangeWindowForCurrentUser();
            
                ProjectFolderWasChanged(folder, true);
            }
            else
            {
                MessageBox.Show(StringManager.GetString("CantReloadProjectBusy"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

      
        private void CheckRepoButton_Click(object sender, RoutedEventArgs e)
        {
            ValidateRepo(true);
        }



        #endregion Methods
    }
}
