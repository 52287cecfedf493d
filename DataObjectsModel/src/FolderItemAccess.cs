/*
 * Access row joining one FolderItem and one User by foreign-key ids; Denied is a boolean flag on
 * that pairing, false unless set.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class FolderItemAccess
    {
        [PrimaryKey, AutoIncrement] public int ID { get; set; }
        [ForeignKey(typeof(FolderItem))] public int Folder { get; set; }
        [ForeignKey(typeof(User))] public int User { get; set; }
        public bool Denied { get; set; }
    }
}
