/*
 * Links a FileItem row and a User row by id and holds Access as a raw integer; no enum in this
 * class defines its values.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class FileAccess
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [ForeignKey(typeof(FileItem))] public int FileId { get; set; }
        [ForeignKey(typeof(User))] public int UserId { get; set; }
        public int Access { get; set; }
    }
}
