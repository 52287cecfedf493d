using System;
using System.ComponentModel;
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
            var openFile = new OpenFile
            {
                Filepath = args[0],
                FileId = int.Parse(args[1]),
                FolderId = int.Parse(args[2]),
                UserName = args[3],
                UserId = int.Parse(args[4]),
                FileHash = SecurityContext.Instance.GetFileHash(args[0]),
                Status = (int)(isEditing ? OpenFileStatus.Status.OpenForEditing : OpenFileStatus.Status.OpenForViewing),
                ServerName = args[7],
                ServerPort = args[8],
                Process = string.Empty,
                ProcessId = -1
            };

            // Recorded before the viewer starts, so that LorreVan cleans up even when it cannot start.
            var openFileController = new OpenFileController();
            openFileController.Add(ref openFile);

            try
            {
                Process viewer = Process.Start(new ProcessStartInfo(args[0]) { UseShellExecute = true });
                if (viewer == null)
                {
                    // The file went to a program already running: no process to watch, so the record
                    // is kept for the Open files panel (Accept or Discard).
                    openFile.Status = (int)(isEditing ? OpenFileStatus.Status.OpenForEditingNoParentProcess : OpenFileStatus.Status.OpenForViewingNoParentProcess);
                    openFileController.Update(openFile);
                    return;
                }

                openFile.ProcessId = viewer.Id;
                openFile.Process = viewer.ProcessName;
                openFileController.Update(openFile);
                viewer.WaitForExit();
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                // No program could open the file, or the viewer has already exited; the record is
                // marked closed below.
            }

            openFile.Status = (int)(isEditing ? OpenFileStatus.Status.EditingClosed : OpenFileStatus.Status.ViewingClosed);
            openFileController.Update(openFile);
        }
    }
}
