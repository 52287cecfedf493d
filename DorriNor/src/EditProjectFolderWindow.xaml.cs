/*
 * Renames a project tree folder through a modal dialog. The constructor puts the folder's current
 * name in the edit box. Either the Create button or the Return key validates the text, writes the
 * new name into the item's data object and asks ProjectTreeController to update the folder. On
 * success the window shows a toast, raises Name on the tree item and closes with a true result. On
 * any other status the old name is put back and the window stays open with a message.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.IO;
using DorriNor.Controls.ProjectTree;
using System.ComponentModel;
using DorriNor.Controls.Toast;

namespace DorriNor
{
    public partial class EditProjectFolderWindow : Window
    {
        /// <summary>
        /// Set by the opener before the dialog is shown; it is read only after a successful update,
        /// to show the success toast.
        /// </summary>
        public ToastManager ToastManager { get; set; }
        /// <summary>
        /// The tree item being renamed; its DataObject is changed in place, so anything holding the
        /// same item sees the new or restored name.
        /// </summary>
        private ProjectTreeFolderItem ParentItem { get; set; }

        public EditProjectFolderWindow(ProjectTreeFolderItem item)
        {
            InitializeComponent();

            ParentItem = item;
            folderNameEdit.Text = ParentItem.DataObject.Name;
            folderNameEdit.Focus();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void FolderNameEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The click handler ignores both arguments, so passing null runs the same
                // validation and update as pressing the button.
                CreateButton_Click(null, null);
            }
        }

        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            string name = folderNameEdit.Text;
            // Only the exact empty string is caught here; a name made only of spaces passes both
            // checks.
            if (name == string.Empty)
            {
                MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("EmptyFolderNameError"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                folderNameEdit.Focus();
                return;
            }
            // Path.GetInvalidPathChars holds control characters and a few symbols but not the
            // separators \ or /, so a name containing them passes this check.
            if (!String.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("InvalidFolderCharMessage"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                folderNameEdit.Focus();
                return;
            }

            // The comparison ignores case: renaming "Docs" to "docs" gives false here, yet Name is
            // still set to the new spelling and sent below.
            bool nameHasChanged = ParentItem.DataObject.Name.ToLower() != name.ToLower();
            // The old source is taken before the rename and passed to UpdateFolder; the old name
            // is kept so it can be restored if the update is refused.
            string originalSource = ParentItem.DataObject.RelativeSource;
            string originalName = ParentItem.DataObject.Name;
            // The item is renamed before the server call, which sends it.
            ParentItem.DataObject.Name = name;

            ProjectTreeController fc = new ProjectTreeController();
            DataControllers.RequestStatus result = fc.UpdateFolder(ParentItem, nameHasChanged, originalSource);

            // A refused rename leaves the folder as it was.
            if (result != DataControllers.RequestStatus.OK)
                ParentItem.DataObject.Name = originalName;

            if (result == DataControllers.RequestStatus.OK)
            {
                ToastManager.ShowSuccess(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("ProjectFolderNameUpdated"));
                // Raised on the tree item itself because only DataObject.Name was assigned, so
                // bindings on the item can pick up the new name.
                ParentItem.OnPropertyChanged(new PropertyChangedEventArgs("Name"));

                // The true result tells the opener the rename went ahead; setting it closes the
                // window.
                DialogResult = true;
            }
            else if (result == DataControllers.RequestStatus.AccessDenied)
            {
                MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("AccessDeniedFolderCreation"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (result == DataControllers.RequestStatus.AssetAlreadyExists)
            {
                // The typed name and the title fill the message's placeholders; the text is then
                // selected so the user can type over it.
                MessageBox.Show(string.Format(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("DuplicateFolderName"), name, DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title")), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                folderNameEdit.Focus();
                folderNameEdit.SelectAll();
            }
            else
            {
                // Any other status lands here; like the branches above, this leaves the window
                // open for another try.
                MessageBox.Show(DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("CouldNotCreateFolder"), DorriNor.ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            Help.ContextHelp.Show(Help.ContextHelp.eFeature.ProjectFolderWindow);
        }

    }
}
