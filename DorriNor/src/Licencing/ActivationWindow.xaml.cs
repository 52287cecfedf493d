/*
 * Runs the product activation dialog: the constructor picks a layout for one of three modes, the
 * user enters a product code, and the Activate button sends it to the server through a channel
 * from EvviTia. On success the window switches to a results layout showing the refreshed licence
 * claims, and the same button then closes the window. ActivationCompleted links those two roles of
 * the button. The mode set at construction also picks the icons, texts and help topic.
 */
using System;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using Application;
using DorriNor.Help;
using DorriNor.Common;
using DalmeTro;
using Utils;
using EvviTia;

namespace DorriNor.Licencing
{
    /// <summary>
    /// Interaction logic for ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// The caller chooses the mode at construction, and StartUp and HelpButton_Click branch on
        /// it; a value that neither handles gets an empty info text and no help topic.
        /// </summary>
        public enum Mode
        {
            New = 0,
            TrialExired = 1,
            NeedsReauth = 2,
        }

        private string ProductCode { get; set; }

        /// <summary>
        /// Set only after both the activation and the claim refresh succeed; while it is true, the
        /// Activate button closes the window instead of activating.
        /// </summary>
        private bool ActivationCompleted { get; set; }

        public Mode WindowMode { get; set; }

      /// <summary>
      /// InitializeComponent must run first because the later steps set named controls, and
      /// WindowMode must be set before DpiAware, which reads it to decide whether to load the
      /// expired icon.
      /// </summary>
      public ActivationWindow(Mode expiredMode)
      {
         InitializeComponent();

          WindowMode = expiredMode;

          DpiAware();

          StartUp();
      }

      private void DpiAware()
      {
          // The suffix from DPI picks a resolution-specific subfolder under the 32x32 image
          // folder, so each icon is loaded from that folder path plus its file name.
          string dirSuffix = DPI.DpiAsPath(this);

          string dir = "Resources/Images/common/32x32/" + dirSuffix;

          ActivationIcon.Source = Resource.GetImageSourceFromResource("DorriNor", dir + "ok.png");

          if (WindowMode == Mode.TrialExired)
              ExpiredIcon.Source = Resource.GetImageSourceFromResource("DorriNor", dir + "exclamation.png");
          
      }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // After a completed activation the button reads "Done", set in ShowActivationStatus,
            // so a click only closes the window.
            if (ActivationCompleted)
            {
                Close();
                return;
            }

        ProductCode = ProductKeyEdit.Text;

        // An empty key box shows a warning and returns focus to it without contacting the server;
        // text made only of spaces passes this check and is sent as it is.
        if(string.IsNullOrEmpty(ProductCode))
         {
                 MessageBox.Show(
                    ResourceStringManager.Instance.ResourceManager.GetString("EnterActivationCodeError"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                    MessageBoxImage.Warning);

            ProductKeyEdit.Focus();

            return;
         }

            AttemptActivation();
        }

