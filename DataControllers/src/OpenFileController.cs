/*
 * Tracks files opened locally through OpenFile rows in the client database and decides whether a
 * tracked file is still open. AlreadyOpenForEditOrViewing combines the stored row with live
 * checks: whether the file exists, whether FileManager reports it locked, and which processes are
 * running. The other methods are plain inserts, deletes, updates and lookups, each with its own
 * ClientDatabase connection.
 */
using DataObjects;
using DataObjects.Model;
using Database;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Utils;

namespace DataControllers
{
    public class OpenFileController
    {
        #region openfile table controller
        /// <summary>
        /// MarkedAsOpenButNotOpen is returned only for a row with ProcessId -1 when both
        /// process-name checks below find a match.
        /// </summary>
        public enum OpenState
        {
            NotOpen,
            MarkedAsOpenButNotOpen,
            Open
        }
        /// <summary>
        /// A missing row for fileId, or a Filepath that is missing on disk, gives NotOpen. A file
        /// that FileManager reports locked gives Open, and so does a row with a ProcessId other
        /// than -1. Only rows with ProcessId -1 go on to the process checks.
        /// </summary>
        public static OpenState AlreadyOpenForEditOrViewing(int fileId, bool isEditing)
        {
            OpenFileController controller = new OpenFileController();
            // Loads every OpenFile row and searches them in memory. GetAll has no exception
            // handling, so database errors propagate out of this method.
            List<OpenFile> openItems = controller.GetAll();

            OpenFile file = openItems.Find(x => x.FileId == fileId);
            if (file != null && File.Exists(file.Filepath))
            {
                if (FileManager.IsFileLocked(new FileInfo(file.Filepath)))
                {
                    return OpenState.Open;
                }
                else
                {
                    OpenState retVal = OpenState.Open;
                    if (file.ProcessId == -1)
                    {
                        // Matches any running process whose name contains the stored Process
                        // string, which is a substring match and not an exact name match.
                        if (Process.GetProcesses().Any(p => p.ProcessName.Contains(file.Process)))
                        {
                            // The literal has no extension, so GetFileNameWithoutExtension returns
                            // it unchanged.
                            string openFileControlerName = Path.GetFileNameWithoutExtension("DorriNorFileController");
                            if (Process.GetProcesses().FirstOrDefault(p => p.ProcessName.Contains(openFileControlerName)) != null)
                            {
                                retVal = OpenState.MarkedAsOpenButNotOpen;
                            }
                        }

                        // If either process check finds nothing, the state stays Open.
                        return retVal;
                    }
                    else
                    {
                        return OpenState.Open;
                    }
                }
            }

            return OpenState.NotOpen;
        }
        #endregion

        #region controller
        /// <summary>
        /// Any insert exception is swallowed and reported as Fail without logging, and the insert
        /// count is not checked.
        /// </summary>
        public RequestStatus Add(ref OpenFile openFile)
        {
            try
            {
                using (var connection = ClientDatabase.Instance.Connection)
                {
                    connection.Insert(openFile);
                }
            }
            catch
            {
                return RequestStatus.Fail;
            }

            return RequestStatus.OK;
        }

        public RequestStatus Delete(OpenFile openFile)
        {
            try
            {
                using (var connection = ClientDatabase.Instance.Connection)
                {
                    connection.Delete(openFile);
                }
            }
            catch
            {
                return RequestStatus.Fail;
            }

            return RequestStatus.OK;
        }

        public RequestStatus Update(OpenFile openFile)
        {
            try
            {
                using (var connection = ClientDatabase.Instance.Connection)
                {
                    connection.Update(openFile);
                }
            }
            catch
            {
                return RequestStatus.Fail;
            }

            return RequestStatus.OK;
        }

        /// <summary>
        /// Unlike the other methods here, this one catches nothing, so a database error reaches the
        /// caller.
        /// </summary>
        public List<OpenFile> GetAll()
        {
            using (var connection = ClientDatabase.Instance.Connection)
            {
                string query = string.Format("select * from OpenFile");

                return connection.Query<OpenFile>(query);
            }
        }

        /// <summary>
        /// Returns the row with this Id only when exactly one row matches. Otherwise, or on a
        /// logged error, it returns null.
        /// </summary>
        public OpenFile GetOrNull(int openFileId)
        {
            try
            {
                OpenFile file = null;

                using (var connection = ClientDatabase.Instance.Connection)
                {
                    var openFiles = connection.Table<OpenFile>().Where(v => v.Id == openFileId);
                    if (openFiles.Count() == 1)
                    {
                        file = openFiles.ElementAt(0);
                    }

                    return file;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }

        /// <summary>
        /// Matches on FileId. Returns null when the file ID has no rows or more than one.
        /// </summary>
        public OpenFile GetOrNullFromFileId(int fileId)
        {
            try
            {
                OpenFile file = null;

                using (var connection = ClientDatabase.Instance.Connection)
                {
                    var openFiles = connection.Table<OpenFile>().Where(v => v.FileId == fileId);
                    if (openFiles.Count() == 1)
                    {
                        file = openFiles.ElementAt(0);
                    }

                    return file;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }
        #endregion
    }
}
