using System.Collections.ObjectModel;
using System.Windows;
using BusinessObjects;

namespace DorriNor
{
    /// <summary>
    /// Interaction logic for ServerSelectionWindow.xaml
    /// </summary>
    public partial class ServerSelectionWindow : Window
    {
        /// <summary>
        /// A collection of server details that should be managed and showed.
        /// </summary>
        private ObservableCollection<ServerItemManager.ServerItem> _serverCollection = new ObservableCollection<ServerItemManager.ServerItem>();

        /// <summary>
        /// An object that manages the currently loaded servers.
        /// </summary>
        private ServerItemManager _serverManager = new ServerItemManager();

        public ServerSelectionWindow()
        {
            InitializeComponent();
            // The icons are chosen after InitializeComponent, because the image controls do not
            // exist before it.
            DpiAware();
            this.PopulateServerList();

            // The collection is filled before it is bound. Later reloads clear and refill the same
            // instance so the binding stays valid.
            ServerListView.ItemsSource = this._serverCollection;
        }

        /// <summary>
        /// Sets the icons to match the current DPI
        /// </summary>
        private void DpiAware()
        {
            // The DPI path is used as a folder prefix, so it must end with a separator for the
            // file names to join correctly.
            var dpi = Common.DPI.DpiAsPath(this);
            var file = "Resources/Images/ServerWindowRibbon/" + dpi;
            NewServerImage.Source = Common.Resource.GetImageSourceFromResource("DorriNor", file + "newserver.png");
            RemoveServerImage.Source = Common.Resource.GetImageSourceFromResource("DorriNor", file + "removeserver.png");
        }

        /// <summary>
        /// Populates the server list.
        /// </summary>
        private void PopulateServerList()
        {
            // Loads the list again from the manager's store each time, so servers added or removed
            // elsewhere show up.
            this._serverManager.Load();
            var servers = this._serverManager.Projects;

            // If the manager returns null, the current list is left as it is rather than cleared.
            if (servers != null)
            {
                _serverCollection.Clear();
                foreach (var server in servers)
                {
                    this._serverCollection.Add(server);
                }
            }
        }

        /// <summary>
        /// Navigates to the help context window.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            Help.ContextHelp.Show(Help.ContextHelp.eFeature.ManageServers);
        }

        /// <summary>
        /// Closes the window.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void CancelNutton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Gets a server setup window and shows it and handles the window closing.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void NewServerButton_Click(object sender, RoutedEventArgs e)
        {
            var serverWindow = new ServerSetupWindow(true);
            var result = serverWindow.ShowDialog();
            // ShowDialog returns a nullable bool. Only an explicit true reloads; closing the
            // dialog or cancelling leaves the list unchanged.
            if (result == true)
            {
                // The user clicked the save button.
                PopulateServerList();
            }
        }

        /// <summary>
        /// Removes the selected server from the list after a user confirms deletion.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void RemoveServerButton_Click(object sender, RoutedEventArgs e)
        {
            if (ServerListView.SelectedItems.Count == 0)
            {
                // The user hasn't selected a server to remove.
                MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("NoServerSelectedForRemove"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The list allows only one selection, so the first selected item is the one to remove.
            var server = ServerListView.SelectedItems[0] as ServerItemManager.ServerItem;
            if (server == null)
            {
                return;
            }

            // The format receives the title as argument 0 and the server name as argument 1. The
            // resource string must use those positions.
            var result = MessageBox.Show(string.Format(
                ResourceStringManager.Instance.ResourceManager.GetString("DeleteServerConfirmMessage"), 
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                    server.ServerComputerName),
                ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Removal goes through the manager, and the list is then reloaded from it rather
                // than edited in place.
                this._serverManager.RemoveServer(server);
                this.PopulateServerList();
            }
        }
    }
}
