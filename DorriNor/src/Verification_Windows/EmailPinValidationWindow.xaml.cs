/*
 * Verifies an email address by having the server send a code to it and then checking the code the
 * user types. The caller sets EmailAddress before the send button is used and reads IsValid after
 * the window closes. Sending stores the server's code in ServerPin, which the validate button
 * compares with the text box. Ticking the skip box makes the validate button close the window with
 * IsValid false and blocks sending.
 */
using System.ServiceModel;
using System.Windows;
using DorriNor.Controls.ProgressBars;
using DalmeTro;
using EvviTia;

namespace DorriNor.Verification_Windows
{
    /// <summary>
    /// Interaction logic for EmailPinValidationWindow.xaml
    /// </summary>
    public partial class EmailPinValidationWindow : Window
    {
        public bool IsValid { get; set; }
        public bool CantDoCheck { get; set; }
        /// <summary>
        /// Overwritten by each send, so only the code from the most recent email is accepted.
        /// </summary>
        public string ServerPin { get; set; }
        public string EmailAddress { get; set; }


        public EmailPinValidationWindow()
        {
            InitializeComponent();
            IsValid = false;
            CantDoCheck = false;
        }

        private void ValidateEmailButton_Click(object sender, RoutedEventArgs e)
        {
            if (CantDoCheck)
            {
                IsValid = false;
                Close();
                return;
            }
            // Exact, case-sensitive comparison of the typed text with the stored code.
            if (verificationCodeEdit.Text == ServerPin)
            {
                IsValid = true;
                // The window closes before the confirmation box appears. A wrong code instead
                // leaves the window open, so the user can try again.
                Close();
                MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("EmailAddressValidatedMessage"), EmailAddress),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
                return;
            }

            MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("EmailTokenInvalidMessage"),
                ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                MessageBoxImage.Hand);
        }

        /// <summary>
        /// Skip mode: the validate button becomes a skip button, and sending is disabled so no new
        /// code can be requested.
        /// </summary>
        private void CanDoCheck_Checked(object sender, RoutedEventArgs e)
        {
            validateEmailButton.Content = ResourceStringManager.Instance.ResourceManager.GetString("Skip");
            CantDoCheck = true;
            SendEmailButton.IsEnabled = false;
        }

        /// <summary>
        /// Restores normal mode; any code already received stays in ServerPin and can still be
        /// validated.
        /// </summary>
        private void CanDoCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            CantDoCheck = false;
            SendEmailButton.IsEnabled = true;
            validateEmailButton.Content = ResourceStringManager.Instance.ResourceManager.GetString("Validate");
        }

        private void SendEmailButton_Click(object sender, RoutedEventArgs e)
        {
            // The factory is disposed when the using block ends. The channel is created and closed
            // inside the work passed to ProgressDialog.Execute.
            using (ChannelFactory<IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
            {
                // Any exception that escapes ProgressDialog.Execute is swallowed here, leaving the
                // window open with no message.
                try
                {
                    ProgressDialog.Execute(this, ResourceStringManager.Instance.ResourceManager.GetString("ProgressStatusSendingEmail"), () =>
                    {
                        IEvviTia channel = channelFactory.CreateChannel();
                        string messageBody =
                            ResourceStringManager.Instance.ResourceManager.GetString("EmailVerificationEmailBody");
                        string subjectLine = string.Format(
                            ResourceStringManager.Instance.ResourceManager.GetString(
                                "EmailVerificationEmailSubject"),
                            ResourceStringManager.Instance.ResourceManager.GetString("Title"));
                        ServerPin = channel.CreateAndSendManagerEmailValidation(EmailAddress, subjectLine, messageBody);
                        ((ICommunicationObject)channel).Close();
                        // A null or empty result is reported as a sending failure for
                        // EmailAddress; any other result tells the user a code was sent.
                        if (string.IsNullOrEmpty(ServerPin))
                        {
                            MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("EmailTokenSendingErrorMessage"), EmailAddress),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                        }
                        else
                        {
                            MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("EmailTokenSentMessage"), EmailAddress),
                            ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
                        }
                    });
                }
                catch
                { }
            }
        }
    }
}
