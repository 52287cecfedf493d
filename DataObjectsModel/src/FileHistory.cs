/*
 * Audit row for one event on a file, tied to a FileItem by FileID. File name, user, client
 * computer and notes are stored as text, and Timestamp is also a string. EventType is a plain int,
 * while the nested enum below lists its known values.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class FileHistory
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [ForeignKey(typeof(FileItem))] public int FileID { get; set; }
        public string FileName { get; set; }
        public string User { get; set; }
        public int EventType { get; set; }
        public string Timestamp { get; set; }
        public string ClientComputer { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Values are explicit, so stored rows keep their meaning if members move; a new event
        /// should take an unused number such as 16.
        /// </summary>
        public enum FileHistoryEventType
        {
            Added = 0,
            Deleted = 1,
            Viewed = 2,
            Edited = 3,
            Downloaded = 4,
            Changed = 5,
            Closed = 6,
            SentToDevice = 7,
            SentToCloud = 8,
            ForceClose = 9,
            ChangedPassword = 10,
            Transient = 11,
            ClonedToLocal = 12,
            BackedUp = 13,
            Moved = 14,
            Unlocked = 15
        }
    }
}
