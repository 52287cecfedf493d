/*
 * Polls every ten seconds for files recorded as open and cleans up the ones no longer in use. A
 * tick does nothing until the client database file exists, and does nothing while the DorriNor
 * file controller process is running. Otherwise it handles each entry that is neither bereaved nor
 * without a process. It points the shared SystemInfo server settings at that entry's server and
 * opens a channel. Then it either flags an edited, changed file for upload, or releases the server
 * lock and deletes the local asset and the open-file entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Timers;
using Application;
using DataControllers;
using DataObjects.Model;
using EvviTia;
using GVSecurity;
using SystemInfo;
using Timer = System.Timers.Timer;
using Utils;

namespace LorreVan
{
    public class FileMonitor
    {
        /// <summary>
        /// Set only by WatchAndWait, so Stop must not be called before it.
        /// </summary>
        private Timer Trigger { get; set; }

        public void WatchAndWait()
        {
            // Interval is in milliseconds: 10 * 1000 = 10 seconds. Elapsed fires on a thread-pool
            // thread; a tick that arrives while another is still running is skipped.
            this.Trigger = new Timer(10 * 1000);
            this.Trigger.Elapsed += new ElapsedEventHandler(GuardedTimerCallback);
            this.Trigger.Start();
        }

        public void Stop()
        {
            this.Trigger.Stop();
            Console.WriteLine("Stopping file watcher...");
        }

        /// <summary>
        /// Static, so one guard serves every FileMonitor in the process: 0 means idle, 1 means a
        /// tick is running.
        /// </summary>
        private static int tickRunning;

        private static void GuardedTimerCallback(object sender, ElapsedEventArgs e)
        {
            // Atomically moves the flag from 0 to 1. A nonzero result means another tick holds it,
            // so this one returns at once instead of waiting.
            if (System.Threading.Interlocked.CompareExchange(ref tickRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                TimerCallback(sender, e);
            }
            finally
            {
                // Reset in finally so that an exception in TimerCallback cannot leave the flag at
                // 1 and block every later tick.
                System.Threading.Interlocked.Exchange(ref tickRunning, 0);
            }
        }

        private static void TimerCallback(object sender, ElapsedEventArgs e)
        {
            Console.WriteLine("Watching...");

            // OpenFileController is only queried once the database file exists; until then each
            // tick ends here.
            if (!File.Exists(Context.Instance.ProgramInfo.ClientDatabasePath))
            {
                Console.WriteLine("Database not ready...");
                return;
            }

            var openFilesController = new OpenFileController();
            List<OpenFile> openFiles = openFilesController.GetAll();
            var numberOfOpenFiles = openFiles.Count();

            if (numberOfOpenFiles <= 0)
            {
                Console.WriteLine("Nothing to do...");
                return;
            }

            Console.WriteLine($"{openFiles.Count} files are open");
            // While the file controller process runs, no entry is touched this tick; cleanup waits
            // for a tick after it has exited.
            if (IsFileControllerRunning())
            {
                return;
            }

            foreach (var openFile in openFiles)
            {
                // Bereaved entries and entries with no process are only logged and kept; only the
                // rest reach the server.
                if (openFile.IsBereaved())
                {
                    Console.WriteLine("File Is Bereaved");
                }
                else if (openFile.HasNoProcess())
                {
                    Console.WriteLine("File has no process");
                }
                else
                {
                    try
                    {
                        // SystemInfo.Instance is process-wide state, overwritten per entry just
                        // before the channel factory is created.
                        SystemInfo.SystemInfo.Instance.ServerName = openFile.ServerName;
                        SystemInfo.SystemInfo.Instance.ServerPort = openFile.ServerPort;
                        using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                        {
                            var proxy = channelFactory.CreateChannel();

                            // A missing local file is cleaned up whether or not it was open for
                            // edit.
                            if (!File.Exists(openFile.Filepath))
                            {
                                HandleMissingFileScenario(ref proxy, openFile);
                            }
                            else
                            {
                                // Only files open for edit are hash-checked. An unchanged edited
                                // file, or any file not open for edit, falls through to cleanup.
                                if (openFile.IsOpenForEdit())
                                {
                                    var hasChanged = HandleFileChangedScenario(openFile);
                                    if (hasChanged)
                                    {
                                        // This file keeps its lock and copy for upload; the
                                        // tick goes on to the next file.
                                        continue;
                                    }
                                }

                                RemoveLocksAndAssets(ref proxy, openFile);
                            }

                            ((IClientChannel)proxy).Close();
                        }
                    }
                    catch
                    {
                        // Any failure for this entry is logged here, and the loop continues with
                        // the next entry.
                        Logger.Instance.Error("DorriNor server failed whilst handling open files", true);
                    }
                }
            }
        }

        /// <summary>
        /// Delegates entirely to RemoveLocksAndAssets.
        /// </summary>
        private static void HandleMissingFileScenario(ref DalmeTro.IEvviTia proxy, OpenFile openFile)
        {
            RemoveLocksAndAssets(ref proxy, openFile);
        }

        /// <summary>
        /// Failures while releasing the lock are swallowed, so the local cleanup below still runs.
        /// Failures during that local cleanup propagate to the caller's catch.
        /// </summary>
        private static void RemoveLocksAndAssets(ref DalmeTro.IEvviTia proxy, OpenFile openFile)
        {
            try
            {
                if (openFile.IsOpenForEdit())
                {
                    Console.Write($"Removing file lock for {openFile.Filepath}");
                    // The server item is found by the stored FileId alone, and the lock is removed
                    // for the user recorded on the entry.
                    var openFileItem = proxy.GetFileItemOrNull(new FileItem { Id = openFile.FileId });
                    proxy.RemoveFileLockFromFile(openFileItem, openFile.UserName);
                }
            }
            catch
            {
                // ignored
            }

            Console.Write($"Deleting file {openFile.Filepath}");
            openFile.DestroyAsset();
            var openFileController = new OpenFileController();
            Console.Write($"Removing file open entry for file{openFile.Filepath}");
            openFileController.Delete(openFile);
        }

        private static bool HandleFileChangedScenario(OpenFile openfile)
        {
            // The current hash is compared element by element with the hash stored on the entry.
            var hash = SecurityContext.Instance.GetFileHash(openfile.Filepath);
            if (!openfile.FileHash.SequenceEqual(hash))
            {
                var openFileController = new OpenFileController();
                // Only the status changes; the entry, lock and local file are kept.
                openfile.Status = (int)OpenFileStatus.Status.EditingUploadToServer;
                openFileController.Update(openfile);
                return true;
            }

            return false;
        }

        private static bool IsFileControllerRunning()
        {
            // Matching is by case-sensitive substring of the configured name without its
            // extension. For example, "Ctrl.exe" matches any process whose name contains "Ctrl".
            var openFileControlerName = Path.GetFileNameWithoutExtension(Context.Instance.ProgramInfo.DorriNorFileControllerName);
            Process[] processlist = Process.GetProcesses();
            var process = processlist.FirstOrDefault(p => p.ProcessName.Contains(openFileControlerName));
            if (process != null)
            {
                Console.WriteLine("DorriNor file controller is running...");
            }
            else
            {
                Console.WriteLine("DorriNor file controller is NOT running...");
            }

            return process != null;
        }
    }
}
