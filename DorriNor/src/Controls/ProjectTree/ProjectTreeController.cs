/*
 * Keeps a client-side copy of the project folder hierarchy for a WPF TreeView and carries out
 * folder changes through the IEvviTia service: loading and building the tree, syncing it with the
 * server, creating, deleting, renaming, moving and locking folders, and granting or denying users'
 * access. The same nodes live in two places: the flat ProjectFolderCollection, searched by ID, and
 * the nested Items reached from the single List<ProjectTreeFolderItem> that LoadFromDatabase puts
 * into TreeView.Items. Load or LoadWithAccess has to run first, because it sets DpiPath for icon
 * paths and fills both structures the other methods walk. FolderKey values are produced and read
 * with the current user's master key, and sharing a folder re-encrypts its plain key with the
 * other user's RSA public key as a FolderShareKey. Most changes are followed by FolderHistory and
 * UserHistory events sent to the same service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DataControllers;
using DataObjects.Model;
using DorriNor.Controls.ProgressBars;
using DorriNor.Controls.Toast;
using Utils;
using DalmeTro;
using GVSecurity;
using DorriNor.ProjectList;

namespace DorriNor.Controls.ProjectTree
{
    /// <summary>
    /// Most public methods open their own channel factory for the length of one call. AddFolder,
    /// DeleteFolder, UpdateProjectTreeFromDatabase and the two-argument UpdateFolderAccess instead
    /// use a proxy the caller passes by ref and leave it open.
    /// </summary>
    public class ProjectTreeController
    {
        /// <summary>
        /// Reads names for the default folders, toast text and message-box text from the
        /// DorriNor.Properties.Resources table in this assembly.
        /// </summary>
        System.Resources.ResourceManager _resourceManager;
        /// <summary>
        /// Only the constructors assign this, to false, so CollapseAllNodes and CollapseTreeNote
        /// set Expanded to false on every node they reach.
        /// </summary>
        bool CollapseAllState { get; set; }
        /// <summary>
        /// Dereferenced without a null check by FindParentAndAddNewFolder and
        /// FindParentAndRemoveFolder whenever suppressToast is false, so it has to be assigned
        /// before any call that can show a toast.
        /// </summary>
        public ToastManager ToastManager { get; set; }
        /// <summary>
        /// Set only by the TreeView constructor. With the parameterless constructor it stays null,
        /// and every method that reads TreeView.Items, including loading, saving state, collapsing
        /// and syncing, throws a NullReferenceException.
        /// </summary>
        TreeView TreeView { get; set; }
        /// <summary>
        /// Inserted between "/Resources/Images/projecttree/" and an icon file name for every icon
        /// path. For example, a DpiPath of "96/" and an icon "a.png" give
        /// "/Resources/Images/projecttree/96/a.png". LoadFromDatabase sets it.
        /// </summary>
        public string DpiPath { get; set; }
        /// <summary>
        /// The flat list of every loaded node. LoadFromDatabase clears it,
        /// AddItemToFolderCollection appends to it, BuildTree links its members into a hierarchy,
        /// and UpdateProjectTreeFromDatabase compares its Count with the server's folder count.
        /// </summary>
        public List<ProjectTreeFolderItem> ProjectFolderCollection { get; set; }
        /// <summary>
        /// Captured once, at construction, from the application context. Its MasterKey encrypts and
        /// decrypts FolderKey values, and its User supplies the current user's ID and name.
        /// </summary>
        Users.UserContext UserContext { get; set; }

        /// <summary>
        /// Passed to GetAllProjectFolders so that deleted folders are loaded too.
        /// ShowDeletedProjectFolders uses it to choose between inserting and removing deleted
        /// nodes, and DeleteFolder uses it to keep a soft-deleted node with the Deleted icon.
        /// </summary>
        public bool ShoudIncludeDeletedRecords { get; set; }

        /// <summary>
        /// Binds the controller to the TreeView whose Items it fills and walks. The tree stays
        /// empty until Load or LoadWithAccess runs.
        /// </summary>
        public ProjectTreeController(TreeView treeView)
        {
            this.TreeView = treeView;
            _resourceManager  = new System.Resources.ResourceManager("DorriNor.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
            ProjectFolderCollection = new List<ProjectTreeFolderItem>();
            this.UserContext = Application.Context.Instance.UserContext;
            CollapseAllState = false;
        }

        /// <summary>
        /// Leaves TreeView null, so only members that never touch TreeView.Items, such as
        /// InitialSetup, CreateFolderEncryptionKey and the locking calls, can be used on an
        /// instance made this way.
        /// </summary>
        public ProjectTreeController()
        {
            _resourceManager = new System.Resources.ResourceManager("DorriNor.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
            ProjectFolderCollection = new List<ProjectTreeFolderItem>();
            this.UserContext = Application.Context.Instance.UserContext;
            CollapseAllState = false;
        }

        /// <summary>
        /// Creates the home folder, then, for administrators only, creates the Recent and
        /// Repository children and stores the repository key RSA-encrypted for the creating user.
        /// For other users it returns Fail after the home folder has already been added.
        /// </summary>
        public RequestStatus InitialSetup()
        {
            // Every exception inside this block, from the channel, the service calls, key creation
            // or the Single lookup, is replaced by a GhostServiceException that does not carry the
            // original exception.
            try
            {
                User user = UserContext.User;
                // The using block disposes the factory when the method leaves, after the proxy has
                // been closed on either branch.
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();

                    // The repository root location becomes the RelativeSource of both the home
                    // folder and the Repository folder, so folders created under Repository
                    // combine their paths from it.
                    var location = proxy.GetRepoLocationRoot();

                    // Parent -1 leaves the home folder without a parent in the loaded set, so
                    // BuildTree places it among the top-level nodes unless some folder has ID -1.
                    FolderItem homeFolderDO = new FolderItem()
                    {
                        Enabled = true,
                        Expanded = true,
                        Type = (int)FolderType.Type.Project,
                        Name = _resourceManager.GetString("ProjectFolderHome"),
                        Parent = -1,
                        Icon = FolderType.ToIcon(FolderType.Type.Project),
                        RelativeSource = location
                    };

                    // The two default folders below take homeFolderDO.ID as their Parent, so they
                    // depend on the ID this ref call returns. The home folder is added before the
                    // administrator check, so non-administrators still create it.
                    proxy.AddProjectFolder(ref homeFolderDO, String.Empty, false);

                    if (user.IsAdministrator())
                    {
                        string publicKey;
                        string rawFolderKey = string.Empty;
                        GCHandle hRaw = GCHandle.Alloc(rawFolderKey, GCHandleType.Pinned);
                        GCHandle hCipher = GCHandle.Alloc(rawFolderKey, GCHandleType.Pinned);


                        // Recent and Repository both hang under the home folder. Only Repository
                        // gets a FolderKey: CreateFolderEncryptionKey returns the
                        // master-key-encrypted form for FolderKey and writes the plain key into
                        // rawFolderKey for the share key below.
                        List<FolderItem> defaultFolders = new List<FolderItem>()
                        {
                            new FolderItem()
                            {
                                Enabled = true,
                                Expanded = true,
                                Type = (int)FolderType.Type.Recent,
                                Name = _resourceManager.GetString("ProjectFolderRecent"),
                                Parent = homeFolderDO.ID,
                                Icon = FolderType.ToIcon(FolderType.Type.Recent)
                            },
                            new FolderItem()
                            {
                                Enabled = true,
                                Expanded = true,
                                Type = (int)FolderType.Type.ProjectRoot,
                                Name = _resourceManager.GetString("Repository"),
                                Parent = homeFolderDO.ID,
                                Icon = FolderType.ToIcon(FolderType.Type.ProjectRoot),
                                FolderKey = CreateFolderEncryptionKey(out rawFolderKey),
                                RelativeSource = location
                            }
                        };

                        // The repository's ID is not read back from defaultFolders. It is looked
                        // up afresh in the share-key call through GetAllProjectFolders.
                        proxy.AddProjectFolders(defaultFolders, String.Empty, false);
                        // Encrypting the plain repository key with the administrator's own RSA
                        // public key gives that administrator a share key like the ones
                        // AddFolderAccess creates for other users.
                        publicKey = user.PublicKey;
                        // The Single lookup in the share key throws if the server returns no
                        // ProjectRoot folder or more than one, and the catch then turns that into
                        // GhostServiceException.
                        int administratorId = user.Id;

                        // The share key belongs to the repository folder just added; User is the
                        // administrator's own ID.
                        proxy.AddFolderShareKey(new FolderShareKey()
                        {
                            User = administratorId,
                            FolderID = proxy.GetAllProjectFolders(false).Single(f => f.Type == (int)FolderType.Type.ProjectRoot).ID,
                            Key = SecurityContext.Instance.EncryptStringRSA(rawFolderKey, publicKey)
                        });


                        hRaw.Free();
                        hCipher.Free();

                        ((ICommunicationObject)proxy).Close();

                        return RequestStatus.OK;
                    }
                    else
                    {
                        ((ICommunicationObject)proxy).Close();
                        return RequestStatus.Fail;
                    }
                }
            }
            catch
            {
                // Callers see the same exception type for a failed connection, a failed key
                // operation and an unexpected number of repository folders.
                throw new GhostServiceException();
            }
        }

        /// <summary>
        /// The returned string is what goes into FolderItem.FolderKey. AddFolderAccess and both
        /// UpdateFolderAccess methods later decrypt that value with the same UserContext.MasterKey,
        /// and folderKey receives the plain key.
        /// </summary>
        public string CreateFolderEncryptionKey(out string folderKey)
        {
            return SecurityContext.Instance.CreateFolderEncryptionKey(UserContext.MasterKey, out folderKey);
        }

        /// <summary>
        /// Passes setProjectAsRoot true, so the home, Recent and Deleted-type nodes are dropped and
        /// Repository becomes a top-level node. With a userId other than the current user's, such
        /// as the default -1, AddItemToFolderCollection stores that user's access in HasAccess and
        /// leaves each folder enabled.
        /// </summary>
        public void LoadWithAccess(string dpiPath, int userId = -1)
        {
            LoadFromDatabase(dpiPath, userId, true);
        }

        /// <summary>
        /// Loads with the current user's ID, so folders the user cannot open are disabled,
        /// collapsed and given the Disabled icon. The home and Recent nodes stay in the tree.
        /// </summary>
        public void Load(string dpiPath)
        {
            LoadFromDatabase(dpiPath, UserContext.User.Id);
        }

        /// <summary>
        /// Walks depth-first from parent until it reaches the node whose ID equals newItem's
        /// Parent, then attaches newItem there. When no node in this subtree matches, nothing
        /// happens and newItem is added to neither the tree nor ProjectFolderCollection. Each match
        /// opens its own channel for the access check.
        /// </summary>
        private void FindParentAndAddNewFolder(ProjectTreeFolderItem parent, ProjectTreeFolderItem newItem, int userId, bool suppressToast)
        {
            if (parent.DataObject.ID == newItem.DataObject.Parent)
            {
                try
                {
                    using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        IEvviTia proxy = _serverChannefactory.CreateChannel();

                        // Parent is set before the node goes into ProjectFolderCollection, so code
                        // that finds the node through the flat list also sees its parent link.
                        newItem.Parent = parent;
                        // Runs the access query, sets the icon and Enabled state, and appends the
                        // node to the flat list before it becomes visible in parent.Items.
                        AddItemToFolderCollection(newItem, userId, ref proxy);
                        parent.Items.Add(newItem);

                        // ShowDeletedProjectFolders passes true here, so no toast is shown for
                        // each deleted folder it inserts. UpdateProjectTreeFromDatabase passes its
                        // caller's flag through.
                        if (!suppressToast)
                        {

                            string toastMessage = string.Format(_resourceManager.GetString("NewProjectFolderAdded"), newItem.DataObject.Name);
                            ToastManager.ShowInformation(ResourceStringManager.Instance.ResourceManager.GetString("Title"), toastMessage);

                        }

                        ((ICommunicationObject)proxy).Close();
                    }
                }
                catch
                {
                    throw new GhostServiceException();
                }
            }
            else
            {
                // Not reached for the matching node itself, so the search does not go into that
                // node's own children, which cannot hold newItem's parent when IDs are unique.
                foreach (ProjectTreeFolderItem item in parent.Items)
                {
                    FindParentAndAddNewFolder(item, newItem, userId, suppressToast);
                }
            }
        }

        /// <summary>
        /// The save runs on a foreground thread, so the process waits for it to finish before
        /// exiting. The tree's roots are taken on the calling (UI) thread, which owns TreeView.Items.
        /// </summary>
        public void SaveTreeViewState()
        {
            List<object> roots = TreeView.Items.Cast<object>().ToList();
            new Thread(() =>
            {
                List<FolderItemView> itemsToSave = new List<FolderItemView>();
                Thread.CurrentThread.IsBackground = false;
                FolderItemViewController folderItemViewController = new FolderItemViewController();

                foreach (var item in roots)
                {
                    // Each entry of TreeView.Items is expected to be the
                    // List<ProjectTreeFolderItem> that LoadFromDatabase added. Any other entry
                    // makes the as-cast null and this foreach throw on the worker thread.
                    foreach (ProjectTreeFolderItem child in item as List<ProjectTreeFolderItem>)
                    {
                        SaveTreeViewItemState(ref folderItemViewController, child, ref itemsToSave);
                    }
                }

                // Sends every collected view in one Update call, ordered depth-first with each
                // parent ahead of its children.
                folderItemViewController.Update(itemsToSave);
            }).Start();
        }

        /// <summary>
        /// Appends root's DataObjectView, then each descendant's, in pre-order. For a node A with
        /// children B and C, where B has child D, the list becomes A, B, D, C. A null root adds
        /// nothing.
        /// </summary>
        private void SaveTreeViewItemState(ref FolderItemViewController folderItemViewController, ProjectTreeFolderItem root, ref List<FolderItemView> itemsToSave)
        {
            if (root != null)
            {
                itemsToSave.Add(root.DataObjectView);
                foreach (var item in root.Items)
                {
                    SaveTreeViewItemState(ref folderItemViewController, item, ref itemsToSave);
                }
            }
        }

        /// <summary>
        /// Looks for the ProjectRoot node only among the children of each top-level node, the place
        /// where Load puts Repository under the home folder. When several match, the last one wins.
        /// When Repository is itself top-level, as after LoadWithAccess, root stays null and
        /// nothing changes.
        /// </summary>
        public void CollapseAllNodes()
        {
            ProjectTreeFolderItem root = null;
            foreach (var item in TreeView.Items)
            {
                foreach (ProjectTreeFolderItem root1 in item as List<ProjectTreeFolderItem>)
                {
                    foreach (ProjectTreeFolderItem child in root1.Items)
                    {
                        ProjectTreeFolderItem childLocal = child;
                        if (child != null && childLocal.DataObject.Type == (int)FolderType.Type.ProjectRoot)
                        {
                            root = childLocal;
                        }
                    }
                }
            }

            if (root != null)
            {
                // Every descendant is set first, through the recursion in CollapseTreeNote, and
                // the Repository node last. Each assignment is followed by an IsExpanded
                // notification.
                CollapseTreeNote(root);
                root.Expanded = CollapseAllState;
                root.OnPropertyChanged(new PropertyChangedEventArgs("IsExpanded"));
            }
        }

        /// <summary>
        /// Recurses through every level below root and sets Expanded to CollapseAllState on each
        /// node, but not on root itself; CollapseAllNodes handles root after this returns.
        /// </summary>
        private void CollapseTreeNote(ProjectTreeFolderItem root)
        {
            if (root != null)
            {
                foreach (var item in root.Items)
                {
                    item.Expanded = CollapseAllState;
                    item.OnPropertyChanged(new PropertyChangedEventArgs("IsExpanded"));
                    CollapseTreeNote(item);
                }
            }
        }

        /// <summary>
        /// Matches on the folder's DataObject.Parent, not on object identity in the tree. Once
        /// found, the folder leaves both its parent's Items and ProjectFolderCollection. Its own
        /// descendants are not taken out of the flat list here. With no matching parent in the
        /// subtree, nothing is removed.
        /// </summary>
        private void FindParentAndRemoveFolder(ProjectTreeFolderItem parent, ProjectTreeFolderItem folder, bool suppressToast)
        {
            if (parent.DataObject.ID == folder.DataObject.Parent)
            {
                parent.Items.Remove(folder);
                ProjectFolderCollection.Remove(folder);
                string toastMessage = string.Format(_resourceManager.GetString("ProjectFolderRemovedFromProject"), folder.DataObject.Name);
                if (!suppressToast)
                {

                    ToastManager.ShowInformation(ResourceStringManager.Instance.ResourceManager.GetString("Title"), toastMessage);
                }
            }
            else
            {
                foreach (ProjectTreeFolderItem item in parent.Items)
                {
                    FindParentAndRemoveFolder(item, folder, suppressToast);
                }
            }
        }

        /// <summary>
        /// Syncs the tree with the server without reloading it: folders the server has that
        /// ProjectFolderCollection lacks are attached under their parents, and local folders the
        /// server no longer lists are removed. Exceptions from the proxy are not caught here.
        /// </summary>
        public void UpdateProjectTreeFromDatabase(ref IEvviTia serverProxy, int userId, bool suppressToast = false)
        {
            int serverProjectCount = serverProxy.GetProjectFolderCount(UserContext.CurrentUserName());
            // Only a difference in count triggers the full fetch and comparison; when the counts
            // are equal the method returns without changing anything.
            if (serverProjectCount != ProjectFolderCollection.Count)
            {
                List<FolderItem> projectFolders = serverProxy.GetAllProjectFolders(ShoudIncludeDeletedRecords);

                List<ProjectTreeFolderItem> foldersToRemove = new List<ProjectTreeFolderItem>();
                List<ProjectTreeFolderItem> foldersToAdd = new List<ProjectTreeFolderItem>();

                foreach (FolderItem fi in projectFolders)
                {
                    if (ProjectFolderCollection.Find(x => x.DataObject.ID == fi.ID) == null)
                    {
                        foldersToAdd.Add(new ProjectTreeFolderItem(fi));
                    }
                }

                foreach (ProjectTreeFolderItem ptf in ProjectFolderCollection)
                {
                    if (projectFolders.Find(x => x.ID == ptf.DataObject.ID) == null)
                    {
                        // Search-type nodes are kept even when the server no longer lists them, so
                        // only other folder types are queued for removal.
                        if (ptf.DataObject.Type != (int)FolderType.Type.Search)
                            foldersToRemove.Add(ptf);
                    }
                }

                // Additions run before removals. A new folder is attached only if its parent is
                // already in the tree, so when a parent and its child are both new, the parent has
                // to come earlier in the server's list or the child is not added.
                foreach (var folder in foldersToAdd)
                {
                    // The foreach casts each TreeView entry to List<ProjectTreeFolderItem>
                    // explicitly, so a different entry type throws InvalidCastException. A null
                    // entry, left by a failed BuildTree, is skipped.
                    foreach (List<ProjectTreeFolderItem> root in TreeView.Items)
                    {
                        if (root != null)
                        {
                            foreach (var control in root)
                            {
                                FindParentAndAddNewFolder(control, folder, userId, suppressToast);
                            }
                        }
                    }
                }

                foreach (var folder in foldersToRemove)
                {
                    foreach (List<ProjectTreeFolderItem> root in TreeView.Items)
                    {
                        if (root != null)
                        {
                            foreach (var control in root)
                            {
                                FindParentAndRemoveFolder(control, folder, suppressToast);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts or removes deleted folders to match ShoudIncludeDeletedRecords. There is no
        /// try/catch, so service and channel exceptions reach the caller unchanged.
        /// </summary>
        public void ShowDeletedProjectFolders(int userId)
        {
            using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
            {
                IEvviTia proxy = _serverChannefactory.CreateChannel();

                // Passed as the suppressToast argument, so its value true silences the per-folder
                // toasts in both branches.
                bool showDeletedFoldersToast = true;

                // The deleted folders are fetched in both branches, but only the insert branch
                // uses them.
                var folders = proxy.GetAllDeletedProjectFolders();
                if (ShoudIncludeDeletedRecords)
                {
                    foreach (FolderItem deletedFolderItem in folders)
                    {
                        foreach (List<ProjectTreeFolderItem> root in TreeView.Items)
                        {
                            if (root != null)
                            {
                                foreach (var control in root)
                                {
                                    FindParentAndAddNewFolder(control, new ProjectTreeFolderItem(deletedFolderItem), userId,
                                        showDeletedFoldersToast);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The removals are collected first because FindParentAndRemoveFolder also
                    // removes from ProjectFolderCollection. Removing while the foreach below
                    // enumerates that same list would throw InvalidOperationException.
                    List<ProjectTreeFolderItem> foldersToRemove = new List<ProjectTreeFolderItem>();
                    foreach (var item in ProjectFolderCollection)
                    {
                        if (item.DataObject.FolderStatus == FolderItem.Status.Deleted)
                        {
                            foldersToRemove.Add(item);
                        }
                    }

                    foreach (var folder in foldersToRemove)
                    {
                        foreach (List<ProjectTreeFolderItem> root in TreeView.Items)
                        {
                            if (root != null)
                            {
                                foreach (ProjectTreeFolderItem control in root)
                                {
                                    FindParentAndRemoveFolder(control, folder, showDeletedFoldersToast);
                                }
                            }
                        }
                    }
                }
                ((ICommunicationObject)proxy).Close();
            }
        }

        /// <summary>
        /// Sets a node's icon path and access state, then appends it to ProjectFolderCollection.
        /// Each call makes one UserHasAccessToProjectFolder round trip on the given proxy.
        /// </summary>
        private void AddItemToFolderCollection(ProjectTreeFolderItem pa, int userId, ref IEvviTia proxy)
        {
            string path = @"/Resources/Images/projecttree/" + DpiPath + pa.DataObject.Icon;
            pa.IconPath = path;
            pa.HasAccess = true;

            // Viewing another user's rights: HasAccess holds that user's access, and Enabled is
            // forced true so every folder can be toggled. The Disabled and Deleted icons are only
            // applied in the branch below, for the current user.
            if (Application.Context.Instance.UserContext.User.Id != userId)
            {
                pa.HasAccess = proxy.UserHasAccessToProjectFolder(userId, pa.DataObject.ID);
                pa.DataObject.Enabled = true;
            }
            else
            {
                // For the current user, HasAccess stays true, and Enabled, the icon and Expanded
                // follow the access answer instead.
                if (proxy.UserHasAccessToProjectFolder(userId, pa.DataObject.ID))
                {
                    pa.DataObject.Enabled = true;
                }
                else
                {
                    pa.DataObject.Enabled = false;
                    pa.IconPath = @"/Resources/Images/projecttree/" + DpiPath + FolderType.ToIcon(FolderType.Type.Disabled);
                    pa.DataObject.Expanded = false;
                }

                // Checked after the access check, so a deleted folder shows the Deleted icon even
                // when the Disabled icon was set just above.
                if (pa.DataObject.FolderStatus == FolderItem.Status.Deleted)
                {
                    pa.IconPath = @"/Resources/Images/projecttree/" + DpiPath + FolderType.ToIcon(FolderType.Type.Deleted);
                }
            }


            // The add happens under a lock on the list object itself.
            lock (ProjectFolderCollection)
            {
                ProjectFolderCollection.Add(pa);
            }
        }

        private void LoadFromDatabase(string dpiPath, int userId, bool setProjectAsRoot = false)
        {
            DpiPath = dpiPath;
            // The tree and the folder collection are cleared before the fetch, so a reload does
            // not add every folder a second time. If the service call fails, the view stays
            // empty and a GhostServiceException is thrown.
            TreeView.Items.Clear();
            ProjectFolderCollection.Clear();
            try
            {
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();
                    // The list is fetched before the progress dialog opens, so a failure here ends
                    // the load with an empty tree.
                    List<FolderItem> projectFolders = proxy.GetAllProjectFolders(ShoudIncludeDeletedRecords);

                    // The per-folder access queries run inside the progress dialog. With 200
                    // folders, that is 200 UserHasAccessToProjectFolder calls on this one proxy.
                    ProgressDialog.Execute(null, ResourceStringManager.Instance.ResourceManager.GetString("LoadingProject"), () =>
                    {
                        foreach (FolderItem fi in projectFolders)
                        {
                            ProjectTreeFolderItem pa = new ProjectTreeFolderItem(fi);
                            AddItemToFolderCollection(pa, userId, ref proxy);
                        }
                    });

                    // Removing the Project (home), Recent and Deleted-type nodes leaves their
                    // children without a parent in the map. For example, if home has ID 1 and
                    // Repository has ID 3 with Parent 1, BuildTree then returns [Repository] as
                    // the only root.
                    if (setProjectAsRoot)
                    {
                        ProjectFolderCollection.RemoveAll(n => n.DataObject.Type == (int)FolderType.Type.Project);
                        ProjectFolderCollection.RemoveAll(n => n.DataObject.Type == (int)FolderType.Type.Recent);
                        ProjectFolderCollection.RemoveAll(n => n.DataObject.Type == (int)FolderType.Type.Deleted);
                    }

                    // BuildTree returns null when it fails. The null is still added below, and the
                    // loops elsewhere that check root != null then skip it.
                    List<ProjectTreeFolderItem> root = BuildTree();

                    // The whole root list becomes one single TreeView item. That is why other
                    // methods cast each entry of TreeView.Items to List<ProjectTreeFolderItem>.
                    TreeView.Items.Add(root);

                    ((ICommunicationObject)proxy).Close();
                }
            }
            catch
            {
                throw new GhostServiceException();
            }
        }

        /// <summary>
        /// Creates a Group folder under parent. Status stays Fail unless the server both
        /// allows the name and creates it, and becomes AssetAlreadyExists only when CanAddProjectFolder
        /// refuses. A null parent RelativeSource returns null with Fail.
        /// </summary>
        public ProjectTreeFolderItem AddFolder(ref IEvviTia serverProxy, string name, ProjectTreeFolderItem parent, out RequestStatus status, string relativeSource = "")
        {
            FolderType.Type folderType = FolderType.Type.Group;
            ProjectTreeFolderItem newProjectFolder = null;
            string folderKey = string.Empty;
            newProjectFolder = null;
            // A key is generated even if the server later refuses the folder. The plain key is
            // put in EncryptionKeyPT only once the server has created the folder, so it is never sent.
            string encryptedKey = CreateFolderEncryptionKey(out folderKey);

            // RelativeSource joins the parent's path and the new name with Path.Combine. For
            // example, "Repo\Designs" and "Q3" give "Repo\Designs\Q3". A null parent path gives
            // just the name, but the check below then stops the method anyway.
            FolderItem newItem = new FolderItem()
            {
                Enabled = true,
                Expanded = true,
                Type = (int)folderType,
                Name = name,
                Parent = parent.DataObject.ID,
                Icon = FolderType.ToIcon(folderType),
                RelativeSource = System.IO.Path.Combine(parent.DataObject.RelativeSource ?? string.Empty, name),
                FolderKey = encryptedKey
            };

            status = RequestStatus.Fail;

            string root = parent.DataObject.RelativeSource;
            if (root != null)
            {                
                // The server first checks whether the name is allowed under this parent. Only an
                // OK answer leads on to creating the folder on disk and as a record.
                if (serverProxy.CanAddProjectFolder(parent.DataObject.ID, name, UserContext.CurrentUserName()) == RequestStatus.OK)
                {
                // Passed by ref so that newItem comes back with the ID the history events below
                // record. Any non-OK result leaves status at Fail and returns null.
                if (serverProxy.CreateExplorerFolderAndProjectItem(ref newItem, root, name, UserContext.CurrentUserName()) == RequestStatus.OK)
                {
                    newItem.EncryptionKeyPT = folderKey;
                    // Two records are written: a folder event keyed by the new ID, and a user
                    // event that notes the folder's full RelativeSource.
                    serverProxy.AddFolderEvent(new FolderHistory()
                    {
                        EventType = FolderHistory.FolderHistoryEventType.Added,
                        FolderName = name,
                        User = UserContext.CurrentUserName(),
                        ClientComputer = Environment.MachineName,
                        FolderId = newItem.ID
                    });

                    serverProxy.AddUserHistoryEvent(new UserHistory()
                    {
                        EventType = UserHistory.UserHistoryEventType.FolderAddedToProject,
                        ClientComputer = Environment.MachineName,
                        UserId = Application.Context.Instance.UserContext.User.Id,
                        Notes = newItem.RelativeSource
                    });
                    {
                        // The node gets its Parent link and icon, but it is not added to
                        // parent.Items here.
                        newProjectFolder = new ProjectTreeFolderItem(newItem)
                        {
                            IconPath = @"/Resources/Images/projecttree/" + DpiPath + FolderType.ToIcon(folderType),
                            Parent = parent
                        };

                        // Dispatcher.Invoke blocks until the UI thread has appended the node, so
                        // the flat list already contains it when the method returns.
                        System.Windows.Application.Current.Dispatcher.Invoke(() => { ProjectFolderCollection.Add(newProjectFolder); });

                        status = RequestStatus.OK;
                        return newProjectFolder;
                    }
                }
                }
                else
                {
                    status = RequestStatus.AssetAlreadyExists;
                }   
            }
            // Reached with null after a refused name (AssetAlreadyExists), a failed creation
            // (Fail) or a null parent path (Fail).
            return newProjectFolder;
        }

        /// <summary>
        /// Deletes a folder and its subtree. It checks locks on the whole subtree first, then
        /// removes it from disk, then the records, then marks the files as deleted. Any failing
        /// step stops the later ones, but earlier steps are not undone. A lock failure returns
        /// AssetIsLocked.
        /// </summary>
        public RequestStatus DeleteFolder(ref IEvviTia serverProxy, ProjectTreeFolderItem folder, bool shouldDeleteRecords)
        {
            // The job is removed at the end on every path that returns normally. An exception from
            // a proxy call skips the Remove and leaves the job posted.
            int id = JobBoard.Instance.Post(new JobBoard.Job { AssetId = folder.DataObject.ID, Type = JobBoard.JobType.RemovingFolders });

            RequestStatus requestStatus = RequestStatus.Fail;
            var foldersToRemove = new List<ProjectTreeFolderItem>();
            // foldersForRemoveFiles holds the folder and its whole subtree from the start. It
            // drives the lock check, the marking of files and the per-folder events.
            // foldersToRemove gets the subtree only later, when CollectAndRemoveChildren empties
            // the Items collections.
            var foldersForRemoveFiles = new List<ProjectTreeFolderItem>() { folder };
            foldersToRemove.Add(folder);
            CollectAllChildren(ref foldersForRemoveFiles, folder);
            // A single false from CanDeleteFilesFromFolders for the subtree stops everything
            // before anything is changed on disk, on the server or in the tree.
            if (CanRemoveFolders(ref serverProxy, ref foldersForRemoveFiles))
            {

                // With shouldDeleteRecords true, the disk step is skipped and reports OK, so the
                // method goes straight on to the records.
                requestStatus = DeleteFolderFromServerDisk(ref serverProxy, folder.DataObject.RelativeSource, shouldDeleteRecords);

                if (requestStatus == RequestStatus.OK)
                {

                    serverProxy.AddUserHistoryEvent(new UserHistory()
                    {
                        EventType = UserHistory.UserHistoryEventType.FolderDeletedFromProject,
                        ClientComputer = Environment.MachineName,
                        UserId = Application.Context.Instance.UserContext.User.Id,
                        Notes = folder.DataObject.RelativeSource
                    });

                    // Collects every descendant while clearing each Items collection. The folder
                    // is then detached from its parent, so the subtree disappears from the view
                    // before the server deletes the records.
                    CollectAndRemoveChildren(ref foldersToRemove, folder);
                
                    if (folder.Parent != null)
                        folder.Parent.Items.Remove(folder);

                    List<FolderItem> foldersToRemoveDO = new List<FolderItem>();
                    foreach(var item in foldersToRemove)
                        foldersToRemoveDO.Add(item.DataObject);
                    

                    // Every node of the subtree is sent in one call, together with the purge flag.
                    // A non-OK answer sets Fail and skips the file marking and all per-folder
                    // events.
                    if (serverProxy.DeleteProjectFolders(foldersToRemoveDO, UserContext.CurrentUserName(), shouldDeleteRecords) == RequestStatus.OK)
                    {
                        // Files in every folder of the subtree are marked deleted in one call.
                        // Only an OK result goes on to the history events and the local cleanup.
                        requestStatus = DeleteFilesFromFolders(ref serverProxy, ref foldersForRemoveFiles, shouldDeleteRecords);
                        if (requestStatus == RequestStatus.OK)
                        {
                            foreach (var item in foldersForRemoveFiles)
                            {
                                // requestStatus is already OK in this block, so in practice only
                                // shouldDeleteRecords decides whether a PurgeFolderRecord event is
                                // written for each folder.
                                if (shouldDeleteRecords & requestStatus == RequestStatus.OK)
                                {
                                    serverProxy.AddUserHistoryEvent(new UserHistory()
                                    {
                                        ClientComputer = Environment.MachineName,
                                        EventType = UserHistory.UserHistoryEventType.PurgeFolderRecord,
                                        UserId = Application.Context.Instance.UserContext.User.Id,
                                        Notes = item.DataObject.RelativeSource
                                    });
                                }
                                // A soft delete while deleted folders are shown keeps the node in
                                // ProjectFolderCollection with the Deleted icon. A purge, or a
                                // view without deleted folders, removes it from the flat list.
                                if (ShoudIncludeDeletedRecords && !shouldDeleteRecords)
                                {
                                    item.IconPath = @"/Resources/Images/projecttree/" + DpiPath + FolderType.ToIcon(FolderType.Type.Deleted);
                                }
                                else
                                {
                                    ProjectFolderCollection.Remove(item);
                                }

                                // One Deleted folder event is written per folder in the subtree,
                                // whether the node was kept or removed.
                                serverProxy.AddFolderEvent(new FolderHistory()
                                {
                                    EventType = FolderHistory.FolderHistoryEventType.Deleted,
                                    FolderName = item.DataObject.Name,
                                    User = UserContext.CurrentUserName(),
                                    ClientComputer = Environment.MachineName,
                                    FolderId = item.DataObject.ID
                                });
                            }
                        }
                    }
                    else
                    {
                        requestStatus = RequestStatus.Fail;
                    }
                }
            }
            else
            {
                requestStatus = RequestStatus.AssetIsLocked;
            }

            JobBoard.Instance.Remove(id);

            return requestStatus;
        }

        /// <summary>
        /// Removes the folder's directory and its assets on the server, unless the records are
        /// being purged. Any status other than AssetDoesNotExist is passed back to DeleteFolder
        /// unchanged.
        /// </summary>
        private RequestStatus DeleteFolderFromServerDisk(ref IEvviTia serverProxy, string path, bool shouldDeleteRecords)
        {
            if (shouldDeleteRecords)
                return RequestStatus.OK;

            RequestStatus requestStatus = serverProxy.DeleteDirectoryAndAllChildAssets(path, UserContext.CurrentUserName());
            // When the directory is already gone, the user decides. Yes turns the result into OK
            // so the records are still removed, and No keeps AssetDoesNotExist, which stops
            // DeleteFolder.
            if (requestStatus == RequestStatus.AssetDoesNotExist)
            {
                if (MessageBox.Show(string.Format(_resourceManager.GetString("RemoveProjectFolderAssetDoesNotExitOnDisk"), Application.Context.Instance.ProgramInfo.ServerName, path),
                    _resourceManager.GetString("Title"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    requestStatus = RequestStatus.OK;
                }
            }

            return requestStatus;
        }

        /// <summary>
        /// Converts the nodes to their data objects and sends them together with
        /// shouldDeleteRecords and the current user's name, password and ID. The status is returned
        /// as is.
        /// </summary>
        private RequestStatus DeleteFilesFromFolders(ref IEvviTia serverProxy, ref List<ProjectTreeFolderItem> foldersToRemove, bool shouldDeleteRecords)
        {
            List<FolderItem> folders = new List<FolderItem>();

            foreach(var item in foldersToRemove)
                folders.Add(item.DataObject);
            

            return serverProxy.MarkFilesAsDeleteDFromFolders(folders, shouldDeleteRecords, Application.Context.Instance.UserContext.User.Name,
                                                      Application.Context.Instance.UserContext.User.Password,
                                                      Application.Context.Instance.UserContext.User.Id);
        }

        /// <summary>
        /// Asks the server whether files in any of the given folders block deletion. DeleteFolder
        /// treats false as AssetIsLocked.
        /// </summary>
        private bool CanRemoveFolders(ref IEvviTia serverProxy, ref List<ProjectTreeFolderItem> foldersToRemove)
        {
            List<FolderItem> folders = new List<FolderItem>();

            foreach (var item in foldersToRemove)
                folders.Add(item.DataObject);

            return serverProxy.CanDeleteFilesFromFolders(folders);

        }

        /// <summary>
        /// Appends descendants in pre-order and clears each parent's Items after its loop has
        /// finished, so no collection is changed while it is being enumerated.
        /// </summary>
        private void CollectAndRemoveChildren(ref List<ProjectTreeFolderItem> items, ProjectTreeFolderItem parent)
        {
            foreach (var item in parent.Items)
            {
                items.Add(item);
                CollectAndRemoveChildren(ref items, item);
            }
            parent.Items.Clear();
        }

        /// <summary>
        /// Appends every descendant of parent in pre-order, but not parent itself, to whatever the
        /// list already holds, without clearing it first. A null parent adds nothing.
        /// </summary>
        public void CollectAllChildren(ref List<ProjectTreeFolderItem> items, ProjectTreeFolderItem parent)
        {
            if (parent != null)
            {
                foreach (var item in parent.Items)
                {
                    items.Add(item);
                    CollectAllChildren(ref items, item);
                }
            }
        }

        /// <summary>
        /// Gives a user share keys or deny records for every folder in ProjectFolderCollection,
        /// based on each node's HasAccess. Folders with HasAccess get their plain key re-encrypted
        /// with the user's RSA public key. The rest get a FolderItemAccess with Denied set.
        /// </summary>
        public RequestStatus AddFolderAccess(User user)
        {
            RequestStatus requestStatus = RequestStatus.OK;

            List<ProjectTreeFolderItem> nodes = ProjectFolderCollection;
            List<FolderItemAccess> accessToAdd = new List<FolderItemAccess>();
            Password masterkeyP = UserContext.MasterKey;
            List<FolderShareKey> shareKeysForUser = new List<FolderShareKey>();

            int id = JobBoard.Instance.Post(new JobBoard.Job { Type = JobBoard.JobType.AddingNewUser, Zone = JobBoard.JobZone.ProjectFolders });

            // The body runs on several threads at once, so both lists are only appended to under
            // their own locks and the order of entries varies. An exception in the body leaves
            // Parallel.ForEach as an AggregateException, outside the try below.
            Parallel.ForEach(nodes, folder =>
            {
                if (folder.HasAccess)
                {
                    string publicKey = user.PublicKey;
                    string folderKey = folder.DataObject.FolderKey;
                    string folderKeyPt = SecurityContext.Instance.DecryptString(folderKey, masterkeyP);

                    string folderCipher = SecurityContext.Instance.EncryptStringRSA(folderKeyPt, publicKey);

                    lock (shareKeysForUser)
                    {
                        shareKeysForUser.Add(new FolderShareKey()
                        { User = user.Id, FolderID = folder.DataObject.ID, Key = folderCipher });
                    }
                }
                else
                {
                    lock (accessToAdd)
                    {
                        accessToAdd.Add(new FolderItemAccess() { Folder = folder.DataObject.ID, User = user.Id, Denied = true });
                    }
                }
            });

            try
            {
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();

                    // Share keys are sent first and their result is not checked. Only the status
                    // of AddProjectFoldersAccess can turn the return value into Fail.
                    proxy.AddFolderShareKeys(shareKeysForUser);

                    if (proxy.AddProjectFoldersAccess(accessToAdd, UserContext.CurrentUserName()) != RequestStatus.OK)
                    {
                        requestStatus = RequestStatus.Fail;
                    }

                    // One AccessRightGranted event is written per share key, that is, per folder
                    // the user can open.
                    foreach (FolderShareKey folderKey in shareKeysForUser)
                    {

                        proxy.AddFolderEvent(new FolderHistory()
                        {
                            EventType = FolderHistory.FolderHistoryEventType.AccessRightGranted,
                            FolderName = string.Empty,
                            User = Application.Context.Instance.UserContext.CurrentUserName(),
                            ClientComputer = Environment.MachineName,
                            FolderId = folderKey.FolderID,
                            Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AccessGrantedTo"), user.Name)
                        });
                    }

                    JobBoard.Instance.Remove(id);

                    ((ICommunicationObject)proxy).Close();
                    return requestStatus;
                }
            }
            catch (Exception ex)
            {
                // Unlike most methods here, a failure is logged and reported as Fail instead of
                // being thrown. In that case the JobBoard entry posted above is not removed.
                Logger.Instance.Log(ex);
                return RequestStatus.Fail;
            }
        }

        /// <summary>
        /// Brings an existing user's share keys and deny records in line with the HasAccess flags
        /// in ProjectFolderCollection, in two passes over the folders. For example, folder 7 with
        /// HasAccess true, no key and a deny record gets a new key, and its record is deleted.
        /// </summary>
        public RequestStatus UpdateFolderAccess(ref IEvviTia serverProxy, User user)
        {
            RequestStatus requestStatus = RequestStatus.OK;

            List<ProjectTreeFolderItem> nodes = ProjectFolderCollection;
            List<FolderItemAccess> removeReadAccess = new List<FolderItemAccess>();
            List<FolderItemAccess> grantReadAccess = new List<FolderItemAccess>();
            Password masterkeyP = UserContext.MasterKey;
            // All of the user's current keys are fetched once, so the first pass can decide per
            // folder from this list alone.
            List<FolderShareKey> keysForUser = serverProxy.GetAllFolderShareKeysForUser(user.Id);

            // Key pass: a key with no access is deleted at once, and access with no key gets a
            // freshly wrapped key at once. The other two combinations need no change.
            foreach (ProjectTreeFolderItem folder in nodes)
            {
                var currentKey = keysForUser.Find(x => x.FolderID == folder.DataObject.ID);

                if (currentKey != null)
                {
                    if (!folder.HasAccess)
                    {
                        // also remove the key
                        serverProxy.DeleteFolderShareKey(user.Id, folder.DataObject.ID);
                    }
                }
                else
                {
                    if (folder.HasAccess)
                    {
                        string publicKey = user.PublicKey;
                        string folderKey = folder.DataObject.FolderKey;
                        string folderKeyPt = SecurityContext.Instance.DecryptString(folderKey, masterkeyP);

                        string folderCipher = SecurityContext.Instance.EncryptStringRSA(folderKeyPt, publicKey);

                        serverProxy.AddFolderShareKey(new FolderShareKey()
                        { User = user.Id, FolderID = folder.DataObject.ID, Key = folderCipher });

                    }
                }
            }

            // Record pass: with access, an existing deny record is queued for removal; without
            // access, a deny record is queued only if none exists yet.
            foreach (ProjectTreeFolderItem folder in nodes)
            {
                if (folder.HasAccess)
                {
                    FolderItemAccess _fa = new FolderItemAccess();
                    // The out argument replaces the new instance made above, so _fa ends up null
                    // when the server has no record for this folder and user.
                    serverProxy.GetProjectFolderAccessForUser(folder.DataObject.ID, user.Id, out _fa);
                    if (_fa != null)
                    {
                        removeReadAccess.Add(_fa);
                    }
                }
                else
                {
                    FolderItemAccess _fa = new FolderItemAccess();
                    serverProxy.GetProjectFolderAccessForUser(folder.DataObject.ID, user.Id, out _fa);
                    if (_fa == null) // add one if it doesn't exist
                    {
                        grantReadAccess.Add(new FolderItemAccess() { Folder = folder.DataObject.ID, User = user.Id, Denied = true });
                    }
                }
            }

            // A failed removal sets Fail, but the granted events are still written and the
            // additions are still attempted.
            if (serverProxy.DeleteProjectFoldersAcccess(removeReadAccess, UserContext.CurrentUserName()) != RequestStatus.OK)
            {
                requestStatus = RequestStatus.Fail;
            }

            foreach (FolderItemAccess access in removeReadAccess)
            {
                serverProxy.AddFolderEvent(new FolderHistory()
                {
                    EventType = FolderHistory.FolderHistoryEventType.AccessRightGranted,
                    FolderName = string.Empty,
                    User = Application.Context.Instance.UserContext.CurrentUserName(),
                    ClientComputer = Environment.MachineName,
                    FolderId = access.Folder,
                    Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AccessGrantedTo"), user.Name)
                });
            }

            // Added records carry Denied = true, so each one withdraws access. That is why they
            // are logged as AccessRightRemoved.
            if (serverProxy.AddProjectFoldersAccess(grantReadAccess, UserContext.CurrentUserName()) != RequestStatus.OK)
            {
                requestStatus = RequestStatus.Fail;
            }

            foreach (var access in grantReadAccess)
            {
                serverProxy.AddFolderEvent(new FolderHistory()
                {
                    EventType = FolderHistory.FolderHistoryEventType.AccessRightRemoved,
                    FolderName = string.Empty,
                    User = Application.Context.Instance.UserContext.CurrentUserName(),
                    ClientComputer = Environment.MachineName,           
                    FolderId = access.Folder,
                    Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AccessRemovedFrom"), user.Name)
                });
            }

            return requestStatus;
        }

        /// <summary>
        /// Applies one folder's user list. A user whose AccessId is not -1 already has a deny
        /// record. For example, user A with AccessId 15 and Selected false loses record 15 and
        /// gains a share key, while a selected user without a record gains a deny record and loses
        /// the key.
        /// </summary>
        public RequestStatus UpdateFolderAccess(ProjectTreeFolderItem parent, ObservableCollection<UserListItem> userCollection)
        {
            try
            {
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();

                    RequestStatus requestStatus = RequestStatus.OK;
                    List<FolderItemAccess> removeReadAccess = new List<FolderItemAccess>();
                    List<FolderItemAccess> grantReadAccess = new List<FolderItemAccess>();
                    Password masterkeyP = UserContext.MasterKey;

                    foreach (var user in userCollection)
                    {
                        // An existing record plus Selected false means access is being restored.
                        // The key is wrapped and sent, and the events are written right away, but
                        // the record itself is deleted in the batch after the loop.
                        if (user.AccessId != -1)
                        {
                            if (user.Selected == false)
                            {
                                removeReadAccess.Add(new FolderItemAccess() { Folder = parent.DataObject.ID, User = user.User.Id, ID = user.AccessId });

                                string publicKey = user.User.PublicKey;
                                string folderKey = parent.DataObject.FolderKey;
                                string folderKeyPt = SecurityContext.Instance.DecryptString(folderKey, masterkeyP);

                                string folderCipher = SecurityContext.Instance.EncryptStringRSA(folderKeyPt, publicKey);

                                proxy.AddFolderShareKey(new FolderShareKey()
                                { User = user.User.Id, FolderID = parent.DataObject.ID, Key = folderCipher });

                                proxy.AddFolderEvent(new FolderHistory()
                                {
                                    EventType = FolderHistory.FolderHistoryEventType.AccessRightGranted,
                                    FolderName = parent.DataObject.Name,
                                    User = Application.Context.Instance.UserContext.CurrentUserName(),
                                    ClientComputer = Environment.MachineName,
                                    FolderId = parent.DataObject.ID,
                                    Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AccessGrantedTo"), user.User.Name)
                                });

                                proxy.AddUserHistoryEvent(new UserHistory()
                                {
                                    UserId = Application.Context.Instance.UserContext.User.Id,
                                    User = Application.Context.Instance.UserContext.CurrentUserName(),
                                    EventType = UserHistory.UserHistoryEventType.InvitedUserToFolder,
                                    ClientComputer = Environment.MachineName,
                                    Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("InvitedUserToFolder"), user.User.Name, parent.DataObject.RelativeSource)
                                });

                            }
                        }

                        // Selected true with no record means the user is being denied. The share
                        // key is deleted at once, and the deny record is added in the batch after
                        // the loop. Users whose selection already matches their record are left
                        // unchanged.
                        if (user.Selected == true)
                        {
                            if (user.AccessId == -1)
                            {
                                grantReadAccess.Add(new FolderItemAccess() { Folder = parent.DataObject.ID, User = user.User.Id, Denied = true });
                                proxy.DeleteFolderShareKey(user.User.Id, parent.DataObject.ID);

                                proxy.AddFolderEvent(new FolderHistory()
                                {
                                    EventType = FolderHistory.FolderHistoryEventType.AccessRightRemoved,
                                    FolderName = parent.DataObject.Name,
                                    User = Application.Context.Instance.UserContext.CurrentUserName(),
                                    ClientComputer = Environment.MachineName,
                                    FolderId = parent.DataObject.ID,
                                    Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("AccessRemovedFrom"), user.User.Name)
                                });

                                proxy.AddUserHistoryEvent(new UserHistory()
                                {
                                    UserId = Application.Context.Instance.UserContext.User.Id,
                                    User = Application.Context.Instance.UserContext.CurrentUserName(),
                                    EventType = UserHistory.UserHistoryEventType.DeniedUserFromFolder,
                                    ClientComputer = Environment.MachineName,
                                    Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("DenoedUserFromFolder"), user.User.Name, parent.DataObject.RelativeSource)
                                });
                            }
                        }
                    }
                    // Only this local reference is cleared. The Password object itself stays
                    // reachable through UserContext.
                    masterkeyP = null;
                    // Record changes go to the server only after the loop. An exception during the
                    // loop leaves the keys and events already sent, without their record changes.
                    if (proxy.DeleteProjectFoldersAcccess(removeReadAccess, UserContext.CurrentUserName()) != RequestStatus.OK)
                    {
                        requestStatus = RequestStatus.Fail;
                    }

                    if (proxy.AddUserAccessToNewProjectFolder(grantReadAccess, UserContext.CurrentUserName()) != RequestStatus.OK)
                    {
                        requestStatus = RequestStatus.Fail;
                    }

                    ((ICommunicationObject)proxy).Close();
                    return requestStatus;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                throw new DalmeTro.GhostServiceException();
            }
        }

        /// <summary>
        /// Refreshes the descendants of the given node but not the node itself; callers that need
        /// it refreshed call RefreshItem as well.
        /// </summary>
        public void RefreshItemsChildren(ref ProjectTreeFolderItem projectTreeFolderItem)
        {
            List<ProjectTreeFolderItem> items = new List<ProjectTreeFolderItem>();
            CollectAllChildren(ref items, projectTreeFolderItem);

            RefreshItems(items);
        }

        /// <summary>
        /// Fetches each item's data object again, one RefreshFolderItem call per item, and writes
        /// it into the node with the same ID in ProjectFolderCollection. Any exception ends the
        /// loop silently, so items already refreshed keep their new data and the rest keep the old.
        /// </summary>
        public void RefreshItems(List<ProjectTreeFolderItem> folderItems)
        {
            try
            {
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();
                    foreach (var folderItem in folderItems)
                    {
                        // Enabled is restored after the swap because AddItemToFolderCollection
                        // derived it from the access check. Without this, the refreshed object's
                        // own value would take its place.
                        var wasEnabled = folderItem.DataObject.Enabled;
                        FolderItem newFolderItem = folderItem.DataObject;
                        if (proxy.RefreshFolderItem(ref newFolderItem) == RequestStatus.OK)
                        {
                            var id = folderItem.DataObject.ID;
                            ProjectTreeFolderItem _folderItem = ProjectFolderCollection.Where(x => x.DataObject.ID == id).FirstOrDefault();
                            if (_folderItem != null)
                            {
                                _folderItem.DataObject = newFolderItem;
                                // Only the node in ProjectFolderCollection is updated. Nothing
                                // happens for an ID that is not in the flat list.
                                _folderItem.DataObject.Enabled = wasEnabled;
                            }
                        }
                    }

                    ((ICommunicationObject)proxy).Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same refresh as RefreshItems for a single node. A failure is swallowed and leaves the
        /// node as it was.
        /// </summary>
        public void RefreshItem(ref ProjectTreeFolderItem projectTreeFolderItem)
        {
            try
            {
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();

                    var wasEnabled = projectTreeFolderItem.DataObject.Enabled;
                    FolderItem newFolderItem = projectTreeFolderItem.DataObject;
                    if (proxy.RefreshFolderItem(ref newFolderItem) == RequestStatus.OK)
                    {
                        var id = projectTreeFolderItem.DataObject.ID;
                        ProjectTreeFolderItem _folderItem = ProjectFolderCollection.Where(x => x.DataObject.ID == id).FirstOrDefault();
                        if (_folderItem != null)
                        {
                            _folderItem.DataObject = newFolderItem;
                            _folderItem.DataObject.Enabled = wasEnabled;
                        }
                    }

                    ((ICommunicationObject)proxy).Close();
                }
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Saves a folder's edited data object. On a rename it writes folder and user history
        /// entries that take oldName as the previous name. Service failures are logged at error
        /// level and rethrown as GhostServiceException.
        /// </summary>
        public RequestStatus UpdateFolder(ProjectTreeFolderItem folder, bool folderWasrenamed, string oldName)
        {
            RequestStatus requestStatus = RequestStatus.Fail;

            // A folder that cannot be edited or deleted reports OK without contacting the server.
            if (folder.CanEditOrDelete() == false)
                return RequestStatus.OK;

            if (folder != null)
            {
                try
                {
                    using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        IEvviTia proxy = _serverChannefactory.CreateChannel();

                        FolderItem item = folder.DataObject;
                        // Passed by ref. On OK the object the server returns replaces
                        // folder.DataObject, so the node holds the saved state.
                        requestStatus = proxy.UpdateProjectFolder(ref item, UserContext.CurrentUserName());
                        if (requestStatus == RequestStatus.OK)
                        {
                            folder.DataObject = item;
                            requestStatus = RequestStatus.OK;

                            // The two rename entries format oldName differently. For example, an
                            // oldName of "Repo\A\Old" appears as "Old" in the folder event and in
                            // full in the user event.
                            if (folderWasrenamed)
                            {
                                proxy.AddFolderEvent(new FolderHistory()
                                {
                                    EventType = FolderHistory.FolderHistoryEventType.Changed,
                                    FolderName = oldName,
                                    User = UserContext.CurrentUserName(),
                                    ClientComputer = Environment.MachineName,
                                    FolderId = folder.DataObject.ID,
                                    Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FolderRenamedTo"),Path.GetFileName(oldName),folder.DataObject.Name)
                                });

                                proxy.AddUserHistoryEvent(new UserHistory()
                                {
                                    UserId = Application.Context.Instance.UserContext.User.Id,
                                    User = Application.Context.Instance.UserContext.CurrentUserName(),
                                    EventType = UserHistory.UserHistoryEventType.RenamedFolder,
                                    ClientComputer = Environment.MachineName,
                                    Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FolderRenamedTo"), oldName, folder.DataObject.RelativeSource)
                                });
                            }
                        }

                        ((ICommunicationObject)proxy).Close();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex, true, Logger.Level.Error);
                    throw new DalmeTro.GhostServiceException();
                }
            }

            return requestStatus;
        }

        /// <summary>
        /// Writes a deny record for each selected user on a newly created folder, then returns the
        /// server's status. Any failure becomes GhostServiceException.
        /// </summary>
        public RequestStatus AddUserAccessToNewFolder(List<User> selectedUsers, FolderItem folder)
        {
            try
            {
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();
                    List<FolderItemAccess> accesses = new List<FolderItemAccess>();
                    foreach (User user in selectedUsers)
                    {
                        accesses.Add(new FolderItemAccess() { User = user.Id, Denied = true, Folder = folder.ID });
                        // The plain key kept from AddFolder is cleared inside the loop, so with an
                        // empty selectedUsers it keeps its value and an empty list is sent.
                        folder.EncryptionKeyPT = string.Empty;
                    }

                    var toRet = proxy.AddUserAccessToNewProjectFolder(accesses, UserContext.CurrentUserName());

                    ((ICommunicationObject)proxy).Close();
                    return toRet;
                }
            }
            catch
            {
                throw new GhostServiceException();
            }
        }

        /// <summary>
        /// Looks for the ProjectRoot node among the top-level nodes only, which fits the tree
        /// LoadWithAccess builds. When several match, the last one wins, and with none nothing
        /// happens.
        /// </summary>
        public void SelectAllFoldersForAccess(bool shouldGiveAccess)
        {
            ProjectTreeFolderItem root = null;
            foreach (var item in TreeView.Items)
            {
                foreach (ProjectTreeFolderItem child in item as List<ProjectTreeFolderItem>)
                {
                    ProjectTreeFolderItem childLocal = child;
                    if (child != null && childLocal.DataObject.Type == (int)FolderType.Type.ProjectRoot)
                    {
                        root = childLocal;
                    }
                }
            }

            if (root != null)
            {
                if (shouldGiveAccess)
                {
                    // The node receives itself as the argument, and the change is applied by the
                    // node's own AddFolderAccess or RemoveFolderAccess method.
                    root.AddFolderAccess(root);
                }
                else
                {
                    root.RemoveFolderAccess(root);
                }
            }
        }

        /// <summary>
        /// Links the nodes of ProjectFolderCollection into a hierarchy by Parent ID and returns
        /// those whose parent is not loaded. For example, nodes 1 (Parent -1), 3 (Parent 1), 5
        /// (Parent 3) and 8 (Parent 42) give roots [1, 8], with 3 under 1 and 5 under 3.
        /// </summary>
        private List<ProjectTreeFolderItem> BuildTree()
        {
            try
            {
                // ToDictionary throws ArgumentException when two nodes share an ID, and the catch
                // below then logs it and returns null.
                var map = ProjectFolderCollection.ToDictionary(node => node.DataObject.ID);
                List<ProjectTreeFolderItem> orphans = new List<ProjectTreeFolderItem>();
                var list = ProjectFolderCollection;
                foreach (ProjectTreeFolderItem node in list)
                {
                    ProjectTreeFolderItem parent;
                    // Children are appended to parent.Items in the order of the flat list. The
                    // Items collections are not cleared first, which suits the fresh nodes
                    // LoadFromDatabase creates on each load.
                    if (map.TryGetValue(node.DataObject.Parent, out parent))
                    {
                        node.Parent = parent;
                        parent.Items.Add(node);
                    }
                    else
                    {
                        orphans.Add(node);
                    }
                }

                // The roots keep the order in which they appear in ProjectFolderCollection.
                return orphans;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                // The null is added to TreeView.Items by LoadFromDatabase, so the view shows no
                // folders while ProjectFolderCollection stays filled.
                return null;
            }
        }

        /// <summary>
        /// Asks the server to lock a folder for editing by the current user's ID and returns false
        /// only on AccessDenied or an exception. Each of those cases shows a warning box first, and
        /// every other status returns true.
        /// </summary>
        public bool LockFolder(ProjectTreeFolderItem projectTreeFolderItem)
        {
            try
            {
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();
                    string lockOwner = string.Empty;
                    // lockOwner comes back by ref and names the current holder for the warning
                    // message. The proxy is closed before any dialog, so the channel is not held
                    // open while the message waits.
                    RequestStatus rs = proxy.LockProjectFolder(projectTreeFolderItem.DataObject, Application.Context.Instance.UserContext.User.Id, ref lockOwner);

                    ((ICommunicationObject)proxy).Close();

                    // The server refuses with AccessDenied while another user who is logged on
                    // holds the lock.
                    if (rs == RequestStatus.AccessDenied)
                    {
                        MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FolderCanNotBeEditedLocked"), lockOwner),
                                        ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FolderEditUnexpectedError"), ResourceStringManager.Instance.ResourceManager.GetString("Title")),
                            ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                // Returning false on any exception lets the caller treat a failed lock request the
                // same way as a refused lock.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Releases the lock. Failures are only logged, with no message to the user.
        /// </summary>
        public void UnlockFolder(ProjectTreeFolderItem projectTreeFolderItem)
        {
            try
            {
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();
                    // This call passes the user's Name, while LockFolder passes the user's Id.
                    proxy.UnlockProjectFolder(projectTreeFolderItem.DataObject, Application.Context.Instance.UserContext.User.Name);

                    ((ICommunicationObject)proxy).Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
            }
        }

        public void AddFilesmoveFilesToFolder(ProjectTreeFolderItem folder, List<ProjectListFileItem> items)
        {
        }


        /// <summary>
        /// Refuses a drop when the destination is already the source's parent, which would be no
        /// move, or lies inside the source's subtree, which would be a cycle. For example, a source
        /// 4 with Parent 2 cannot go onto 2 or onto any descendant of 4.
        /// </summary>
        public bool CanDropSourceToChild(ref ProjectTreeFolderItem sourceFolder, ref ProjectTreeFolderItem destinationFolder, ref List<ProjectTreeFolderItem> children)
        {
            bool toRet = true;
                
            // Even after this refusal the subtree is still collected below, so children is filled
            // for the caller either way.
            if (sourceFolder.DataObject.Parent == destinationFolder.DataObject.ID)
            {
                toRet = false;
            }
            // Appends the source's descendants to the caller's list. That list is what the caller
            // can pass on as SelectedDragFolderChildren to MoveFolderToNewDestination.
            CollectAllChildren(ref children, sourceFolder);
            foreach (var child in children)
            {
                if(child.DataObject.ID == destinationFolder.DataObject.ID)
                {
                    toRet = false;
                    break;
                }
            }
            Console.WriteLine(string.Format("Can Drop {0}", toRet));
            return toRet;
        }

        /// <summary>
        /// Moves a folder and its subtree on the server, then moves the node in the local tree and
        /// refreshes the affected nodes. SelectedDragFolderChildren is expected to hold the
        /// source's descendants, as CanDropSourceToChild collects them.
        /// </summary>
        public RequestStatus MoveFolderToNewDestination(ProjectTreeFolderItem sourceFolder, ProjectTreeFolderItem destinationFolder, ref List<ProjectTreeFolderItem> SelectedDragFolderChildren)
        {
            RequestStatus requestStatus = RequestStatus.Fail;
            // The move goes to the server only when the destination takes drops and the source is
            // editable.
            if (!destinationFolder.CanDropFolders() || !sourceFolder.CanEditOrDelete())
                return RequestStatus.Fail;

            try
            {
                using (ChannelFactory<IEvviTia> _serverChannefactory = global::EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = _serverChannefactory.CreateChannel();
                    // The server receives the source first, followed by each descendant, in the
                    // order the caller collected them.
                    List<FolderItem> children = new List<FolderItem>();
                    children.Add(sourceFolder.DataObject);
                    foreach (var child in SelectedDragFolderChildren)
                    {
                        children.Add(child.DataObject);
                    }
                    // The server performs the move as one request. Only OK changes the local tree,
                    // and AssetIsLocked is reported to the user.
                    requestStatus = proxy.MoveFolder(UserContext.CurrentUserName(), sourceFolder.DataObject, destinationFolder.DataObject, children);

                    if (requestStatus == RequestStatus.OK)
                    {
                        proxy.AddUserHistoryEvent(new UserHistory()
                        {
                            ClientComputer = Environment.MachineName,
                            EventType = UserHistory.UserHistoryEventType.MovedFolder,
                            UserId = Application.Context.Instance.UserContext.User.Id,
                            User = Application.Context.Instance.UserContext.CurrentUserName(),
                            Notes = string.Format(_resourceManager.GetString("MovedFolderFormatString"), sourceFolder.DataObject.RelativeSource, destinationFolder.DataObject.RelativeSource)
                        });

                        proxy.AddFolderEvent(new FolderHistory()
                        {
                            EventType = FolderHistory.FolderHistoryEventType.Moved,
                            FolderName = sourceFolder.DataObject.Name,
                            User = UserContext.CurrentUserName(),
                            ClientComputer = Environment.MachineName,
                            FolderId = sourceFolder.DataObject.ID,
                            Notes = string.Format(_resourceManager.GetString("MovedFolderFormatString"), sourceFolder.DataObject.RelativeSource, destinationFolder.DataObject.RelativeSource)
                        });
                        // The lookups assume both parents are in the collection. If either is
                        // missing, FirstOrDefault returns null and the exception is rethrown as
                        // GhostServiceException. The source node's Parent moves with it; its
                        // DataObject.Parent is updated by the refresh below.
                        ProjectFolderCollection.Where(x => x.DataObject.ID == sourceFolder.DataObject.Parent).FirstOrDefault().Items.Remove(sourceFolder);
                        ProjectTreeFolderItem newParent = ProjectFolderCollection.Where(x => x.DataObject.ID == destinationFolder.DataObject.ID).FirstOrDefault();
                        newParent.Items.Add(sourceFolder);
                        sourceFolder.Parent = newParent;

                        //update children items because of cascading
                        RefreshItemsChildren(ref destinationFolder);
                        // The destination node is refreshed after its descendants. Both refresh
                        // calls swallow their own errors, so a failed refresh leaves old data on
                        // the nodes but does not fail the move.
                        RefreshItem(ref destinationFolder);
                    }
                    else if (requestStatus == RequestStatus.AssetIsLocked)
                    {
                        // Only a lock is explained to the user. Any other non-OK status is
                        // returned without a message.
                        MessageBox.Show(_resourceManager.GetString("CantMoveFolderFileLocked"), _resourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                    ((ICommunicationObject)proxy).Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                // Includes the null lookups described above, so a local tree that no longer
                // matches the server also surfaces as GhostServiceException after the server has
                // already moved the folder.
                throw new DalmeTro.GhostServiceException();
            }
            return requestStatus;
        }
    }
}
