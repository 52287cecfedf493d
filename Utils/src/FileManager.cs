using System.IO;
using FileShredder;

namespace Utils
{
    public static class FileManager
    {
        /// <summary>
        /// True when another process holds the file open (sharing or lock violation).
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            return FileDestoyer.Instance.IsFileLocked(file.FullName);
        }
    }
}
