/*
 * Deletes a file through a lazily created single shared instance and reports the outcome as a
 * DestroyResult code. Destroy clears the file's attributes, asks IsFileLocked whether another
 * handle blocks it, and only then deletes it.
 */
namespace FileShredder
{
    using System;
    using System.IO;
    public class FileDestoyer
    {
        /// <summary>
        /// Lazy defers building the instance until Instance is first read.
        /// </summary>
        private static readonly Lazy<FileDestoyer> lazy =
            new Lazy<FileDestoyer>(() => new FileDestoyer());
        public static FileDestoyer Instance { get { return lazy.Value; } }

        private FileDestoyer()
        {
        }

        public enum DestructionType
        {
            StandardDelete = 0,
            FastShred = 1,
            DeepShred = 2
        }

        public enum DestroyResult
        {
            OK = 0,
            Fail = 1,
            NoTool = 2,
            FileDoesNotExist = 3,
            FileLocked = 4
        }

        public DestroyResult Destroy(string filepath, DestructionType destructionType)
        {
            try
            {
                if(File.Exists(filepath))
                {
                    // Clearing read-only lets both the read-write open in IsFileLocked and
                    // File.Delete proceed.
                    File.SetAttributes(filepath, FileAttributes.Normal);
                    if (IsFileLocked(filepath))
                    {
                        return DestroyResult.FileLocked;
                    }

                    File.Delete(filepath);

                    return DestroyResult.OK;
                }

                return DestroyResult.FileDoesNotExist;
            }
            catch
            {
                // Any exception, including one from SetAttributes or Delete, becomes Fail.
                return DestroyResult.Fail;
            }
        }

        public bool IsFileLocked(string filePath)
        {
            try
            {
                // This opens the file for read-write with no sharing, so an existing handle
                // elsewhere raises IOException.
                using(File.Open(filePath, FileMode.Open)){}
            }
            catch(IOException e)
            {
                // Keeping the low 16 bits yields the Win32 code, for example 0x80070020 gives 32
                // (sharing violation), and 33 is a lock violation.
                int errorCode = System.Runtime.InteropServices.Marshal.GetHRForException(e) & ((1 << 16) - 1);
                return errorCode == 32 || errorCode == 33;
            }             
            // Other IOException codes also end here as not locked.
            return false;
        }
    }
}
