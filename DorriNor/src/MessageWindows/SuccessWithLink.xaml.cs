/*
 * Shows a success message with a link that reveals a file in Windows Explorer. The constructor
 * supplies the title, message and file path. Clicking the link calls ExploreFile, and a warning
 * box appears when the file no longer exists.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace DorriNor.MessageWindows
{
    /// <summary>
    /// Interaction logic for SuccessWithLink.xaml
    /// </summary>
    public partial class SuccessWithLink : Window
    {
        #region Properties

        private string LinkUrl { get; set; }

        #endregion Properties

        #region Constructors

        public SuccessWithLink(string title, string message, string linkUrl)
        {
            InitializeComponent();
            LinkUrl = linkUrl;
            TitleLabel.Content = title;
            MessageBodyText.Text = message;
            Link.Text = ResourceStringManager.Instance.ResourceManager.GetString("ViewReportHere");
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ExploreFile(LinkUrl))
            {
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("CouldNotFindFileInLocation"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns false without starting anything when the file does not exist. Otherwise it
        /// resolves the path to an absolute one and starts Explorer with the /select switch so the
        /// file is highlighted.
        /// </summary>
        public bool ExploreFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            filePath = Path.GetFullPath(filePath);

            Process.Start("explorer.exe", string.Format("/select,\"{0}\"", filePath));

            return true;
        }

        #endregion Constructors

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Reactivates the owner before closing, so the caller must have set Owner before this
            // button is used.
            Owner.Activate();
            Close();
        }
    }
}
