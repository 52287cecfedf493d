/*
 * Records a favourite as a row whose FileItem column is declared as a foreign key to FolderItem.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class Favourite
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [ForeignKey(typeof(FolderItem))] public int FileItem { get; set; }
    }
}
