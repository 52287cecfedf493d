/*
 * Manages where the server keeps its files: listing ready drives, reporting on the configured
 * repository, and choosing the repository directory. SetWorkingDiskAndPath creates the directory
 * when it is absent and stores it through RepoController. GetRepoInformation later reads that
 * stored path back and passes it to FileManager. Failures are logged and mapped to RequestStatus
 * values rather than thrown.
 */
using System;
using System.Collections.Generic;
using DalmeTro;
using System.IO;
using DataControllers;
using DataObjects;
using DataObjects.Model;
using Utils;

namespace EvviTia
{
    public class DiskApi
    {
        /// <summary>
        /// The ref argument is replaced with a new list, so any list the caller passed in is
        /// discarded rather than appended to.
        /// </summary>
        public void GetAvailableDiskDrives(ref List<ServerDriveInfo> drives)
        {
            Log log = new Log("Get available drives");
            DriveInfo[] allDrives = DriveInfo.GetDrives();

            drives = new List<ServerDriveInfo>();

            foreach (DriveInfo d in allDrives)
            {
                // Drives that aren't ready, such as an empty removable drive, are skipped because
                // reading their details would throw.
                if (d.IsReady)
                {
                    drives.Add(new ServerDriveInfo(d));
                }
            }

            log.Finished();
        }

        public RepoInformation GetRepoInformation(string repoRoot)
        {
            Log log = new Log("Get repo information");

            RepoController repoController = new RepoController();
            Repo repo = repoController.GetOrNull();

            // No repository has been configured yet, so the caller gets null.
            if (repo == null)
            {
                log.Failed();
                return null;
            }

            FileManager fileManager = new FileManager();
            RepoInformation repoInformation = fileManager.GetRepoInformation(repo.Path);

            log.Finished();

            return repoInformation;
        }

        public RequestStatus SetWorkingDiskAndPath(string disk, string path)
        {
            Log log = new Log("Set working disk and path");

            try
            {
                RepoController repoController = new RepoController();

                // Path.Combine returns path unchanged when path is rooted, which drops the disk
                // part. For example, disk "D:\" with path "Repo" gives "D:\Repo".
                string fullPath = Path.Combine(disk, path);
                if (!Directory.Exists(fullPath))
                {
                    try
                    {
                        if (!DirectoryManager.CreateLimitedAccessDirectory(fullPath))
                        {
                            return RequestStatus.AccessDenied;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Log(ex);
                        log.AccessDenied();
                        return RequestStatus.AccessDenied;
                    }
                }

                // The Repo stores the combined full path, not the relative part. That full path is
                // what GetRepoInformation and FileApi's repository check read.
                RequestStatus requestStatus = repoController.AddOrUpdate(new Repo { Disk = disk, Path = fullPath });

                log.Finished();

                return requestStatus;
            }
            catch (UnauthorizedAccessException ex)
            {

                Logger.Instance.Log(ex);
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                log.Failed();
                return RequestStatus.Fail;
            }
        }


    }
}
