using System;
using System.IO;
using GVSecurity;

namespace DorriNorReader
{
    /// <summary>
    /// Opens the files FileShareManager shares: each was encrypted with the share password and
    /// named "&lt;file&gt;&lt;EncryptedFileExension&gt;"; the decrypted file is written beside it under
    /// its own name.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Arguments: the shared files (what dropping them on the program gives).
        /// </summary>
        public static void Main(string[] args)
        {
            Console.Write("Share password: ");
            var password = new Password(Console.ReadLine() ?? string.Empty);
            foreach (string file in args)
            {
                string plainPath = null;
                SecurityResponse.Type result = SecurityContext.Instance.DecryptFile(password, file, Path.GetFileNameWithoutExtension(file), ref plainPath);
                if (result == SecurityResponse.Type.Success)
                    Console.WriteLine($"{file}: written to {plainPath}");
                else if (result == SecurityResponse.Type.DecryptionFailed)
                    Console.WriteLine($"{file}: wrong password, nothing written");
                else
                    Console.WriteLine($"{file}: could not be read");
            }

            Console.WriteLine("Press Enter to close.");
            Console.ReadLine();
        }
    }
}
