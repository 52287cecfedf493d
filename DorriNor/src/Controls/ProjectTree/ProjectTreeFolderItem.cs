using System.Collections.ObjectModel;
using System.ComponentModel;
using DataControllers;
using DataObjects.Model;

namespace DorriNor.Controls.ProjectTree
{
    /// <summary>
    /// One folder node of the project tree. It wraps the server's FolderItem and this user's local
    /// view record (FolderItemView), which keeps whether the node is expanded between sessions.
    /// The tree views bind to Name, IconPath, IsExpanded, HasAccess and Items.
    /// </summary>
    public class ProjectTreeFolderItem : INotifyPropertyChanged
    {
        #region Implement INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
        #endregion Implement INotifyPropertyChanged

        private FolderItem _dataObject;
        private string _iconPath;
        private bool _hasAccess;

        /// <summary>
        /// Looks up this user's view record for the folder in the client database, and adds one,
        /// taking the folder's own Expanded flag, when there is none yet.
        /// </summary>
        public ProjectTreeFolderItem(FolderItem folderItem)
        {
            _dataObject = folderItem;
            Items = new ObservableCollection<ProjectTreeFolderItem>();

            string username = Application.Context.Instance.UserContext.CurrentUserName();
            FolderItemViewController folderItemViewController = new FolderItemViewController();
            DataObjectView = folderItemViewController.GetOrNull(folderItem.ID, username);
            if (DataObjectView == null)
            {
                DataObjectView = new FolderItemView()
                {
                    Folder = folderItem.ID,
                    Username = username,
                    Expanded = folderItem.Expanded
                };
                folderItemViewController.Add(DataObjectView);
            }
        }

        public FolderItem DataObject
        {
            get { return _dataObject; }
            set
            {
                _dataObject = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
            }
        }

        public FolderItemView DataObjectView { get; set; }

        public ObservableCollection<ProjectTreeFolderItem> Items { get; private set; }

        public ProjectTreeFolderItem Parent { get; set; }

        public string Name
        {
            get { return DataObject.Name; }
        }

        public string IconPath
        {
            get { return _iconPath; }
            set
            {
                _iconPath = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IconPath"));
            }
        }

        /// <summary>
        /// Whether the user the tree was loaded for may open this folder. The access trees of the
        /// user windows edit it through a check box.
        /// </summary>
        public bool HasAccess
        {
            get { return _hasAccess; }
            set
            {
                _hasAccess = value;
                OnPropertyChanged(new PropertyChangedEventArgs("HasAccess"));
            }
        }

        /// <summary>
        /// Kept in the view record, so SaveTreeViewState stores it. Setting it does not notify;
        /// callers raise "IsExpanded" once they are done.
        /// </summary>
        public bool Expanded
        {
            get { return DataObjectView.Expanded; }
            set { DataObjectView.Expanded = value; }
        }

        /// <summary>
        /// The tree item's IsExpanded binds here.
        /// </summary>
        public bool IsExpanded
        {
            get { return Expanded; }
            set { Expanded = value; }
        }

        public bool IsDeleted()
        {
            return DataObject.FolderStatus == FolderItem.Status.Deleted;
        }

        /// <summary>
        /// Only folders made by users (Group) can be renamed, moved or deleted, and only when the
        /// user has access to them and they are not deleted. The home, recent and repository
        /// folders are fixed.
        /// </summary>
        public bool CanEditOrDelete()
        {
            return DataObject.Type == (int)FolderType.Type.Group && DataObject.Enabled && !IsDeleted();
        }

        /// <summary>
        /// Folders can be moved into the repository or into a user folder the user has access to.
        /// </summary>
        public bool CanDropFolders()
        {
            return IsRepositoryFolder() && DataObject.Enabled && !IsDeleted();
        }

        /// <summary>
        /// Files live only in folders that carry a folder key: the repository and the folders
        /// under it.
        /// </summary>
        public bool CanDropFiles()
        {
            return IsRepositoryFolder() && DataObject.Enabled && !IsDeleted();
        }

        /// <summary>
        /// Gives access to item and every folder under it.
        /// </summary>
        public void AddFolderAccess(ProjectTreeFolderItem item)
        {
            item.HasAccess = true;
            foreach (ProjectTreeFolderItem child in item.Items)
            {
                AddFolderAccess(child);
            }
        }

        /// <summary>
        /// Takes access away from item and every folder under it.
        /// </summary>
        public void RemoveFolderAccess(ProjectTreeFolderItem item)
        {
            item.HasAccess = false;
            foreach (ProjectTreeFolderItem child in item.Items)
            {
                RemoveFolderAccess(child);
            }
        }

        private bool IsRepositoryFolder()
        {
            return DataObject.Type == (int)FolderType.Type.ProjectRoot || DataObject.Type == (int)FolderType.Type.Group;
        }
    }
}
