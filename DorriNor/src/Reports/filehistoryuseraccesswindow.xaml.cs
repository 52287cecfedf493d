/*
 * Charts, per user, how often one file was edited, viewed and sent to a device within a date
 * range. The constructor downloads the file's history from a service and totals the events per
 * user into ChartData. It then copies those totals into UserUsageData, and ShowPage draws 29 users
 * per page into three column series. The date setters, the sort combo, the name filter box and the
 * page arrows each rebuild or reorder UserUsageData and redraw. StartingUp holds these handlers
 * back until the constructor has finished, and a demo path fills both collections with random
 * counts instead of downloaded data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DataObjects.Model;
using DorriNor.Common;
using DorriNor.Help;
using DalmeTro;
using LiveCharts;
using Application = System.Windows.Application;

namespace DorriNor.Reports
{
    public partial class FileHistoryUserAccessWindow
    {
        /// <summary>
        /// Raw events for the file as returned by the service; stays null if the download fails,
        /// and ConstructUsageData treats null as an empty list.
        /// </summary>
        private List<FileHistory> FileHistoryData { get; set; }
        private int NumberOfPages { get; set; }
        /// <summary>
        /// True only while the constructor runs; the date setters and the sort and filter handlers
        /// check it so that setup does not trigger rebuilds against half-initialised state.
        /// </summary>
        private bool StartingUp { get; set; }
        private bool FilterApplied { get; set; }
        /// <summary>
        /// Maximum number of users, and so bars per series, drawn on one page; the constructor sets
        /// it to 29.
        /// </summary>
        private int UsersPerPage { get; set; }
        /// <summary>
        /// Set to false in the constructor; when true, date changes call PopulateDemoData instead
        /// of rebuilding from the downloaded history.
        /// </summary>
        private bool UseDemoData { get; set; }

        public DateTime FromDate
        {
            get
            {
                return _fromDate;
            }

            set
            {
                // A new start is accepted only if it is not after the current end and falls on a
                // different calendar day; otherwise the assignment is silently ignored. For
                // example, with ToDate set to today, setting FromDate to tomorrow is dropped.
                if (value.Date <= ToDate.Date && value.Date != _fromDate.Date)
                {
                    _fromDate = value;
                    if (!StartingUp)
                    {
                        if (UseDemoData)
                        {
                            PopulateDemoData();
                        }
                        else
                        {
                            // ConstructUsageData also resets CurrentPage to 0, so a range change
                            // always shows the first page. It rebuilds from all users in the
                            // range; the filter text and the sort choice are not reapplied.
                            ConstructUsageData();
                            ShowPage();
                        }
                    }
                }
            }
        }

        public DateTime ToDate
        {
            get
            {
                return _toDate;
            }

            set
            {
                // The end must not be in the future and not before the start. Unlike FromDate,
                // equality is tested on the full value including time, so the same day with a
                // different time still counts as a change and triggers a rebuild.
                if (value.Date <= DateTime.Today.Date && value.Date >= _fromDate.Date && value != _toDate)
                {
                    _toDate = value;
                    if (!StartingUp)
                    {
                        if (UseDemoData)
                        {
                            PopulateDemoData();
                        }
                        else
                        {
                            ConstructUsageData();
                            ShowPage();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Zero-based index of the page shown; the Previous and Next handlers clamp it to the range
        /// 0 to NumberOfPages.
        /// </summary>
        private int CurrentPage { get; set; }

        /// <summary>
        /// Holds the three column series built by CreateSeries; ShowPage addresses them by index: 0
        /// edits, 1 views, 2 sends.
        /// </summary>
        public SeriesCollection SeriesCollection { get; set; }

        /// <summary>
        /// X-axis user names, one per bar, rebuilt by ShowPage in the same order as the series
        /// values.
        /// </summary>
        public List<string> Labels { get; set; }

        private Func<double, string> Formatter { get; set; }
        private int FileId { get; set; }

        private string Filename { get; set; }
        /// <summary>
        /// Set true by ConstructUsageData once any edit, view or send falls in range, and by
        /// PopulateDemoData; UpdateUi uses it to choose between the chart and the no-history
        /// message.
        /// </summary>
        private bool ChartHasValidData { get; set; }
        /// <summary>
        /// Timestamp text of an Added event inside the range; if there are several, the last one
        /// iterated wins.
        /// </summary>
        private string FileCreatedLabel { get; set; }

        /// <summary>
        /// Working list of per-user copies that is sorted, filtered and paged; it is rebuilt from
        /// ChartData, so those operations never alter the totals.
        /// </summary>
        private List<UsageData> UserUsageData = new List<UsageData>();
        /// <summary>
        /// Per-user totals keyed by user name for the whole date range; the source for both the
        /// full-list reset and the name filter.
        /// </summary>
        private Dictionary<string, UsageData> ChartData = new Dictionary<string, UsageData>();
        private DateTime _fromDate;
        private DateTime _toDate;

        /// <summary>
        /// Build order matters here: the dates are set first, then the history is downloaded and
        /// totalled. The series are created before anything is drawn, and StartingUp is cleared
        /// only at the end.
        /// </summary>
        public FileHistoryUserAccessWindow(int fileId, string filename)
        {
            StartingUp = true;
            UseDemoData = false;
            InitializeComponent();

            Labels = new List<string>();

            ChartHasValidData = false;
            FileId = fileId;
            Filename = filename;

            UsersPerPage = 29;

            FilenameLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileUsageLabel"), Filename);

            CurrentPage = 0;
            // ToDate must be assigned before FromDate. The FromDate setter rejects any value later
            // than ToDate, and ToDate still holds DateTime.MinValue until this line, so the
            // reverse order would leave FromDate unset.
            ToDate = DateTime.Today;
            FromDate = DateTime.Today.AddYears(-2);

            // If the download fails, the window is closed but the constructor continues with
            // FileHistoryData null, which gives zero users.
            DownloadFileHistory();
            ConstructUsageData();

            // The series must exist before ShowPage, which indexes SeriesCollection[0] to [2], and
            // before DataContext is set below, so bindings resolving against this window find
            // them.
            CreateSeries();

            if (UseDemoData)
            {
                PopulateDemoData();
            }


            // Visibility and window size are set from ChartHasValidData as it stands after the
            // initial load.
            UpdateUi();
            DataContext = this;

            // The combo is filled while StartingUp is still true, so any selection event raised
            // here returns early.
            PopulateSortCombo();

            ShowPage();

            StartingUp = false;

            UsageChart.DataClick += ChartOnDataClick;
            // FindResource throws if the key cannot be found, so this must run after
            // InitializeComponent has loaded the window's resources.
            UsageChart.DataTooltip.Background = (Brush)FindResource("WindowBackgroundColor");
        }

  

        private void ChartOnDataClick(object sender, ChartPoint p)

        {
            // Writes the clicked point's chart values and its ChartLocation to the console; no
            // state changes.
            Console.WriteLine("[EVENT] You clicked (" + p.X + ", " + p.Y + ") in pixels (" + p.ChartLocation.X + ", " + p.ChartLocation.Y + ")");
        }

        private void UpdateUi()
        {

            // One flag drives every control: the chart and its tools are shown together, and the
            // no-history label and icon get the opposite state.
            UsageChart.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;
            NoHistoryLabel.Visibility = ChartHasValidData ? Visibility.Collapsed : Visibility.Visible;
            NoHistoryIcon.Visibility = ChartHasValidData ? Visibility.Collapsed : Visibility.Visible;
            HelpButton.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;
            ToolBarBorder.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;
            SortByLabel.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;
            SortByCombo.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;
            NavigationPanel.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;
            FilenameLabel.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;
            FilterBarStackPanel.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;
            NumberOfUsersLabel.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;
            GrapthBottomBorder.Visibility = ChartHasValidData ? Visibility.Visible : Visibility.Collapsed;

            // With no data, the window shrinks to a fixed 500 by 150 that holds only the message.
            if (!ChartHasValidData)
            {
                MinWidth = 500;
                MinHeight = 150;
                Height = 150;
                Width = 500;

                ResizeMode = ResizeMode.NoResize;
            }

            // Animation, zoom and pan on both axes are enabled whether or not there is data.
            UsageChart.DisableAnimations = false;
            UsageChart.Zoom = ZoomingOptions.Xy;
            UsageChart.Pan = PanningOptions.Xy;
           
        }

        private void PopulateSortCombo()
        {
            // Entries appear in combo order. Each Sort holds a SortType value cast to int, which
            // SortByCombo_SelectionChanged casts back. SortType.Date is not offered.
            List<SortInfo> sortInfo = new List<SortInfo>
            {
                new SortInfo
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("SortByNone"),
                    Sort = (int)SortType.None
                },
                new SortInfo
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("SortByEdits"),
                    Sort = (int)SortType.Edits
                },
                new SortInfo
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("SortByViews"),
                    Sort = (int)SortType.Views
                },
                new SortInfo
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("SortToSendTo"),
                    Sort = (int)SortType.Sends
                },
                new SortInfo
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("SortByUser"),
                    Sort = (int)SortType.User
                },
                new SortInfo
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("SortByUserZA"),
                    Sort = (int)SortType.UserZa
                }
            };

            SortByCombo.ItemsSource = sortInfo;
        }

        private void DownloadFileHistory()
        {
            try
            {
                // The using block disposes the factory after the call; the proxy channel is closed
                // explicitly before that happens.
                using (var channel = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia serviceProxy = channel.CreateChannel();
                    FileHistoryData = serviceProxy.GetHistoryForFile(FileId);
                    ((IClientChannel)serviceProxy).Close();
                }
            }
            catch (Exception exception)
            {
                // something bad happened, we can't connect to the host
                Utils.Logger.Instance.Log(exception, true, Utils.Logger.Level.Error);
                // On any failure the error is logged, a message is shown and the window closes,
                // leaving FileHistoryData null.
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("UnexpectedErrorDownloadingFiles"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Hand);
                Close();
            }
        }

        /// <summary>
        /// Rebuilds ChartData from the downloaded events that fall inside the date range, then
        /// refreshes UserUsageData and the page count and returns to page 0.
        /// </summary>
        private void ConstructUsageData()
        {
            ChartData.Clear();

            // A null history is treated as an empty list, so a failed download yields zero users
            // rather than an exception.
            foreach (FileHistory history in FileHistoryData ?? new List<FileHistory>())
            {
                // DateTime.Parse uses the current culture and throws FormatException on text it
                // cannot read; nothing here catches that.
                DateTime historyDate = DateTime.Parse(history.Timestamp);

                // Both ends are inclusive by calendar day, so an event at 23:59 on the ToDate day
                // is counted.
                if (historyDate.Date >= FromDate.Date)
                {
                    if (historyDate.Date <= ToDate.Date)
                    {
                        // The first in-range event for a user creates its entry. A user with only
                        // Added events, or other event types, therefore still appears with zero
                        // counts.
                        if (!ChartData.ContainsKey(history.User))
                        {
                            ChartData[history.User] = new UsageData() { Username = history.User };
                        }

                        if (history.EventType == (int)FileHistory.FileHistoryEventType.Edited) // Edit
                        {
                            ChartData[history.User].Edits = ChartData[history.User].Edits + 1;
                            ChartHasValidData = true;
                        }
                        else if (history.EventType == (int)FileHistory.FileHistoryEventType.Viewed) // View
                        {
                            ChartData[history.User].Views = ChartData[history.User].Views + 1;
                            ChartHasValidData = true;
                        }
                        else if (history.EventType == (int)FileHistory.FileHistoryEventType.SentToDevice) // Share
                        {
                            ChartData[history.User].Shared = ChartData[history.User].Shared + 1;
                            ChartHasValidData = true;
                        }
                        else if(history.EventType == (int)FileHistory.FileHistoryEventType.Added) // Create
                        {
                            // Added events add to no column and do not set ChartHasValidData.
                            FileCreatedLabel = history.Timestamp;
                        }
                    }
                }
            }

            // copy all details from the ChartData Dictionary to the UserUsageData List, so we can paginate the result
            ResetChartData();

            // Rounded up, the same as in ResetChartData. For example, 30 users at 29 per page
            // gives 2. CurrentPage is zero-based, and Next lets it reach NumberOfPages itself.
            NumberOfPages = (int)System.Math.Ceiling((Decimal)UserUsageData.Count / (Decimal)UsersPerPage);
            CurrentPage = 0;
        }

        /// <summary>
        /// Copies each dictionary entry into a new UsageData, so later sorts and filters of the
        /// list leave ChartData untouched. No sort is applied here. NumberOfPages is recomputed,
        /// but CurrentPage is left as it was.
        /// </summary>
        private void ResetChartData()
        {
            UserUsageData.Clear();
            // copy all details from the ChartData Dictionary to the UserUsageData List, so we can paginate the result
            foreach (KeyValuePair<string, UsageData> usage in ChartData)
            {
                UserUsageData.Add(new UsageData()
                {
                    Username = usage.Value.Username,
                    Edits = usage.Value.Edits,
                    Views = usage.Value.Views,
                    Shared = usage.Value.Shared
                });
            }

            // For example, 58 users gives 2 pages, 59 gives 3, and 0 gives 0.
            NumberOfPages = (int)System.Math.Ceiling((Decimal)UserUsageData.Count / (Decimal)UsersPerPage);
        }

        /// <summary>
        /// Creates three empty column series. Their order fixes the index mapping that ShowPage
        /// relies on, and each Title is taken from the resource strings.
        /// </summary>
        private void CreateSeries()
        {
            SeriesCollection = new SeriesCollection
            {
                // Edits - we need one series for each type of data, and add them all into the SeriesCollection
                new LiveCharts.Wpf.ColumnSeries
                {
                    Title = ResourceStringManager.Instance.ResourceManager.GetString("Edits"),
                    Values = new ChartValues<int>(),
                    Fill = new SolidColorBrush(Color.FromRgb(71, 142, 100)),
                    StrokeThickness = 0.5,
                    Stroke = Brushes.DarkGray
                },

                // Views
                new LiveCharts.Wpf.ColumnSeries
                {
                    Title = ResourceStringManager.Instance.ResourceManager.GetString("Views"),
                    Values = new ChartValues<int>(),
                    Fill = new SolidColorBrush(Color.FromRgb(69,170,225)),
                    StrokeThickness = 0.5,
                    Stroke = Brushes.DarkGray
                },

                // Shared
                new LiveCharts.Wpf.ColumnSeries
                {
                    Title = ResourceStringManager.Instance.ResourceManager.GetString("Shared"),
                    Values = new ChartValues<int>(),
                    Fill = Brushes.LightGray,
                    StrokeThickness = 0.5,
                    Stroke = Brushes.DarkGray
                }
            };
        }

        /// <summary>
        /// Clears the chart and refills it with up to UsersPerPage users, starting at CurrentPage
        /// times UsersPerPage. It then updates the navigation and user-count text.
        /// </summary>
        private void ShowPage()
        {
            // Page 2 at 29 per page starts at item 58; a negative page starts at 0.
            int startItem = (CurrentPage > 0) ? (CurrentPage * UsersPerPage) : 0;


            // With no users, the chart is emptied and the navigation reads page 0 of 0.
            if ( UserUsageData.Count == 0 )
            {
                Labels.Clear();
                SeriesCollection[0].Values.Clear();
                SeriesCollection[1].Values.Clear();
                SeriesCollection[2].Values.Clear();

                NaviagtionInfoEdit.Text = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("NavigationLabel"), 0, 0);
                NumberOfUsersLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("NumberOfUsers"), UserUsageData.Count);

                return;
            }

            // Trace: with 29 users, NumberOfPages is 1, so Next can move CurrentPage to 1.
            // startItem then becomes 29, and this return leaves the previous bars and navigation
            // text as they were.
            if (startItem >= UserUsageData.Count)
            {
                return; // this should never happen (unless there are only a few results for the current user), since we don't allow paging beyond the data we have
            }

            if (CurrentPage <= NumberOfPages)
            {
                // The labels and all three value collections are cleared together, so they stay
                // aligned index for index when refilled.
                Labels.Clear();
                SeriesCollection[0].Values.Clear();
                SeriesCollection[1].Values.Clear();
                SeriesCollection[2].Values.Clear();

                for (int i = startItem; i < startItem + UsersPerPage; ++i)
                {
                    // The last page may be partial: with 40 users, page 1 draws items 29 to 39,
                    // which is 11 bars.
                    if (i < UserUsageData.Count)
                    {
                        Labels.Add(UserUsageData[i].Username);
                        SeriesCollection[0].Values.Add(UserUsageData[i].Edits);
                        SeriesCollection[1].Values.Add(UserUsageData[i].Views);
                        SeriesCollection[2].Values.Add(UserUsageData[i].Shared);
                    }
                }
            }

            // The total shown falls back to 1 when NumberOfPages is 0.
            NaviagtionInfoEdit.Text = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("NavigationLabel"), (CurrentPage + 1), (NumberOfPages == 0 ? 1 : NumberOfPages));
            // The count follows the current list, so it shows the filtered number while a filter
            // is active.
            NumberOfUsersLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("NumberOfUsers"), UserUsageData.Count);
        }

        /// <summary>
        /// Combo entry: Label is the displayed text, and Sort is a SortType value stored as an int.
        /// </summary>
        public class SortInfo
        {
            public string Label { get; set; }
            public int Sort { get; set; }
        }

        /// <summary>
        /// The numeric values matter because SortInfo stores them as ints: None 0, Date 1, Edits 2,
        /// Views 3, Sends 4, User 5, UserZa 6.
        /// </summary>
        public enum SortType
        {
            None = 0,
            Date,
            Edits,
            Views,
            Sends,
            User,
            UserZa
        }

        /// <summary>
        /// Sorts UserUsageData in place and returns to page 0. It is also called directly with null
        /// sender and args; only SortByCombo.SelectedItem is read, so the nulls are harmless.
        /// </summary>
        private void SortByCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ( StartingUp )
            {
                return;
            }

            // With nothing selected, no sort happens and nothing is redrawn.
            if (SortByCombo.SelectedItem is SortInfo sortItem)
            {
                switch ((SortType)sortItem.Sort)
                {
                    case SortType.None:
                        // None keeps the current order and returns without resetting the page or
                        // redrawing.
                        return;

                    case SortType.Edits:
                        // Comparing y to x sorts counts in descending order. List.Sort is
                        // unstable, so users with equal counts may change places.
                        UserUsageData.Sort((x, y) => y.Edits.CompareTo(x.Edits));
                        break;

                    case SortType.Views:
                        UserUsageData.Sort((x, y) => y.Views.CompareTo(x.Views));
                        break;

                    case SortType.Sends:
                        UserUsageData.Sort((x, y) => y.Shared.CompareTo(x.Shared));
                        break;

                    case SortType.User:
                        // string.CompareTo is culture-sensitive and sorts ascending; UserZa swaps
                        // the arguments to sort descending.
                        UserUsageData.Sort((x, y) => x.Username.CompareTo(y.Username));
                        break;

                    case SortType.UserZa:
                        UserUsageData.Sort((x, y) => y.Username.CompareTo(x.Username));
                        break;
                }

                CurrentPage = 0; // reset current page when search is changed
                ShowPage();
            }
        }

        /// <summary>
        /// Emptying the text raises TextChanged, and its empty-text branch restores the full list.
        /// </summary>
        private void FilterByUserButton_Click(object sender, RoutedEventArgs e)
        {
            FilterByUserEdit.Text = string.Empty;
        }

        /// <summary>
        /// Narrows UserUsageData to users whose name contains the typed text, or restores all users
        /// when the box is emptied. Either way, it returns to page 0.
        /// </summary>
        private void FilterByUserEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (StartingUp)
            {
                return;
            }

            // The icon folder is chosen to match the window's display DPI.
            string filterPath = "Resources/Images/filter/" + DPI.DpiAsPath(this);

            if (FilterByUserEdit.Text == string.Empty)
            {
                FilterByUserSearchButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", filterPath + "search.png");
                // Restores all users, then reapplies the current sort. When a sort is selected,
                // that call already redraws, and ShowPage below draws again.
                ResetChartData();
                SortByCombo_SelectionChanged(null, null); // resort original data;
                CurrentPage = 0;
                ShowPage();
            }
            else
            {
                // The match is a case-insensitive substring test, so typing "ab" matches a key
                // such as "xAB.y".
                string filterText = FilterByUserEdit.Text.ToLower();
                FilterByUserSearchButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", filterPath + "cancel.png");

                // search is always on the whole data set, so reset accumulated data
                UserUsageData.Clear();
                // The filtered list is built in dictionary order; the current sort choice is not
                // reapplied.
                foreach (KeyValuePair<string, UsageData> usage in ChartData.Where(x => x.Key.ToLower().Contains(filterText)).ToList())
                {
                    UserUsageData.Add(new UsageData()
                    {
                        Username = usage.Value.Username,
                        Edits = usage.Value.Edits,
                        Views = usage.Value.Views,
                        Shared = usage.Value.Shared
                    });
                }

                CurrentPage = 0; // reset current page when search is changed
                // The page count follows the filtered size, so paging covers only the matches.
                NumberOfPages = (int)System.Math.Ceiling((Decimal)UserUsageData.Count / (Decimal)UsersPerPage);
                ShowPage();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            ContextHelp.Show(ContextHelp.eFeature.FileAuditReport);
        }

        private void PreviousImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            --CurrentPage;
            if (CurrentPage < 0)
            {
                CurrentPage = 0;
            }

            ShowPage();
        }

        /// <summary>
        /// The upper clamp is NumberOfPages, one past the last zero-based page; ShowPage returns
        /// early for that index.
        /// </summary>
        private void NextImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ++CurrentPage;
            if (CurrentPage > NumberOfPages)
            {
                CurrentPage = NumberOfPages;
            }

            ShowPage();
        }

        /// <summary>
        /// Replaces ChartData and UserUsageData with random per-user counts for a fixed list of
        /// names. It then resets paging, reapplies the sort and redraws.
        /// </summary>
        private void PopulateDemoData()
        {
           List<string> userNames = new List<string>();

            userNames.Add("MARY");
            userNames.Add("PATRICIA");
            userNames.Add("LINDA.surname");
            userNames.Add("BARBARA.surname");
            userNames.Add("ELIZABETH.surname");
            userNames.Add("JENNIFER.surname");
            userNames.Add("MARIA.surname");
            userNames.Add("SUSAN.surname");
            userNames.Add("MARGARET.surname");
            userNames.Add("DOROTHY.surname");
            userNames.Add("LISA.surname");
            userNames.Add("NANCY.surname");
            userNames.Add("KAREN.surname");
            userNames.Add("BETTY.surname");
            userNames.Add("HELEN.surname");
            userNames.Add("SANDRA.surname");
            userNames.Add("DONNA.surname");
            userNames.Add("CAROL.surname");
            userNames.Add("RUTH.surname");
            userNames.Add("SHARON.surname");
            userNames.Add("MICHELLE.surname");
            userNames.Add("LAURA.surname");
            userNames.Add("SARAH.surname");
            userNames.Add("KIMBERLY.surname");
            userNames.Add("DEBORAH.surname");
            userNames.Add("JESSICA.surname");
            userNames.Add("SHIRLEY.surname");
            userNames.Add("CYNTHIA.surname");
            userNames.Add("ANGELA.surname");
            userNames.Add("MELISSA.surname");
            userNames.Add("BRENDA.surname");
            userNames.Add("AMY.surname");
            userNames.Add("ANNA.surname");
            userNames.Add("REBECCA.surname");
            userNames.Add("VIRGINIA.surname");
            userNames.Add("KATHLEEN.surname");
            userNames.Add("PAMELA.surname");
            userNames.Add("MARTHA.surname");
            userNames.Add("DEBRA.surname");
            userNames.Add("AMANDA.surname");
            userNames.Add("STEPHANIE.surname");
            userNames.Add("CAROLYN.surname");
            userNames.Add("CHRISTINE.surname");
            userNames.Add("MARIE.surname");
            userNames.Add("JANET.surname");
            userNames.Add("CATHERINE.surname");
            userNames.Add("FRANCES.surname");
            userNames.Add("Russell.surname");
            userNames.Add("Mechelle.surname");
            userNames.Add("Ashton.surname");
            userNames.Add("Brynne.surname");
            userNames.Add("Kerry.surname");
            userNames.Add("Wing.surname");
            userNames.Add("Glenna.surname");
            userNames.Add("Glenna.surname");
            userNames.Add("Roary.surname");
            userNames.Add("Colin.surname");
            userNames.Add("Brian.surname");
            userNames.Add("Kaitlin.surname");
            userNames.Add("Rhea.surname");
            userNames.Add("Zahir.surname");
            userNames.Add("Christopher.surname");
            userNames.Add("Reese.surname");
            userNames.Add("Chava.surname");
            userNames.Add("Riley.surname");
            userNames.Add("Gage.surname");
            userNames.Add("Roth.surname");
            userNames.Add("Rina.surname");
            userNames.Add("Breanna.surname");
            userNames.Add("Cody.surname");
            userNames.Add("Acton.surname");
            userNames.Add("Jaime.surname");
            userNames.Add("Caleb.surname");
            userNames.Add("Shoshana.surname");
            userNames.Add("Martha.surname");
            userNames.Add("Logan.surname");
            userNames.Add("Justine.surname");
            userNames.Add("Wallace.surname");
            userNames.Add("Zelda.surname");
            userNames.Add("Sonia.surname");
            userNames.Add("Nathan.surname");
            userNames.Add("Risa.surname");
            userNames.Add("Elmo.surname");
            userNames.Add("Sierra.surname");
            userNames.Add("Chancellor.surname");
            userNames.Add("Erich.surname");
            userNames.Add("Colette.surname");
            userNames.Add("Felix.surname");
            userNames.Add("Vance.surname");
            userNames.Add("Xanthus.surname");
            userNames.Add("Barrett.surname");
            userNames.Add("Yvonne.surname");
            userNames.Add("Hanae.surname");
            userNames.Add("Scarlet.surname");
            userNames.Add("Denise.surname");
            userNames.Add("Jana.surname");
            userNames.Add("Rana.surname");
            userNames.Add("Ivana.surname");
            userNames.Add("Zenia.surname");
            userNames.Add("Gannon.surname");
            userNames.Add("Ayanna.surname");
            userNames.Add("Xerxes.surname");
            userNames.Add("Buckminster.surname");
            userNames.Add("Noah.surname");
            userNames.Add("Shelly.surname");
            userNames.Add("Shaine.surname");
            userNames.Add("Adele.surname");
            userNames.Add("Pascale.surname");
            userNames.Add("Hedy.surname");
            userNames.Add("Carissa.surname");
            userNames.Add("Leila.surname");
            userNames.Add("Susan.surname");
            userNames.Add("Randall.surname");
            userNames.Add("Gloria.surname");
            userNames.Add("Reed.surname");
            userNames.Add("Raymond.surname");
            userNames.Add("Garrison.surname");
            userNames.Add("Donovan.surname");
            userNames.Add("Ulric.surname");
            userNames.Add("Doris.surname");
            userNames.Add("Zenaida.surname");
            userNames.Add("John.surname");
            userNames.Add("Eaton.surname");
            userNames.Add("Myles.surname");
            userNames.Add("Quinlan.surname");
            userNames.Add("Wang.surname");
            userNames.Add("Yen.surname");
            userNames.Add("Rylee.surname");
            userNames.Add("Lynn.surname");
            userNames.Add("Michael.surname");
            userNames.Add("Jocelyn.surname");
            userNames.Add("Venus.surname");
            userNames.Add("Brett.surname");
            userNames.Add("Irene.surname");
            userNames.Add("Nolan.surname");
            userNames.Add("Jason.surname");
            userNames.Add("Flavia.surname");
            userNames.Add("Olympia.surname");
            userNames.Add("Felix.surname");
            userNames.Add("Erica.surname");
            userNames.Add("Brandon.surname");
            userNames.Add("Chester.surname");
            userNames.Add("Judah.surname");
            userNames.Add("Robert.surname");
            userNames.Add("Bell.surname");
            userNames.Add("Briar.surname");
            userNames.Add("Donna.surname");

            DateTime dateOne = System.DateTime.Now.AddDays(-100);
            // At noon, Today minus a moment exactly 100 days before now is 99.5 days, so
            // rangeInDays is 99.
            int rangeInDays = (System.DateTime.Today - dateOne).Days;

            ChartData.Clear();
            UserUsageData.Clear();

            foreach (string user in userNames)
            {
                // A fresh Random is created for each user, seeded from the milliseconds of the
                // current time of day.
                Random gen = new Random((int)DateTime.Now.TimeOfDay.TotalMilliseconds);
                dateOne.AddDays(gen.Next(rangeInDays));

                // Uses the same inclusive calendar-day range test as ConstructUsageData.
                if (dateOne.Date >= FromDate.Date)
                {
                    if (dateOne.Date <= ToDate.Date)
                    {
                        UsageData usage = new UsageData()
                        {
                            Edits = gen.Next(0, 50),
                            Views = gen.Next(0, 35),
                            Username = user,
                            Shared = gen.Next(0, 17),
                            Date =  dateOne
                        };

                        // Every in-range name is added to the list, including names that appear
                        // twice.
                        UserUsageData.Add(usage);

                        if (!ChartData.ContainsKey(user))
                        {
                            ChartData[user] = new UsageData() { Username = user };

                        }

                        // The dictionary keeps the last usage per name, so a name listed twice
                        // appears twice in UserUsageData but once in ChartData. A later filter or
                        // reset then shows it only once.
                        ChartData[user] = usage;
                        System.Threading.Thread.Sleep(1); // ensure milliseconds give a new seed

                    }
                }
            }

            // Set unconditionally, even when no name passed the date check.
            ChartHasValidData = true;

            Formatter = value => value.ToString("N");
            NumberOfPages = (int)System.Math.Ceiling((Decimal)UserUsageData.Count / (Decimal)UsersPerPage);
            CurrentPage = 0;
            // During the constructor this returns at once because StartingUp is still true.
            SortByCombo_SelectionChanged(null, null);
            ShowPage();

        }
    }
}
