/*
 * Records when a user last viewed an item; LastViewed is a long timestamp and User a plain user
 * id.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class RecentFile
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [ForeignKey(typeof(FolderItem))] public int FileItem { get; set; }
        public long LastViewed { get; set; }
        public int User { get; set; }
    }
}
