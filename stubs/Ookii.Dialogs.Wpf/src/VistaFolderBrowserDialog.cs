// Stand-in for Ookii.Dialogs.Wpf.VistaFolderBrowserDialog, which no registry here serves.
// Hands on to the Windows Forms folder browser.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// Lets the user pick a folder.
    /// </summary>
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; }

        /// <summary>
        /// The Forms browser has no title of its own; the description is always shown.
        /// </summary>
        public bool UseDescriptionForTitle { get; set; }

        public string SelectedPath { get; set; }

        /// <summary>
        /// Shows the browser; true when a folder was chosen, and SelectedPath then holds it.
        /// </summary>
        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Description;
                if (!string.IsNullOrEmpty(SelectedPath))
                {
                    dialog.SelectedPath = SelectedPath;
                }
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
