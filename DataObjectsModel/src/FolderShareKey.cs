/*
 * Holds a key string for one folder and one user, both linked by foreign key; Depricated flags a
 * key row without removing it.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class FolderShareKey
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [ForeignKey(typeof(FolderItem))] public int FolderID { get; set; }
        [ForeignKey(typeof(User))] public int User { get; set; }
        public string Key { get; set; }
        public bool Depricated { get; set; }
    }
}