        private void AttemptActivation()
        {
            try
            {
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    var serverProxy = channelFactory.CreateChannel();

                    string message;

                    // The server reports failure through the returned status and an out message,
                    // which the else branch shows to the user.
                    if (serverProxy.ActivateServer(ProductCode, out message) == DataControllers.RequestStatus.OK)
                    {
                        // The layout switches to the success view before the claims are refreshed,
                        // so the view changes even if the refresh then fails.
                        ShowActivationStatus();

                        var reult = Context.Instance.RefreshLicenceClaims(ref serverProxy);

                        // If the refresh fails, ActivationCompleted stays false and only the error
                        // is shown, so the next button click runs the activation again instead of
                        // closing.
                        if (reult == DataControllers.RequestStatus.OK)
                        {
                            ShowClaims();

                            ActivationCompleted = true;

                          serverProxy.AddUserHistoryEvent(new DataObjects.Model.UserHistory()
                                                              {
                                                                  EventType =
                                                                      DataObjects.Model.UserHistory.UserHistoryEventType
                                                                                                   .SoftwareActivated,
                                                                  UserId = Context.Instance.UserContext.User.Id,
                                                                  User = String.Empty,
                                                                  ClientComputer = Environment.MachineName
                                                              });
                        }
                        else
                        {
                            LicenceErrorMessage.ShowError(reult);
                        }
                    }
                    else
                    {
                        serverProxy.ActivateServer(ProductCode, out message);

                        MessageBox.Show(message,
                            ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }

                    ((IClientChannel)serverProxy).Close();
                }
            }
            catch (Exception e)
            {
                // Any exception from the channel or the calls above is only logged; the user sees
                // no message and the window keeps its current layout.
                Logger.Instance.Log(e);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        /// <summary>
        /// Turns the entry layout into the results layout: it hides the key box, info text, Cancel,
        /// Buy Now and title controls, shows the licence panels and success text, and relabels
        /// Activate as Done.
        /// </summary>
        private void ShowActivationStatus()
        {
            Height = 346;

            LicenceInformationPanel.Visibility = Visibility.Visible;

            LicenceInformationPanel2.Visibility = Visibility.Visible;


          ActivationIcon.Visibility = Visibility.Visible;

            SuccessBorder.Visibility = Visibility.Visible;

            CancelButton.Visibility = Visibility.Hidden;

            ActivateButton.Content = ResourceStringManager.Instance.ResourceManager.GetString("Done"); // "Done";


            ProductKeyEdit.Visibility = Visibility.Hidden;

            SuccessLabel.Visibility = Visibility.Visible;

            ClaimDetailsLabel.Visibility = Visibility.Visible;

            ActivationInfoText.Visibility = Visibility.Hidden;

            SuccessLabel.Text = string.Format(
                ResourceStringManager.Instance.ResourceManager.GetString("ActivationSuccessMessage"),
                ResourceStringManager.Instance.ResourceManager.GetString("Title"));

            ExpiredIcon.Visibility = Visibility.Hidden;

            WindowTitleLabel.Visibility = Visibility.Hidden;

            BuyNowButton.Visibility = Visibility.Hidden;
        }


      /// <summary>
      /// Puts every control into the entry state first, then applies the title, message and layout
      /// for the mode, so each branch only changes what differs from that state.
      /// </summary>
      private void StartUp()
      {
        ActivationCompleted = false;

         ProductKeyEdit.Visibility = Visibility.Visible;

         ActivationInfoText.Visibility = Visibility.Visible;


         LicenceInformationPanel.Visibility = Visibility.Hidden;
         LicenceInformationPanel2.Visibility = Visibility.Hidden;

         SuccessBorder.Visibility = Visibility.Hidden;

         ActivationIcon.Visibility = Visibility.Hidden;
         SuccessLabel.Visibility = Visibility.Hidden;

         ClaimDetailsLabel.Visibility = Visibility.Hidden;

         ActivateButton.Content = ResourceStringManager.Instance.ResourceManager.GetString("ActivateLabel"); //"Activate";

         ExpiredIcon.Visibility = Visibility.Hidden;

         string message = string.Empty;

         // The New message takes the days left on the trial as its first argument and the product
         // title as its second, both read from the shared Context.
         if (WindowMode == Mode.New)
         {
             message = string.Format(
              ResourceStringManager.Instance.ResourceManager.GetString("ActivationInfoText"),
              Context.Instance.LicenceClaim.NumberOfDaysRemainingOnTrial,
              ResourceStringManager.Instance.ResourceManager.GetString("Title"));

             WindowTitleLabel.Content = string.Format(
                     ResourceStringManager.Instance.ResourceManager.GetString("Activate"),
                     ResourceStringManager.Instance.ResourceManager.GetString("Title"));
         }

            else if (WindowMode == Mode.TrialExired)
            {
                // The expired layout also renames Cancel to Close and shows the exclamation icon
                // that DpiAware loaded.
                message = string.Format(
                 ResourceStringManager.Instance.ResourceManager.GetString("TrialExpiredMessage"),
                 ResourceStringManager.Instance.ResourceManager.GetString("Title"));

                WindowTitleLabel.Content = ResourceStringManager.Instance.ResourceManager.GetString("YourTrialHasExpired");
                CancelButton.Content = ResourceStringManager.Instance.ResourceManager.GetString("Close");

                ExpiredIcon.Visibility = Visibility.Visible;
            }


            else if (WindowMode == Mode.NeedsReauth)
            {
                // Reauthorisation hides Buy Now and uses a taller window and info box, with the
                // key box moved down below the longer text.
                WindowTitleLabel.Content = ResourceStringManager.Instance.ResourceManager.GetString("ReauthorisationRequired");

                message = string.Format(
                 ResourceStringManager.Instance.ResourceManager.GetString("LicenceReAuthRequiredInfo"),
                 ResourceStringManager.Instance.ResourceManager.GetString("Title"));

                BuyNowButton.Visibility = Visibility.Hidden;

                ExpiredIcon.Visibility = Visibility.Visible;

                Height = 382;

                ActivationInfoText.Height = 115;

                
                ProductKeyEdit.Margin = new Thickness(40,210,0,0);
                
            }


         StringUtils.FormatAndAddStringToControl(ref ActivationInfoText, message);
      }

        /// <summary>
        /// Fills the results panels from the licence claim held in the shared Context, which
        /// AttemptActivation has just refreshed; each label is a resource template formatted with
        /// one claim value.
        /// </summary>
        private void ShowClaims()
        {
            var rm = ResourceStringManager.Instance.ResourceManager;

            var claim = Context.Instance.LicenceClaim;

            CompanyNameLabel.Content = string.Format(rm.GetString("LicencedTo"), claim.CompanyName);

            CustomeNameLabel.Content = string.Format(rm.GetString("ClaimCustomerName"), claim.CustomerName);

            CustomerEmailLabel.Content = string.Format(rm.GetString("LicencedForUsersLabel"), claim.NumberOfEntitledUsers);

            EditionLabel.Content = string.Format("{0} {1}: {2}", rm.GetString("Title"), rm.GetString("Edition"), claim.LicencedEdition.ToLabel());

            NumberOfUsersLabel.Content = string.Format(rm.GetString("ClaimNumberOfUsers"), claim.NumberOfEntitledUsers);

            NumberOfServersLabel.Content = string.Format(rm.GetString("ClaimNumberOfServers"), claim.NumberOfEntitledServers);

        }

        private void BuyNowButton_Click(object sender, RoutedEventArgs e)
        {
           // Process.Start hands the link to the shell, which opens it with the default handler.
           System.Diagnostics.Process.Start(Context.Instance.ProgramInfo.BuyNowLink);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
          switch (WindowMode)
          {
              // New and TrialExired share the activation help topic, while NeedsReauth has its
              // own.
              case Mode.New:
              case Mode.TrialExired:
                  ContextHelp.Show(ContextHelp.eFeature.ActivatingProduct);
                  break;

              case Mode.NeedsReauth:
                  ContextHelp.Show(ContextHelp.eFeature.ReauthoriseProduct);
                  break;
          }
        }
    }
}
