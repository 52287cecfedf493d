/*
 * Runs a first-start WPF wizard that either joins this client to an existing server or creates a
 * new server project on this computer. The wizard pages live in one tab control whose headers are
 * collapsed, so `_page` alone decides what shows: Next and Back dispatch on it to a per-page
 * Handle method, which validates input, moves `_page` and calls `ShowPage`.
 * `CanConnectToExistingServer` must succeed before the drive page is used, because it writes
 * `ServerName` into the application context, fetches the server's drives and builds the drive
 * chart. `CreateArtifactsAndAccount` then creates the server database and repository folder, the
 * client database and the manager account. On success the dialog closes with `CompanyType` set to
 * `New` or `Existing`.
 */
namespace DorriNor
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Resources;
    using System.ServiceModel;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    using BusinessObjects;

    using Common;

    using Controls.NetworkBrowser;
    using Controls.ProgressBars;
    using Controls.ProjectTree;

    using DataControllers;

    using DataObjects.Model;

    using Database;

    using DorriNor.Help;
    using DorriNor.MessageWindows;
    using DorriNor.Verification_Windows;

    using GVSecurity;

    using DalmeTro;

    using EvviTia;

    using LiveCharts;
    using LiveCharts.Defaults;
    using LiveCharts.Wpf;
    using LiveCharts.Wpf.Charts.Base;

    using Utils;

    using ByteSize = ByteSizeLib.ByteSize;
    using Password = Common.Password;
    using Application = global::Application;

    /// <summary>
    /// Interaction logic for ServerSetupWindow.xaml
    /// </summary>
    public partial class ServerSetupWindow
    {
        #region Fields

        /// <summary>
        /// Current wizard step. `ShowPage` casts it straight to a tab index, so the `Page` values
        /// must line up with the tab items' order in the window's markup.
        /// </summary>
        private Page _page;
        /// <summary>
        /// Drives reported by the server, filled inside `CanConnectToExistingServer` and read by
        /// `PopulateDriveInfo`. It stays null until a connection has succeeded.
        /// </summary>
        private List<ServerDriveInfo> _availableDriveOnServer;

        /// <summary>
        /// Set to `Existing` or `New` just before the dialog closes successfully, and left as
        /// `Unknown` otherwise, so callers can read it after `ShowDialog` returns.
        /// </summary>
        private TypeOfCompany _companyType = TypeOfCompany.Unknown;
        /// <summary>
        /// Items bound to the drive combo. `PopulateDriveInfo` clears and refills this same
        /// instance, so the binding keeps pointing at one collection across reconnects.
        /// </summary>
        private ObservableCollection<DiskInformation> _diskInformation = new ObservableCollection<DiskInformation>();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Builds the wizard on the introduction page. `isNewServerMode` only changes the heading
        /// text. A fresh master key is generated and the strength check runs once. Because
        /// `nextButton` is shared by every page, that check's result also decides whether Next
        /// starts out enabled on the introduction page.
        /// </summary>
        public ServerSetupWindow(bool isNewServerMode = false)
        {
            this.InitializeComponent();

            this.ResourceManager = ResourceStringManager.Instance.ResourceManager;

            this._page = Page.Introduction;

            // Collapsing every tab item container hides the tab headers while `SelectedIndex`
            // still switches the content, so users can only move through the Next and Back
            // buttons.
            var pageSetter = new Setter(UIElement.VisibilityProperty, Visibility.Collapsed);
            var style = new Style();
            style.Setters.Add(pageSetter);
            this.tabControl.ItemContainerStyle = style;

            {
                this.ShowPage();
                this.Loaded += ServerSetupWindow_Loaded;
                this.IsNewServerMode = isNewServerMode;

                // Pre-fills the master key with a newly generated AES key from `SecurityContext`;
                // the refresh and new-key buttons replace it the same way.
                this.masterPaswordBox.Text = this.CreateMasterKey();

                if (this.IsNewServerMode)
                {
                    this.WelcomeLabel.Content = string.Format(this.ResourceManager.GetString("CreateOrConnectAServer"), this.ResourceManager.GetString("Title"));
                }
                else
                {
                    this.WelcomeLabel.Content = string.Format(this.ResourceManager.GetString("Welcome"), this.ResourceManager.GetString("Title"));
                }

                this.WelcomeSubInfo.Text = string.Format(this.ResourceManager.GetString("WelcomeInfo"), this.ResourceManager.GetString("Title"));
                this.setupNewProjectCheck.Content = string.Format(this.ResourceManager.GetString("SetupANewProject"), this.ResourceManager.GetString("Title"));
                this.connectToExistingCompanyCheck.Content =
                    string.Format(this.ResourceManager.GetString("ConnectToExistingProject"), this.ResourceManager.GetString("Title"));
                this.serverConnectionInfoLabel.Text = string.Format(this.ResourceManager.GetString("ServerConnectionInfoLabel"), this.ResourceManager.GetString("Title"));

                this.ServerLocaltionLabel1_Copy.Content =
                    string.Format(this.ResourceManager.GetString("BrowseToLocationOfProjectFile"), this.ResourceManager.GetString("Title"));
                // The server selection box starts with this computer's name, and `ServerName` is
                // seeded from it so a value exists before any browse or navigation.
                this.existingDBPathEdit_Copy.Text = Environment.MachineName;

                this.ServerName = this.existingDBPathEdit_Copy.Text;

                this.WelcomeLabel_Copy.Content = string.Format(this.ResourceManager.GetString("SelectYourServer"), this.ResourceManager.GetString("Title"));

                // DiskAllocationInfo
                var info = string.Format(this.ResourceManager.GetString("DiskAllocationInfoLabel"), this.ResourceManager.GetString("Title"));
                // The control is passed by ref so the helper can format the resource text into it.
                StringUtils.FormatAndAddStringToControl(ref this.DiskAllocationInfo, info);

                // MasterPasswordInfoLabel
                info = this.ResourceManager.GetString("MasterPasswordInfoDetails");
                StringUtils.FormatAndAddStringToControl(ref this.MasterPasswordInfoLabel, info);

                // Evaluates the pre-filled master key so the progress image, strength text and
                // Next button reflect it before the user types anything.
                this.MasterPasswordChange(
                    this.masterPaswordBox,
                    this.MasterKeyProgressImage,
                    this.MasterKeyPasswordStrengthInfo);
            }
        }

        #endregion

        #region Enumerations

        /// <summary>
        /// Wizard steps. The implicit values 0 to 4 double as tab indices in `ShowPage`.
        /// </summary>
        private enum Page
        {
            Introduction,

            ServerSetup,

            NewManager,

            MasterKey,

            DriveSetup
        }

        /// <summary>
        /// Outcome reported to the caller once the wizard closes.
        /// </summary>
        public enum TypeOfCompany
        {
            New,

            Existing,

            Unknown
        }

        #endregion

        #region Properties

        /// <summary>
        /// Decides whether the master key page may advance to drive setup.
        /// `HandleMasterKeyNavigation` sets it to true on entry.
        /// </summary>
        private bool AcceptedMasterKeyAgreement { get; set; }

        /// <summary>
        /// These two flags survive Back and Next moves. Once either is set, the PIN window is not
        /// shown again for this wizard instance.
        /// </summary>
        public bool EmailAddressWasValidated { get; set; }

        public bool EmailAddressWasBypassed { get; set; }

        public TypeOfCompany CompanyType
        {
            get
            {
                return this._companyType;
            }

            private set
            {
                this._companyType = value;
            }
        }

        public bool IsNewServerMode { get; set; }

        private ResourceManager ResourceManager { get; set; }

        #endregion

        #region Other methods

        /// <summary>
        /// Puts the caret in the manager name box once the window has loaded.
        /// </summary>
        private void ServerSetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.managersNameEdit.Focus();
        }

        /// <summary>
        /// update icons dependent on ui scale
        /// </summary>
        private void DpiAware()
        {
            // The DPI level string is placed before the file name, so each scale level resolves to
            // its own copy of the help icon under the 16x16 folder.
            var level = DPI.DpiAsPath(this);
            var resourcePath = "/Resources/Images/common/16x16/" + level + "help_white.png";
            this.PasswordInfoImage.Source = Resource.GetImageSourceFromResource("DorriNor", resourcePath);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the help topic that matches the page currently shown; each of the five pages
            // maps to its own feature.
            if (this._page == Page.Introduction)
            {
                ContextHelp.Show(ContextHelp.eFeature.OnBoardingInitial);
            }
            else if (this._page == Page.ServerSetup)
            {
                ContextHelp.Show(ContextHelp.eFeature.OnBoardingNewServer);
            }
            else if (this._page == Page.NewManager)
            {
                ContextHelp.Show(ContextHelp.eFeature.OnBoardingManager);
            }
            else if (this._page == Page.MasterKey)
            {
                ContextHelp.Show(ContextHelp.eFeature.OnBoardingMasterKey);
            }
            else if (this._page == Page.DriveSetup)
            {
                ContextHelp.Show(ContextHelp.eFeature.OnBoardingDriveSetup);
            }
        }

        private void PasswordEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // Re-evaluates the manager password on each key press, which enables or disables Next
            // through `PasswordChange`.
            this.PasswordChange(this.PasswordEdit, this.progressImage, this.passwordStrengthInfo);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // Next is routed by the current page, and each handler decides for itself whether to
            // move on.
            if (this._page == Page.Introduction)
            {
                this.HandleIntroductionNavigation(true);
            }
            else if (this._page == Page.ServerSetup)
            {
                this.HandleServerSelectionNavigation(true);
            }
            else if (this._page == Page.NewManager)
            {
                this.HandleManagerSetupNavigation(true);
            }
            else if (this._page == Page.MasterKey)
            {
                this.HandleMasterKeyNavigation(true);
            }
            else if (this._page == Page.DriveSetup)
            {
                this.HandleDiskSetupNavigation(true);
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // There is no introduction branch, so Back does nothing on the first page; the
            // handlers also disable Back whenever they return there.
            if (this._page == Page.NewManager)
            {
                this.HandleManagerSetupNavigation(false);
            }
            else if (this._page == Page.MasterKey)
            {
                this.HandleMasterKeyNavigation(false);
            }
            else if (this._page == Page.ServerSetup)
            {
                this.HandleServerSelectionNavigation(false);
            }
            else if (this._page == Page.DriveSetup)
            {
                this.HandleDiskSetupNavigation(false);
            }
        }

        private void ExistingDBPathButton_Click(object sender, RoutedEventArgs e)
        {
            // Both browse buttons share `DiscoverTheNetwork`.
            this.DiscoverTheNetwork();
        }

        private void ConnectToExistingCompanyCheck_Checked(object sender, RoutedEventArgs e)
        {
            // Shows or hides the existing-server path controls and relabels Next.
            this.ToggleShouldConnectToExisting();
        }

        private void OnManagerTabSelected(object sender, RoutedEventArgs e)
        {
            // Refreshes the strength display so it matches any password already typed when the
            // manager tab comes into view.
            this.PasswordChange(this.PasswordEdit, this.progressImage, this.passwordStrengthInfo);

            // Focus is requested from a pool thread after a 100 ms pause, then marshalled back
            // through the control's `Dispatcher`. WPF controls may only be touched on their own
            // thread, and the pause lets the tab switch be processed first.
            ThreadPool.QueueUserWorkItem(a =>
            {
                Thread.Sleep(100);
                this.managersNameEdit.Dispatcher.Invoke(() => { this.managersNameEdit.Focus(); });
            });

            // Marks the routed `Selected` event handled so it does not travel further up the tree.
            e.Handled = true;
        }

        private void OnMasterPasswordTabSelected(object sender, RoutedEventArgs e)
        {
        }

        private void MasterPasswordChange(
            TextBox textBox,
            Image progressImage,
            TextBlock passwordStrengthInfo)
        {
            // The optional live breach lookup runs first, then Next is enabled only when
            // `MasterKeyStrength` accepts the key. Unlike the user-password path, this call passes
            // no checkbox and passes true as its last argument.
            if (this.LiveBreachCheckbox.IsChecked == true)
            {
                Password.HaveIBeenPwned(textBox, progressImage, passwordStrengthInfo, null, true);
            }

            this.nextButton.IsEnabled = Password.MasterKeyStrength(textBox, progressImage, passwordStrengthInfo);
        }

        private void PasswordChange(
            PasswordBox textBox,
            Image progressImage,
            TextBlock passwordStrengthInfo)
        {
            // When live breach checking is on, `HaveIBeenPwned` is called with the checkbox itself
            // and false as its last argument, before the local strength rating.
            if (this.LiveBreachCheckbox.IsChecked == true)
            {
                Password.HaveIBeenPwned(textBox, progressImage, passwordStrengthInfo, this.LiveBreachCheckbox, false);
            }

            var passStrength = Password.PasswordStrength(textBox, progressImage, passwordStrengthInfo);
            // Next is enabled unless the rating is `Weak`, `Compromised` or `HibpMatch`. For
            // example, a `Medium` rating leaves Next enabled, while a breach match disables it.
            this.nextButton.IsEnabled = true;
            if (passStrength is PasswordUtils.ePasswordStrength.Weak or PasswordUtils.ePasswordStrength.Compromised or PasswordUtils.ePasswordStrength.HibpMatch)
            {
                this.nextButton.IsEnabled = false;
            }
        }

        private void OnServerTabSelected(object sender, RoutedEventArgs e)
        {
        }

        private void ExistingDBPathButton_Copy_Click(object sender, RoutedEventArgs e)
        {
            this.DiscoverTheNetwork();
        }

        private void RefreshMasterKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the master key with a newly generated AES key.
            this.masterPaswordBox.Text = this.CreateMasterKey();
        }

        private void HandleServerSelectionNavigation(bool nextButtonClicked)
        {
            if (nextButtonClicked)
            {
                // Next reads the server name from the server selection box.
                // `CanConnectToExistingServer(true)` then requires a reachable server that is not
                // already set up. On failure `ServerName` is cleared so a rejected name is not
                // kept.
                this.ServerName = this.existingDBPathEdit_Copy.Text;
                if (!string.IsNullOrEmpty(this.ServerName))
                {
                    if (this.CanConnectToExistingServer(true))
                    {
                        this._page = Page.NewManager;
                        this.ShowPage();

                        this.backButton.IsEnabled = true;
                        this.nextButton.Content = this.ResourceManager.GetString("Next");
                        this.backButton.Content = this.ResourceManager.GetString("Back");
                    }
                    else
                    {
                        this.ServerName = string.Empty;
                    }
                }
                else
                {
                    MessageBox.Show(
                        this.ResourceManager.GetString("EnterValidProjectFile"),
                        this.ResourceManager.GetString("Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            else
            {
                // Back returns to the introduction, where Back is disabled because no earlier page
                // exists.
                this._page = Page.Introduction;
                this.ShowPage();

                this.backButton.IsEnabled = false;
                this.nextButton.Content = this.ResourceManager.GetString("Next");
                this.backButton.Content = this.ResourceManager.GetString("Back");
            }
        }

        private void HandleIntroductionNavigation(bool nextButtonClicked)
        {
            if (nextButtonClicked)
            {
                // The "connect to existing" option takes the typed or browsed server name and
                // requires a server that is already set up (`newServer` is false).
                if (this.connectToExistingCompanyCheck.IsChecked == true)
                {
                    this.ServerName = this.existingDBPathEdit.Text;

                    if (this.CanConnectToExistingServer())
                    {
                        // `ConnectToExistingServer` registers the server locally. A false return
                        // is reported as the server already being part of a group, and the wizard
                        // stays open.
                        if (this.ConnectToExistingServer())
                        {
                            // The local client database is created before the dialog result is
                            // set, so the caller finds it in place once `ShowDialog` returns.
                            ClientDatabase.Instance.Create();

                            // Setting `DialogResult` on a modal window closes it; `CompanyType` is
                            // still assigned before the caller can read it, because `ShowDialog`
                            // returns only after this handler ends.
                            this.DialogResult = true;
                            this.CompanyType = TypeOfCompany.Existing;

                            this.Close();
                        }
                        else
                        {
                            MessageBox.Show(
                                this.ResourceManager.GetString("ServerAlreadyPartOfGroup"),
                                this.ResourceManager.GetString("Title"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    }
                }
                else if (this.setupNewProjectCheck.IsChecked == true)
                {
                    // A new project always targets this computer: the name comes from
                    // `Environment.MachineName`, not from the path box.
                    this.ServerName = Environment.MachineName;

                    if (!string.IsNullOrEmpty(this.ServerName))
                    {
                        // Passing true makes an already set-up server a failure, so a second
                        // project cannot be created over an existing one.
                        if (this.CanConnectToExistingServer(true))
                        {
                            this._page = Page.NewManager;
                            this.ShowPage();

                            this.backButton.IsEnabled = true;
                            this.nextButton.Content = this.ResourceManager.GetString("Next");
                            this.backButton.Content = this.ResourceManager.GetString("Back");

                            this.nextButton.IsEnabled = true;
                            this.backButton.IsEnabled = true;
                        }
                        else
                        {
                            this.ServerName = string.Empty;
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            this.ResourceManager.GetString("EnterValidProjectFile"),
                            this.ResourceManager.GetString("Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                else
                {
                    // Neither option is checked, so the user is asked to pick one and the page
                    // stays put.
                    MessageBox.Show(
                        this.ResourceManager.GetString("SelectAnOption"),
                        this.ResourceManager.GetString("Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }

        private void HandleManagerSetupNavigation(bool nextButtonClicked)
        {
            if (nextButtonClicked)
            {
                // Checks run in order: a non-empty name, then matching and valid passwords, then
                // email format, then one PIN check by email. The first failure stops the chain.
                if (this.managersNameEdit.Text == string.Empty)
                {
                    MessageBox.Show(
                        this.ResourceManager.GetString("EnterValidManagerName"),
                        this.ResourceManager.GetString("Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    this.managersNameEdit.Focus();
                }
                else if (Password.Validate(ref this.PasswordEdit, ref this.VerifyPasswordEdit))
                {
                    if (Email.IsValidEmail(this.emailAddress.Text))
                    {
                        if (!this.EmailAddressWasValidated)
                        {
                            // The PIN window is modal, and its two outcome flags are read only
                            // after it closes.
                            var emailWindow = new EmailPinValidationWindow { EmailAddress = this.emailAddress.Text, Owner = this };
                            emailWindow.ShowDialog();

                            // When the check cannot be done, the address is marked bypassed, which
                            // still lets the wizard advance.
                            if (emailWindow.CantDoCheck)
                            {
                                this.EmailAddressWasBypassed = true;
                            }

                            if (emailWindow.IsValid)
                            {
                                this.EmailAddressWasValidated = true;
                            }
                        }

                        // If the PIN window closed with neither flag set, nothing is shown and the
                        // page stays, so pressing Next again reopens the window.
                        if (this.EmailAddressWasValidated || this.EmailAddressWasBypassed)
                        {
                            this._page = Page.MasterKey;
                            this.ShowPage();

                            this.backButton.Content = this.ResourceManager.GetString("Back");
                            this.nextButton.Content = this.ResourceManager.GetString("Next");
                            this.backButton.IsEnabled = true;
                            this.nextButton.IsEnabled = true;
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            this.ResourceManager.GetString("PleaseEnterAValidEmail"),
                            this.ResourceManager.GetString("Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        this.emailAddress.Focus();
                    }
                }
            }
            else
            {
                // Back from the manager page returns to the introduction and re-enables Next,
                // which a weak password may have disabled.
                this._page = Page.Introduction;
                this.ShowPage();

                this.backButton.IsEnabled = false;
                this.nextButton.IsEnabled = true;

                this.nextButton.Content = this.ResourceManager.GetString("Next");
                this.backButton.Content = this.ResourceManager.GetString("Back");
            }
        }

        /// <summary>
        /// Grants the manager every permission the `AccessRight` type exposes here. `manager.Id` is
        /// read at call time, and `CreateArtifactsAndAccount` calls this after `AddUser`; the ref
        /// parameter is only read.
        /// </summary>
        private AccessRight CreateManagerAccess(ref User manager)
        {
            return new AccessRight
                   {
                       CanAddUsers = true,
                       CanEditUsers = true,
                       CanDeleteUsers = true,
                       CanChangeMasterKey = true,
                       CanChangeSettings = true,

                       CanExpireUserPassword = true,
                       CanLockUserAccount = true,
                       CanResetUserPassword = true,

                       CanEditFiles = true,
                       CanDownloadFiles = true,
                       CanAddFiles = true,
                       CanRemoveFiles = true,
                       CanDestroyFiles = true,

                       CanViewReports = true,

                       CanSendToCloud = true,
                       CanSendToDevice = true,

                       CanAddProjectFolder = true,
                       CanEditProjectFolder = true,
                       CanRemoveProjectFolder = true,

                       CanAddFolders = true,
                       CanViewFiles = true,
                       CanViewDeletedFilesAndFolders = true,

                       CanManageRepo = true,
                       CanManageDatabase = true,

                       UserId = manager.Id
                   };
        }

        private bool CreateServerRepo(ref IEvviTia proxy)
        {
            // The repository path is the selected drive's root name joined with the application
            // name. For example, a root of "D:\" gives "D:\" plus the application folder name.
            var diskInformation = this.DriveSelectionCombo.SelectedItem as DiskInformation;
            var requestStatus = proxy.SetWorkingDiskAndPath(
                diskInformation.DriveInfo.Name,
                Application.Context.Instance.ProgramInfo.ApplicationName);
            // Any status other than OK fails the step. `AccessDenied` gets its own message with
            // the path and server name; all other statuses share a generic one.
            if (requestStatus != RequestStatus.OK)
            {
                string text;

                if (requestStatus == RequestStatus.AccessDenied)
                {
                    text = string.Format(
                        this.ResourceManager.GetString("AccessDeniedWhenCrestingFolderOnServer"),
                        Path.Combine(diskInformation.DriveInfo.Name, Application.Context.Instance.ProgramInfo.ApplicationName),
                        this.ServerName);
                }
                else
                {
                    text = string.Format(
                        this.ResourceManager.GetString("CouldNotCreateRepoFolder"),
                        this.ResourceManager.GetString("Title"),
                        Path.Combine(diskInformation.DriveInfo.Name, Application.Context.Instance.ProgramInfo.ApplicationName),
                        this.ServerName);
                }

                MessageBox.Show(
                    text,
                    this.ResourceManager.GetString("Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the new project in this order: a local limited-access repository folder, the
        /// server database, the server repository folder, the client database, the local server
        /// entry, and finally, inside a progress dialog, the manager account, its rights, the
        /// system settings, logon and the initial project tree. It returns true only if the
        /// progress action got as far as saving the settings.
        /// </summary>
        private bool CreateArtifactsAndAccount()
        {
            var accountsHaveBeenSetup = false;

            // Fails before any server call if the local repository folder cannot be created with
            // limited access, so nothing has been made on the server yet.
            if (!DirectoryManager.CreateLimitedAccessDirectory(Application.Context.Instance.ProgramInfo.ClientRepositoryLocation))
            {
                MessageBox.Show(
                    string.Format(
                        this.ResourceManager.GetString("AccessDeniedCreatingLocalRepo"),
                        Application.Context.Instance.ProgramInfo.ClientRepositoryLocation),
                    this.ResourceManager.GetString("Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }

            // The channel factory is disposed by the `using` block. The proxy itself is closed
            // explicitly at the end of the try block, which is skipped on early returns and
            // exceptions.
            using (var serverChannelFactory = EvviTia.GetServerChannelFactory())
            {
                try
                {
                    var proxy = serverChannelFactory.CreateChannel();

                    var applicationContext = Application.Context.Instance;

                    // The server database is created first, then checked for existence, and
                    // everything after it depends on that check.
                    if (proxy.CreateServerDatabase() != RequestStatus.OK)
                    {
                        MessageBox.Show(
                            string.Format(
                                this.ResourceManager.GetString("AccessDeniedCreatingServerRepo"),
                                Application.Context.Instance.ProgramInfo.ServerName,
                                Application.Context.Instance.ProgramInfo.ClientRepositoryLocation),
                            this.ResourceManager.GetString("Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        return false;
                    }

                    var serverDatabaseExists = proxy.ServerDatabaseExists();
                    if (serverDatabaseExists)
                    {
                        // The proxy is passed by ref so the application context can read
                        // application info from the server before the repository folder is
                        // created.
                        Application.Context.Instance.SetApplicationInfo(ref proxy);

                        // If the repository folder cannot be created, the server database just
                        // made is deleted again so the server is not left half set up.
                        if (!this.CreateServerRepo(ref proxy))
                        {
                            proxy.DeleteServerDatabase();
                            return false;
                        }

                        ClientDatabase.Instance.Create();

                        var serverItems = new ServerItemManager();
                        // The name is written into the application context again before the server
                        // entry is added locally.
                        Application.Context.Instance.ProgramInfo.ServerName = this.ServerName;
                        serverItems.AddServerItem(this.ServerName);

                        // Manager record built from the wizard's fields: the manager role, a new
                        // GUID as `UID`, onboarding marked done, and the password change time
                        // stored as a UTC Windows file time.
                        var manager = new User
                                      {
                                          Name = this.managersNameEdit.Text,
                                          ShouldValidateEmail = false,
                                          ResetPassword = false,
                                          AccountLocked = false,
                                          Email = this.emailAddress.Text,
                                          UserRole = (int)User.EUserRoles.Manager,
                                          Password = this.PasswordEdit.Password,
                                          PasswordHint = this.LogonHintEdit.Text,
                                          MasterKey = this.masterPaswordBox.Text,
                                          UID = Guid.NewGuid().ToString(),
                                          OnBoarded = true,
                                          TemporaryPasswordIssued = false,
                                          ShowKeyRotationMessages = true,
                                          LastPasswordChangeTimestamp = DateTime.Now.ToFileTimeUtc()
                                      };

                        // These values are read from the controls before `ProgressDialog.Execute`,
                        // so the action works with plain strings rather than UI controls.
                        var masterKeyPlaintext = this.masterPaswordBox.Text;
                        var userPassword = this.PasswordEdit.Password;
                        var userName = this.managersNameEdit.Text;

                        ProgressDialog.Execute(
                            this,
                            string.Format(this.ResourceManager.GetString("ProgressStatusTextCreateProject"), this.ResourceManager.GetString("Title")),
                            () =>
                            {
                                ProgressDialog.Current.Report(this.ResourceManager.GetString("ProgressStatusTextCreateUser"));

                                // `AddUser` takes the user by ref, and `CreateManagerAccess` reads
                                // `manager.Id` afterwards.
                                var requestStatus = applicationContext.UserContext.AddUser(ref manager);
                                var accessRight = this.CreateManagerAccess(ref manager);

                                ProjectTreeController projectTreeController = new ProjectTreeController();

                                if (requestStatus == RequestStatus.OK)
                                {
                                    if (requestStatus == RequestStatus.OK)
                                    {
                                        proxy.AddUserAccessRight(accessRight, manager.Name);

                                        // Only a hash of the master key goes into the system
                                        // settings, computed by `SecurityContext.PasswordHash`;
                                        // new users have to validate their email address.
                                        var systemSettings = new SystemSettings
                                        {
                                            MasterKeyHash = SecurityContext.Instance.PasswordHash(masterKeyPlaintext),
                                            UsersShouldValidateEmailAddress = true,
                                            InactivityTimeout = 2,
                                        };

                                        proxy.AddOrUpdateManagerSettings(systemSettings);

                                        // Set before logon and project tree setup, so an exception
                                        // after this point still reaches the catch block, which
                                        // returns false.
                                        accountsHaveBeenSetup = true;

                                        // The manager is logged on before `InitialSetup`, so the
                                        // initial project tree is created in that session.
                                        applicationContext.UserContext.Logon(userName, new GVSecurity.Password(userPassword));

                                        ProgressDialog.Current.Report(this.ResourceManager.GetString("ProgressStatusTextCreateInitialProject"));

                                        projectTreeController.InitialSetup();
                                    }
                                    else
                                    {
                                        MessageBox.Show(
                                            this.ResourceManager.GetString("CouldNotCreateManager"),
                                            this.ResourceManager.GetString("Title"),
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Warning);
                                    }
                                }
                                else
                                {
                                    // A failed `AddUser` removes the server database again, and
                                    // the method returns false because `accountsHaveBeenSetup` was
                                    // never set.
                                    proxy.DeleteServerDatabase();
                                    MessageBox.Show(
                                        this.ResourceManager.GetString("CouldNotCreateManager"),
                                        this.ResourceManager.GetString("Title"),
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                                }
                            },
                            ProgressDialogSettings.WithSubLabel);
                    }
                    else
                    {
                        // Reached when the server reports no database right after creating one;
                        // the method then returns false.
                        MessageBox.Show(
                            string.Format(this.ResourceManager.GetString("NoAccessToPath") + " ", applicationContext.ProgramInfo.ApplicationDirName),
                            this.ResourceManager.GetString("Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }

                    ((ICommunicationObject)proxy).Close();
                }
                catch (Exception ex)
                {
                    // Cleanup uses a fresh channel because the first one may be faulted. A failure
                    // to delete the server database is swallowed so the local cleanup below still
                    // runs.
                    using (var cleanupChannelFactory = EvviTia.GetServerChannelFactory())
                    {
                        try
                        {
                            var proxy2 = cleanupChannelFactory.CreateChannel();
                            proxy2.DeleteServerDatabase();
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                    
                    // The local project file and client database are shredded with the fast
                    // method, so a later retry starts without partial local files.
                    FileShredder.DeleteFile(Application.Context.Instance.ProgramInfo.ProjectFilePath, FileShredder.ShredType.Fast);
                    FileShredder.DeleteFile(Application.Context.Instance.ProgramInfo.ClientDatabasePath, FileShredder.ShredType.Fast);

                    Logger.Instance.Log(ex);

                    return false;
                }
            }

            return accountsHaveBeenSetup;
        }

        private void HandleDiskSetupNavigation(bool nextButtonClicked)
        {
            // On this page Next is labelled Create. If creation fails, the wizard stays here so
            // the user can retry or go back.
            if (nextButtonClicked)
            {
                if (this.CreateArtifactsAndAccount())
                {
                    this.DialogResult = true;
                    this.CompanyType = TypeOfCompany.New;
                    this.Close();
                }
            }
            else
            {
                this._page = Page.MasterKey;
                this.ShowPage();

                this.nextButton.Content = this.ResourceManager.GetString("Next");
                this.backButton.Content = this.ResourceManager.GetString("Back");
            }
        }

        private void HandleMasterKeyNavigation(bool nextButtonClicked)
        {
            // Because the flag is set on entry, the check below is false and Next goes straight to
            // the drive page without showing `LicenseAgreeKeysWindow`.
            this.AcceptedMasterKeyAgreement = true;

            if (nextButtonClicked)
            {
                if (!this.AcceptedMasterKeyAgreement)
                {
                    var window = new LicenseAgreeKeysWindow
                                 {
                                     Owner = this,
                                     MasterKey = this.masterPaswordBox.Text,
                                     Email = this.emailAddress.Text,
                                     Username = this.managersNameEdit.Text,
                                     Server = this.ServerName
                                 };
                    window.ShowDialog();

                    this.AcceptedMasterKeyAgreement = window.Accepted;
                }

                if (this.AcceptedMasterKeyAgreement == true)
                {
                    // Next is relabelled Create because the drive page is the last step;
                    // `ShowPage` runs after the button text changes.
                    this._page = Page.DriveSetup;
                    this.nextButton.Content = this.ResourceManager.GetString("CreateLabel");
                    this.backButton.Content = this.ResourceManager.GetString("Back");

                    this.ShowPage();
                }
            }
            else
            {
                // Back goes to the manager page; the email flags keep their values, so the PIN
                // window is not shown again.
                this._page = Page.NewManager;
                this.ShowPage();

                this.nextButton.Content = this.ResourceManager.GetString("Next");
                this.backButton.Content = this.ResourceManager.GetString("Back");
            }
        }

        /// <summary>
        /// Checks that the named server answers and has the expected setup state. With `newServer`
        /// true, the server must not be set up yet; with false, it must be. For example, a
        /// reachable server that is not set up, checked with `newServer` false, shows "active but
        /// no database" and returns false. On success the drive page is rebuilt from the drives the
        /// server reported.
        /// </summary>
        private bool CanConnectToExistingServer(bool newServer = false)
        {
            var canConnect = true;
            var serverExistsOnSelectedComputer = false;

            if (string.IsNullOrEmpty(this.ServerName))
            {
                MessageBox.Show(
                    this.ResourceManager.GetString("EnterValidProjectFile"),
                    this.ResourceManager.GetString("Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            // `ServerName` goes into the application context before any channel is created.
            Application.Context.Instance.ProgramInfo.ServerName = this.ServerName;

            if (!DirectoryManager.CreateLimitedAccessDirectory(Application.Context.Instance.ProgramInfo.ClientRepositoryLocation))
            {
                MessageBox.Show(
                    string.Format(
                        this.ResourceManager.GetString("AccessDeniedCreatingLocalRepo"),
                        Application.Context.Instance.ProgramInfo.ClientRepositoryLocation),
                    this.ResourceManager.GetString("Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }

            // The connection work runs inside the progress dialog. Any exception is logged, and
            // the error message plus the `canConnect` reset are marshalled to the UI thread.
            ProgressDialog.Execute(
                this,
                this.ResourceManager.GetString("ConnectingToServer"),
                () =>
                    {
                        try
                        {
                            using (var channelFactory = EvviTia.GetServerChannelFactory())
                            {
                                var proxy = channelFactory.CreateChannel();

                                proxy.IsAlive();

                                // An empty or null reply from `IsAlive` is treated as a server
                                // that is not running; the exception goes to the catch block
                                // below.
                                if (string.IsNullOrEmpty(proxy.IsAlive()))
                                {
                                    throw new Exception("Server is not running");
                                }

                                serverExistsOnSelectedComputer = proxy.IsSetupOnThisServer();

                                this._availableDriveOnServer = new List<ServerDriveInfo>();
                                // The list is created first and passed by ref for the server call
                                // to fill.
                                proxy.GetAvailableDiskDrives(ref this._availableDriveOnServer);

                                ((ICommunicationObject)proxy).Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Log(ex);
                            this.Dispatcher.Invoke(
                                () =>
                                    {
                                        ServiceError.ShowMessage(this, ex.GetType().ToString());
                                        canConnect = false;
                                    });
                        }
                    });

            // After a failed connection `serverExistsOnSelectedComputer` stays false, so neither
            // message below shows and `canConnect` is already false. The non-short-circuit `&` on
            // two plain bools gives the same result as `&&`.
            if (newServer & serverExistsOnSelectedComputer)
            {
                MessageBox.Show(
                    string.Format(
                        this.ResourceManager.GetString("ServerAlreadyExistsOnTheSelectedComputer"),
                        this.ResourceManager.GetString("Title"),
                        this.ServerName),
                    this.ResourceManager.GetString("Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                canConnect = false;
            }
            else if (canConnect && !newServer && !serverExistsOnSelectedComputer)
            {
                MessageBox.Show(
                    string.Format(
                        this.ResourceManager.GetString("SelectedServerActiveButNoDatabase"),
                        this.ResourceManager.GetString("Title"),
                        this.ServerName),
                    this.ResourceManager.GetString("Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                canConnect = false;
            }

            // The drive chart and combo are rebuilt on every successful check, using the drives
            // just fetched.
            if (canConnect)
            {
                this.ConstructDriveTab();
            }

            return canConnect;
        }

        private bool ConnectToExistingServer()
        {
            // Takes the directory part of the path box text; for example, "C:\data\project.db"
            // gives "C:\data".
            SystemInfo.SystemInfo.Instance.DatabaseDirName = System.IO.Path.GetDirectoryName(this.existingDBPathEdit.Text);

            var serverItems = new ServerItemManager();
            // The result of `AddServerItem` is returned unchanged; the introduction handler treats
            // false as the server already being part of a group.
            return serverItems.AddServerItem(this.ServerName);
        }

        private void ShowPage()
        {
            // Relies on the `Page` value matching the tab's position.
            this.tabControl.SelectedIndex = (int)this._page;
        }

        private void ToggleShouldConnectToExisting()
        {
            // The null check covers the handler running while the window is still loading, before
            // this field is assigned.
            if (this.connectToExistingCompanyCheck != null)
            {
                // Shows the path box and browse button only when connecting to an existing server,
                // and labels Next "Connect" in that case.
                var boolValue = this.connectToExistingCompanyCheck.IsChecked.Value;
                var value = boolValue ? Visibility.Visible : Visibility.Collapsed;

                this.existingDBPathEdit.Visibility = value;
                this.existingDBPathButton.Visibility = value;

                if (boolValue)
                {
                    this.nextButton.Content = this.ResourceManager.GetString("Connect");
                }
                else
                {
                    this.nextButton.Content = this.ResourceManager.GetString("Next");
                }
            }
        }

        private void DiscoverTheNetwork()
        {
            // The network browser runs inside a progress dialog, and its result overwrites
            // `ServerName` even when it is empty.
            ProgressDialog.Execute(this, this.ResourceManager.GetString("DiscoveringNetwork"), () =>
            {
                this.ServerName = ComputerBrowser.GetComputerName(string.Format(this.ResourceManager.GetString("SelectYourServer"), this.ResourceManager.GetString("Title")));
            });

            // Only a non-empty result is copied into the existing-server path box; the server
            // selection page's box is not updated here.
            if (!string.IsNullOrEmpty(this.ServerName))
            {
                this.existingDBPathEdit.Text = this.ServerName;
                this.existingDBPathEdit.Focus();
            }
        }

        private string CreateMasterKey()
        {
            // Master keys are random AES keys from `SecurityContext`, used for both the initial
            // key and the refresh button.
            return SecurityContext.Instance.GenerateAESKey();
        }

        #endregion

        #region Drive Setup


        /// <summary>
        /// Chart members are public so bindings can reach them once `ConstructDriveTab` sets
        /// `DataContext` to this window.
        /// </summary>
        public SeriesCollection SeriesCollection { get; set; }

        public ObservableValue FreeDiskSpaceChartValue { get; set; }

        public ObservableValue UsedDiskSpaceChartValue { get; set; }

        private string ServerName { get; set; }

        /// <summary>
        /// Byte counts for the selected drive; they are zero until a drive is selected.
        /// </summary>
        private long FreeDiskSpace { get; set; }

        private long UsedDiskSpace { get; set; }

        private PieSeries UsedDiskSeries { get; set; }

        private PieSeries FreeDiskSeries { get; set; }

        /// <summary>
        /// True only while `ConstructDriveTab` builds the chart; it keeps the selection handler and
        /// the title update from running during that time.
        /// </summary>
        private bool StartingUp { get; set; }

        private double FreeDiskSpaceInGb { get; set; }

        private void DriveSelectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes while the drive tab is being built, because the chart
            // series may not exist yet.
            if (!this.StartingUp)
            {
                var selectedItem = this.DriveSelectionCombo.SelectedItem as DiskInformation;
                this.UpdateSelectedDrive(selectedItem);
            }
        }

        /// <summary>
        /// Lists only drives reporting `IsReady`, each labelled "volume label (name)", for example
        /// "Data (D:\)". At least one ready drive is required, because the first entry is selected
        /// by index.
        /// </summary>
        private void PopulateDriveInfo()
        {
            this._diskInformation.Clear();

            foreach (var diskInfo in this._availableDriveOnServer)
            {
                if (diskInfo.IsReady)
                {
                    this._diskInformation.Add(
                        new DiskInformation
                            {
                                Label = $"{diskInfo.VolumeLabel} ({diskInfo.Name})",
                                DriveInfo = diskInfo
                            });
                }
            }

            // ItemsSource is set and the first drive is selected in the combo, shown in the chart
            // and labels.
            this.DriveSelectionCombo.ItemsSource = this._diskInformation;

            DiskInformation preSelectedItem = this._diskInformation[0];
            // Assigning `SelectedItem` raises the selection handler, which already updates the
            // display; `UpdateSelectedDrive` is then called once more below.
            this.DriveSelectionCombo.SelectedItem = preSelectedItem;
            this.FreeDiskSpace = preSelectedItem.DriveInfo.TotalFreeSpace;
            this.UsedDiskSpace = preSelectedItem.DriveInfo.TotalSize - preSelectedItem.DriveInfo.TotalFreeSpace;

            this.UpdateSelectedDrive(preSelectedItem);
        }

        /// <summary>
        /// Formats a byte count with a binary (1024-based) unit. For example, 1536 gives log base
        /// 1024 of about 1.06, so place 1, then 1536 / 1024 = 1.5, giving "1.5KB". A value of
        /// 5368709120 gives place 3 and "5GB". The sign is restored after rounding to one decimal
        /// place.
        /// </summary>
        private static string BytesToString(long byteCount)
        {
            string[] suffix =
                {
                    "B",
                    "KB",
                    "MB",
                    "GB",
                    "TB",
                    "PB",
                    "EB"
                }; // Longs run out around EB

            if (byteCount == 0)
            {
                // Zero is handled apart because `Math.Log(0)` is negative infinity and could not
                // be turned into a unit index.
                return "0" + suffix[0];
            }

            var absoluteValue = Math.Abs(byteCount);

            var place = Convert.ToInt32(Math.Floor(Math.Log(absoluteValue, 1024)));

            var num = Math.Round(absoluteValue / Math.Pow(1024, place), 1);

            // The number is formatted with the current culture, so the decimal separator follows
            // the user's settings.
            return (Math.Sign(byteCount) * num) + suffix[place];
        }

        private void UpdateSelectedDrive(DiskInformation selectedDisk)
        {
            // Does nothing without a selection, which happens when the combo's items are replaced.
            if (selectedDisk == null) return;

            // Used space is total minus free, and free is then recomputed from it. For example,
            // 500 GB total with 120 GB free gives 380 GB used and 120 GB free.
            this.UsedDiskSpace = selectedDisk.DriveInfo.TotalSize - selectedDisk.DriveInfo.TotalFreeSpace;
            this.FreeDiskSpace = selectedDisk.DriveInfo.TotalSize - this.UsedDiskSpace;

            // Updating the observable values redraws the pie without rebuilding its series;
            // `ConstructDriveTab` must have created them first.
            this.UsedDiskSpaceChartValue.Value = this.UsedDiskSpace;
            this.FreeDiskSpaceChartValue.Value = this.FreeDiskSpace;

            var freeSpaceInGb = ByteSize.FromBytes(this.FreeDiskSpace);
            // This holds the drive's free space in gigabytes. The value is only stored here.
            this.FreeDiskSpaceInGb = freeSpaceInGb.GigaBytes;

            this.DriveSizeLabel.Content = string.Format(this.ResourceManager.GetString("DriveSize"), BytesToString(selectedDisk.DriveInfo.TotalSize));
            // The drive type is formatted through `System.IO.DriveType`, so the enum name appears
            // in the label.
            this.DriveTypeLabel.Content = string.Format(this.ResourceManager.GetString("DriveType"), (DriveType)selectedDisk.DriveInfo.DriveType);
            this.DriveFormatLabel.Content = string.Format(this.ResourceManager.GetString("DriveFormat"), selectedDisk.DriveInfo.DriveFormat);

            // 4gb
            var watermark = 4294967296;

            this.LowDiskSpaceWarningIcon.Visibility = this.FreeDiskSpace > watermark ? Visibility.Hidden : Visibility.Visible;
            this.LowDiskSpaceWarningLabel.Visibility = this.FreeDiskSpace > watermark ? Visibility.Hidden : Visibility.Visible;

            // Series titles are refreshed only outside construction, using the same unit
            // formatting as the labels.
            if (!this.StartingUp)
            {
                this.UsedDiskSeries.Title = string.Format(this.ResourceManager.GetString("DriveUsed"), BytesToString(this.UsedDiskSpace));
                this.FreeDiskSeries.Title = string.Format(this.ResourceManager.GetString("DriveFreeSpace"), BytesToString((long)this.FreeDiskSpaceChartValue.Value));
            }
        }

        /// <summary>
        /// Rebuilds the drive pie chart and then fills the drive combo. `StartingUp` shields the
        /// selection handler while the series are created. The chart values start from the current
        /// byte counts, which are zero on the first call. `DataContext` is set only after
        /// `SeriesCollection` exists, so bindings pick up the new collection.
        /// </summary>
        private void ConstructDriveTab()
        {
            this.StartingUp = true;

            this.FreeDiskSpaceChartValue = new ObservableValue(this.FreeDiskSpace);
            this.UsedDiskSpaceChartValue = new ObservableValue(this.UsedDiskSpace);

            this.UsedDiskSeries = new PieSeries
                                  {
                                      Title = "Used space -",
                                      Values = new ChartValues<ObservableValue> { this.UsedDiskSpaceChartValue },
                                      Width = 5,
                                      StrokeThickness = 0.1,
                                      DataLabels = false,
                                      Fill = new SolidColorBrush(Color.FromRgb(71, 142, 100))
                                  };

            this.FreeDiskSeries = new PieSeries
                                  {
                                      Title = "Free space -",
                                      Values = new ChartValues<ObservableValue> { this.FreeDiskSpaceChartValue },
                                      StrokeThickness = 0.1,
                                      DataLabels = false,
                                      Fill = new SolidColorBrush(Color.FromRgb(69, 170, 225))
                                  };

            this.SeriesCollection = new SeriesCollection { this.UsedDiskSeries, this.FreeDiskSeries };

            // Pointing `DataContext` at the window itself lets the markup bind to
            // `SeriesCollection` and the chart values.
            this.DataContext = this;

            // Both the element tooltip and the chart's data tooltip are cleared, so hovering over
            // a slice shows nothing.
            this.Chart.ToolTip = null;
            this.Chart.DataTooltip = null;

            this.Chart.ChartLegend.Background = new SolidColorBrush(Color.FromRgb(71, 142, 100));

            // Cleared before `PopulateDriveInfo`, so the selection it makes goes through the
            // normal update path and sets the series titles.
            this.StartingUp = false;

            this.PopulateDriveInfo();
        }
        #endregion

        private void MasterPaswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Key down and key up both re-run the master key check, so the display follows edits
            // while typing.
            this.MasterPasswordChange(
                    this.masterPaswordBox,
                    this.MasterKeyProgressImage,
                    this.MasterKeyPasswordStrengthInfo);
        }

        private void MasterPaswordBox_KeyUp(object sender, KeyEventArgs e)
        {
            this.MasterPasswordChange(
                    this.masterPaswordBox,
                    this.MasterKeyProgressImage,
                    this.MasterKeyPasswordStrengthInfo);
        }

        private void NewPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // Same generation as `CreateMasterKey`, followed by a strength check so the Next
            // button matches the new key.
            this.masterPaswordBox.Text = SecurityContext.Instance.GenerateAESKey();
            this.MasterPasswordChange(
                    this.masterPaswordBox,
                    this.MasterKeyProgressImage,
                    this.MasterKeyPasswordStrengthInfo);
        }

        private void LiveBreachCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // Turning the breach check on re-evaluates the manager password immediately; turning
            // it off leaves the current result showing.
            this.PasswordChange(
                this.PasswordEdit,
                this.progressImage,
                this.passwordStrengthInfo);
        }

        private void LiveBreachCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            // this method intentionally left blank
        }

        private void PasswordInfoImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the password help window modally, owned by this wizard.
            var window = new PasswordHelpWindow
            {
                Owner = this
            };

            window.ShowDialog();
        }
    }
}
