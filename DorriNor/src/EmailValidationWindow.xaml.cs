/*
 * Shows a modal dialog that asks a user to confirm an email address by typing a code. The user is
 * either passed in directly or looked up from a name and password through the shared context. One
 * button asks the remote service, on a background worker, to mail a code. Another button sends the
 * typed code to the same service; on success it clears the user's validation flag, saves the user
 * and closes with DialogResult true. Busy is raised only while the mail is being sent, and until
 * then every button click and every attempt to close the window is refused.
 */
using Application;
using DataObjects.Model;
using DalmeTro;
using EvviTia;
using GVSecurity;
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for EmailValidationWindow.xaml
    /// </summary>
    public partial class EmailValidationWindow : Window
    {
        #region Constructors

        /// <summary>
        /// GetUser has to run first, because the header text reads User.Email.
        /// </summary>
        public EmailValidationWindow( string username, Password password )
        {
            InitializeComponent();

            GetUser( username, password );

            // The header resource is formatted with the user's email as the first argument and the
            // application title as the second.
            headerLabel1.Text = string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "EmailVerificationHeaderLabel" ), User.Email, ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) );

            this.Busy = false;
        }

        /// <summary>
        /// Takes a user object that is already loaded and builds the same header without a lookup.
        /// </summary>
        public EmailValidationWindow(User user)
        {
            InitializeComponent();

            this.User = user;

            headerLabel1.Text = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("EmailVerificationHeaderLabel"), User.Email, ResourceStringManager.Instance.ResourceManager.GetString("Title"));

            this.Busy = false;
        }
        #endregion

        #region Properties

        private User User
        {
            get;
            set;
        }

        private bool Busy
        {
            get;
            set;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Whatever the context writes to the out parameter, including null, becomes the window's
        /// user.
        /// </summary>
        private void GetUser( string username, Password password )
        {
            User user = null;
            Context.Instance.UserContext.GetUser( username, password, out user );
            User = user;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Runs entirely on the UI thread, so the window waits for the whole service round trip.
        /// Only a VALID status closes the dialog. EXPIRED, USED and any other status show a warning
        /// and leave the window open, so the user can request a new code or retype this one.
        /// </summary>
        private void ValidateEmailButton_Click( object sender, RoutedEventArgs e )
        {
            if( Busy )
                return;

            string token = verificationCodeEdit.Text;

            try
            {
                using( ChannelFactory<IEvviTia> factory = EvviTia.EvviTia.GetServerChannelFactory( "00:01:00", "00:01:00" ) )
                {
                    IEvviTia proxy = factory.CreateChannel();

                    GVSecurity.Tokens.TokenValidationStatus status = proxy.ValidateUsersEmail( User, token );

                    if( status == GVSecurity.Tokens.TokenValidationStatus.VALID )
                    {
                        MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "EmailAddressValidatedMessage" ), User.Email ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), MessageBoxButton.OK, MessageBoxImage.Information );
                        // The flag is cleared locally before UpdateUser sends the user, so the
                        // record that gets saved no longer asks for validation.
                        User.ShouldValidateEmail = false;

                        // The second argument is the name of the user signed in to the context,
                        // which may not be the user being verified; at logon nobody is signed in
                        // yet.
                        proxy.UpdateUser( User, Context.Instance.UserContext.CurrentUserName() );

                        // Setting DialogResult requires that the window was opened with
                        // ShowDialog; that caller then reads true.
                        this.DialogResult = true;
                        this.Close();
                    }
                    else if( status == GVSecurity.Tokens.TokenValidationStatus.EXPIRED )
                        MessageBox.Show( ResourceStringManager.Instance.ResourceManager.GetString( "EmailTokenHasExpiredMessage" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), MessageBoxButton.OK, MessageBoxImage.Warning );
                    else if( status == GVSecurity.Tokens.TokenValidationStatus.USED )
                        MessageBox.Show( ResourceStringManager.Instance.ResourceManager.GetString( "EmailTokenUsedMessage" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), MessageBoxButton.OK, MessageBoxImage.Warning );
                    else
                        MessageBox.Show( ResourceStringManager.Instance.ResourceManager.GetString( "EmailTokenInvalidMessage" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), MessageBoxButton.OK, MessageBoxImage.Warning );

                    ( (IClientChannel)proxy ).Close();
                }
            }
            catch( Exception ex )
            {
                // Any failure is logged and replaced by GhostServiceException, so the caller never
                // sees the original exception type. This includes a failing UpdateUser after the
                // success message has already been shown.
                Utils.Logger.Instance.Log( ex, true, Utils.Logger.Level.Error );
                throw new DalmeTro.GhostServiceException();
            }
        }

        /// <summary>
        /// Sends the verification mail off the UI thread. Busy is raised before the worker starts
        /// and lowered only in the completion handler, so the other buttons and closing are refused
        /// in between.
        /// </summary>
        private void sendEmailButton_Click( object sender, RoutedEventArgs e )
        {
            if( Busy )
                return;

            BackgroundWorker busyBw = new BackgroundWorker();
            bool emailWasSent = false;
            busyBw.WorkerReportsProgress = true;
            progressBar.Visibility = Visibility.Visible;
            this.Busy = true;

            // Runs on a thread-pool thread and only sets the captured emailWasSent flag. It
            // touches no controls, because WPF controls may only be used from the thread that owns
            // them.
            busyBw.DoWork += new DoWorkEventHandler( (ds, e1) =>
            {
                try
                {
                    using( ChannelFactory<IEvviTia> factory = EvviTia.EvviTia.GetServerChannelFactory( "00:01:00", "00:01:00" ) )
                    {
                        IEvviTia proxy = factory.CreateChannel();

                        string emailBody = ResourceStringManager.Instance.ResourceManager.GetString( "EmailVerificationEmailBody" );
                        string emailSubject = string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "EmailVerificationEmailSubject" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) );

                        if( proxy.SendUserEmailVerification( User, emailSubject, emailBody ) )
                            emailWasSent = true;

                        ( (IClientChannel)proxy ).Close();
                    }
                }
                catch( Exception ex )
                {
                    Utils.Logger.Instance.Log( ex, true, Utils.Logger.Level.Error );
                    // BackgroundWorker catches this exception and passes it to RunWorkerCompleted
                    // as Error. The completion handler does not read Error, so a failed call ends
                    // exactly like a false result and shows the sending-error message.
                    throw new DalmeTro.GhostServiceException();
                }
            } );

            // In WPF this is raised back on the UI thread, so it can hide the progress bar and
            // show message boxes. On success, focus moves to the code box so the mailed code can
            // be typed straight away.
            busyBw.RunWorkerCompleted += new RunWorkerCompletedEventHandler( (s2, e2) =>
            {
                progressBar.Visibility = Visibility.Hidden;
                this.Busy = false;

                if( emailWasSent )
                {
                    MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "EmailTokenSentMessage" ), User.Email ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), MessageBoxButton.OK, MessageBoxImage.Information );
                    verificationCodeEdit.Focus();
                }
                else
                    MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "EmailTokenSendingErrorMessage" ), User.Email ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), MessageBoxButton.OK, MessageBoxImage.Error );
            } );

            busyBw.RunWorkerAsync();
        }

        /// <summary>
        /// Cancel button: ignored while a mail is being sent, otherwise closes the dialog with
        /// DialogResult false.
        /// </summary>
        private void button_Click( object sender, RoutedEventArgs e )
        {
            if( Busy )
                return;

            this.DialogResult = false;
            this.Close();
        }
        #endregion

        /// <summary>
        /// Cancels every close request, including the title bar's close button, while the send
        /// worker is running.
        /// </summary>
        private void Window_Closing( object sender, CancelEventArgs e )
        {
            if( Busy )
                e.Cancel = true;
        }
    }
}
