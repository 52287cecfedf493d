/*
 * Extension methods that turn a FileItem.FileStatus into display text, using the shared
 * ResourceStringManager's ResourceManager. AsString takes every status it names from the
 * resources. AsErrorString takes only Locked from the resources and gives fixed English text for
 * the others, so that text does not follow the resource culture. A status that neither switch
 * names yields an empty string.
 */
using System.Resources;
using DataObjects.Model;

namespace DorriNor.ProjectList
{
    public static class FileitemStatus
    {
        /// <summary>
        /// Ready and Missing have no case here, so they give an empty string; for example, Ready
        /// gives "" here while AsString gives the FileStatusReady text.
        /// </summary>
        public static string AsErrorString(this FileItem.FileStatus me)
        {
            ResourceManager resourceManager = ResourceStringManager.Instance.ResourceManager;
            // Empty is the fallback for any status without a case.
            string statusString = string.Empty;
            switch (me)
            {
                case FileItem.FileStatus.Locked:
                    // ResourceManager.GetString returns null for a key the resources lack, so this
                    // case can yield null rather than empty.
                    statusString = resourceManager.GetString("FileStatusMessageLocked");
                    break;
                case FileItem.FileStatus.ReadyToSecure:
                    statusString = "Pending encryption";
                    break;
                case FileItem.FileStatus.SecurityCleanup:
                    statusString = "Finialising encryption";
                    break;
                case FileItem.FileStatus.Secured:
                    statusString = "Secured";
                    break;
                case FileItem.FileStatus.Uploading:
                    statusString = "Uploading to server";
                    break;
                case FileItem.FileStatus.Downloading:
                    statusString = "Downloading";
                    break;
                case FileItem.FileStatus.Deleted:
                    statusString = "Deleted";
                    break;
            }

            return statusString;
        }

        /// <summary>
        /// Unlike AsErrorString, every case reads the resources, so the text follows the resource
        /// culture. Deleted and Missing use the keys "Deleted" and "MissingFile", not keys
        /// beginning with FileStatus.
        /// </summary>
        public static string AsString(this FileItem.FileStatus me)
        {
            ResourceManager resourceManager = ResourceStringManager.Instance.ResourceManager;
            string statusString = string.Empty;
            switch (me)
            {
                case FileItem.FileStatus.Locked:
                    statusString = resourceManager.GetString("FileStatusLocked");
                    break;
                case FileItem.FileStatus.Ready:
                    statusString = resourceManager.GetString("FileStatusReady");
                    break;
                case FileItem.FileStatus.ReadyToSecure:
                    statusString = resourceManager.GetString("FileStatusPendingEncryption");
                    break;
                case FileItem.FileStatus.SecurityCleanup:
                    statusString = resourceManager.GetString("FileStatusFinialisingEncryption");
                    break;
                case FileItem.FileStatus.Secured:
                    statusString = resourceManager.GetString("FileStatusSecured");
                    break;
                case FileItem.FileStatus.Uploading:
                    statusString = resourceManager.GetString("FileStatusUploading");
                    break;
                case FileItem.FileStatus.Downloading:
                    statusString = resourceManager.GetString("FileStatusDownloading");
                    break;
                case FileItem.FileStatus.Deleted:
                    statusString = resourceManager.GetString("Deleted");
                    break;
                case FileItem.FileStatus.Missing:
                    statusString = resourceManager.GetString("MissingFile");
                    break;
            }

            return statusString;
        }
    }

}
