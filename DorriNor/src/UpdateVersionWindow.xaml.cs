/*
 * Shows the current licence details and lets the user upgrade the server to a new product key. On
 * construction it fills the labels, asks the server for the current product code and active user
 * count, then renders the licence claim held in the application context. That order matters
 * because the user-count label reads NumberOfActiveUsers. The update button validates the key and
 * asks the server to upgrade; on success the claim is refreshed, the window switches to a success
 * layout and, if active users exceed the entitlement, a UserEntitlementExceededWindow opens
 * modally. After a failed upgrade, the previously known product code is activated again if the
 * server no longer reports it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.ServiceModel;
using DalmeTro;
using Ookii.Dialogs.Wpf;
using DataControllers;
using EvviTia;
using Utils;
using Logger = Utils.Logger;
using MessageBox = System.Windows.MessageBox;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for UpdateVersionWindow.xaml
    /// </summary>
    public partial class UpdateVersionWindow : Window
    {
        /// <summary>
        /// Product code last reported by the server or last applied successfully; it stays null if
        /// the server call in GetCurrentProductCode fails, and then Validate's duplicate check
        /// never matches.
        /// </summary>
        private string CurrentProductCode { get; set; }
        /// <summary>
        /// Key typed by the user, captured by Validate and sent to the server by AttemptActivation.
        /// </summary>
        private string NewProductCode { get; set; }
        private global::Licencing.Claim CurrentClaim { get; set; }
        /// <summary>
        /// Filled from the server in GetCurrentProductCode and compared with the claim's entitled
        /// user count, both to colour the label and to decide whether the entitlement dialog opens;
        /// it stays 0 if that call fails.
        /// </summary>
        private int NumberOfActiveUsers { get; set; }

        public UpdateVersionWindow()
        {
            InitializeComponent();
            SetLabels();
            // Must run before SetCurrentLicenceClaims, which shows NumberOfActiveUsers in the
            // user-count label.
            GetCurrentProductCode();
            SetCurrentLicenceClaims();
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate shows its own warning and refocuses the key box, so a false result simply
            // ends the click.
            if (Validate())
            {
                AttemptActivation();
            }
        }

        private void BuyNowButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the purchase link from the program info to Process.Start, which opens it with
            // the system's default handler.
            System.Diagnostics.Process.Start(Application.Context.Instance.ProgramInfo.BuyNowLink);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            Help.ContextHelp.Show(Help.ContextHelp.eFeature.UpgradingProduct);
        }
       
        private void SetLabels()
        {
            // Both resource strings are format strings whose placeholder receives the product
            // title.
            CurrentInfoLabel.Content = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("CurrentLicenceSetailsLabel"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
            UpgradeInfoText.Text     = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("UpgradeLicenceInfoLabel"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
        }


        private bool Validate()
        {
            var valid = false;
            // The text is taken as typed, without trimming, so a key of only spaces is not treated
            // as empty and is compared literally.
            NewProductCode = ProductKeyEdit.Text;
            if (string.IsNullOrEmpty(NewProductCode))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("EnterActivationCodeError"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                ProductKeyEdit.Focus();
            }
            else if (NewProductCode == CurrentProductCode)
            {
                // The string == operator is ordinal and case-sensitive, so a key that differs from
                // the current one only in letter case passes.
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("DuplicateActivationCodeError"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                ProductKeyEdit.Focus();
            }
            else
            {
                valid = true;
            }
            return valid;
        }

        private void SetCurrentLicenceClaims()
        {
            // Reads the claim held in the application context rather than querying the server, so
            // after an upgrade it shows what RefreshLicenceClaims stored there.
            CurrentClaim            = Application.Context.Instance.LicenceClaim;
            var resourceManager     = ResourceStringManager.Instance.ResourceManager;

            LicencedToLabel.Content = string.Format(resourceManager.GetString("LicencedTo"), CurrentClaim.CompanyName);
            // The format receives entitled users first, then active users, for example 10 entitled
            // and 12 active.
            NumberOfUsersLabel.Content  = string.Format(resourceManager.GetString("LicencedForUsers"), CurrentClaim.NumberOfEntitledUsers, NumberOfActiveUsers);
            NumberOfServersLabel.Content  = string.Format(resourceManager.GetString("LicencedForServers"), CurrentClaim.NumberOfEntitledServers);

            EditionLAbel.Content = $"{resourceManager.GetString("Title")} {CurrentClaim.LicencedEdition.ToLabel()} edition ({(CurrentClaim.IsTrialMode ? resourceManager.GetString("Trial") : resourceManager.GetString("Licenced"))})";
            // The over-entitlement check is strict: 10 active on 10 entitled keeps the normal
            // colour, while 11 switches to the other one.
            if(NumberOfActiveUsers>Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers)
                NumberOfUsersLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E82148"));  
            else
                NumberOfUsersLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B4B58"));
        }

        private void GetCurrentProductCode()
        {
            try
            {
                using (var httpChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var httpChannel = httpChannelFactory.CreateChannel();
                    var productCode = string.Empty;
                    // The code comes back through the ref argument, and the returned status
                    // decides whether it is kept.
                    var status = httpChannel.GetLicenceProductCode(ref productCode);
                    if (status == RequestStatus.OK)
                    {
                        CurrentProductCode = productCode;
                    }
                    else
                    {
                        // On a non-OK status the error is shown, but the method still goes on to
                        // read the user count.
                        Licencing.LicenceErrorMessage.ShowError(status);
                    }
                    NumberOfActiveUsers = httpChannel.GetNumberofUsers(false);
                    ((IClientChannel)httpChannel).Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unreachable server, is logged and swallowed, leaving
                // the earlier property values in place.
                Logger.Instance.Log(ex);
            }
        }


        /// <summary>
        /// Opens the deactivation dialog modally. Once it returns, re-reads the product code and
        /// user count and redraws the licence labels so they reflect any users deactivated there.
        /// </summary>
        private void CheckLicenceEntitlement()
        {
            var dialog = new UserEntitlementExceededWindow
            {
                Owner = this
            };
            dialog.ShowDialog();

            GetCurrentProductCode();
            SetCurrentLicenceClaims();
        }

        private void AttemptActivation()
        {
            try
            {
                using (var httpChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var httpChannel = httpChannelFactory.CreateChannel();
                    var error = string.Empty;
                    // UpgradeServer returns failure text through error, which the else branch
                    // shows.
                    if (httpChannel.UpgradeServer(NewProductCode, out error) == RequestStatus.OK)
                    {
                        // The refresh takes the channel by ref and updates the claim in the
                        // application context, which the following calls read.
                        var status = Application.Context.Instance.RefreshLicenceClaims(ref httpChannel);
                        if (status == RequestStatus.OK)
                        {
                            // Runs before UpdateInfoToSuccess, so the label colour set in that
                            // method overrides the one set here.
                            SetCurrentLicenceClaims();
                            // Updating CurrentProductCode makes a second entry of the same key a
                            // duplicate in Validate.
                            CurrentProductCode = NewProductCode;
                            UpdateInfoToSuccess();

                    
                           // The history event is recorded only after a successful refresh, and
                           // its result is not checked.
                           httpChannel.AddUserHistoryEvent(new DataObjects.Model.UserHistory()
                           {
                               EventType = DataObjects.Model.UserHistory.UserHistoryEventType.SoftwareUpgraded,
                               UserId = Application.Context.Instance.UserContext.User.Id,
                               User = string.Empty,
                               ClientComputer = Environment.MachineName
                           });
                        }
                        else
                        {
                            Licencing.LicenceErrorMessage.ShowError(status);
                        }
                    }
                    else
                    {
                        MessageBox.Show(error, ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        ProductKeyEdit.Focus();
                        // After a failed upgrade, asks the server which product code it now holds,
                        // so the last known code can be activated again if needed.
                        var existingProductCode = string.Empty;
                        var status = httpChannel.GetLicenceProductCode(ref existingProductCode);
                        if (status == RequestStatus.OK)
                        {
                            // For example, if the server returns an empty code, ActivateServer is
                            // called with CurrentProductCode; if it returns that same code,
                            // nothing more happens.
                            if (string.IsNullOrEmpty(existingProductCode) || existingProductCode != CurrentProductCode)
                            {
                                var errorValue = string.Empty;
                                status = httpChannel.ActivateServer(CurrentProductCode, out errorValue);
                                if (status != RequestStatus.OK)
                                {
                                    MessageBox.Show(errorValue, ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                            }
                        }
                        else
                        {
                            Licencing.LicenceErrorMessage.ShowError(status);
                        }
                    }
                    ((IClientChannel)httpChannel).Close();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any of the server calls above are logged and not rethrown, so
                // the window stays open in its previous state.
                Logger.Instance.Log(ex);
            }
        }

        /// <summary>
        /// Switches the window to its post-upgrade layout, first checking whether the new claim
        /// still covers the active users.
        /// </summary>
        private void UpdateInfoToSuccess()
        {
            // Uses the same strict comparison as SetCurrentLicenceClaims. When the limit is
            // exceeded, the modal dialog opens and blocks until it closes, so the layout below
            // changes only afterwards.
            if (NumberOfActiveUsers > Application.Context.Instance.LicenceClaim.NumberOfEntitledUsers)
            {
                NumberOfUsersLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E82148"));
                CheckLicenceEntitlement();
            }
            else
            {
                NumberOfUsersLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D4D7D8"));
            }

            // Hides the key entry and purchase controls, so the upgrade is no longer offered in
            // this window.
            UpdateButton.Visibility               = Visibility.Collapsed;
            BuyNowButton.Visibility               = Visibility.Collapsed;
            UpgradeInfoText.Visibility            = Visibility.Collapsed;
            ProductKeyEdit.Visibility             = Visibility.Collapsed;
            InformationIcon.Visibility            = Visibility.Visible;
            TitleLabel.Content                    = ResourceStringManager.Instance.ResourceManager.GetString("Success");
            CancelButton.Content                  = ResourceStringManager.Instance.ResourceManager.GetString("Close");
            CurrentInfoLabel.Content              = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("NewLicenceDetailsLabel"), ResourceStringManager.Instance.ResourceManager.GetString("Title"));
            this.Height                           = 362;
        }
    }
}
