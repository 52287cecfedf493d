/*
 * Tree node for a folder. Parent is a foreign key to another FolderItem row, so folders nest by
 * id, and Type is a raw int. FolderStatus uses the nested Status enum, whose numbers 0 to 3 are
 * explicit. Enabled and EncryptionKeyPT carry Ignore, so SQLite.Net keeps no column for them and
 * they live only in memory.
 */
using System;
using DataObjects.Model;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class FolderItem
    {
        public enum Status
        {
            OK=0,
            Locked=1,
            Deleted=2,
            ReadOnlyLocked=3
        }

        [PrimaryKey, AutoIncrement] public int ID { get; set; }
        [ForeignKey(typeof(FolderItem))] public int Parent { get; set; }
        public string RelativeSource { get; set; }
        public string Name { get; set; }
        public bool Expanded { get; set; }
        public bool Selected { get; set; }
        public string Icon { get; set; }
        [Ignore] public bool Enabled { get; set; }
        public int Type { get; set; }
        public string PersonalFolderOwner { get; set; }
        public string FolderKey { get; set; }
        public FolderItem.Status FolderStatus { get; set; }
        public int User { get; set; }
        [Ignore]
        public string EncryptionKeyPT { get; set; }
    }
}
