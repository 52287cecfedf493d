/*
 * Displays a modal error saying the server could not be reached, naming the configured server and
 * the given error type. ShowMessage builds the window, sets its owner and blocks until it closes.
 * The help button opens firewall and network help. The stop icon is loaded from a DPI-specific
 * image folder.
 */
using System.Windows;
using System.Windows.Controls;
using Application;
using DorriNor.Common;
using DorriNor.Help;
using EvviTia;

namespace DorriNor.MessageWindows
{
    /// <summary>
    /// Interaction logic for ServiceError.xaml
    /// </summary>
    public partial class ServiceError : Window
    {
        #region Properties

        public string ErrorType { get; set; }

        #endregion Properties

        #region Constructors

        public static void ShowMessage(Window parent, string errorType)
        {
            new ServiceError(errorType) {Owner = parent}.ShowDialog();
        }

        public ServiceError(string errorType)
        {
            ErrorType = errorType;
            InitializeComponent();

            // The resource string is a format string that receives the title, server name and
            // error type as arguments 0, 1 and 2.
            MessageBodyText.Text = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("CouldNotConnectToServerMessaage"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"), Context.Instance.ProgramInfo.ServerName, ErrorType);
            DpiAware();
        }

        #endregion Constructors

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            ContextHelp.Show(ContextHelp.eFeature.FirewallAndNetworks);
        }

        #region Utility Functions

        private void DpiAware()
        {
            string dpi = DPI.DpiAsPath(this);
            string path = "Resources/Images/common/32x32/" + dpi;
            // The DPI folder name sits between the 32x32 base path and the icon file name.
            InformationIcon.Source = Resource.GetImageSourceFromResource("DorriNor", path + "stop.png");
        }

        #endregion Utility Functions
    }
}
