/*
 * Audit row for one event on a folder. FolderId's foreign-key attribute names FileItem, and
 * EventType is typed by the nested FolderHistoryEventType enum. Timestamp, client computer and
 * notes are stored as strings.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class FolderHistory
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [ForeignKey(typeof(FileItem))] public int FolderId { get; set; }
        public string FolderName { get; set; }
        public string User { get; set; }
        public FolderHistoryEventType EventType { get; set; }
        public string Timestamp { get; set; }
        public string ClientComputer { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Numbers are explicit from 0 to 11, so stored values stay stable; a new event should take
        /// the next unused number, 12.
        /// </summary>
        public enum FolderHistoryEventType
        {
            Added = 0,
            Deleted = 1,
            Changed = 2,
            FileAdded = 3,
            FileRemoved = 4,
            FileMoved = 5,
            AccessRightGranted = 6,
            AccessRightRemoved = 7,
            FolderKeyChanged = 8,
            Locked = 9,
            Unlocked = 10,
            Moved = 11
        }
    }
}
