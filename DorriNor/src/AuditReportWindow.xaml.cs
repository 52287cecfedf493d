/*
 * Shows a paged audit history for one file, folder or user asset, fetched from a service and
 * listed in a grid view, with ribbon buttons to export it as PDF or Excel, open or empty the
 * report folder, and show help. The constructor fixes the mode, sets a two-year date range and the
 * event-type filter, then downloads the first page and builds rows. Date changes, the period
 * combo, the event-type drop-down and the paging buttons repeat that download-then-build pair
 * after resetting or moving CurrentPage. DownloadEventHistory fills one of three per-mode history
 * lists plus the page counts, and CreateAuditHistory turns that list into rows in one shared
 * observable collection, which the text filter narrows in place and the exporters read. StartingUp
 * stops setters and handlers from downloading while the constructor sets initial values.
 */
using Dto;
using DorriNor.Common;
using DorriNor.Controls.Toast;
using DorriNor.Help;
using DorriNor.Reports;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;
using Utils;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for AuditReportWindow.xaml
    /// </summary>
    public partial class AuditReportWindow: Window
    {
        /// <summary>
        /// Records requested per page; also the divisor for NumberOfPages and the multiplier for
        /// the record offset sent with each request.
        /// </summary>
        private const long PageSize = 1000L;
        /// <summary>
        /// Preset periods for the date combo, built in SetTimeFilterCombo.
        /// </summary>
        private List<TimeFilterInfo> TimeFilters;
        /// <summary>
        /// Rows shown in the list and handed to the exporters; it is cleared and refilled rather
        /// than replaced, so the same instance stays bound to the list view.
        /// </summary>
        private ObservableCollection<EventRow> _auditData = new ObservableCollection<EventRow>();
        /// <summary>
        /// Backing fields for FromDate and ToDate; the setters keep FromDate on or before ToDate by
        /// date.
        /// </summary>
        private DateTime _fromDate;
        private DateTime _toDate;
        /// <summary>
        /// Filled through an out parameter by the service call for the matching mode; a download
        /// writes only the list for the current Mode.
        /// </summary>
        private List<DataObjects.Model.FileHistory> _fileHistoryData;
        private List<DataObjects.Model.FolderHistory> _folderHistoryData;
        private List<DataObjects.Model.UserHistory> _userHistoryData;

        /// <summary>
        /// Order matters: Mode and AssetName must be set before SpcialiseUiForMode reads them, and
        /// the feature manager must exist before SetEventTypeFilterCombo and the first download
        /// read its filter. StartingUp stays true until the dates and combos are in place, so their
        /// setters and handlers do not start extra downloads.
        /// </summary>
        public AuditReportWindow(int assetId, string assetName, AuditMode mode )
        {
            InitializeComponent();

            Mode                        = mode;
            CurrentPage                 = 1;
            NumberOfPages               = 0L;
            TotalNumberOfAuditRecords   = 0L;

            // While true, the FromDate and ToDate setters only store values, and the filter and
            // period handlers return early.
            StartingUp                  = true;
            DataContext                 = this;

            AssetName                   = assetName;
            AssetId                     = assetId;

            SpcialiseUiForMode();

            DpiAware();

            //The report has different sets of event filters depending on the mode
            AuditEventsFileFeatureManager = new AuditEventsFileFeatureManager();
            
            // ToDate must be set first: _toDate is still DateTime.MinValue here, so setting
            // FromDate to two years ago first would fail the FromDate <= ToDate check and show the
            // error message. ToDate passes because _fromDate is also MinValue.
            ToDate   = DateTime.Today;
            FromDate = DateTime.Today.AddYears(-2);

            //This has to be setup before the combo list is used
            SetEventTypeFilterCombo();

            // On failure DownloadEventHistory has already shown a message and closed the window,
            // so no rows are built.
            if(DownloadAssets())
            {
                CreateAuditHistory();                
            }

            // Built after the first download. Any SelectionChanged raised by setting its selected
            // item returns early because StartingUp is still true.
            SetTimeFilterCombo();
          
            StartingUp = false;

            // Created last; the cleanup button uses it to show its success message.
            ToastManager = new ToastManager( this, 1, 33, 5);
        }

       
        /// <summary>
        /// Formats a mode-specific title resource with the asset name; in Users mode it also
        /// relabels the admin column header with the Manager resource. A mode not matched here
        /// leaves the title as set in the XAML.
        /// </summary>
        private void SpcialiseUiForMode()
        {
            if( Mode == AuditMode.File )
            {
                TitleLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AuditHistoryForFile"), AssetName);
            } else
            if( Mode == AuditMode.Folders)
            {
                TitleLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AuditHistoryForFolder"), AssetName);
            } else
            if( Mode == AuditMode.Users)
            {
                TitleLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AuditHistoryForUser"), AssetName);
                AdminColumn.Content = ResourceStringManager.Instance.ResourceManager.GetString("Manager");
            }
        }

        /// <summary>
        /// Accepts only a date on or before ToDate, comparing date parts. A value with the same
        /// date as the current one is ignored. A new date resets to page 1 and downloads again
        /// unless starting up. A rejected date shows a message and puts the picker back to the
        /// stored value, e.g. with ToDate 10 March, setting 11 March leaves _fromDate unchanged.
        /// </summary>
        public DateTime FromDate
        {
            get
            {
                return _fromDate;
            }

            set
            {
                if( value.Date <= ToDate.Date )
                {
                    if( value.Date != _fromDate.Date)
                    {
                        _fromDate = value;

                        if (!StartingUp)
                        {
                            CurrentPage = 1;
                            //The server must be asked to return the audit data 
                            if ( DownloadAssets())
                            {
                                CreateAuditHistory();
                            }
                        }
                    }

                } else
                {
                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("FromDateMustBeBeforeTo"),
                        ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    FromDateControl.DisplayDate = _fromDate;
                    FromDateControl.Text        = _fromDate.ToString("ddmmyyyy");
                }
            }
        }


        /// <summary>
        /// Mirror of FromDate: accepts only a date on or after FromDate. Here the change test
        /// compares the full DateTime, not only the date part, before resetting to page 1 and
        /// downloading again.
        /// </summary>
        public DateTime ToDate
        {
            get
            {
                return _toDate;
            }

            set
            {
                if( value.Date >= _fromDate.Date )
                {

                    if( value != _toDate )
                    {
                        _toDate = value;

                        if (!StartingUp)
                        {
                            CurrentPage = 1;
                            //The server must be asked to return the audit data 
                            if (DownloadAssets())
                            {
                                CreateAuditHistory();
                            }
                        }
                    }

                } else
                {
                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("ToDateMustBeAfterFrom"),
                        ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    ToDateControl.DisplayDate   = _toDate;
                    ToDateControl.Text          = _toDate.ToString("ddmmyyyy");
                }
            }
        }


        /// <summary>
        /// These three properties only wrap the fields. DownloadEventHistory writes the fields
        /// directly through out parameters, and the Create*AuditHistory methods read them through
        /// the properties.
        /// </summary>
        private  List<DataObjects.Model.FileHistory> FileHistoryData
        {
            get
            {
                return _fileHistoryData;
            }
            set
            {
                _fileHistoryData = value;
            }
        }


        private List<DataObjects.Model.FolderHistory> FolderHistoryData
        {
            get
            {
                return _folderHistoryData;
            }
            set
            {
                _folderHistoryData = value;
            }
        }


        private List<DataObjects.Model.UserHistory> UserHistoryData
        {
            get
            {
                return _userHistoryData;
            }
            set
            {
                _userHistoryData = value;
            }
        }


        /// <summary>
        /// Holds the per-mode event-type filter list that the combo shows and each request sends.
        /// </summary>
        private AuditEventsFileFeatureManager AuditEventsFileFeatureManager { get;  set; }
        private int                           AssetId                       { get; set; }
        private bool                          StartingUp                    { get; set; }
        private string                        AssetName                     { get; set; }
        private AuditMode                     Mode                          { get; set; }
        private ToastManager                  ToastManager                  { get; set; }
        /// <summary>
        /// Total from the service's count call for the whole date range and filter, not the rows on
        /// the current page.
        /// </summary>
        private long                          TotalNumberOfAuditRecords     { get; set; }
        /// <summary>
        /// Derived from TotalNumberOfAuditRecords in DownloadEventHistory; 0 when there are no
        /// records.
        /// </summary>
        private long                          NumberOfPages                 { get; set; }
        /// <summary>
        /// One-based page index, reset to 1 whenever the dates or event filter change.
        /// </summary>
        private int                           CurrentPage                    { get; set; }

        /// <summary>
        /// The page label is refreshed only on success; on failure the window has already been
        /// closed.
        /// </summary>
        private bool DownloadAssets()
        {
            var success = false;
            
            success = DownloadEventHistory();

            if( success )
            {
                ShowPageInfo();
            }

            return success;
        }

        /// <summary>
        /// In Users mode the admin or manager column is hidden by zero width when the signed-in
        /// user is viewing their own history.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if( Mode == AuditMode.Users && Application.Context.Instance.UserContext.User.Id == AssetId)
            {
                AdminColumnView.Width = 0;
            }
        }


        /// <summary>
        /// Builds the paged request from the signed-in user's credentials, the asset, the stored
        /// date range, the page size and the event filter. The Page field gets the record offset
        /// PageSize * (CurrentPage - 1): page 1 sends 0 and page 3 sends 2000. Convert.ToInt32
        /// throws OverflowException past int range, and the try in DownloadEventHistory catches it.
        /// </summary>
        private AuditEvents CreateAuditEvents()
        {
            int pageFromRecordIndex = Convert.ToInt32(((PageSize * CurrentPage) - PageSize)); 
            return new AuditEvents()
            {
                Authentication = new Authentication()
                {
                    Password = Application.Context.Instance.UserContext.User.Password,
                    Username = Application.Context.Instance.UserContext.User.Name
                },
                AssetId      = AssetId,
                PagingRange = new PagingRange()
                {
                    FromDate    = _fromDate,
                    ToDate      = _toDate,
                    NumberOfRecords = (int) PageSize,
                    Page            = pageFromRecordIndex
                },
               AuditEventsFeatures     = AuditEventsFileFeatureManager.AuditEventsFileFeatures.AuditEventsFilter
            };
        }

        /// <summary>
        /// Carries the same asset, dates and event filter as the paged request, but no credentials
        /// or paging, so the count covers every page. The filter goes into AuditEventsUserFeatures
        /// in every mode.
        /// </summary>
        private Dto.AuditEventsCount GetAuditEventCountDto()
        {
            return new Dto.AuditEventsCount()
            {
                AssetId = AssetId,
                PagingRange = new PagingRange()
                {
                    FromDate    = _fromDate,
                    ToDate      = _toDate
                },
                AuditEventsUserFeatures = AuditEventsFileFeatureManager.AuditEventsFileFeatures.AuditEventsFilter
            };
        }

        /// <summary>
        /// Opens a service channel and, for the current mode, asks first for the total count and
        /// then for one page into that mode's list field. Any exception is logged and shown, then
        /// the window closes and the method returns false.
        /// </summary>
        private bool DownloadEventHistory()
        {
            try
            {
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory())
                {
                    var serviceChannel                = channelFactory.CreateChannel();
                    DataControllers.RequestStatus status = DataControllers.RequestStatus.OK;

                    Dto.AuditEvents auditEventsDto    = CreateAuditEvents();

                    if ( Mode == AuditMode.Folders)
                    {
                        TotalNumberOfAuditRecords     = serviceChannel.GetFolderHistoryCount(GetAuditEventCountDto());
                        status = serviceChannel.GetHistoryForFolderPaged(auditEventsDto, out _folderHistoryData);

                    } else
                    if( Mode == AuditMode.File)
                    {
                       TotalNumberOfAuditRecords     = serviceChannel.GetHistoryForFileCount(GetAuditEventCountDto());
                       status = serviceChannel.GetHistoryForFilePaged(auditEventsDto, out _fileHistoryData);
                    } else
                    if( Mode == AuditMode.Users)
                    {
                        TotalNumberOfAuditRecords = serviceChannel.GetUserHistoryCount(GetAuditEventCountDto());
                        status = serviceChannel.GetUserHistoryEventsPaged(auditEventsDto, out _userHistoryData);
                    }

                    // Decimal division lets Ceiling round a partial page up: 2500 records gives
                    // 2.5, so 3 pages; 0 records gives 0 pages, which ShowPageInfo shows as 1.
                    NumberOfPages = (long)Math.Ceiling((decimal)TotalNumberOfAuditRecords / PageSize);


                    // An access-denied status shows its message and closes the window. The method
                    // returns false, so no rows are built, as the service returned no list.
                    if (status == DataControllers.RequestStatus.AccessDenied)
                    {
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("ReportingAccessDenied"),
                            ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        Close();
                        return false;
                    }

                    ((System.ServiceModel.ICommunicationObject)serviceChannel).Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex );
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("UnexpectedErrorDownloadingFiles"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Formats the navigation text with the current page and the page count, showing a count of
        /// 0 as 1 so an empty result reads as one page. The record label shows the service total,
        /// not the number of rows listed.
        /// </summary>
        private void ShowPageInfo()
        {
            NaviagtionInfoEdit.Text         = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("NavigationLabel"), CurrentPage,
                NumberOfPages == 0?1:NumberOfPages);
            AuditRecordCountLabel.Content   = string.Format( ResourceStringManager.Instance.ResourceManager.GetString("NumberOfRecords"),
                TotalNumberOfAuditRecords );
           
        }

        /// <summary>
        /// Rebuilds rows from the last downloaded list without calling the service, so the text
        /// filter can rerun it cheaply.
        /// </summary>
        private void CreateAuditHistory()
        {
            if( Mode == AuditMode.File )
            {
                CreateFileAuditHistory();

            } else
            if( Mode == AuditMode.Folders )
            {
                CreateFolderAuditHistory();

            } else
            if( Mode == AuditMode.Users )
            {
                CreateUserAuditHistory();
            }
        }


        /// <summary>
        /// The timestamp string is parsed and written back month-first with a 24-hour clock. A null
        /// or empty client or notes value becomes an empty string; the user and event values pass
        /// through unchanged.
        /// </summary>
        private EventRow CreateEventRow( string user, string timestamp, string clientcomputer, string notes, string eventstring )
        {
            return new EventRow()
            {
                TimeStamp = DateTime.Parse(timestamp).ToString("MM/dd/yyyy HH:mm:ss"),
                User      = user,
                Event     = eventstring,
                Client    = string.IsNullOrEmpty(clientcomputer) ? string.Empty : clientcomputer,
                Notes     = string.IsNullOrEmpty(notes) ? string.Empty : notes
            };
        }


        /// <summary>
        /// Keeps only entries whose timestamp date falls within FromDate to ToDate inclusive,
        /// comparing dates only. For example, with ToDate at 5 May 14:00, a record at 5 May 20:00
        /// is still kept.
        /// </summary>
        private void CreateFileAuditHistory()
        {
            _auditData.Clear();

            foreach( var fh in FileHistoryData )
            {
                var timestamp = DateTime.Parse(fh.Timestamp);
                if(timestamp.Date >= FromDate.Date)
                {
                    if(timestamp.Date <= ToDate.Date)
                    {
                        var er = CreateEventRow(fh.User, fh.Timestamp, fh.ClientComputer, fh.Notes, AuditEventToString.GetFileHistoryEventType(fh));
                        _auditData.Add(er);
                    }
                }
            }

            // Reassigns the same collection instance each time.
            AuditListView.ItemsSource = _auditData;
        }

        private void CreateFolderAuditHistory()
        {
            _auditData.Clear();

            foreach (var fh in FolderHistoryData)
            {
                var timestamp = DateTime.Parse(fh.Timestamp);
                if (timestamp.Date >= FromDate.Date)
                {
                    if (timestamp.Date <= ToDate.Date)
                    {
                        var er = CreateEventRow(fh.User, fh.Timestamp, fh.ClientComputer, fh.Notes, AuditEventToString.GetFolderHistoryEventType(fh));
                        _auditData.Add(er);
                    }
                }
            }

            AuditListView.ItemsSource = _auditData;
        }

        private void CreateUserAuditHistory()
        {
            _auditData.Clear();

            foreach (var fh in UserHistoryData)
            {
                var timestamp = DateTime.Parse(fh.Timestamp);
                if (timestamp.Date >= FromDate.Date)
                {
                    if (timestamp.Date <= ToDate.Date)
                    {
                        var er = CreateEventRow(fh.User, fh.Timestamp, fh.ClientComputer, fh.Notes, AuditEventToString.GetUserHistoryEventType(fh.EventType));
                        _auditData.Add(er);
                    }
                }
            }

            // Unlike the file and folder versions, the source is cleared before being set again,
            // which makes the list view rebind to the same collection.
            AuditListView.ItemsSource = null;
            AuditListView.ItemsSource = _auditData;
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var column = (sender as GridViewColumnHeader).Tag.ToString();
        }


        /// <summary>
        /// Ignored during start-up. Empty text restores every row of the current page and the
        /// search icon. Other text switches to the cancel icon, rebuilds the full page, then keeps
        /// rows whose event, user or client contains the text, ignoring case. Notes are not
        /// searched, and only the downloaded page is filtered.
        /// </summary>
        private void FilterByUserEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            if( StartingUp )
            {
                return;
            }

            // The DPI-specific subfolder is appended so the icon matches the screen scaling, as in
            // DpiAware.
            string iconFolderPath = $@"Resources/Images/filter/";
            iconFolderPath += DPI.DpiAsPath(this);

            if ( FilterByUserEdit.Text == string.Empty)
            {
                FilterByUserSearchButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor",  iconFolderPath+"search.png");
                CreateAuditHistory();
                return;
            } 

            FilterByUserSearchButtonIcon.Source = Resource.GetImageSourceFromResource("DorriNor", iconFolderPath + "cancel.png");

            string filterText   = FilterByUserEdit.Text.ToLower();

            CreateAuditHistory();

            // ToList copies the matches before Clear runs, because the query reads _auditData
            // lazily; without the copy, clearing would empty the source before it was enumerated.
            var filteredData    = _auditData.Where( x => x.Event.ToLower().Contains(filterText) || 
            x.User.ToLower().Contains(filterText) || 
            x.Client.ToLower().Contains(filterText)).ToList();

            _auditData.Clear();

            foreach( var row in filteredData )
            {
                _auditData.Add(row);
            }
        }

        /// <summary>
        /// Clearing the text raises TextChanged, which restores all rows and the search icon.
        /// </summary>
        private void FilterByUserButton_Click(object sender, RoutedEventArgs e)
        {
            FilterByUserEdit.Text = string.Empty;
        }

        /// <summary>
        /// SetupDefaults must run for the mode before the list is bound. SelectedIndex is -1
        /// because the choice is held by each item's checkbox, not by a combo selection.
        /// </summary>
        private void SetEventTypeFilterCombo()
        {
            AuditEventsFileFeatureManager.SetupDefaults(Mode);


            //Setup the UI to that each item can be individually checked / selected
            EventTypeCombo.DataContext        = this;
            EventTypeCombo.ItemsSource        = AuditEventsFileFeatureManager.AuditEventsFileFeatures.AuditEventsFilter;
            EventTypeCombo.SelectedIndex      = -1;
        }

        /// <summary>
        /// Days is how far back from today a preset reaches: 0 means today, 1 means yesterday, and
        /// -1 marks Custom. Custom is selected at start to match the two-year range the constructor
        /// set.
        /// </summary>
        private void SetTimeFilterCombo()
        {
            var rm       = ResourceStringManager.Instance.ResourceManager;

            TimeFilters   = new List<TimeFilterInfo>()
            {
                new TimeFilterInfo()  {Label = rm.GetString("ReportPeriodToday"), Days = 0 , Index = 0},
                new TimeFilterInfo()  {Label = rm.GetString("ReportPeriodYesterday"), Days = 1, Index = 1},
                new TimeFilterInfo()  {Label = rm.GetString("ReportPeriodLastWeek"), Days = 7 , Index = 2},
                new TimeFilterInfo()  {Label = rm.GetString("ReportPeriodLastMonth"), Days = 30 , Index = 4},
                new TimeFilterInfo()  {Label = rm.GetString("ReportPeriodLastThreeMonths"), Days = 90 , Index = 5},
                new TimeFilterInfo()  {Label = rm.GetString("ReportPeriodLastSixMonths"), Days = 180 , Index = 6},
                new TimeFilterInfo()  {Label = rm.GetString("ReportPeriodLastNineMonths"), Days = 270 , Index = 7},
                new TimeFilterInfo()  {Label = rm.GetString("ReportPeriodCustom"), Days = -1 , Index = 8},
            };
            DateFilterCombo.ItemsSource = TimeFilters;
            DateFilterCombo.SelectedItem = TimeFilters.Find((z => z.Days == -1));
        }

        /// <summary>
        /// Custom moves FromDate to two years before the current ToDate. Other presets first set
        /// ToDate to today, then FromDate. Each setter can start its own download, so one selection
        /// may download more than once. For example, Last week with today on 20 June gives ToDate
        /// 20 June and FromDate 13 June.
        /// </summary>
        private void DateFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!StartingUp)
            {
                var selectedItem = DateFilterCombo.SelectedItem as TimeFilterInfo;

                if (selectedItem != null)
                {
                    if (selectedItem.Days == -1)
                    {
                        FromDate = ToDate.AddYears(-2);
                    } else
                    {
                        ToDate = DateTime.Today;

                        if (selectedItem.Days == 0)
                        {
                            FromDate = DateTime.Today;
                            ToDate   = DateTime.Today;
                        } else
                        if (selectedItem.Days == 1)
                        {
                            // FromDate is moved to yesterday before ToDate. Setting ToDate to
                            // yesterday first would be rejected whenever FromDate is still today,
                            // for example right after choosing Today.
                            FromDate = DateTime.Today.AddDays(-1);
                            ToDate   = DateTime.Today.AddDays(-1);

                        } else
                        {
                            FromDate    = ToDate.AddDays( (selectedItem.Days *-1) );
                        }
                    } 
                }

                // Syncs both pickers with the stored dates, including when a setter rejected a
                // value.
                FromDateControl.SelectedDate = FromDate;
                ToDateControl.SelectedDate   = ToDate;

            }
        }

        /// <summary>
        /// Loads each ribbon button's large icon from the resource folder for the window's current
        /// DPI.
        /// </summary>
        private void DpiAware()
        {
            string relativeIconFolderPath = $@"Resources/Images/ReportRibbon/" + DPI.DpiAsPath(this);

            var buttonToFileNames = new List<DPI.RibbonButtonImage>
            {
                new DPI.RibbonButtonImage { Button =  PdfRibbonButton, FileName = "pdf.png"},
                new DPI.RibbonButtonImage { Button = ExcelRibbonButton, FileName = "excel.png"},
                new DPI.RibbonButtonImage { Button = ReportLocationRibbonButton, FileName = "folderbrowse.png"},
                new DPI.RibbonButtonImage { Button = HelpRibbonButton, FileName = "help.png"},
                new DPI.RibbonButtonImage { Button = CleanupReportsRibbonButton, FileName  = "cleanup.png"},
            };

                foreach (var btn in buttonToFileNames)
            {
                btn.Button.LargeImageSource = Resource.GetImageSourceFromResource("DorriNor",  relativeIconFolderPath + btn.FileName);
            }
        }

        /// <summary>
        /// Exports the rows currently listed, so an active text filter also narrows the PDF.
        /// </summary>
        private void PdfRibbonButton_Click(object sender, RoutedEventArgs e)
        {
            PDF pdf = new PDF()
            {
                ContentTitle = TitleLabel.Content.ToString(),
                AuditData    = _auditData,
                Parent       = this,
                AssetId      = AssetId,
                AssetName    = AssetName,
                Mode         = Mode
            };

            pdf.Print();
        }

        /// <summary>
        /// Like the PDF export, this passes the current rows, with any text filter applied.
        /// </summary>
        private void ExcelRibbonButton_Click(object sender, RoutedEventArgs e)
        {
            Excel excel  = new Excel
            {
                AuditData    = _auditData,
                AssetId      = AssetId,
                AssetName    = AssetName,
                Mode         = Mode,
                Parent       = this
            };

            excel.Print();
        }


        /// <summary>
        /// Resolves the configured report folder to an absolute path. If the folder exists, it
        /// opens in Explorer, quoted so paths with spaces stay one argument; if not, a warning is
        /// shown.
        /// </summary>
        private void ReportLocationRibbonButton_Click(object sender, RoutedEventArgs e)
        {
            string reportFolderPath = Application.Context.Instance.ProgramInfo.ClientReportFolder;
            reportFolderPath        = Path.GetFullPath(reportFolderPath);

            if (!Directory.Exists(reportFolderPath))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("ReportFolderDoesNotExist"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                Process.Start("explorer.exe", "\"" + reportFolderPath + "\"");
            }
        }

        private void HelpRibbonButton_Click(object sender, RoutedEventArgs e)
        {
            if (Mode == AuditMode.File)
            {
                ContextHelp.Show(ContextHelp.eFeature.FileAuditReport);
            }
            else if (Mode == AuditMode.Folders)
            {
                ContextHelp.Show(ContextHelp.eFeature.FolderAuditReport);
            } else
            if( Mode == AuditMode.Users)
            {
                ContextHelp.Show(ContextHelp.eFeature.UserAuditReport);
            }
        }

        /// <summary>
        /// After the user confirms a message naming the folder, each top-level file is
        /// deep-shredded and each subfolder is deleted recursively without shredding. Any
        /// exception, including one from a missing folder, stops the loops and shows the failure
        /// message. Items already removed stay removed.
        /// </summary>
        private void CleanupReportsRibbonButton_Click(object sender, RoutedEventArgs e)
        {
            string reportFolderPath = Application.Context.Instance.ProgramInfo.ClientReportFolder;
            reportFolderPath        = Path.GetFullPath(reportFolderPath);

            if ( MessageBox.Show(string.Format( ResourceStringManager.Instance.ResourceManager.GetString("CleanupReportsMessage"), 
                reportFolderPath), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo, 
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    var di = new DirectoryInfo(reportFolderPath);
                    foreach (FileInfo file in di.GetFiles())
                    {
                        FileShredder.FileDestoyer.Instance.Destroy(file.FullName, FileShredder.FileDestoyer.DestructionType.DeepShred);
                    }
                    foreach (DirectoryInfo dir in di.GetDirectories())
                    {
                        dir.Delete(true);
                    }

                    ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                        ResourceStringManager.Instance.ResourceManager.GetString("AllReportsRemoved"));
                }
                catch (Exception )
                {
                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("RemovingReportsFailed"),
                        ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }

        private void PreviousRecordButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PreviousPage();
        }

        /// <summary>
        /// Moves on only while a later page exists, so page 3 of 3 stays on 3. The label is
        /// refreshed either way.
        /// </summary>
        private void NextPage()
        {
            if( CurrentPage + 1 <= NumberOfPages)
            {
                CurrentPage += 1;
                if( DownloadAssets() )
                {
                    CreateAuditHistory();
                }
            }

            ShowPageInfo();
        }

        /// <summary>
        /// Stops at page 1; the label is refreshed either way.
        /// </summary>
        private void PreviousPage()
        {
            if( CurrentPage - 1 > 0)
            {
                CurrentPage -= 1;
                if (DownloadAssets())
                {
                    CreateAuditHistory();
                }
            }

            ShowPageInfo();
        }

        private void NextRecordButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            NextPage();
        }

        /// <summary>
        /// Acts only when a checkbox changed while the drop-down was open. At least one event type
        /// must stay enabled; if none is, a warning is shown with no download, and the listed rows
        /// stay as they were.
        /// </summary>
        private void EventTypeCombo_DropDownClosed(object sender, EventArgs e)
        {
            if( EventTypeFilterWasChanged )
            {
                if(AuditEventsFileFeatureManager.AuditEventsFileFeatures.AuditEventsFilter.Where( c => c.Enabled == true).Count() > 0 )
                {
                    //Change in filter so trigger and update
                    CurrentPage = 1;
                    if (DownloadAssets())
                    {
                        CreateAuditHistory();
                    }
                } else
                {
                    //Must have atleast one displaying
                    MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("SelectAtleastOneEventType"),
                        ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Cleared when the drop-down opens and set by any item checkbox change, so closing it
        /// without changes skips the download.
        /// </summary>
        private bool EventTypeFilterWasChanged { get; set; }

        private void EventTypeCombo_DropDownOpened(object sender, EventArgs e)
        {
            EventTypeFilterWasChanged = false;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            EventTypeFilterWasChanged = true;
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            EventTypeFilterWasChanged = true;
        }
    }
}
