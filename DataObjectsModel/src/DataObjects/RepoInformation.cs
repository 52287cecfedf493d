/*
 * Plain data holder for a repository path with folder and file counts and two long size figures.
 */
namespace DataObjects
{
    public class RepoInformation
    {
        public string Path { get; set; }
        public int Folders { get; set; }
        public int Files { get; set; }
        public long Size { get; set; }
        public long Available { get; set; }
    }
}
