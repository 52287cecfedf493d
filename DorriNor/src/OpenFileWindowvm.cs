/*
 * Turns an OpenFileStatus value into a localized label by switching over resource keys, and
 * defines the row object for the open-files list. The row keeps its display strings next to the
 * OpenFile record they describe.
 */
using DataObjects.Model;
using DorriNor.ProjectList;

namespace DorriNor
{

    /// <summary>
    /// AsString is an extension method, so callers write status.AsString().
    /// </summary>
    internal static class OpenFilesStatusExtensions
    {
        /// <summary>
        /// Maps a status to its display label. Missing and BereavedMissingFile share a label, as do
        /// UploadError and UploadError1. Any status not listed yields an empty string.
        /// </summary>
        public static string AsString(this OpenFileStatus.Status me)
        {
            string returnValue = string.Empty;

            switch (me)
            {
                case OpenFileStatus.Status.OpenForEditing:
                    returnValue = ResourceStringManager.Instance.ResourceManager.GetString("Editing");
                    break;
                case OpenFileStatus.Status.EditingClosed:
                    returnValue = ResourceStringManager.Instance.ResourceManager.GetString("EditingClosed");
                    break;
                case OpenFileStatus.Status.OpenForViewing:
                    returnValue = ResourceStringManager.Instance.ResourceManager.GetString("Viewing");
                    break;
                case OpenFileStatus.Status.EditingUploadToServer:
                    returnValue = ResourceStringManager.Instance.ResourceManager.GetString("UploadingToServer");
                    break;
                // The two bereaved statuses get different labels, one for an interrupted edit and
                // one for an interrupted view.
                case OpenFileStatus.Status.BereavedWhilstEditing:
                    returnValue = ResourceStringManager.Instance.ResourceManager.GetString("ShutdownDetectedEdit");
                    break;
                case OpenFileStatus.Status.BereavedWhilstViewing:
                    returnValue = ResourceStringManager.Instance.ResourceManager.GetString("ShutdownDetected");
                    break;
                // The viewing and editing missing-asset statuses both fall through to the same
                // "FileDoesNotExist" label.
                case OpenFileStatus.Status.OpenForViewingAssetMissing:
                case OpenFileStatus.Status.OpenForEditingMissingAsset:
                    returnValue = ResourceStringManager.Instance.ResourceManager.GetString("FileDoesNotExist");
                    break;
                // A close error and an editing session with no parent process both map to the
                // "ManualActionRequired" label.
                case OpenFileStatus.Status.CloseError:
                case OpenFileStatus.Status.OpenForEditingNoParentProcess:
                    returnValue = ResourceStringManager.Instance.ResourceManager.GetString("ManualActionRequired");
                    break;
            }
            return returnValue;
        }
    }


    /// <summary>
    /// One row of the open-files list. Status and OpenTime are display strings, and DataObject is
    /// the underlying OpenFile record.
    /// </summary>
    public class OpenFilesWindowItem
    {
        public OpenFilesWindowItem()
        {
            // Bereaved is not set here, so it also keeps its default of false. A new row is
            // neither missing nor bereaved until a caller sets those flags.
            IsMissing = false;
        }

        public string Filename
        {
            get;
            set;
        }
        public string OpenTime
        {
            get;
            set;
        }
        public string Status
        {
            get;
            set;
        }
        public OpenFile DataObject
        {
            get;
            set;
        }

        public bool IsMissing
        {
            get;
            set;
        }

        public bool Bereaved
        {
            get;
            set;
        }

        public string ToolTip
        {
            get;
            set;
        }

        public string Process
        {
            get; set;
        }
    }


}
