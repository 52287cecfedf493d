/*
 * Tracks one file a user has opened: the local copy's path and hash, the owning process, and the
 * server it came from. Status holds an OpenFileStatus.Status number, and ActionOnClose holds an
 * eCloseAction number. The Is, AssetIsMissing, IsBereaved and HasNoProcess helpers each test
 * Status against one or more OpenFileStatus members. DestroyAsset shreds the copy and every file
 * in its folder, then removes the folder.
 */
using SQLite.Net.Attributes;
using System;
using System.IO;
using FileShredder;

namespace DataObjects.Model
{
    public class OpenFile
    {
        public enum eCloseAction
        {
            Destroy,
            Delete,
            None
        };
        /// <summary>
        /// Editing counts as open through the upload and closed stages too, so a Status of
        /// EditingClosed still returns true.
        /// </summary>
        public bool IsOpenForEdit()
        {

            if (Status == (int)OpenFileStatus.Status.OpenForEditing || Status == (int)OpenFileStatus.Status.EditingUploadToServer || Status == (int)OpenFileStatus.Status.EditingClosed)
                return true;
            return false;
        }

        public bool IsOpenForViewing()
        {
            if (Status == (int)OpenFileStatus.Status.OpenForViewing)
                return true;
            return false;
        }

        public bool AssetIsMissing()
        {
            return Status == (int)OpenFileStatus.Status.OpenForEditingMissingAsset || Status == (int)OpenFileStatus.Status.OpenForViewingAssetMissing;
        }

        public bool IsBereaved()
        {
            return Status == (int)OpenFileStatus.Status.BereavedWhilstEditing || Status == (int)OpenFileStatus.Status.BereavedWhilstViewing;
        }

        public bool HasNoProcess()
        {
            return Status == (int)OpenFileStatus.Status.OpenForEditingNoParentProcess || Status == (int)OpenFileStatus.Status.OpenForViewingNoParentProcess;
        }

        /// <summary>
        /// Shreds Filepath, then each file left in its directory, then deletes the directory
        /// non-recursively, so a remaining subfolder makes Directory.Delete throw. Any exception
        /// returns false, and steps already done stay done.
        /// </summary>
        public bool DestroyAsset()
        {
            try
            {
                var securedName = Path.GetFullPath(Filepath);
                string tempFolder = System.IO.Path.GetDirectoryName(Filepath);
                FileDestoyer.Instance.Destroy(Filepath, FileDestoyer.DestructionType.DeepShred);
                foreach (string file in Directory.GetFiles(tempFolder))
                {
                    FileDestoyer.Instance.Destroy(file, FileDestoyer.DestructionType.DeepShred);
                }
                Directory.Delete(tempFolder);
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// The timestamp is local time in the culture-dependent "f" format.
        /// </summary>
        public OpenFile()
        {
            Timestamp = $"{DateTime.Now:f}";
        }
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int FileId { get; set; }
        public int FolderId { get; set; }
        public string Filepath { get; set; }
        public string FileHash { get; set; }
        public string Timestamp { get; set; }
        /// <summary>
        /// A new OpenFile has Status 0, which is OpenFileStatus.Status.Ready.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// A new OpenFile has ActionOnClose 0, which is eCloseAction.Destroy.
        /// </summary>
        public int ActionOnClose { get; set; }
        public string UserName { get; set; }
        public int UserId { get; set; }
        public string ServerName { get; set; }
        public string ServerPort { get; set; }
        public string Process { get; set; }
        public int ProcessId { get; set; }

    }
}
