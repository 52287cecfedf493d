/*
 * Starts rotated-file work for a folder on a new thread and returns at once, so the files may
 * still be present when the call returns; callers that need the outcome must wait for it. Each
 * method builds its own FileManager on the worker thread.
 */
using System.Threading;
using DataControllers;
using DataObjects;
using DataObjects.Model;
using FileShredder;
using Licencing;
using SparkPost;
using Utils;
using static DataControllers.RequestStatus;

namespace EvviTia
{
    public class KeyRotationApi
    {
        public void PromoteRotatedFilesToLive(string folder)
        {
            var log = new Log(string.Format("Promote rotated files from folder ({0}) to live", folder));
            new Thread(() =>
            {
                try
                {
                    FileManager fileManager = new FileManager();
                    // An IOException is logged on the worker thread and is not passed back; the
                    // caller has already returned.
                    fileManager.PromoteRotatedFilesToLive(folder);
                }
                catch (System.IO.IOException ex)
                {
                    Logger.Instance.Log(ex);
                }
            }).Start();
            
            log.Finished();
        }

        public void DestroyRotatedFiles(string folder)
        {
            var log = new Log(string.Format("Destroy all rotated files from folder ({0})", folder));
            new Thread(() =>
            {
                FileManager fileManager = new FileManager();
                fileManager.DestroyRotatedFiles(folder);
            }).Start();

            log.Finished();
        }
    }
}
