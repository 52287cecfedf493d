/*
 * Stores one user's expanded and selected state for one folder, matched by Username text rather
 * than by a user id.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class FolderItemView
    {
        [PrimaryKey, AutoIncrement] public int ID { get; set; }
        [ForeignKey(typeof(FolderItem))] public int Folder { get; set; }
        public string Username { get; set; }
        public bool Expanded { get; set; }
        public bool Selected { get; set; }
    }
}
