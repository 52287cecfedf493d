using System;
using System.Diagnostics;
using DataControllers;
using DataObjects.Model;
using GVSecurity;

namespace DorriNorFileController
{
    /// <summary>
    /// Started by the client (FileController.CreateAndStartFileOpenProcess) for each decrypted file.
    /// Records the file in the client's OpenFile table, opens it with the system's default handler
    /// and marks it closed once the handler exits, so that LorreVan can clean up after it.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Arguments, in the order GetCommandArgsForFileOpen writes them: file path, file id,
        /// folder id, user name, user id, password ciphertext, Edit or View, server, port.
        /// </summary>
        public static void Main(string[] args)
        {
            bool isEditing = args[6] == "Edit";
            string fileHash = SecurityContext.Instance.GetFileHash(args[0]);
            Process viewer = Process.Start(new ProcessStartInfo(args[0]) { UseShellExecute = true });
            string viewerName = string.Empty;
            try
            {
                // A handler that passes the file on to a running instance leaves no process to watch.
                viewerName = viewer?.ProcessName ?? string.Empty;
            }
            catch (InvalidOperationException)
            {
                // The viewer has already exited; the record is marked closed below.
            }

            var openFile = new OpenFile
            {
                Filepath = args[0],
                FileId = int.Parse(args[1]),
                FolderId = int.Parse(args[2]),
                UserName = args[3],
                UserId = int.Parse(args[4]),
                FileHash = fileHash,
                Status = (int)(isEditing ? OpenFileStatus.Status.OpenForEditing : OpenFileStatus.Status.OpenForViewing),
                ServerName = args[7],
                ServerPort = args[8],
                Process = viewerName,
                ProcessId = viewer?.Id ?? -1
            };

            var openFileController = new OpenFileController();
            openFileController.Add(ref openFile);

            viewer?.WaitForExit();
            openFile.Status = (int)(isEditing ? OpenFileStatus.Status.EditingClosed : OpenFileStatus.Status.ViewingClosed);
            openFileController.Update(openFile);
        }
    }
}
