/*
 * Server-side entry points for logon, setup detection, repository checks and server status.
 * AttemptLogon is the main path: it checks that the database exists, compares the client version
 * with this assembly's version, applies any pending database update, then reads the server status.
 * Only when that status is OK are the credentials passed to the user controller. The other methods
 * each wrap a single controller or file-manager call in a Log and return its result unchanged.
 */
using DataControllers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using DataObjects.Model;
using DalmeTro;
using Utils;

namespace EvviTia
{
    public class ServerApi
    {
        public DataControllers.RequestStatus ValidateRepo(bool immediate, string username, string passwordHash, ref List<FileItem> results)
        {
            var log = new Log("Starting repo check...");
            var fileManager = new FileManager();
            var requestStatus = fileManager.ValidateRepo(immediate, username, passwordHash, ref results);
            log.Finished();
            return requestStatus;
        }

        public DataControllers.RequestStatus RepositoryExists()
        {
            var log = new Log("Checking repo status");
            var retVal = DataControllers.RequestStatus.OK;
            var mgr = new FileManager();
            // With a recorded repository the result is whatever the folder check reports. Without
            // one it is AssetDoesNotExist, never OK.
            var repo = new RepoController().GetOrNull();
            if (repo != null)
            {
                retVal = mgr.CheckFolderExists(repo.Path);
            }
            else
            {
                retVal = DataControllers.RequestStatus.AssetDoesNotExist;
            }

            return retVal;
        }

        private bool MakeSureDatabaseIsReady()
        {
            return DataObjects.ServerDatabase.Instance.Exists;
        }

        private void UpdateDatabaseIfRequired()
        {
            var databaseApi = new DatabaseApi();
            databaseApi.UpdateDatabaseIfRequired();
        }

        public DataControllers.RequestStatus CompleteLogon(User user, string username)
        {
            var log = new Log($"Completing logon for user {user.Name}");
            var retVal = new DataControllers.UserController().CompleteLogon(user, username);
            log.Finished();
            return retVal;
        }

        /// <summary>
        /// Order matters: the version check runs before the database update, so a mismatched client
        /// never triggers an update. Only errors thrown inside the try block become an
        /// access-denied fault; a malformed version string throws from Version.Parse unwrapped.
        /// </summary>
        public RequestStatus AttemptLogon(string username, string password, string version, out User user)
        {
            if (!MakeSureDatabaseIsReady())
            {
                user = null;
                return RequestStatus.DatabaseBusy;
            }

            var server = new ServerApi();
            var retVal = server.CheckVersionAgainsClient(version);
            if (retVal != RequestStatus.OK)
            {
                user = null;
                return retVal;
            }

            UpdateDatabaseIfRequired();

            var log = new Log("Logon");


            try
            {
                user = null;
                var serverStatus = GetServerStatus();

                if(serverStatus == DataObjects.Model.ApplicationInfo.ServerStatus.OK)
                {
                    user = null;
                    return new DataControllers.UserController().AttemptLogon(username, password, out user);
                }

                // Key rotation gets its own refusal status. Every other non-OK server status falls
                // through to Fail.
                if(serverStatus == DataObjects.Model.ApplicationInfo.ServerStatus.RotatingKeys)
                {
                    return RequestStatus.ServerBusyRotatingKeys;
                }
                                
                return RequestStatus.Fail;
            }
            catch (Exception e)
            {
                Logger.Instance.Log(e);
                // Any exception, including one from the user controller, is logged and rethrown as
                // a FaultException carrying the AccessDenied code. Clients therefore see a
                // credentials failure rather than the underlying error.
                throw new FaultException<EvviTiaFault>(new EvviTiaFault("Invalid logon creds", (int)RequestStatus.AccessDenied));
            }
        }

        public RequestStatus CheckVersionAgainsClient(string clientVersion)
        {
            RequestStatus retVal = RequestStatus.ServerVersionIsHigher;
            string verString = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var clientVersionNumber = Version.Parse(clientVersion);
            var serverVersion = Version.Parse(verString);
            if (clientVersionNumber == serverVersion)
            {
                retVal = RequestStatus.OK;
            }
            else if (clientVersionNumber > serverVersion)
            {
                retVal = RequestStatus.ServerVersionIsLower;
            }
            else
            {
                retVal = RequestStatus.ServerVersionIsHigher;
            }
            return retVal;
        }

        /// <summary>
        /// Reports setup as done only when the database file exists and the user with id 1 can be
        /// read. A missing user or any query exception both give false.
        /// </summary>
        public bool IsSetupOnThisServer()
        {
            var log = new Log("Is setup on this server");
            var retVal = false;
            //check if db exists

            if (File.Exists(SystemInfo.SystemInfo.Instance.ServerDatabasePath))
            {
                User user = null;
                try
                {
                    //check if any account has been made, if we can't run a non-internal query 
                    //it will throw an exception
                    var userApi = new UserApi();
                    user = userApi.GetUserOrNull(1);
                    if (user != null)
                    {
                        retVal = true;
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Log(e);
                    retVal = false;
                }
            }
            
            log.Finished();
            return retVal;
        }

        public void SetServerStatus(ApplicationInfo.ServerStatus status)
        {
            var log = new Log($"Set server status ({status})");
            new DataControllers.ApplicationInfoController().SetServerStatus(status);
            log.Finished();
        }

        public ApplicationInfo.ServerStatus GetServerStatus()
        {
            var log = new Log($"Get server status");
            var status = new DataControllers.ApplicationInfoController().GetServerStatus();
            log.Finished();
            return status;
        }
    }
}
