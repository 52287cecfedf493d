/*
 * Row naming the disk and path of a repository, with a manually assigned Id.
 */
using SQLite.Net.Attributes;

namespace DataObjects.Model
{
    public class Repo
    {
        [PrimaryKey] public int Id { get; set; }
        public string Disk { get; set; }
        public string Path { get; set; }
    }
}
