/*
 * Describes one stored file: its names and path, a parent FolderItem, a byte size with a display
 * label, owner and current-user fields, and a status held as a raw int. The Deleted, Missing,
 * Locked and Ready getters each compare that int with one FileStatus member, so Status must hold
 * FileStatus numbers. DestoryFile shreds a file through the FileShredder library and then deletes
 * its whole directory tree.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using FileShredder;
using System.IO;

namespace DataObjects.Model
{
    public class FileItem
    {
        /// <summary>
        /// Members are implicit, so Locked is 0 and Missing is 9; appending a member keeps stored
        /// values, while inserting one shifts them.
        /// </summary>
        public enum FileStatus
        {
            Locked,
            Ready,
            Uploading,
            Downloading,
            ReadyToSecure,
            SecurityCleanup,
            Secured,
            Failed,
            Deleted,
            Missing
        }

        public bool Deleted
        {
            get
            {
                if ( Status == (int)DataObjects.Model.FileItem.FileStatus.Deleted )
                    return true;
                return false;
            }
        }

        public bool Missing
        {
            get
            {
                if ( Status == (int)DataObjects.Model.FileItem.FileStatus.Missing )
                    return true;
                return false;
            }
        }


        /// <summary>
        /// A new FileItem starts with Status 0, which is FileStatus.Locked, so this returns true
        /// until Status is set.
        /// </summary>
        public bool Locked
        {
            get
            {
                if ( Status == (int)DataObjects.Model.FileItem.FileStatus.Locked )
                    return true;
                return false;
            }
        }


        public bool Ready
        {
            get
            {
                if ( Status == (int)DataObjects.Model.FileItem.FileStatus.Ready )
                    return true;
                return false;
            }
        }
        /// <summary>
        /// Destroys the file with the DeepShred method, then removes its whole folder.
        /// </summary>
        public static void DestoryFile(string filename)
        {
            // The directory is found before shredding. The recursive Directory.Delete below then
            // removes every other file and subfolder beside this file as well. A bare name with no
            // directory part gives no usable path here.
            string path = System.IO.Path.GetDirectoryName(filename);
            FileDestoyer.Instance.Destroy(filename, FileDestoyer.DestructionType.DeepShred);
            Directory.Delete(path, true);
        }
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Filename { get; set; }
        public string Filepath { get; set; }
        public string SecuredFileName { get; set; }
        [ForeignKey(typeof(FolderItem))] public int ParentFolder { get; set; }
        /// <summary>
        /// Integer form of FileStatus; the four status getters above read it.
        /// </summary>
        public int Status { get; set; }
        public string CurrentUser { get; set; }
        public string PersonalFileOwner { get; set; }
        public long Filesize { get; set; }
        public string FilesizeLabel { get; set; }
        public string LastEditDate { get; set; }

    }
}
