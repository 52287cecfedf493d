/*
 * Runs the main window: it connects the ribbon buttons, the folder tree, the file list, the
 * open-files panel and the user list to their controllers and to the server proxy. The constructor
 * wraps named XAML elements in helper objects. Window_Loaded then sets the title from the licence,
 * fits tabs and drag rights to the user's role, and loads the tree. Most actions run the same way:
 * HasEntitlement, then a JobBoard check, then a job posted while the work runs (often over a
 * channel from EvviTia.EvviTia.GetServerChannelFactory), then the job removed and the count or
 * list refreshed. CurrentProjectFolder is the shared state most file and folder actions read, and
 * only ProjectFolderWasChanged and ArrangeWindowForCurrentUser replace it. Drags into the tree
 * depend on flags set by the mouse-press handler, which the drag-over and drop handlers read.
 */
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
using DorriNor.Model;
using DorriNor.Reports;
using DorriNor.UserWindows;
using DorriNor.MessageWindows;
using DorriNor.BackupAndRestore;
using DorriNor.ProjectTree.UI;
using DalmeTro;
using DataControllers;
using Application;

namespace DorriNor
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        #region Fields and Properties

        /// <summary>
        /// The shared job registry (JobBoard.Instance). Actions ask CanStartJob before they begin,
        /// Post a job while the work runs, and Remove it by the returned id afterwards.
        /// Window_Closing asks the same board CanShutDown, and the refresh button asks it
        /// CanAutoLogout.
        /// </summary>
        private JobBoard JobBoard { get; set; }
        /// <summary>
        /// Looks up localised text by key from ResourceStringManager's single instance. Some
        /// handlers reach the same manager through ResourceStringManager.Instance.ResourceManager
        /// instead of this property.
        /// </summary>
        private ResourceManager StringManager { get; set; }
        /// <summary>
        /// Shared with both controllers and with the dialogs opened here, so success toasts from
        /// all of them appear on this window. Dispose disposes it when the window closes.
        /// </summary>
        private ToastManager ToastManager { get; set; }
        /// <summary>
        /// Wraps the progress-panel controls of this window, which the constructor assigns by name.
        /// It is handed to background workers, RepoManager and FileShareManager so they can report
        /// progress.
        /// </summary>
        private ProgressWindow ProgressWindow { get; set; }
        /// <summary>
        /// Wraps the slider message panel. ValidateRepo does nothing while it is visible, so a
        /// repository check never lands on top of a message the user is reading.
        /// </summary>
        private SliderMessageWindow SliderMessageWindow { get; set; }
        /// <summary>
        /// Wraps the open-files list and its buttons. It is filled on load, after a file is opened,
        /// and when its panel is shown. ValidateRepo also waits while it holds actionable items.
        /// </summary>
        private OpenFilesWindow OpenFilesWindow { get; set; }

        /// <summary>
        /// The folder tree on the left and the file list of the selected folder.
        /// </summary>
        private ProjectTreeController ProjectFolderController { get; set; }
        /// <summary>
        /// Loads the file list for the selected folder and adds, moves, removes and purges files.
        /// UpdateFolderCount reads its item count for the status label.
        /// </summary>
        private ProjectListController ProjectFileController { get; set; }
        /// <summary>
        /// The folder whose files are listed. It is null until the tree gets a selection, and
        /// ArrangeWindowForCurrentUser sets it back to null. Most file and folder actions return
        /// early while it is null.
        /// </summary>
        private ProjectTreeFolderItem CurrentProjectFolder { get; set; }

        /// <summary>
        /// Set from TourLaunchWindow. While true, TourGoNext advances the tour, and the flag is
        /// passed on to the dialogs and RepoManager that take part in tours.
        /// </summary>
        private bool CurrentlyTouringTheApp { get; set; }
        /// <summary>
        /// The tour the user launched. Only ProjectTree_MouseDown checks it, and only against the
        /// Files tour.
        /// </summary>
        private TourStarter.TourType WhatTour { get; set; }

        /// <summary>
        /// Folder drags: set on a left press over a tree item when folder moves are allowed. The
        /// lists are fields because the tree controller fills them by ref.
        /// </summary>
        private bool DragDropEnabledForFolderMove { get; set; }
        /// <summary>
        /// True after a left press recorded a folder to drag. Every drag handler returns at once
        /// unless this flag or projectListView.PerformingDragOperation is set, so drags from
        /// elsewhere are ignored.
        /// </summary>
        private bool PerformingDragOperation { get; set; }
        /// <summary>
        /// Holds at most one folder: each press clears it and then adds the pressed item at most
        /// once.
        /// </summary>
        private List<ProjectTreeFolderItem> SelectedFoldersDragItem = new List<ProjectTreeFolderItem>();
        /// <summary>
        /// All descendants of the pressed folder, collected at press time. DragOver passes them to
        /// CanDropSourceToChild, and MoveFolderAfterDrag refuses the move if any of them is not
        /// enabled.
        /// </summary>
        private List<ProjectTreeFolderItem> SelectedDragFolderChildren = new List<ProjectTreeFolderItem>();
        /// <summary>
        /// Recorded relative to the window (GetPosition(null)). PreviewMouseMove measures against
        /// the same reference to decide when the pointer has moved far enough to start a drag.
        /// </summary>
        private Point treeViewDragStartPoint;

        #endregion Fields and Properties

        #region Constructor

        /// <summary>
        /// Builds the drivers of the panels the window holds. The tree and file list are loaded
        /// once the window is shown, for the user who is logged on.
        /// </summary>
        public MainWindow()
        {
            // Must run first: the named elements handed to the wrappers and controllers below are
            // only assigned once the XAML has loaded.
            InitializeComponent();

            JobBoard = JobBoard.Instance;
            StringManager = ResourceStringManager.Instance.ResourceManager;
            // The toast manager is built before the controllers so it can be passed to them at
            // construction.
            ToastManager = new ToastManager(this);

            // The wrapper gets the window's Resources and the individual panel elements, so each
            // of these names has to exist in the XAML for the progress panel to work.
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

            // The slider panel's elements are handed over the same way. The wrapper decides what
            // the title, text, icon and two buttons show.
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
            // The second action button reports its clicks to the slider wrapper's own handler, not
            // to a handler in this window.
            SliderActionButton2.Click += SliderMessageWindow.SliderButtonHandler;

            // The placeholder label and the list view go in through the constructor and the action
            // buttons through properties. The wrapper switches these buttons on and off based on
            // the selected entry.
            OpenFilesWindow = new OpenFilesWindow(OpenFilesPlaceholderLabel, OpenFilesListView)
            {
                DiscardChangesButton = DiscardChangesButton,
                AcceptChangesButton = AcceptChangesButton,
                SaveChangesButton = SaveChangesButton,
                SaveAndUnlockChangesButton = SaveAndUnlockChangesButton,
                InformationPanel = OpenFilesInformationPanel
            };
            // Selection changes in the open-files list go to the wrapper, so the panel's buttons
            // follow the entry that is picked.
            OpenFilesListView.SelectionChanged += OpenFilesWindow.SelectionChanged;

            // Deleted folders are shown with deleted files, which the file list shows by default
            // (the Show deleted button starts pressed).
            ProjectFolderController = new ProjectTreeController(projectTree) { ToastManager = ToastManager, ShoudIncludeDeletedRecords = true };
            // The file list controller gets its own progress bar for loading, separate from the
            // progress panel used by long jobs.
            ProjectFileController = new ProjectListController(projectListView, PrimaryProgress) { ToastManager = ToastManager };
        }

        #endregion Constructor

        #region Window

        /// <summary>
        /// The order matters: the title and activation buttons come from the licence first, then
        /// the role-based layout loads the tree, and the open-files panel is filled last.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MakeEdition();
            ArrangeWindowForCurrentUser();
            OpenFilesWindow.Populate();
        }

        /// <summary>
        /// The window stays open while jobs run; CanShutDown tells the user so.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Setting Cancel keeps the window open. With no blocking jobs, CanShutDown returns
            // true and the close goes ahead.
            e.Cancel = !JobBoard.CanShutDown();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The tree's state is saved before logout, while the user's context is still in place.
            ProjectFolderController.SaveTreeViewState();
            // Logs the user out of the application context and then disposes the toast manager.
            // Window_Closed is the only caller of Dispose here.
            Application.Context.Instance.UserContext.Logout();
            Dispose();
        }

        public void Dispose()
        {
            // Only the toast manager is released. The wrappers and controllers are left as they
            // are.
            ToastManager.Dispose();
        }

        /// <summary>
        /// Shows the licensed edition in the title, and offers activation or deactivation to
        /// match the licence.
        /// </summary>
        private void MakeEdition()
        {
            var claim = Application.Context.Instance.LicenceClaim;
            // The title joins the product title, the edition label and, in parentheses, the Trial
            // or Licenced text. For example, a trial claim gives "<Title> <Edition> (<Trial
            // text>)".
            Title = $"{StringManager.GetString("Title")} {claim.LicencedEdition.ToLabel()} ({(claim.IsTrialMode ? StringManager.GetString("Trial") : StringManager.GetString("Licenced"))})";
            // Activate and Deactivate always swap: exactly one of them is visible, depending on
            // IsActivated.
            ActivateButton.Visibility = claim.IsActivated ? Visibility.Collapsed : Visibility.Visible;
            DeactivateServerButton.Visibility = claim.IsActivated ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the users and manager tabs to managers only, sets who may move folders
        /// (administrators) and files (everyone but readers), and loads the folder tree.
        /// </summary>
        private void ArrangeWindowForCurrentUser()
        {
            DataObjects.Model.User user = Application.Context.Instance.UserContext.User;

            // The Users tab and the Manager tab follow the same manager rule, so a non-manager
            // sees neither.
            UsersRibbonTab.Visibility = user.IsManager() ? Visibility.Visible : Visibility.Collapsed;
            ManagerTab.Visibility = user.IsManager() ? Visibility.Visible : Visibility.Collapsed;

            // Folder drags are allowed for administrators only. The file-drag flag is kept on the
            // list view because drags of files start there, and every role except reader may move
            // files.
            DragDropEnabledForFolderMove = user.IsAdministrator();
            projectListView.DragDropEnabledForFileMove = !DataObjects.Model.User.IsReader(user.UserRole);

            // The selection and the list are cleared before the tree reloads, so nothing from the
            // old tree stays on show. RefreshProjectFoldersButton_Click then selects the folder
            // again through ProjectFolderWasChanged.
            CurrentProjectFolder = null;
            projectListView.ItemsSource = null;
            ProjectFileController.ResetFiles();
            ProjectFolderController.Load(DPI.DpiAsPath(this));
            // The label is updated straight after ResetFiles, so it shows the count from the reset
            // controller until a folder is chosen.
            UpdateFolderCount();
        }

        private void ProjectTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A selected item that is not a ProjectTreeFolderItem becomes null, and
            // ProjectFolderWasChanged ignores it.
            ProjectFolderWasChanged(projectTree.SelectedItem as ProjectTreeFolderItem, false);
        }

        /// <summary>
        /// Shows the files of folder. After the tree has been reloaded, folder is an item of the
        /// old tree, so its counterpart in the new one takes its place. A folder the user has no
        /// access to shows no files.
        /// </summary>
        private void ProjectFolderWasChanged(ProjectTreeFolderItem folder, bool forceRefresh)
        {
            // Clicking the folder already shown does nothing. forceRefresh is set by callers that
            // reload it after a tree refresh or a rename.
            if (folder == null || (!forceRefresh && folder == CurrentProjectFolder))
            {
                return;
            }

            // The folder is matched by ID in the controller's current collection. If it is not
            // found, the item passed in is kept. Example: after a refresh, the old item with ID 7
            // is replaced by the new tree's item with ID 7.
            CurrentProjectFolder = ProjectFolderController.ProjectFolderCollection.Find(x => x.DataObject.ID == folder.DataObject.ID) ?? folder;

            // Enabled is the flag that separates accessible folders from others. Only those get
            // their files loaded or refreshed.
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
            // The resource string is a format whose first placeholder takes the controller's count
            // of items in the current folder.
            FolderCountLabel.Content = string.Format(StringManager.GetString("FolderFileCount"), ProjectFileController.CurrentFolderItemCount());
        }

        private void SlideIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the slide icon on the progress panel collapses the panel through the
            // wrapper.
            ProgressWindow.Minimize();
        }

        #endregion Window

        #region Methods
       
        private void ToggleFavouriteFile(object sender, MouseButtonEventArgs e)
        {
            // Only a single selected row is toggled; with no selection or several, the click does
            // nothing. The favourite is keyed on the file's Id.
            if (projectListView.SelectedItems.Count == 1)
            {
                FavouriteController.Toggle(((ProjectListFileItem)projectListView.SelectedItem).DataObject.Id);
            }
        }
         
        /// <summary>
        /// Validates the repository for managers only, and only when nothing else needs the user's
        /// attention: no actionable open files, no visible slider message, and no jobs on the
        /// board. If Validate returns true, the tree and list are reloaded.
        /// </summary>
        private void ValidateRepo(bool immediate)
        {
            
            if (Application.Context.Instance.UserContext.User.IsManager() && !OpenFilesWindow.ContainsActionableItems() && !SliderMessageWindow.IsVisable && JobBoard.Instance.Idle())
            {
                // Immediate validation runs on the calling thread. The other branch starts a task
                // that only hands the same work back to the UI dispatcher, so Validate always runs
                // on the UI thread.
                if (immediate.Equals(true))
                {
                    var rm = new RepoManager();
                    if (rm.Validate(immediate, this))
                    {
                        // The reload goes through the refresh button's handler with null
                        // arguments, so it is still refused while CanAutoLogout is false.
                        RefreshProjectFoldersButton_Click(null, null);
                    }
                }
                else
                {
                    Task.Factory.StartNew(delegate
                    {
                        // Invoke blocks the task until the UI thread has finished validating,
                        // because the RepoManager works with this window.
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
            // The tour step advances before the job check, so the tour moves on even if the clone
            // cannot start.
            TourGoNext("RepositoryButton");
            // The clone may start only when the board allows a CloneRepoToLocal job in the Repo
            // zone.
            if (JobBoard.Instance.CanStartJob(new JobBoard.JobQuery() { Type = JobBoard.JobType.CloneRepoToLocal, Zone = JobBoard.JobZone.Repo }))
            {
                // The clone runs on a worker, and RepoManager keeps the CloneRepoToLocal job
                // posted for its whole run.
                var rm = new RepoManager(){ProgressWindow = ProgressWindow, ToastManager = ToastManager, BackupMode = false, Owner = this, CloneDatabaseFile = false};
                // Unlike the backup button, this call uses BackupMode false and CloneDatabaseFile
                // false, and it passes the tour flag on.
                rm.CloneToLoacal(CurrentlyTouringTheApp);
            }
        }



        private void MoveRepoButton_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Asks the server about this client's repository while a progress dialog is shown, then
        /// shows the details or a warning. Any exception, from the channel or from the call, ends
        /// in the same warning.
        /// </summary>
        private void RepoDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            RepoInformation repo = null;

            try
            {
                // The using block disposes the factory even when the call throws. The proxy
                // channel is closed explicitly only on the normal path.
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                     var proxy = channelFactory.CreateChannel();

                    // repo is captured by the lambda and read after Execute returns. It stays null
                    // if the server returned nothing, and that case gets the warning.
                    ProgressDialog.Execute(this, StringManager.GetString("RepoGatheringInfo"), () =>
                    {
                        // The repository location comes from the program's configuration, so the
                        // server reports on the location this client uses.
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
               

        /// <summary>
        /// The whole path runs inside one try. A failure at any step, including after the server
        /// has deactivated, shows the server-error warning.
        /// </summary>
        private void DeactivateServerButton_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation text is a format that receives the product title and the server
            // name.
            if (MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("DeactivateServerMessage"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), Application.Context.Instance.ProgramInfo.ServerName), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        var proxy = channelFactory.CreateChannel();

                        // Starts as Fail, so if the call throws inside the dialog, the catch
                        // shows the error and nothing is treated as deactivated.
                        var serverWasDeactivated = DataControllers.RequestStatus.Fail;

                        ProgressDialog.Execute(this, StringManager.GetString("DeactivatingProgressMessage"), () =>
                        {
                            serverWasDeactivated = proxy.DeactivateServerLicence(Application.Context.Instance.UserContext.User);
                        });

                        if (serverWasDeactivated == DataControllers.RequestStatus.OK)
                        {
                            // After a successful deactivation, the licence claims are read again
                            // through the same proxy, so MakeEdition shows the new state and the
                            // Activate button becomes visible.
                            var result = Application.Context.Instance.RefreshLicenceClaims(ref proxy);
                            if (result == DataControllers.RequestStatus.OK)
                            {
                                MakeEdition();
                                // The history event carries the current user's Id, an empty User
                                // name and this machine's name.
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
                                // The licencing helper picks the message for the status the
                                // refresh returned.
                                DorriNor.Licencing.LicenceErrorMessage.ShowError(result);
                            }
                        }
                        else
                        {
                            // Every status other than OK from the deactivation call is reported as
                            // a refusal.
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
            // Only one licence update may run, in the Licence zone. The job stays posted while the
            // modal window is open.
            if (JobBoard.Instance.CanStartJob(new JobBoard.JobQuery() { Type = JobBoard.JobType.UpdateLicence, Zone = JobBoard.JobZone.Licence }))
            {
                var JobId = JobBoard.Post(new JobBoard.Job() { Type = JobBoard.JobType.UpdateLicence });

                var window = new UpdateVersionWindow();
                window.Owner = this;
                window.ShowDialog();

                // The title and buttons are refreshed after the window closes, whatever the user
                // did in it, and the job is removed after that.
                MakeEdition();
                JobBoard.Remove(JobId);
            }
        }

        /// <summary>
        /// Activation is not checked against the job board. MakeEdition runs afterwards so the
        /// title and buttons reflect any new licence.
        /// </summary>
        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new ActivationWindow(ActivationWindow.Mode.New);
            window.Owner = this;
            window.ShowDialog();

            MakeEdition();
        }
 
        private void ProjectTree_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // During the Files tour, a click in the tree advances the "projectTree" step only
            // while the folder shown is named "Repository".
            if (CurrentlyTouringTheApp && WhatTour == TourStarter.TourType.Files)
            {               
                if (CurrentProjectFolder != null && CurrentProjectFolder.DataObject.Name == "Repository")
                    ThinkSharp.FeatureTouring.Navigation.FeatureTour.GetNavigator().IfCurrentStepEquals("projectTree").GoNext();
            }
        }



        /// <summary>
        /// The tour window opens on the tab that matches the ribbon: Home by default, User when the
        /// Users tab is selected, Admin when the Manager tab is. The Users tab is checked first.
        /// </summary>
        private void AppToursButton_Click(object sender, RoutedEventArgs e)
        {
            var tab = TourLaunchWindow.MainTab.Home;

            if (UsersRibbonTab.IsSelected == true)
            {
                tab = TourLaunchWindow.MainTab.User;
            }
            else if (ManagerTab.IsSelected == true)
            {
                tab = TourLaunchWindow.MainTab.Admin;
            }

            var tourLaunchWindow = new TourLaunchWindow(tab);
            tourLaunchWindow.Owner = this;
            var result = tourLaunchWindow.ShowDialog();
            // The tour flags change only when the dialog returns true. Cancelling keeps the
            // current tour state.
            if (result == true)
            {

                CurrentlyTouringTheApp = tourLaunchWindow.TourLaunched;

                WhatTour = tourLaunchWindow.WhatTour;
            }
        }

        private void DropList_DragEnter(object sender, DragEventArgs e)
        {
            // Drags that neither the tree's press handler nor the file list started are ignored
            // here.
            if (!PerformingDragOperation && !projectListView.PerformingDragOperation)
                return;
          

            if (!e.Data.GetDataPresent("DragFromFilesToTree") || sender == e.Source)
                e.Effects = DragDropEffects.None;

            if (!e.Data.GetDataPresent("DragFromTreeToTree") || sender == e.Source)
                e.Effects = DragDropEffects.None;
        }




        /// <summary>
        /// The drop target is the folder bound to the tree item. Nothing happens for a null
        /// payload, and a reader gets a no-access message.
        /// </summary>
        private void MoveFilesAfterDrop(ref ProjectListFileItem[] files, ref TreeViewItem treeViewItem)
        {
            var folder = (ProjectTreeFolderItem)treeViewItem.DataContext;

            if (files != null)
            {
                if (projectListView.DragDropEnabledForFileMove)
                {
                    var filesToMove = new List<ProjectListFileItem>();


                    // Files for which the board refuses a MovingFiles job in the Database zone are
                    // left out without notice. Example: if 4 files are dropped and one is busy, 3
                    // are passed to Move.
                    foreach (var file in files)
                    {
                        if (JobBoard.Instance.CanStartJob(new JobBoard.JobQuery() { Type = JobBoard.JobType.MovingFiles, AssetId = file.DataObject.Id, Zone = JobBoard.JobZone.Database }))
                        {
                            filesToMove.Add(file);
                        }
                    }

                    // One job covers the whole batch in the ProjectFiles zone. The finally block
                    // removes it even if Move throws, and the exception then reaches
                    // DropList_Drop's catch.
                    var JobId = JobBoard.Post(new JobBoard.Job() { Zone = JobBoard.JobZone.ProjectFiles, Type = JobBoard.JobType.MovingFiles });

                    List<ProjectListFileItem> movedFiles;
                    try
                    {
                        // The files leave the folder shown and go to the drop target.
                        movedFiles = ProjectFileController.Move(this, filesToMove, CurrentProjectFolder, folder);
                    }
                    finally
                    {
                        JobBoard.Remove(JobId);
                    }

                    // The toast's format string takes the number moved and the target folder's
                    // name. If nothing moved, no toast appears.
                    if (movedFiles.Count > 0)
                        {
                            var toastMessage = String.Format(ResourceStringManager.Instance.ResourceManager.GetString("NumberOfFilesMovedToast"), movedFiles.Count, folder.DataObject.Name);
                            ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"), toastMessage);
                        }
                    // The count is updated after the move, so the label matches the folder shown.
                    UpdateFolderCount();               
                }                
                else
                {
                    // The message is a format that receives the product title.
                    MessageBox.Show(String.Format(ResourceStringManager.Instance.ResourceManager.GetString("CantDragFilesNoAccess"),ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }                       
        }

        private void MoveFolderAfterDrag(ref ProjectTreeFolderItem[] folders, ref ProjectTreeFolderItem folder)
        {
            // Only administrators (the flag set in ArrangeWindowForCurrentUser) may move folders,
            // and only with a non-empty payload.
            if (DragDropEnabledForFolderMove && folders != null && folders.Count() > 0)
            {
                // The descendants were collected when the mouse was pressed. If any of them is not
                // enabled, the whole move is refused before a job is posted.
                foreach (var childsFolder in SelectedDragFolderChildren)
                {
                    if (!childsFolder.DataObject.Enabled)
                    {
                        MessageBox.Show(StringManager.GetString("CantMoveFolderAccessDeniedForChild"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                var JobId = JobBoard.Post(new JobBoard.Job() { Zone = JobBoard.JobZone.ProjectFolders, Type = JobBoard.JobType.MovingFolders });

                // Only the first folder in the payload is moved.
                var folderToMove = folders.ElementAt(0);
                try
                {
                    // The descendants go in by ref with the move. Any status other than OK is
                    // reported with the duplicate-name message, naming the source and target
                    // folders.
                    if (ProjectFolderController.MoveFolderToNewDestination(folderToMove, folder, ref SelectedDragFolderChildren) != DataControllers.RequestStatus.OK)
                    {
                        MessageBox.Show(string.Format(StringManager.GetString("CouldNotMoveFolderDuplicate"), folderToMove.DataObject.Name, folder.DataObject.Name), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                finally
                {
                    // The folder-move job is removed whether the move succeeded, failed or threw.
                    JobBoard.Remove(JobId);
                }
            }
        }

        private void DropList_Drop(object sender, DragEventArgs e)
        {
            if (!PerformingDragOperation && !projectListView.PerformingDragOperation)
                return;

            // The drop target is the nearest TreeViewItem above the element under the pointer. Its
            // highlight from DragOver is cleared, and drops outside any item are ignored.
            var treeViewItem = FindAncestor<TreeViewItem>((DependencyObject)e.OriginalSource);
            if (treeViewItem != null)
                treeViewItem.Background = (Brush)FindResource("TreeViewBackgroundColor");
            else
                return;

            // The file payload is checked before the folder payload. A cast or move failure is
            // logged and reported.
            if (e.Data.GetDataPresent("DragFromFilesToTree"))
            {
                try
                {
                    // The payload must be an array of file items. An invalid cast lands in the
                    // catch below, like a failed move.
                    var dataObject = (ProjectListFileItem[])e.Data.GetData("DragFromFilesToTree");
                    MoveFilesAfterDrop(ref dataObject, ref treeViewItem);
                }
                catch (Exception ex)
                {
                    Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                    MessageBox.Show(StringManager.GetString("NotAllFilesCouldBeMoved"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (e.Data.GetDataPresent("DragFromTreeToTree"))
            {
                try
                {
                    var folders = (ProjectTreeFolderItem[])e.Data.GetData("DragFromTreeToTree");
                    // The target folder is the tree item's DataContext, the same object DragOver
                    // tested.
                    var folder = (ProjectTreeFolderItem)treeViewItem.DataContext;

                    MoveFolderAfterDrag(ref folders, ref folder);
                }
                catch (Exception ex)
                {
                    Utils.Logger.Instance.Log(ex, true, Utils.Logger.Level.Error);
                    MessageBox.Show(string.Format(StringManager.GetString("FolderEditUnexpectedError"), StringManager.GetString("Title")), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Chooses the drop effect for the folder under the pointer, so the cursor shows whether
        /// the drop would be accepted.
        /// </summary>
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
                        // A drop is refused on the folder shown, where the files already are. The
                        // comparison uses IDs because tree items may be rebuilt objects.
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

                        // A folder payload must also pass the target's CanDropFolders test and the
                        // controller's check of the dragged folder against the target and its
                        // collected descendants. Failing either sets None.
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

                        // Marking the event handled keeps the effect chosen here from being
                        // replaced further along the route.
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
        /// Walks up the visual tree from current, current included, and returns the first element
        /// of type T. If none is found or current is null, it returns null.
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

        /// <summary>
        /// Clears the highlight when the pointer leaves a tree item, using the same background
        /// resource as the drop handler.
        /// </summary>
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
        /// the pressed item, the folder that is dragged.
        /// </summary>
        private void ProjectTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each press starts by clearing any earlier drag, so a stale payload cannot carry over
            // to the next drag.
            PerformingDragOperation = false;
            SelectedFoldersDragItem.Clear();
            if (DragDropEnabledForFolderMove)
            {
                // The hit test uses the pointer's position relative to the tree, then climbs to
                // the enclosing TreeViewItem so that clicks on a label or icon still count.
                DependencyObject dependencyObject = VisualTreeHelper.HitTest(projectTree, Mouse.GetPosition(projectTree)).VisualHit;
                while ((dependencyObject != null) && !(dependencyObject is TreeViewItem))
                {
                    dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
                }

                if ((dependencyObject != null) && (dependencyObject is TreeViewItem))
                {
                    // The start point is stored only when a tree item was pressed. Presses
                    // elsewhere leave the previous point.
                    treeViewDragStartPoint = e.GetPosition(null);

                    SelectedDragFolderChildren.Clear();

                    var item = ((dependencyObject as TreeViewItem).Header as ProjectTreeFolderItem);
                    SelectedFoldersDragItem.Add(item);
                    // PerformingDragOperation is still false here, so a press on a tree item
                    // clears the file list's drag flag as well.
                    projectListView.PerformingDragOperation = PerformingDragOperation;
                    // The descendants are collected now, while the pressed item is known, for the
                    // drag-over and drop checks.
                    ProjectFolderController.CollectAllChildren(ref SelectedDragFolderChildren, item);                
                }
            }

            // Example: a press on empty tree space, or by a non-administrator, leaves the list
            // empty, so the flag stays false and the drag handlers do nothing.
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

                    // A drag starts only after the pointer moves beyond the system's minimum drag
                    // distance along either axis, so ordinary clicks still select folders.
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        if (sender is TreeView)
                        {
                            // A drag needs a selected tree item as well as the recorded folder.
                            if (projectTree.SelectedItem == null)
                                return;

                            // The array is sized to the recorded list, which holds at most one
                            // folder.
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

                            // The custom format name is the one DragOver and Drop look for to tell
                            // folder payloads from file payloads.
                            DataObject dragData = new DataObject("DragFromTreeToTree", items);  
                            
                            // DoDragDrop returns only after the drag ends, so the drop handlers
                            // have run by the time this handler returns.
                            if (dragData != null)
                                DragDrop.DoDragDrop(projectListView, dragData, DragDropEffects.Move);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handling the event stops the ribbon's context menu from opening.
        /// </summary>
        private void RibbonWin_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = true;
        }

        private void RibbonWin_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click always brings back a minimized ribbon, and the event is marked
            // handled so it goes no further.
            var ribbon = sender as Ribbon;
            if (ribbon != null)
                ribbon.IsMinimized = false;
            e.Handled = true;
        }

        private void RefreshProjectFoldersButton_Click(object sender, RoutedEventArgs e)
        {
            // Reloading clears the list and the tree, so it is refused while the job board says
            // the app cannot be logged out.
            if (JobBoard.CanAutoLogout())
            {
                ProjectFolderController.SaveTreeViewState();
                // The selected item belongs to the old tree. ProjectFolderWasChanged later finds
                // its counterpart in the reloaded tree by ID.
                var folder = projectTree.SelectedItem as ProjectTreeFolderItem;
            
                ArrangeWindowForCurrentUser();
            
                // forceRefresh is needed because ArrangeWindowForCurrentUser has cleared
                // CurrentProjectFolder, and the folder's files must be loaded again.
                ProjectFolderWasChanged(folder, true);
            }
            else
            {
                MessageBox.Show(StringManager.GetString("CantReloadProjectBusy"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

      
        private void CheckRepoButton_Click(object sender, RoutedEventArgs e)
        {
            // An explicit check validates on the spot, under the same manager and idle conditions
            // as any validation.
            ValidateRepo(true);
        }

        /// <summary>
        /// Shows window unless its constructor has already closed it (server unreachable, report
        /// refused): a closed window has left the application's windows and cannot be shown.
        /// </summary>
        private static void ShowDialogIfOpen(Window window)
        {
            if (System.Windows.Application.Current.Windows.OfType<Window>().Contains(window))
            {
                window.ShowDialog();
            }
        }



        #endregion Methods

        #region Licence and tours

        /// <summary>
        /// Asks the licence whether area may be used, and tells the user why not where it may
        /// not. An expired trial or a licence that needs re-authorising opens the activation
        /// window; a lapsed subscription opens the expiry window, which only warns in its first
        /// week.
        /// </summary>
        private bool HasEntitlement(FunctionalEntitlement.Area area)
        {
            switch (FunctionalEntitlement.Instance.HasFunctionalEntitlement(area))
            {
                // Only OK and SubscriptionExpired return true. Every other status tells the user
                // why and returns false.
                case FunctionalEntitlement.Status.OK:
                    return true;
                case FunctionalEntitlement.Status.HigherEdition:
                    // The upgrade message is a format that receives the product title and the
                    // upgrade web-site text.
                    MessageBox.Show(string.Format(StringManager.GetString("NoAccessToFeatureUpgrade"), StringManager.GetString("Title"), StringManager.GetString("WebSiteUpgrade")), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                case FunctionalEntitlement.Status.TrialExpired:
                    new ActivationWindow(ActivationWindow.Mode.TrialExired) { Owner = this }.ShowDialog();
                    // The title and buttons are refreshed after the activation window, but the
                    // action still returns false, so the user has to start it again.
                    MakeEdition();
                    return false;
                case FunctionalEntitlement.Status.RequiresReAuth:
                    new ActivationWindow(ActivationWindow.Mode.NeedsReauth) { Owner = this }.ShowDialog();
                    MakeEdition();
                    return false;
                case FunctionalEntitlement.Status.SubscriptionExpired:
                    // The true flag gives the warning-only form of the expiry window, and the
                    // action goes ahead once it is closed.
                    new SubscriptionExpiredWindow(true) { Owner = this }.ShowDialog();
                    return true;
                case FunctionalEntitlement.Status.SubscriptionExpiredStop:
                    // The false flag gives the stopping form, and the action is refused.
                    new SubscriptionExpiredWindow(false) { Owner = this }.ShowDialog();
                    return false;
                default:
                    // Statuses not listed above fall back to the generic no-access warning.
                    MessageBox.Show(StringManager.GetString("NoAccessToFeature"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
            }
        }

        /// <summary>
        /// Moves a running tour on when it waits at step, the control the user has just used. The
        /// windows these buttons open are built before they learn of the tour, so the step is
        /// passed here.
        /// </summary>
        private void TourGoNext(string step)
        {
            if (CurrentlyTouringTheApp)
            {
                ThinkSharp.FeatureTouring.Navigation.FeatureTour.GetNavigator().IfCurrentStepEquals(step).GoNext();
            }
        }

        #endregion Licence and tours

        #region Files

        /// <summary>
        /// The selected rows of the file list: the deleted ones when deleted is true, the others
        /// otherwise.
        /// </summary>
        private List<ProjectListFileItem> SelectedFiles(bool deleted = false)
        {
            // All selected rows are cast to file items. Example: with three rows selected and one
            // of them deleted, SelectedFiles() returns two items and SelectedFiles(true) returns
            // one.
            return projectListView.SelectedItems.Cast<ProjectListFileItem>().Where(x => x.IsDeleted == deleted).ToList();
        }

        private bool ConfirmDelete(string what)
        {
            // The question is a format that receives what is to be deleted. Only Yes returns true.
            return MessageBox.Show(string.Format(StringManager.GetString("ConfirmDelete"), what), StringManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Files go into the folder shown, which must be the repository or a folder under it. A
        /// worker encrypts and uploads them while the progress panel follows; the files that could
        /// not be added are listed at the end.
        /// </summary>
        private void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            TourGoNext("AddFilesButton");
            var folder = CurrentProjectFolder;
            var dialog = new OpenFileDialog { Multiselect = true };
            // The checks run in order and stop at the first failure: folder, file rights,
            // entitlement (which may open dialogs), then a job check keyed on the folder's ID. The
            // file dialog opens only after all of them pass, and a cancelled dialog ends the
            // action.
            if (folder == null || !folder.CanDropFiles() || !HasEntitlement(FunctionalEntitlement.Area.AddFiles)
                || !JobBoard.CanStartJob(new JobBoard.JobQuery { Type = JobBoard.JobType.AddingFiles, Zone = JobBoard.JobZone.ProjectFiles, AssetId = folder.DataObject.ID })
                || dialog.ShowDialog(this) != true)
            {
                return;
            }

            var filepaths = dialog.FileNames.ToList();
            var issues = new List<string>();
            // WorkerReportsProgress lets the adding code report through the worker, and
            // ProgressChanged then updates the panel on the UI thread.
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            ProgressWindow.Reset();
            // Both bars run to the number of chosen files. With 5 files selected, each bar's
            // maximum is 5.
            ProgressWindow.OverallProgressMaximum = filepaths.Count;
            ProgressWindow.CurrentProcessProgressBarMaximum = filepaths.Count;
            ProgressWindow.Show();

            // The worker opens its own channel on its own thread. If CanAddFileToFolder refuses,
            // the issues it adds are the only result, and no files are sent.
            worker.DoWork += (s, ee) =>
            {
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = channelFactory.CreateChannel();
                    if (ProjectFileController.CanAddFileToFolder(ref proxy, ref issues, folder))
                    {
                        issues.AddRange(ProjectFileController.AddFiles(ref worker, ProgressWindow, ref proxy, filepaths, folder));
                    }
                    ((IClientChannel)proxy).Close();
                }
            };
            worker.ProgressChanged += (s, ee) => ProgressWindow.Update();
            // RunWorkerCompleted runs on the UI thread. The panel is hidden first, and an error
            // from DoWork is then raised as GhostServiceException, which skips the issue report
            // and the count update.
            worker.RunWorkerCompleted += (s, ee) =>
            {
                ProgressWindow.Complete = true;
                ProgressWindow.Hide();
                if (ee.Error != null)
                {
                    throw new GhostServiceException();
                }
                // Each issue line comes from the folder check or from AddFiles, and any issue at
                // all opens the report window.
                if (issues.Count > 0)
                {
                    new IssueReportWindow(issues, StringManager.GetString("NotAllFilesCouldBeAdded")) { Owner = this }.ShowDialog();
                }
                UpdateFolderCount();
            };
            worker.RunWorkerAsync();
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            // Open and Edit share one path. They differ only in the history event recorded, the
            // entitlement area checked and the job type posted.
            OpenSelectedFile(FileHistory.FileHistoryEventType.Viewed, FunctionalEntitlement.Area.OpenFiles, JobBoard.JobType.ViewingFile);
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSelectedFile(FileHistory.FileHistoryEventType.Edited, FunctionalEntitlement.Area.EditFiles, JobBoard.JobType.EditingFile);
        }

        /// <summary>
        /// Opens the selected file through the file-controller program. A file this computer has
        /// open already is opened again from its local copy; any other is downloaded and
        /// decrypted first.
        /// </summary>
        private void OpenSelectedFile(FileHistory.FileHistoryEventType mode, FunctionalEntitlement.Area area, JobBoard.JobType jobType)
        {
            var file = projectListView.SelectedItem as ProjectListFileItem;
            // A single, non-deleted selected file is required, along with a shown folder. The job
            // check is keyed on the file's Id.
            if (CurrentProjectFolder == null || file == null || file.IsDeleted || !HasEntitlement(area)
                || !JobBoard.CanStartJob(new JobBoard.JobQuery { Type = jobType, AssetId = file.DataObject.Id }))
            {
                return;
            }

            int jobId = JobBoard.Post(new JobBoard.Job { Type = jobType, AssetId = file.DataObject.Id });
            var fileController = new FileController();
            // The edit flag is true only for Edited mode. A Fail status means the file is not
            // already open here, so it is downloaded. Any status other than Fail or AccessDenied
            // means it was reopened locally, and its list row is refreshed.
            var status = fileController.OpenAlreadyMarkedAsOpenFileInEditMode(ref file, mode == FileHistory.FileHistoryEventType.Edited);
            if (status == RequestStatus.Fail)
            {
                // The controller property is copied into a local because a property cannot be
                // passed by ref.
                var projectFileController = ProjectFileController;
                fileController.DownloadAndOpenFile(ref projectFileController, CurrentProjectFolder, file, mode, this);
            }
            else if (status == RequestStatus.AccessDenied)
            {
                MessageBox.Show(StringManager.GetString("NoAccessToSelectedFile"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                ProjectFileController.UpdateProjectFileItem(CurrentProjectFolder.DataObject.ID, file);
            }
            // The job is removed once the open has finished, and the open-files panel is filled
            // again so a newly opened file appears in it.
            JobBoard.Remove(jobId);
            OpenFilesWindow.Populate();
        }

        /// <summary>
        /// Decrypted copies of the selected files go to a folder the user picks.
        /// </summary>
        private void DownloadFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Only selected files not marked as deleted are downloaded.
            var files = SelectedFiles();
            if (files.Count == 0 || !HasEntitlement(FunctionalEntitlement.Area.DownloadFiles)
                || !JobBoard.CanStartJob(new JobBoard.JobQuery { Type = JobBoard.JobType.DownloadFile }))
            {
                return;
            }

            var window = new DownloadAndDecryptFileWindow { Owner = this };
            // A cancelled location dialog returns before any job is posted.
            if (window.ShowDialog() != true)
            {
                return;
            }

            int jobId = JobBoard.Post(new JobBoard.Job { Type = JobBoard.JobType.DownloadFile, Zone = JobBoard.JobZone.ProjectFiles });
            var failures = new List<string>();
            // Failures are collected by ref, one entry per file that could not be written to the
            // chosen location.
            var status = new FileController().DownloadFilesToLocal(window.Location, files, this, ref failures);
            JobBoard.Remove(jobId);

            // Failures are reported first. The success toast appears only when there were none and
            // the overall status is OK, and other statuses produce no message.
            if (failures.Count > 0)
            {
                new IssueReportWindow(failures, StringManager.GetString("NotAllFilesCouldBeDownloaded")) { Owner = this }.ShowDialog();
            }
            else if (status == RequestStatus.OK)
            {
                ToastManager.ShowSuccess(StringManager.GetString("Title"), string.Format(StringManager.GetString("DownlloadedTo"), window.Location));
            }
        }

        /// <summary>
        /// Password-protected copies of the selected files, with the reader program if wanted.
        /// </summary>
        private void SendToDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            var files = SelectedFiles();
            if (CurrentProjectFolder == null || files.Count == 0 || !HasEntitlement(FunctionalEntitlement.Area.ShareFiles)
                || !JobBoard.CanStartJob(new JobBoard.JobQuery { Type = JobBoard.JobType.SharingFiles }))
            {
                return;
            }

            // No job is posted here. The share manager receives the job board, the progress panel
            // and the toasts, together with the files and the folder's data object.
            new FileShareManager { FilesToShare = files, FolderItem = CurrentProjectFolder.DataObject, ProgressWindow = ProgressWindow, ToastManager = ToastManager, JobBoard = JobBoard }.ShareFiles(this);
        }

        /// <summary>
        /// Marks the selected files as deleted.
        /// </summary>
        private void RemoveFilesButton_Click(object sender, RoutedEventArgs e)
        {
            TourGoNext("RemoveFilesButton");
            var folder = CurrentProjectFolder;
            var files = SelectedFiles();
            // The job check is keyed on the folder's ID, not on each file. The confirmation lists
            // the file names joined by ", ", for example "a.docx, b.pdf".
            if (folder == null || files.Count == 0 || !HasEntitlement(FunctionalEntitlement.Area.RemoveFiles)
                || !JobBoard.CanStartJob(new JobBoard.JobQuery { Type = JobBoard.JobType.RemovingFiles, AssetId = folder.DataObject.ID })
                || !ConfirmDelete(string.Join(", ", files.Select(x => x.DataObject.Filename))))
            {
                return;
            }

            ProjectFileController.RemoveFiles(this, files, folder);
            UpdateFolderCount();
        }

        /// <summary>
        /// Deletes the records of the selected files that are marked as deleted.
        /// </summary>
        private void PurgeFileRecord_Click(object sender, RoutedEventArgs e)
        {
            TourGoNext("PurgeFileRecord");
            var folder = CurrentProjectFolder;
            // Only selected files already marked as deleted qualify. The same RemovingFiles job
            // type as for removal is checked against the folder.
            var files = SelectedFiles(true);
            if (folder == null || files.Count == 0 || !HasEntitlement(FunctionalEntitlement.Area.RemoveFileDatabaseRecord)
                || !JobBoard.CanStartJob(new JobBoard.JobQuery { Type = JobBoard.JobType.RemovingFiles, AssetId = folder.DataObject.ID })
                || !ConfirmDelete(string.Join(", ", files.Select(x => x.DataObject.Filename))))
            {
                return;
            }

            ProjectFileController.RemoveFileRecord(files, folder);
            UpdateFolderCount();
        }

        /// <summary>
        /// Shows or hides deleted files and folders, and loads the tree and list again.
        /// </summary>
        private void ShowDeletedFilesButton_Click(object sender, RoutedEventArgs e)
        {
            TourGoNext("ShowDeletedFilesButton");
            // IsChecked is nullable, and only true counts as showing deleted files.
            ProjectFileController.ShowFilesMarkedAsDeleted = ShowDeletedFilesButton.IsChecked == true;
            // The tree follows the file list's setting, so deleted folders and deleted files
            // appear and disappear together.
            ProjectFolderController.ShoudIncludeDeletedRecords = ProjectFileController.ShowFilesMarkedAsDeleted;
            // The flags change before the reload. If the reload is refused while jobs run, the new
            // setting takes effect on the next reload.
            RefreshProjectFoldersButton_Click(null, null);
        }

        private void FileHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            var file = projectListView.SelectedItem as ProjectListFileItem;
            if (file != null && HasEntitlement(FunctionalEntitlement.Area.FileHistoryReport))
            {
                // The helper covers report windows whose constructor has already closed them.
                ShowDialogIfOpen(new FileHistoryUserAccessWindow(file.DataObject.Id, file.DataObject.Filename) { Owner = this });
            }
        }

        private void FileReportButton_Click(object sender, RoutedEventArgs e)
        {
            var file = projectListView.SelectedItem as ProjectListFileItem;
            if (file != null && HasEntitlement(FunctionalEntitlement.Area.FileAuditReport))
            {
                ShowDialogIfOpen(new AuditReportWindow(file.DataObject.Id, file.DataObject.Filename, AuditMode.File) { Owner = this });
            }
        }

        #endregion Files

        #region Open files panel

        private void ShowOpenFileWindowButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the panel. It is filled again only when it opens, and the tour step
            // to advance depends on the direction.
            OpenFilesWindow.WindowIsShowing = !OpenFilesWindow.WindowIsShowing;
            OpenFilesPanel.Visibility = OpenFilesWindow.WindowIsShowing ? Visibility.Visible : Visibility.Collapsed;
            if (OpenFilesWindow.WindowIsShowing)
            {
                OpenFilesWindow.Populate();
                TourGoNext("ShowOpenFileWindowButton");
            }
            else
            {
                TourGoNext("CentreTourWidget");
            }
        }

        /// <summary>
        /// Uploads the changes and keeps the lock, so editing goes on.
        /// </summary>
        private void SaveChangesButton_Click(object sender, RoutedEventArgs e)
        {
            // The controller property is copied into a local because a property cannot be passed
            // by ref. The second argument false keeps the file locked.
            var projectFileController = ProjectFileController;
            OpenFilesWindow.AcceptChanges(ref projectFileController, false, false);
        }

        /// <summary>
        /// Uploads the changes, unlocks the file and removes the local copy; the Accept button
        /// does the same for a file whose program has gone.
        /// </summary>
        private void SaveAndUnlockChangesButton_Click(object sender, RoutedEventArgs e)
        {
            var projectFileController = ProjectFileController;
            // The second argument true also unlocks the file.
            OpenFilesWindow.AcceptChanges(ref projectFileController, true, false);
        }

        private void AcceptChangesButton_Click(object sender, RoutedEventArgs e)
        {
            // Accept runs exactly the same path as Save and unlock.
            SaveAndUnlockChangesButton_Click(sender, e);
        }

        private void DiscardChangesButton_Click(object sender, RoutedEventArgs e)
        {
            // The wrapper uses the file controller to discard the local changes of the selected
            // entry.
            var projectFileController = ProjectFileController;
            OpenFilesWindow.DiscardChanges(ref projectFileController);
        }

        #endregion Open files panel

        #region Folders

        private void AddProjectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            TourGoNext("addProjectFolderButton");
            var folder = CurrentProjectFolder;
            // A new folder needs a shown folder that accepts sub-folders. The dialog gets the tree
            // controller so it can add the new folder to the tree, and no job check is made.
            if (folder != null && folder.CanDropFolders() && HasEntitlement(FunctionalEntitlement.Area.AddProjectFolder))
            {
                new NewProjectFolderWindow(folder, ProjectFolderController, CurrentlyTouringTheApp) { Owner = this }.ShowDialog();
            }
        }

        /// <summary>
        /// The folder is locked on the server while it is renamed, so no one else changes it
        /// meanwhile.
        /// </summary>
        private void EditProjectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var folder = CurrentProjectFolder;
            // LockFolder comes last in the condition, so the lock is taken only when every other
            // check has passed.
            if (folder != null && folder.CanEditOrDelete() && HasEntitlement(FunctionalEntitlement.Area.EditProjectFolder) && ProjectFolderController.LockFolder(folder))
            {
                // A rename the server accepted moved the sub-folders and files with the folder, so
                // they are read again with their new paths.
                if (new EditProjectFolderWindow(folder) { Owner = this, ToastManager = ToastManager }.ShowDialog() == true)
                {
                    ProjectFolderController.RefreshItemsChildren(ref folder);
                    // The file list is reset before the folder is loaded again, so rows with the
                    // old paths are dropped.
                    ProjectFileController.ResetFiles();
                    ProjectFolderWasChanged(folder, true);
                }
                // The folder is unlocked whether the rename was accepted or cancelled.
                ProjectFolderController.UnlockFolder(folder);
            }
        }

        private void InviteUserButton_Click(object sender, RoutedEventArgs e)
        {
            TourGoNext("InviteUserButton");
            var folder = CurrentProjectFolder;
            // Inviting uses the same rights and the same entitlement area as editing the folder.
            if (folder != null && folder.CanEditOrDelete() && HasEntitlement(FunctionalEntitlement.Area.EditProjectFolder))
            {
                new InviteUserWindow(folder) { Owner = this, ToastManager = ToastManager }.ShowDialog();
            }
        }

        /// <summary>
        /// Deletes the folder shown and everything under it; a folder already deleted has its
        /// records purged.
        /// </summary>
        private void RemoveProjectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var folder = CurrentProjectFolder;
            // A folder already marked as deleted qualifies even when CanEditOrDelete is false, so
            // its records can still be purged.
            if (folder == null || !(folder.IsDeleted() || folder.CanEditOrDelete()) || !HasEntitlement(FunctionalEntitlement.Area.RemoveProjectFolder)
                || !JobBoard.CanStartJob(new JobBoard.JobQuery { Type = JobBoard.JobType.RemovingFolders, AssetId = folder.DataObject.ID })
                || !ConfirmDelete(folder.DataObject.Name))
            {
                return;
            }

            using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
            {
                IEvviTia proxy = channelFactory.CreateChannel();
                // The third argument tells the controller whether the folder is already deleted,
                // which selects purging over marking.
                var status = ProjectFolderController.DeleteFolder(ref proxy, folder, folder.IsDeleted());
                ((IClientChannel)proxy).Close();

                // A locked asset under the folder gets its own message. Every other status except
                // OK gets the generic folder error.
                if (status == RequestStatus.AssetIsLocked)
                {
                    MessageBox.Show(StringManager.GetString("CantDeleteFolderFileLocked"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (status != RequestStatus.OK)
                {
                    MessageBox.Show(string.Format(StringManager.GetString("FolderEditUnexpectedError"), StringManager.GetString("Title")), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            // The tree is reloaded after every attempt, successful or not, subject to the same
            // busy check as the refresh button.
            RefreshProjectFoldersButton_Click(null, null);
        }

        private void FolderReportButton_Click(object sender, RoutedEventArgs e)
        {
            var folder = CurrentProjectFolder;
            if (folder != null && HasEntitlement(FunctionalEntitlement.Area.FolderAuditReport))
            {
                ShowDialogIfOpen(new AuditReportWindow(folder.DataObject.ID, folder.DataObject.Name, AuditMode.Folders) { Owner = this });
            }
        }

        #endregion Folders

        #region Users

        /// <summary>
        /// The users tab shows the team in place of the file list.
        /// </summary>
        private void RibbonWin_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from selectors inside the ribbon. Checking
            // OriginalSource keeps only the ribbon's own tab changes, and the null check covers
            // events that arrive before UserView is assigned.
            if (e.OriginalSource != RibbonWin || UserView == null)
            {
                return;
            }

            // The user list appears only while the Users tab is selected, and it is loaded again
            // each time the tab is chosen.
            UserView.Visibility = UsersRibbonTab.IsSelected ? Visibility.Visible : Visibility.Collapsed;
            if (UsersRibbonTab.IsSelected)
            {
                LoadUsers();
            }
        }

        private void LoadUsers()
        {
            // Each user the context returns is wrapped in a UserCollectionItem. The current user's
            // manager status is passed to GetAllUsers.
            UserView.ItemsSource = Application.Context.Instance.UserContext.GetAllUsers(Application.Context.Instance.UserContext.User.IsManager()).Select(x => new UserCollectionItem(x)).ToList();
        }

        private User SelectedUser()
        {
            // Returns null when nothing is selected or the selected row is not a user item.
            return (UserView.SelectedItem as UserCollectionItem)?.DataObject;
        }

        /// <summary>
        /// A new user takes one of the users the licence allows.
        /// </summary>
        private void NewUserButton_Click(object sender, RoutedEventArgs e)
        {
            TourGoNext("NewUserButton");
            if (!HasEntitlement(FunctionalEntitlement.Area.AddUser))
            {
                return;
            }

            using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
            {
                IEvviTia proxy = channelFactory.CreateChannel();
                // The server's user count goes to the licence claim, which decides whether one
                // more user fits. The channel is closed before any message is shown.
                bool canAddUser = Application.Context.Instance.LicenceClaim.CanAddUser(proxy.GetNumberofUsers(false));
                ((IClientChannel)proxy).Close();
                if (!canAddUser)
                {
                    MessageBox.Show(string.Format(StringManager.GetString("CannotAddUserExceeded"), StringManager.GetString("Title")), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The list is loaded again only when the new-user dialog returns true.
            if (new NewUserWindow(CurrentlyTouringTheApp) { Owner = this, ToastManager = ToastManager }.ShowDialog() == true)
            {
                LoadUsers();
            }
        }

        private void EditUserButton_Click(object sender, RoutedEventArgs e)
        {
            var user = SelectedUser();
            if (user != null && HasEntitlement(FunctionalEntitlement.Area.EditUser))
            {
                // The list is loaded again whatever the edit dialog returned.
                new ManagerEditsUserWindow(user) { Owner = this, ToastManager = ToastManager }.ShowDialog();
                LoadUsers();
            }
        }

        /// <summary>
        /// A user who is logged on is not deleted.
        /// </summary>
        private void DeleteUserButton_Click(object sender, RoutedEventArgs e)
        {
            var user = SelectedUser();
            if (user == null || !HasEntitlement(FunctionalEntitlement.Area.DeleteUser) || !ConfirmDelete(user.Name))
            {
                return;
            }

            using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
            {
                IEvviTia proxy = channelFactory.CreateChannel();
                // The delete call takes a list, here holding the one selected user.
                var status = Application.Context.Instance.UserContext.DeleteUsers(ref proxy, new List<User> { user });
                if (status == RequestStatus.OK)
                {
                    // The history event names the manager who deleted the user, through
                    // CurrentUserName.
                    proxy.AddUserHistoryEvent(new UserHistory { ClientComputer = Environment.MachineName, EventType = UserHistory.UserHistoryEventType.Deleted, UserId = user.Id, User = Application.Context.Instance.UserContext.CurrentUserName() });
                }
                else
                {
                    // A UsersAreLoggedIn status gets a message naming the user. Every other
                    // failure is shown as no access.
                    MessageBox.Show(status == RequestStatus.UsersAreLoggedIn ? string.Format(StringManager.GetString("UserIsLoggedOnCannotDelete"), user.Name) : StringManager.GetString("NoAccessToFeature"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                ((IClientChannel)proxy).Close();
            }
            LoadUsers();
        }

        /// <summary>
        /// Blocks the selected user from logging on, or lets a blocked user log on again.
        /// </summary>
        private void BlockUserButton_Click(object sender, RoutedEventArgs e)
        {
            var user = SelectedUser();
            if (user != null && HasEntitlement(FunctionalEntitlement.Area.BlockUser))
            {
                // The flag is flipped on the selected object before it is sent. The history event
                // then follows the new value: Locked when the account is now locked, Unlocked
                // otherwise.
                user.AccountLocked = !user.AccountLocked;
                UpdateUser(user, user.AccountLocked ? UserHistory.UserHistoryEventType.Locked : UserHistory.UserHistoryEventType.Unlocked);
            }
        }

        /// <summary>
        /// Makes the selected user change password at the next logon, or lifts that.
        /// </summary>
        private void ForcePasswordChangeButton_Click(object sender, RoutedEventArgs e)
        {
            var user = SelectedUser();
            if (user != null && HasEntitlement(FunctionalEntitlement.Area.ForceUserPasswordChange))
            {
                // Uses the same flip-then-send pattern. PasswordExpired is recorded when the
                // change is now required, PasswordUnExpired when it is lifted.
                user.ShouldChangePassword = !user.ShouldChangePassword;
                UpdateUser(user, user.ShouldChangePassword ? UserHistory.UserHistoryEventType.PasswordExpired : UserHistory.UserHistoryEventType.PasswordUnExpired);
            }
        }

        /// <summary>
        /// Saves a change the manager made to user and records it in the user's history.
        /// </summary>
        private void UpdateUser(User user, UserHistory.UserHistoryEventType eventType)
        {
            using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
            {
                IEvviTia proxy = channelFactory.CreateChannel();
                // The change is sent with the manager's name, and the history event is added only
                // when the server returns OK.
                if (proxy.UpdateUser(user, Application.Context.Instance.UserContext.CurrentUserName()) == RequestStatus.OK)
                {
                    proxy.AddUserHistoryEvent(new UserHistory { ClientComputer = Environment.MachineName, EventType = eventType, UserId = user.Id, User = Application.Context.Instance.UserContext.CurrentUserName() });
                    ToastManager.ShowSuccess(StringManager.GetString("Title"), StringManager.GetString("UserHasBeenUpdated"));
                }
                else
                {
                    MessageBox.Show(StringManager.GetString("CouldNotUpdateUser"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                ((IClientChannel)proxy).Close();
            }
            // The list is loaded again afterwards, whether the update succeeded or not.
            LoadUsers();
        }

        /// <summary>
        /// The server makes the user a new password with the master key and e-mails it.
        /// </summary>
        private void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            var user = SelectedUser();
            // Nothing is reset unless the manager confirms the question, which shows the user's
            // e-mail address.
            if (user == null || !HasEntitlement(FunctionalEntitlement.Area.ResetUserPassword)
                || MessageBox.Show(string.Format(StringManager.GetString("ResetAccountQuestion"), user.Email), StringManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
            {
                IEvviTia proxy = channelFactory.CreateChannel();
                string newPassword = null;
                // The reset sends the master key, the subject and body of the e-mail, and a ref
                // string for the new password.
                var status = proxy.ResetUserAccount(user, Application.Context.Instance.UserContext.CurrentUserName(), Application.Context.Instance.UserContext.MasterKey.Plaintext, StringManager.GetString("EmailPasswordResetSubject"), StringManager.GetString("EmailPasswordResetBody"), ref newPassword);
                if (status == RequestStatus.OK)
                {
                    proxy.AddUserHistoryEvent(new UserHistory { ClientComputer = Environment.MachineName, EventType = UserHistory.UserHistoryEventType.PasswordManagerReset, UserId = user.Id, User = Application.Context.Instance.UserContext.CurrentUserName() });
                    MessageBox.Show(string.Format(StringManager.GetString("ManagerAccountPasswordSChangedAndSent"), user.Email), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (status == RequestStatus.CouldNotSendEmail)
                {
                    MessageBox.Show(string.Format(StringManager.GetString("ManagerAccountPasswordChangedEmailFail"), user.Email), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(StringManager.GetString("CouldNotUpdateUser"), StringManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                ((IClientChannel)proxy).Close();
            }
            LoadUsers();
        }

        private void UserAuditReportButton_Click(object sender, RoutedEventArgs e)
        {
            var user = SelectedUser();
            if (user != null && HasEntitlement(FunctionalEntitlement.Area.UserReports))
            {
                // The audit window is opened in user mode, for the selected user's Id and name.
                ShowDialogIfOpen(new AuditReportWindow(user.Id, user.Name, AuditMode.Users) { Owner = this });
            }
        }

        #endregion Users

        #region Manager

        private void ChangeMasterPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            TourGoNext("ChangeMasterPasswordButton");
            if (HasEntitlement(FunctionalEntitlement.Area.MasterPassword))
            {
                // The master password dialog gets the tour flag so it can take part in a running
                // tour.
                new MasterPasswordWindow(CurrentlyTouringTheApp) { Owner = this }.ShowDialog();
            }
        }

        private void BackupKeysButton_Click(object sender, RoutedEventArgs e)
        {
            if (HasEntitlement(FunctionalEntitlement.Area.BackupKeys))
            {
                new BackupKeysWindow(CurrentlyTouringTheApp) { Owner = this }.ShowDialog();
            }
        }

        /// <summary>
        /// The kit holds the manager's own logon details and the master key.
        /// </summary>
        private void EmergencyKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // The kit is guarded by the same BackupKeys entitlement as the key backup.
            if (HasEntitlement(FunctionalEntitlement.Area.BackupKeys))
            {
                var user = Application.Context.Instance.UserContext.User;
                // The kit window gets the current user's name and e-mail, the master key and the
                // server name.
                new EmergencyKitWindow { Owner = this, Username = user.Name, Email = user.Email, MasterKey = Application.Context.Instance.UserContext.MasterKey.Plaintext, Server = Application.Context.Instance.ProgramInfo.ServerName }.ShowDialog();
            }
        }

        private void ManagerSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            TourGoNext("ManagerSettingsButton");
            if (HasEntitlement(FunctionalEntitlement.Area.Settings))
            {
                new ManagerSettings(CurrentlyTouringTheApp) { Owner = this }.ShowDialog();
            }
        }

        /// <summary>
        /// Backs up the repository and the server database into a zip file.
        /// </summary>
        private void BackupDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            // A backup needs the Repo entitlement and a free BackingUpDatabase job in the Database
            // zone.
            if (HasEntitlement(FunctionalEntitlement.Area.Repo) && JobBoard.CanStartJob(new JobBoard.JobQuery { Type = JobBoard.JobType.BackingUpDatabase, Zone = JobBoard.JobZone.Database }))
            {
                // BackupMode and CloneDatabaseFile are both true here, unlike the clone button,
                // and no tour flag is passed.
                new RepoManager { ProgressWindow = ProgressWindow, ToastManager = ToastManager, BackupMode = true, Owner = this, CloneDatabaseFile = true }.CloneToLoacal();
            }
        }

        #endregion Manager

        #region Help

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // The help button always opens the getting-started topic.
            Help.ContextHelp.Show(Help.ContextHelp.eFeature.GettingStartedHelp);
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void MyAccountButton_Click(object sender, RoutedEventArgs e)
        {
            // Editing one's own account is checked against the EditCurrentUser entitlement.
            if (HasEntitlement(FunctionalEntitlement.Area.EditCurrentUser))
            {
                new UserEditWindow { Owner = this }.ShowDialog();
            }
        }

        #endregion Help
    }
}
