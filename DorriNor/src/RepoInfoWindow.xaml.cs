using System.Resources;
using System.Windows;
using System.Windows.Media;
using DataObjects;
using DataObjects.Model;
using Utils;
using ByteSizeLib;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for RepoInfoWindow.xaml
    /// </summary>
    public partial class RepoInfoWindow : Window
    {
        /// <summary>
        /// Free disk space below which the available space is highlighted.
        /// </summary>
        private const long OneGBInBytes = 1073741824L;

        /// <summary>
        /// The colour used to highlight low free disk space.
        /// </summary>
        private const string RedColourHex = "#E82148";

        /// <summary>
        /// Gets or sets the repo information.
        /// </summary>
        public RepoInformation RepoInformation { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RepoInfoWindow" /> class.
        /// </summary>
        /// <param name="repoInformation">The repo information to show.</param>
        public RepoInfoWindow(RepoInformation repoInformation)
        {
            InitializeComponent();
            RepoInformation = repoInformation;
            PopulateDetails();
        }

        /// <summary>
        /// Populates the details.
        /// </summary>
        private void PopulateDetails()
        {
            var resources = ResourceStringManager.Instance.ResourceManager;

            // The server name comes from the application context, not from the repository
            // information, so it shows the server currently connected.
            RepoPathLabel.Content = string.Format(resources.GetString("RepoLocation"), RepoInformation.Path, Application.Context.Instance.ProgramInfo.ServerName);
            NumberOfFoldersLabel.Content = string.Format(resources.GetString("RepoNumberOfFolders"), RepoInformation.Folders);
            NumberOfFilesLabel.Content = string.Format(resources.GetString("RepoNumberOfFiles"), RepoInformation.Files);
            // ByteSize formats the raw byte count into a readable unit for the label.
            SizeOnDiskLabel.Content = string.Format(resources.GetString("RepoSize"), ByteSize.FromBytes(RepoInformation.Size).ToString());
            AvailableDiskSpaceLabel.Content = string.Format(resources.GetString("RepoFreeDiskSpace"), ByteSize.FromBytes(RepoInformation.Available).ToString());
            // Below exactly 1,073,741,824 bytes (1 GiB) the free space turns red. A repository
            // with 1,073,741,823 bytes free is shown in red, and one with exactly 1 GiB is not.
            if (RepoInformation.Available < OneGBInBytes)
            {
                AvailableDiskSpaceLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(RedColourHex));
            }
        }
    }
}
