/*
 * Implements the server side of a WCF service contract: one instance serves each client session,
 * and it handles file, folder, user, licence, settings, history and key-management requests. Most
 * operations build a fresh API or controller object, pass the arguments through unchanged and
 * return its result, so the instance keeps no state between calls. The exception is a static
 * registry of notification subscribers, which all sessions share and which is guarded by a lock.
 * The audit-history, file-record and account-reset operations do their own checks first: they
 * verify credentials or the master key and the caller's access right, then act. A static helper
 * builds the client-side channel factory that connects to this service over net.tcp.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.ServiceProcess;
using System.Xml;
using DataControllers;
using DataObjects;
using DataObjects.Model;
using FileShredder;
using DalmeTro;
using GVSecurity;
using GVSecurity.Tokens;
using Licencing;
using SparkPost;
using Utils;

using Logger = Utils.Logger;

namespace EvviTia
{
    /// <summary>
    /// PerSession gives each client session its own instance. Single concurrency queues calls
    /// within one instance, but not across instances, so the static subscriber dictionary below
    /// still needs its own lock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Single)]
    public class EvviTia : IEvviTia
    {
        /// <summary>
        /// Holds no fields; every operation creates the objects it needs, so nothing set by one
        /// call is visible to the next except through static state or the data layer.
        /// </summary>
        public EvviTia()
        {
        }

        #region Connection status
        /// <summary>
        /// Returns a fixed literal so a client can confirm that the endpoint answers at all; the
        /// Log pair brackets the call for timing.
        /// </summary>
        public string IsAlive()
        {
            // Each Log created here is paired with Finished before returning, and most logged
            // operations below follow the same start/finish pattern.
            var l = new Log("Is alive...");
            l.Finished();
            return "dorrinor";
        }

        #endregion

        #region Notifications

        /// <summary>
        /// Static, so it spans every session instance. It is keyed by the client id that Subscribe
        /// hands out, and each entry pairs the subscribed notification type with a callback that
        /// may be null. Every read and write locks on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<Guid, Tuple<NotificationType, INotificationServiceCallback>> subscribers =
            new Dictionary<Guid, Tuple<NotificationType, INotificationServiceCallback>>();

        /// <summary>
        /// Registers the caller under a new client id. The contract names no callback contract, so the
        /// caller's callback is kept only where its channel carries one.
        /// </summary>
        public Guid Subscribe(NotificationType notificationType)
        {
            var l = new Log("Subscribe");
            // A new Guid on every call, so subscribing twice creates two independent entries. The
            // caller must keep the returned id both to unsubscribe and to be left out of its own
            // broadcasts.
            var clientId = Guid.NewGuid();
            // The ?. yields null when there is no current operation context, and the as cast
            // yields null when the channel does not implement the callback interface. In both
            // cases the entry is stored with a null callback, which Broadcast filters out.
            var callback = OperationContext.Current?.GetCallbackChannel<object>() as INotificationServiceCallback;
            lock (subscribers)
            {
                // Assigning through the indexer rather than Add means a repeated key would
                // overwrite instead of throwing.
                subscribers[clientId] = Tuple.Create(notificationType, callback);
            }
            l.Finished();
            return clientId;
        }

        public void Unsubscribe(Guid clientId)
        {
            var l = new Log("Unsubscribe");
            lock (subscribers)
            {
                // Remove simply returns false for an unknown id, so unsubscribing twice or with a
                // stale id is harmless.
                subscribers.Remove(clientId);
            }
            l.Finished();
        }

        /// <summary>
        /// Hands the message to every other subscriber of the same notification type that has a callback.
        /// </summary>
        public void Broadcast(Guid clientId, string message, NotificationType notificationType)
        {
            var l = new Log("Broadcast");
            List<INotificationServiceCallback> callbacks;
            lock (subscribers)
            {
                // Takes a snapshot under the lock and invokes the callbacks after releasing it, so
                // a slow client never blocks Subscribe or Unsubscribe. For example, with A and B
                // subscribed to type X and C to type Y, a broadcast of X from A reaches only B.
                callbacks = subscribers.Where(s => s.Key != clientId && s.Value.Item1 == notificationType && s.Value.Item2 != null)
                    .Select(s => s.Value.Item2).ToList();
            }

            // Iterates the snapshot, so subscribers added or removed during delivery do not affect
            // this broadcast.
            foreach (var callback in callbacks)
            {
                // Each callback gets its own try, so one broken client channel is logged while the
                // remaining subscribers still receive the message. The failing entry stays
                // registered.
                try
                {
                    callback.HandleMessage(message);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex);
                }
            }
            l.Finished();
        }

        #endregion

        #region Authentication

        /// <summary>
        /// Checks the credentials against key-rotation permission by delegating to UserApi; nothing
        /// is decided in this class.
        /// </summary>
        public bool CanRotateKeys(string userName, string passwordHash)
        {
            var userApi = new UserApi();
            return userApi.CanRotateKeys(userName, passwordHash);
        }

        /// <summary>
        /// Passes the folder path through unchanged; any validation of the path belongs to
        /// KeyRotationApi.
        /// </summary>
        public void PromoteRotatedFilesToLive(string folder)
        {
            KeyRotationApi keyRotationApi = new KeyRotationApi();
            keyRotationApi.PromoteRotatedFilesToLive(folder);
        }

        /// <summary>
        /// Same forwarding pattern as promotion, also with a new KeyRotationApi per call.
        /// </summary>
        public void DestroyRotatedFiles(string folder)
        {
            KeyRotationApi keyRotationApi = new KeyRotationApi();
            keyRotationApi.DestroyRotatedFiles(folder);
        }

        #endregion

        #region File Services

        /// <summary>
        /// The download permission check lives entirely in FileApi; the history event type travels
        /// with the request so that the check can take it into account.
        /// </summary>
        public RequestStatus CanDownloadFile(string username, string passwordHash, int folderId, FileItem fileItem,FileHistory.FileHistoryEventType fileHistoryEventType)
        {
            FileApi fileApi = new FileApi();
            return fileApi.CanDownloadFile(username,passwordHash,folderId,fileItem,fileHistoryEventType);
        }

        /// <summary>
        /// Returns a RequestStatus rather than throwing, so callers branch on the status value
        /// before attempting the upload.
        /// </summary>
        public RequestStatus CanUploadFileToServer(string username, string passwordHash, int folderId, FileItem fileItem)
        {
            FileApi fileApi = new FileApi();
            return fileApi.CanUploadFileToServer(username, passwordHash, folderId, fileItem);
        }

        /// <summary>
        /// Returns nothing, so the caller receives no status for the upload from this method.
        /// </summary>
        public void AddFileToServer(UploadFileRequest uploadData)
        {
            FileApi fileApi = new FileApi();
            fileApi.AddFileToServer(uploadData);
        }

        /// <summary>
        /// Same shape as AddFileToServer, with a separate FileApi entry point for replacing an
        /// existing file.
        /// </summary>
        public void UpdateFileToServer(UploadFileRequest uploadData)
        {
            FileApi fileApi = new FileApi();
            fileApi.UpdateFileToServer(uploadData);
        }

        /// <summary>
        /// Forwards the raw filename; no credentials are involved.
        /// </summary>
        public bool DoesFileExist(string filename)
        {
            FileApi fileApi = new FileApi();
            return fileApi.DoesFileExist(filename);
        }

        /// <summary>
        /// Returns a Stream, which the streamed transfer mode configured in GetServerChannelFactory
        /// carries as the message body.
        /// </summary>
        public Stream GetDatabaseFromServer(string databasePath, User user)
        {
            FileApi fileApi = new FileApi();
            return fileApi.GetDatabaseFromServer(databasePath, user);
        }

        /// <summary>
        /// Forwards the id, path, credentials, event type, client computer name and notes to
        /// FileApi in the same order, and returns its stream.
        /// </summary>
        public Stream GetFileFromServer(int fileId, string filePath, string username, string passwordHash,
            FileHistory.FileHistoryEventType fileHistoryEventType, string clientComputer, string notes)
        {
            FileApi fileApi = new FileApi();
            return fileApi.GetFileFromServer(fileId,filePath, username, passwordHash, fileHistoryEventType, clientComputer, notes);
        }

        #endregion

        #region Disk Services

        /// <summary>
        /// Both disk and path go to DiskApi unchanged; the status it returns is the only result.
        /// </summary>
        public RequestStatus SetWorkingDiskAndPath(string disk, string path)
        {
            DiskApi diskApi = new DiskApi();
            return diskApi.SetWorkingDiskAndPath(disk, path);
        }

        /// <summary>
        /// Looks up repository details for the given root through a new DiskApi.
        /// </summary>
        public RepoInformation GetRepoInformation(string repoRoot)
        {
            DiskApi diskApi = new DiskApi();
            return diskApi.GetRepoInformation(repoRoot);
        }

        /// <summary>
        /// The list is passed by ref, so DiskApi can fill or replace the caller's list, and over
        /// WCF the updated list is sent back to the client.
        /// </summary>
        public void GetAvailableDiskDrives(ref List<ServerDriveInfo> drives)
        {
            DiskApi diskApi = new DiskApi();
            diskApi.GetAvailableDiskDrives(ref drives);
        }

        #endregion

        #region Repo Services

        /// <summary>
        /// Reports the repository root location held by RepoApi.
        /// </summary>
        public string GetRepoLocationRoot()
        {
            RepoApi repoApi = new RepoApi();
            return repoApi.GetRepoLocationRoot();
        }

        #endregion

        #region Client

        /// <summary>
        /// Static and used on the client side. Both timeout strings are parsed with TimeSpan.Parse,
        /// so "00:01:00" means one minute. A malformed string throws inside the try, and the method
        /// then returns null, so callers must check for null before creating channels.
        /// </summary>
        public static ChannelFactory<IEvviTia> GetServerChannelFactory(string closeTimeOut = "00:01:00", string SendTimeout = "00:01:00")
        {
            try
            {
                // The endpoint address carries a fixed DNS identity name alongside the URI.
                var identity = System.ServiceModel.EndpointIdentity.CreateDnsIdentity("DorriNorCert");

                var server = SystemInfo.SystemInfo.Instance.ServerName;
                var port = SystemInfo.SystemInfo.Instance.ServerPort;
                var addr = new EndpointAddress(new Uri($"net.tcp://{server}:{port}/EvviTia"), identity);

                // The NetTcpBinding is wrapped in a CustomBinding and handed with the address to
                // PerCallChannelFactory.Create. Streamed transfer avoids buffering whole messages.
                // Opening waits up to 35 seconds and receiving up to 30 minutes.
                // MaxReceivedMessageSize 4294967295 is 2^32 − 1 bytes, just under 4 GiB.
                // MaxBytesPerRead 665600 is 650 × 1024. Security mode and transport credential
                // type are both set to None.
                return PerCallChannelFactory.Create(new CustomBinding(new NetTcpBinding
                {
                    TransferMode = TransferMode.Streamed,
                    CloseTimeout = TimeSpan.Parse(closeTimeOut),
                    OpenTimeout = TimeSpan.Parse("00:00:35"),
                    ReceiveTimeout = TimeSpan.Parse("00:30:00"),
                    SendTimeout = TimeSpan.Parse(SendTimeout),
                    TransactionFlow = false,
                    TransactionProtocol = TransactionProtocol.OleTransactions,
                    HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                    ListenBacklog = 10,
                    MaxConnections = 100,
                    MaxReceivedMessageSize = 4294967295,
                    ReaderQuotas = new XmlDictionaryReaderQuotas
                    {
                        MaxDepth = 32,
                        // Mono reads a streamed file body as one string, so this bounds the size of a file.
                        MaxStringContentLength = int.MaxValue,
                        MaxBytesPerRead = 665600,
                        MaxNameTableCharCount = 16384
                    },
                    // Reliable sessions stay at their defaults (off): Mono's NetTcpBinding has none to set.
                    Security =
                    {
                        Mode = SecurityMode.None,
                        Transport =
                        {
                            ClientCredentialType= TcpClientCredentialType.None
                        }
                    }
                }), addr);
            }
            catch (Exception ex)
            {
                // Any failure while building the address or binding is logged and swallowed here.
                Logger.Instance.Log(ex);
                // Null is the only failure signal this method gives its callers.
                return null;
            }
        }

        #endregion

        #region Database Services
        /// <summary>
        /// Creation of the server database is delegated; the status reports the outcome.
        /// </summary>
        public RequestStatus CreateServerDatabase()
        {
            DatabaseApi databaseApi = new DatabaseApi();
            return databaseApi.CreateServerDatabase();
        }

        /// <summary>
        /// Existence check delegated to DatabaseApi.
        /// </summary>
        public bool ServerDatabaseExists()
        {
            DatabaseApi databaseApi = new DatabaseApi();
            return databaseApi.ServerDatabaseExists();
        }

        /// <summary>
        /// Returns nothing, so failures surface only as exceptions from DatabaseApi, if any.
        /// </summary>
        public void DeleteServerDatabase()
        {
            DatabaseApi databaseApi = new DatabaseApi();
            databaseApi.DeleteServerDatabase();
        }

        #endregion

        #region Server Services

        /// <summary>
        /// Reports whether ServerApi considers this machine set up.
        /// </summary>
        public bool IsSetupOnThisServer()
        {
            ServerApi serverApi = new ServerApi();
            return serverApi.IsSetupOnThisServer();
        }

        #endregion

        #region User Services

        /// <summary>
        /// Passes the already-fetched user and the username to ServerApi to finish the logon
        /// sequence.
        /// </summary>
        public RequestStatus CompleteLogon(User user, string username)
        {
            ServerApi serverApi = new ServerApi();
            return serverApi.CompleteLogon(user, username);
        }

        /// <summary>
        /// The client version string is passed through with the credentials, and ServerApi sets the
        /// out user.
        /// </summary>
        public RequestStatus AttemptLogon(string username, string password, string version, out User user)
        {
            ServerApi serverApi = new ServerApi();
            return serverApi.AttemptLogon(username, password, version, out user);
        }

        #endregion

        #region Licence Services

        /// <summary>
        /// A new LicenceApi per call adds the entitlement and returns its status.
        /// </summary>
        public RequestStatus AddEntitlement(Entitlement entitlement)
        {
            LicenceApi licenceApi = new LicenceApi();
            return licenceApi.AddEntitlement(entitlement);
        }

        /// <summary>
        /// Returns the user entitlement count as LicenceApi reports it.
        /// </summary>
        public int GetUserEntitlement()
        {
            LicenceApi licenceApi = new LicenceApi();
            return licenceApi.GetUserEntitlement();
        }

        /// <summary>
        /// Server-side counterpart of GetUserEntitlement.
        /// </summary>
        public int GetServerEntitlement()
        {
            LicenceApi licenceApi = new LicenceApi();
            return licenceApi.GetServerEntitlement();
        }

        /// <summary>
        /// Same forwarding pattern as AddEntitlement.
        /// </summary>
        public RequestStatus UpdateEntitlement(Entitlement entitlement)
        {
             LicenceApi licenceApi = new LicenceApi();
             return licenceApi.UpdateEntitlement(entitlement);
        }
        #endregion

        #region ProjectFileServices

        /// <summary>
        /// Converts the caller's recent-file list into FileItem records through ProjectFileApi.
        /// </summary>
        public List<FileItem> GetRecentFiles(List<RecentFile> recentFiles)
        {
            ProjectFileApi projectFileApi = new ProjectFileApi();
            return projectFileApi.GetRecentFiles(recentFiles);
        }

        #endregion

        #region Settings Services

        /// <summary>
        /// A single call covers both insert and update of the manager settings; SettingsApi decides
        /// which applies.
        /// </summary>
        public RequestStatus AddOrUpdateManagerSettings(SystemSettings managerSettings)
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.AddOrUpdateManagerSettings(managerSettings);
        }

        /// <summary>
        /// Returns exactly what SettingsApi returns, with no substitution.
        /// </summary>
        public SystemSettings GetManagerSettingsOrNull()
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.GetManagerSettingsOrNull();
        }

        /// <summary>
        /// Forwards to SettingsApi; the unit of the timeout is defined there.
        /// </summary>
        public int GetInactivityTimeout()
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.GetInactivityTimeout();
        }

        /// <summary>
        /// Reads the email-validation setting through SettingsApi.
        /// </summary>
        public bool UsersShouldValidateEmailAddress()
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.UsersShouldValidateEmailAddress();
        }

        #endregion

        #region EventServices

        /// <summary>
        /// Calls the static EventController directly rather than an API object, and the log text
        /// includes the event source.
        /// </summary>
        public void AddEvent(string username, string source, EventType type)
        {
            var l = new Log($"Adding event {source}");
            EventController.Add(username, source, type);
            l.Finished();
        }

        /// <summary>
        /// Writes through the static FileHistoryController with no credential check of its own.
        /// </summary>
        public void AddFileEvent(FileHistory fileHistory)
        {
            var log = new Log("Add file event");
            FileHistoryController.Add(fileHistory);
            log.Finished();
        }

        #endregion

        #region Application Infor

        /// <summary>
        /// Application information goes through SettingsApi, not a dedicated API.
        /// </summary>
        public RequestStatus AddApplicationInformation(ApplicationInfo application)
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.AddApplicationInformation(application);
        }

        /// <summary>
        /// Update counterpart of AddApplicationInformation, with the same forwarding pattern.
        /// </summary>
        public RequestStatus UpdateApplicationInformation(ApplicationInfo applicationInfo)
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.UpdateApplicationInformation(applicationInfo);
        }

        /// <summary>
        /// Asks DatabaseApi whether the service's database permissions are sufficient.
        /// </summary>
        public bool HasSufficientDatabaseAccessAccess()
        {
            DatabaseApi databaseApi = new DatabaseApi();
            return databaseApi.HasSufficientDatabaseAccessAccess();
        }

        /// <summary>
        /// Server status is read through ServerApi and typed by an enum nested in ApplicationInfo.
        /// </summary>
        public ApplicationInfo.ServerStatus GetServerStatus()
        {
            ServerApi serverApi = new ServerApi();
            return serverApi.GetServerStatus();
        }

        /// <summary>
        /// Returns nothing; the new status goes straight to ServerApi.
        /// </summary>
        public void SetServerStatus(ApplicationInfo.ServerStatus status)
        {
            ServerApi serverApi = new ServerApi();
            serverApi.SetServerStatus(status);
        }

        /// <summary>
        /// Takes no argument, so the date recorded is chosen inside SettingsApi.
        /// </summary>
        public void SetlastRotationDate()
        {
            SettingsApi settingsApi = new SettingsApi();
            settingsApi.SetlastRotationDate();
        }

        /// <summary>
        /// The date comes back as a long; its encoding is defined by SettingsApi.
        /// </summary>
        public long GetLastRotationDate()
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.GetLastRotationDate();
        }

        /// <summary>
        /// Returns the decision, and the out parameter receives the day count it was based on.
        /// </summary>
        public bool ShouldAskUserToRotateKeys(out int daysSinceLastRotate)
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.ShouldAskUserToRotateKeys(out daysSinceLastRotate);
        }

        /// <summary>
        /// Reads the rotation reminder threshold in days.
        /// </summary>
        public int GetDaysBeforeRotationRequest()
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.GetDaysBeforeRotationRequest();
        }

        /// <summary>
        /// Stores a new rotation reminder threshold in days; range checking, if any, is in
        /// SettingsApi.
        /// </summary>
        public RequestStatus SetDaysBeforeRotationRequest(int days)
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.SetDaysBeforeRotationRequest(days);
        }

        /// <summary>
        /// Sets the password refresh interval in days through SettingsApi, while the matching
        /// getter is reached through UserApi.
        /// </summary>
        public RequestStatus SetDaysBeforeUsersMustRefreshPasswords(int days)
        {
            SettingsApi settingsApi = new SettingsApi();
            return settingsApi.SetDaysBeforeUsersMustRefreshPasswords(days);
        }

        #endregion

        #region Email

        /// <summary>
        /// A new EmailServer is built for each message; the bool it returns is what
        /// ResetUserAccount uses to choose between OK and CouldNotSendEmail.
        /// </summary>
        public bool SendEmail(string to, string subject, string body)
        {
            new Log("Sending email");
            EmailServer emailServer = new EmailServer();
            return emailServer.SendEmail(to, subject, body);
        }

        private void Log(string details)
        {
        }

        #endregion

        #region ManagerDetails

        /// <summary>
        /// Passes the given string to SecurityApi unchanged. ResetUserAccount calls this with the
        /// hash of the master key, not the plain key.
        /// </summary>
        public bool MasterKeyIsValid(string masterkey)
        {
            SecurityApi securityApi = new SecurityApi();
            return securityApi.MasterKeyIsValid(masterkey);
        }

        /// <summary>
        /// Looks up access rights by username. DeleteDirectoryAndAllChildAssets calls it, and so
        /// does GetUserAccessRight, which is the path the audit checks take.
        /// </summary>
        public AccessRight GetAccessForUser(string username)
        {
            AccessRightApi accessRightApi = new AccessRightApi();
            return accessRightApi.GetAccessForUser(username);
        }

        #endregion

        #region Repository

        /// <summary>
        /// Forwarded to ServerApi, which reports through a status rather than a bool.
        /// </summary>
        public RequestStatus RepositoryExists()
        {
            ServerApi serverApi = new ServerApi();
            return serverApi.RepositoryExists();
        }

        #endregion

        #region Licencing

        /// <summary>
        /// Deactivation is delegated with the requesting user's object.
        /// </summary>
        public RequestStatus DeactivateServerLicence(User user)
        {
            LicenceApi licenceApi = new LicenceApi();
            return licenceApi.DeactivateServerLicence(user);
        }
 
        /// <summary>
        /// LicenceApi sets the out claim; the status tells the caller whether to trust it.
        /// </summary>
        public RequestStatus GetLicenceClaim(out Claim claim)
        {
            LicenceApi licenceApi = new LicenceApi();
            return licenceApi.GetLicenceClaim(out claim);
        }

        /// <summary>
        /// The failure reason comes back through the out parameter alongside the status.
        /// </summary>
        public RequestStatus ActivateServer(string productCode, out string failureReason)
        {
            LicenceApi licenceApi = new LicenceApi();
            return licenceApi.ActivateServer(productCode, out failureReason);
        }

        /// <summary>
        /// Same contract as ActivateServer, but for upgrading with a product code.
        /// </summary>
        public RequestStatus UpgradeServer(string productCode, out string failureReason)
        {
            LicenceApi licenceApi = new LicenceApi();
            return licenceApi.UpgradeServer(productCode, out failureReason);
        }

        /// <summary>
        /// The product code is passed by ref, so LicenceApi can write the stored code back to the
        /// caller.
        /// </summary>
        public RequestStatus GetLicenceProductCode(ref string productCode)
        {
            LicenceApi licenceApi = new LicenceApi();
            return licenceApi.GetLicenceProductCode(ref productCode);
        }

        /// <summary>
        /// Credentials and the immediate flag go to ServerApi, and the results list is passed by
        /// ref so it can be filled for the client.
        /// </summary>
        public RequestStatus ValidateRepo(bool immediate, string username, string passwordHash,
            ref List<FileItem> results)
        {
            ServerApi serverApi = new ServerApi();
            return serverApi.ValidateRepo(immediate, username, passwordHash, ref results);
        }

        #endregion

        #region ProjectFolderServices

        /// <summary>
        /// owningUser is passed by ref, so the folder API can report a value back to the caller
        /// alongside the status.
        /// </summary>
        public RequestStatus LockProjectFolder(FolderItem folderItem, int userId, ref string owningUser)
        {
            ProjectFolderApi projectFolderApi = new ProjectFolderApi();
            return projectFolderApi.LockProjectFolder(folderItem, userId, ref owningUser);
        }

        /// <summary>
        /// Unlocking is keyed by username, while locking takes a user id.
        /// </summary>
        public RequestStatus UnlockProjectFolder(FolderItem folderItem, string username)
        {
            ProjectFolderApi projectFolderApi = new ProjectFolderApi();
            return projectFolderApi.UnlockProjectFolder(folderItem,username);
        }

        /// <summary>
        /// The checks run in this order: no access right gives AccessDenied; lacking the remove
        /// right or a path outside the repository gives AccessDenied; a missing directory gives
        /// AssetDoesNotExist; otherwise the directory is deleted and the result is OK. Only the
        /// directory on disk is touched here, not any database records.
        /// </summary>
        public RequestStatus DeleteDirectoryAndAllChildAssets(string folder, string username)
        {
            try
            {
                AccessRightApi accessRightApi = new AccessRightApi();
                AccessRight accessRight = accessRightApi.GetAccessForUser(username);
                // A null access right means no rights record was found for the name, and the
                // request is refused before the path is examined.
                if (accessRight == null)
                {
                    return RequestStatus.AccessDenied;
                }

                // The && short-circuits, so IsInsideRepo is only evaluated for a user who holds
                // the remove right.
                if (accessRight.CanRemoveProjectFolder && FileApi.IsInsideRepo(folder))
                {
                    if (Directory.Exists(folder))
                    {
                        // A recursive delete removes every file and subdirectory; if it throws
                        // part way through, whatever was already removed stays removed.
                        Directory.Delete(folder, true);
                    }
                    else
                    {
                        return RequestStatus.AssetDoesNotExist;
                    }
                }
                else
                {
                    return RequestStatus.AccessDenied;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission errors from the file system are reported as AccessDenied, the same
                // status as a missing right.
                Logger.Instance.Log(ex);
                return RequestStatus.AccessDenied;
            }
            catch (IOException ex)
            {
                // Other I/O errors, such as a file in use, become Fail. Exceptions of any other
                // type are not caught here.
                Logger.Instance.Log(ex);
                return RequestStatus.Fail;
            }

            // Reached only after Directory.Delete has returned without throwing.
            return RequestStatus.OK;
        }

        /// <summary>
        /// Checks a whole list of folder paths in one call and returns a single status.
        /// </summary>
        public RequestStatus CanAddExplorerFolder(List<string> folders)
        {
            ProjectFolderApi projectFolderApi = new ProjectFolderApi();
            return projectFolderApi.CanAddExplorerFolder(folders);
        }

        /// <summary>
        /// The shouldDeleteRecords flag is passed through to choose how ProjectFolderApi treats the
        /// records.
        /// </summary>
        public RequestStatus DeleteProjectFolders(List<FolderItem> items, string username, bool shouldDeleteRecords)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.DeleteProjectFolders(items, username, shouldDeleteRecords);
        }

        /// <summary>
        /// Batch form of UpdateProjectFolderKey.
        /// </summary>
        public RequestStatus UpdateProjectFoldersKey(List<FolderItem> folders, string username)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.UpdateProjectFoldersKey(folders, username);
        }

        /// <summary>
        /// Single-folder key update through ProjectFolderApi.
        /// </summary>
        public RequestStatus UpdateProjectFolderKey(FolderItem folder, string username)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.UpdateProjectFolderKey(folder, username);
        }

        /// <summary>
        /// The folder is passed by ref, so the client receives the folder as ProjectFolderApi
        /// leaves it.
        /// </summary>
        public RequestStatus UpdateProjectFolder(ref FolderItem folder, string username)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.UpdateProjectFolder(ref folder, username);
        }

        /// <summary>
        /// newFolder is passed by ref so the created item comes back to the caller; parent and
        /// child paths are forwarded as given.
        /// </summary>
        public RequestStatus CreateExplorerFolderAndProjectItem(ref FolderItem newFolder, string parentPath, string childPath,
            string userName)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.CreateExplorerFolderAndProjectItem(ref newFolder,parentPath, childPath, userName);
        }

        /// <summary>
        /// The parent is an integer id, and the name and username go along to ProjectFolderApi for
        /// the check.
        /// </summary>
        public RequestStatus CanAddProjectFolder(int parent, string folderName, string username)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.CanAddProjectFolder(parent,folderName,username);
        }

        /// <summary>
        /// The source's child folders are supplied by the caller rather than looked up here.
        /// </summary>
        public RequestStatus MoveFolder(string username, FolderItem sourceFolder, FolderItem destinationFolder, 
            List<FolderItem> sourceChildrenFolders)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.MoveFolder(username, sourceFolder, destinationFolder, sourceChildrenFolders);
        }

        /// <summary>
        /// shouldLogEvent defaults to true when called directly in C#.
        /// </summary>
        public RequestStatus AddProjectFolder(ref FolderItem folder, string username, bool shouldLogEvent = true)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.AddProjectFolder(ref folder, username,shouldLogEvent);
        }

        /// <summary>
        /// Batch form of AddProjectFolder, with the same logging flag.
        /// </summary>
        public RequestStatus AddProjectFolders(List<FolderItem> items, string username, bool shouldLogEvent = true)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.AddProjectFolders(items, username, shouldLogEvent);
        }

        /// <summary>
        /// Returns the count ProjectFolderApi computes for the username.
        /// </summary>
        public int GetProjectFolderCount(string username)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.GetProjectFolderCount(username);
        }

        /// <summary>
        /// Passing false excludes deleted folders; ResetUserAccount relies on this to re-key only
        /// live folders.
        /// </summary>
        public List<FolderItem> GetAllProjectFolders(bool shouldIncludeDeletedRecords)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.GetAllProjectFolders(shouldIncludeDeletedRecords);
        }

        /// <summary>
        /// Counterpart that returns only the deleted folders.
        /// </summary>
        public List<FolderItem> GetAllDeletedProjectFolders()
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.GetAllDeletedProjectFolders();
        }

        /// <summary>
        /// The folder item is passed by ref so ProjectFolderApi can replace it with the current
        /// stored state.
        /// </summary>
        public RequestStatus RefreshFolderItem(ref FolderItem folderItem)
        {
            ProjectFolderApi projecFolderApi = new ProjectFolderApi();
            return projecFolderApi.RefreshFolderItem(ref folderItem);
        }

        /// <summary>
        /// The only gate is that the username and password hash match a stored user, and a mismatch
        /// returns null rather than a status. After that, the full list comes from
        /// FolderItemController, and the user object serves only for the check.
        /// </summary>
        public List<FolderItem> GetAllFolderKeys(string username, string passwordHash)
        {
              var l = new Log("Get all folder keys");
              var user = new UserController().GetUserWithUsernameAndPasswordOrNull(username, passwordHash);
              if (user == null)
            {
                return null;
            }

            List<FolderItem> folderItems = new FolderItemController().GetAllFolderKeys();
            l.Finished();
            return folderItems;
        }

        #endregion

        #region ApplicationInformationServices

        /// <summary>
        /// The log text uses the local long date format; the stored date is chosen by
        /// ApplicationInfoController.
        /// </summary>
        public void SetlastEncryptionKeyBackupDate()
        {
            var log = new Log($"Setting last encryption key backup date {DateTime.Now.ToLongDateString()}");
            new ApplicationInfoController().SetlastEncryptionKeyBackupDate();
            log.Finished();
        }

        /// <summary>
        /// Returns the date as a long, as the controller stores it.
        /// </summary>
        public long GetlastEncryptionKeyBackupDate()
        {
            var log = new Log("Get last encryption keys backup date");
            var lastDate = new ApplicationInfoController().GetlastEncryptionKeyBackupDate();
            log.Finished();
            return lastDate;
        }

        /// <summary>
        /// Read counterpart of SetlastServerBackupBackupDate.
        /// </summary>
        public long GetlastServerBackupBackupDate()
        {
            var log = new Log("Get last server backup date");
            var lastDate = new ApplicationInfoController().GetlastServerBackupBackupDate();
            log.Finished();
            return lastDate;
        }

        /// <summary>
        /// Same pattern as the encryption key backup setter, for the server backup date.
        /// </summary>
        public void SetlastServerBackupBackupDate()
        {
            var log = new Log($"Setting last backup backup date {DateTime.Now.ToLongDateString()}");
            new ApplicationInfoController().SetlastServerBackupBackupDate();
            log.Finished();
        }

        /// <summary>
        /// Calls the controller's ShouldRemindUserToBackupKeys; the out parameter receives the day
        /// count from that call.
        /// </summary>
        public bool ShouldAskUserToBackupKeys(out int daysSinceLastBackup)
        {
            var log = new Log("Should backup encrytpion keys?");
            var result = new ApplicationInfoController().ShouldRemindUserToBackupKeys(out daysSinceLastBackup);
            log.Finished();
            return result;
        }

        #endregion

        #region ProjectFolderAccessServices

        /// <summary>
        /// A direct true or false from FolderItemAccessController for the given user and folder
        /// ids.
        /// </summary>
        public bool UserHasAccessToProjectFolder(int userId, int folderId)
        {
            var log = new Log("User has access to project folder");
            var result = new FolderItemAccessController().UserHasAccess(userId, folderId);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Has the same body as AddUserAccessToNewProjectFolder; both add the items through
        /// FolderItemAccessController.Add.
        /// </summary>
        public RequestStatus AddProjectFoldersAccess(List<FolderItemAccess> items, string username)
        {
            var log = new Log("Add project folders access");
            var result = new FolderItemAccessController().Add(items, username);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Removes the given access items, with the username passed for the controller's use.
        /// </summary>
        public RequestStatus DeleteProjectFoldersAcccess(List<FolderItemAccess> items, string username)
        {
            var log = new Log("Delete folder access items");
            var result = new FolderItemAccessController().Delete(items, username);
            log.Finished();
            return result;
        }

        /// <summary>
        /// The out access item is set by the controller, and GetUsersWithDeniedAccessToFolder tests
        /// it against null.
        /// </summary>
        public RequestStatus GetProjectFolderAccessForUser(int folderId, int userId, out FolderItemAccess folderAccessItem)
        {
            var log = new Log("Get folder access for user");
            var result = new FolderItemAccessController().GetFolderAccess(folderId, userId,out folderAccessItem);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Returns every access record for the folder.
        /// </summary>
        public IEnumerable<FolderItemAccess> GetFolderAccess(int folderId)
        {
            var log = new Log("Get folder access");
            var result = new FolderItemAccessController().GetFolderAccess(folderId);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Identical to AddProjectFoldersAccess in what it does.
        /// </summary>
        public RequestStatus AddUserAccessToNewProjectFolder(List<FolderItemAccess> items, string username)
        {
            var log = new Log("Add user access to new project folder");
            var result = new FolderItemAccessController().Add(items, username);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Fetches every user, with isManager passed as true, and then makes one access lookup per
        /// user. A user is included whenever the lookup leaves a non-null access record; the
        /// returned status is not examined. With users 1, 2 and 3 and a record only for user 2, the
        /// result is [user 2].
        /// </summary>
        public List<User> GetUsersWithDeniedAccessToFolder(string username,int folderId)
        {
            var log = new Log($"Get users who have denied access to folder {folderId}");
            var userApi = new UserApi();
            var users = userApi.GetAllUsers(username, true);
            var deniedUsers = new List<User>();

            foreach (var user in users)
            {
                FolderItemAccess folderItemAccess;
                GetProjectFolderAccessForUser(folderId, user.Id, out folderItemAccess);
                if (folderItemAccess != null)
                {
                    deniedUsers.Add(user);
                }
            }
            log.Finished();
            return deniedUsers;
        }

        /// <summary>
        /// One share-key lookup per user, each with its own log entry. A user is included when a
        /// share key exists for this folder, which is the same test ResetUserAccount satisfies by
        /// adding keys.
        /// </summary>
        public List<User> GetUsersWhosHaveAcccessToProjectFolder(string username, int folderId)
        {
            var log = new Log($"Get users who have folder share keys to folder {folderId}");
            var userApi = new UserApi();
            var users = userApi.GetAllUsers(username, true);
            var accessUsers = new List<User>();

            foreach (var user in users)
            {
                if (this.GetFolderShareKeyOrNull(folderId, user.Id) != null)
                {
                    accessUsers.Add(user);
                }
            }
            log.Finished();
            return accessUsers;
        }
        #endregion

        #region FolderShareKeyServices

        /// <summary>
        /// Removes the share key row for the given user and folder pair.
        /// </summary>
        public RequestStatus DeleteFolderShareKey(int userId, int folderId)
        {
            var log = new Log("Delete folder share key");
            var result = new FolderShareKeyController().Delete(userId, folderId);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Single-key add; AddFolderShareKeys has a separate list overload on the controller.
        /// </summary>
        public RequestStatus AddFolderShareKey(FolderShareKey folderKey)
        {
            var log = new Log("Add project folder share key");
            var result = new FolderShareKeyController().Add(folderKey);
            log.Finished();
            return result;
        }

        public RequestStatus AddFolderShareKeys(List<FolderShareKey> folderKeys)
        {
            var log = new Log("Add project folder share keys");
            var result = new FolderShareKeyController().Add(folderKeys);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Replaces the given share keys through the controller's UpdateShareKeys.
        /// </summary>
        public RequestStatus UpdateUserShareKeys(List<FolderShareKey> keys)
        {
            var log = new Log("Get all user share keys");
            var result = new FolderShareKeyController().UpdateShareKeys(keys);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Returns all share keys held by one user.
        /// </summary>
        public List<FolderShareKey> GetAllFolderShareKeysForUser(int userId)
        {
            var log = new Log("Update user share keys");
            var result = new FolderShareKeyController().GetAllForUser(userId);
            log.Finished();
            return result;
        }

        /// <summary>
        /// The first parameter is a folder id. A null result means no key row exists, which is the
        /// test used by GetUsersWhosHaveAcccessToProjectFolder.
        /// </summary>
        public FolderShareKey GetFolderShareKeyOrNull(int folder, int userId)
        {
            var log = new Log("Get Folder share key for user");
            var result = new FolderShareKeyController().Get(folder, userId);
            log.Finished();
            return result;
        }

        /// <summary>
        /// Returns every user's key row for the folder.
        /// </summary>
        public List<FolderShareKey> GetFolderShareKeysForFolder(int folderId)
        {
            var log = new Log($"Get all folder share keys for folder {folderId}");
            var result = new FolderShareKeyController().GetKeysForFolder(folderId);
            log.Finished();
            return result;
        }
        #endregion

        #region FolderHistory


        /// <summary>
        /// Writes through the static FolderHistoryController with no credential check.
        /// </summary>
        public void AddFolderEvent(FolderHistory folderHistory)
        {
            var log = new Log("Add folder history event");
            FolderHistoryController.Add(folderHistory);
            log.Finished();
        }

        /// <summary>
        /// Returns the full, unpaged history for the folder.
        /// </summary>
        public List<FolderHistory> GetHistoryForFolder(int folderId)
        {
            var log = new Log($"Get folder history for folder {folderId}");
            var result = FolderHistoryController.GetHistoryForFolder(folderId);
            log.Finished();
            return result;
        }

        /// <summary>
        /// The history is selected by user name, not id.
        /// </summary>
        public List<FolderHistory> GetFolderHistoryForUser(string user)
        {
            var log = new Log($"Get folder history for user {user}");
            var result = FolderHistoryController.GetFolderHistoryForUser(user);
            log.Finished();
            return result;
        }

        /// <summary>
        /// The out list starts as null, so every refusal path leaves it null. The credentials come
        /// from the DTO's Authentication block. A non-OK status from GetUserAccessForUser is
        /// returned unchanged, and a valid user without CanViewReports gets AccessDenied.
        /// </summary>
        public RequestStatus GetHistoryForFolderPaged(Dto.AuditEvents auditEventsFolder, out List<FolderHistory> folderHistories)
        {
            folderHistories = null;
            var log = new Log($"Get folder history for folder {auditEventsFolder.AssetId}");
            var result = GetUserAccessForUser(auditEventsFolder.Authentication.Username, auditEventsFolder.Authentication.Password,
                out var accessRight);

            if (result != RequestStatus.OK)
            {
                log.Finished();
                return result;
            }

            if (accessRight.CanViewReports)
            {
                folderHistories = DataControllers.FolderHistoryController.GetHistoryForFolderPaged(auditEventsFolder);
                log.Finished();
                return RequestStatus.OK;
            }
            log.AccessDenied();
            log.Finished();
            return RequestStatus.AccessDenied;
        }

        /// <summary>
        /// Forwards the count request with no credential check.
        /// </summary>
        public long GetFolderHistoryCount(Dto.AuditEventsCount auditEventsCount)
        {
            var log = new Log($"Get folder history count for folder {auditEventsCount.AssetId}");
            var result = FolderHistoryController.GetFolderHistoryCount(auditEventsCount);
            log.Finished();
            return result;
            
        }

        #endregion

        #region UserHistory

        /// <summary>
        /// The log text uses the history record's Id and event type.
        /// </summary>
        public void AddUserHistoryEvent(UserHistory userHistory)
        {
            var log = new Log($"Adding user event {userHistory.EventType.ToString()} for user {userHistory.Id}");
            UserHistoryController.Add(userHistory);
            log.Finished();
        }

        /// <summary>
        /// Unpaged history for a user id.
        /// </summary>
        public List<UserHistory> GetUSerHistoryEvents(int userId)
        {
            var log = new Log($"Getting history for user: {userId}");
            var result = UserHistoryController.GetHistory(userId);
            log.Finished();
            return result; 
        }

        /// <summary>
        /// A shared gate for the paged audit calls and the file-record operations. It returns OK
        /// only when the credentials match a stored user and that user has an access-right record;
        /// otherwise the result is AccessDenied and accessRight stays null. Callers must therefore
        /// check the status before dereferencing accessRight.
        /// </summary>
        private RequestStatus GetUserAccessForUser(string username,string password, out AccessRight accessRight)
        {
            var log = new Log($"Getting user access rights for user: {username}");
            accessRight = null;
            //check user is valid
            var user = new DataControllers.UserController().GetUserWithUsernameAndPasswordOrNull(username, password);
            if (user == null)
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }
            //access right
            accessRight = this.GetUserAccessRight(user);
            if (accessRight == null)
            {
                log.AccessDenied();
                return RequestStatus.AccessDenied;
            }
            
            // Unlike the denial paths, the success path does not call Finished on its log.
            return RequestStatus.OK;
        }

        /// <summary>
        /// Same flow as the paged folder history: authenticate, require CanViewReports, then read
        /// one page through UserHistoryController.
        /// </summary>
        public RequestStatus GetUserHistoryEventsPaged(Dto.AuditEvents auditEventsUser, out List<UserHistory> userHistories)
        {
            var log = new Log($"Getting history for user: {auditEventsUser.AssetId}");
            userHistories = null;

            var result = GetUserAccessForUser(auditEventsUser.Authentication.Username, auditEventsUser.Authentication.Password,
                out var accessRight);

            if (result != RequestStatus.OK)
            {
                log.Finished();
                return result;
            }
            
            if (accessRight.CanViewReports)
            {
                userHistories = DataControllers.UserHistoryController.GetHistoryPaged(auditEventsUser);
                log.Finished();
                return RequestStatus.OK;
            }
            log.AccessDenied();
            log.Finished();
            return RequestStatus.AccessDenied;
        }

        /// <summary>
        /// Forwards the count request with no credential check.
        /// </summary>
        public long GetUserHistoryCount(Dto.AuditEventsCount auditEventsUserCount)
        {
            var log = new Log($"Getting history count for user: {auditEventsUserCount.AssetId}");
            var result = UserHistoryController.GetHistoryCount(auditEventsUserCount);
            log.Finished();
            return result;
        }

        #endregion

        #region UserServices

        /// <summary>
        /// Returns a token validation enum instead of a RequestStatus.
        /// </summary>
        public TokenValidationStatus ValidateUsersEmail(User user, string token)
        {
            UserTokenApi userTokenApi = new UserTokenApi();
            return userTokenApi.ValidateUsersEmail(user, token);
        }

        /// <summary>
        /// UserApi sets the out user, and the status reports whether the credentials matched.
        /// </summary>
        public RequestStatus GetUser(string userName, string passwordHash, out User user)
        {
            UserApi userApi = new UserApi();
            return userApi.GetUser(userName, passwordHash,out user);
        }

        /// <summary>
        /// The username is the acting user, passed for UserApi's own checks.
        /// </summary>
        public RequestStatus UpdateUser(User user, string username)
        {
            UserApi userApi = new UserApi();
            return userApi.UpdateUser(user, username);
        }

        /// <summary>
        /// Applies to every user, with the acting user's credentials passed along.
        /// </summary>
        public RequestStatus ForceAllUsersToUpdatePassword(string username, string passwordHash)
        {
            UserApi userApi = new UserApi();
            return userApi.ForceAllUsersToUpdatePassword(username, passwordHash);
        }

        /// <summary>
        /// The list is passed by ref so UserApi can return the updated users to the caller.
        /// </summary>
        public RequestStatus UpdateUsers(ref List<User> users, string username)
        {
            UserApi userApi = new UserApi();
            return userApi.UpdateUsers(ref users, username);
        }

        /// <summary>
        /// The user is passed by ref so the stored version, which may carry new values, comes back.
        /// </summary>
        public RequestStatus AddUser(ref User u, string username)
        {
            UserApi userApi = new UserApi();
            return userApi.AddUser(ref u, username);
        }

        /// <summary>
        /// isManager is supplied by the caller and passed through unchanged.
        /// </summary>
        public List<User> GetAllUsers(string currentUser, bool isManager)
        {
            UserApi userApi = new UserApi();
            return userApi.GetAllUsers(currentUser,isManager);
        }

        /// <summary>
        /// The out list receives the users that UserApi did not delete.
        /// </summary>
        public RequestStatus DeleteUsers(List<User> users, string username, out List<User> usersNotRemoved)
        {
            UserApi userApi = new UserApi();
            return userApi.DeleteUsers(users, username, out usersNotRemoved);
        }

        /// <summary>
        /// Looks up a user by numeric id.
        /// </summary>
        public User GetUserOrNull(int userID)
        {
            UserApi userApi = new UserApi();
            return userApi.GetUserOrNull(userID);
        }

        /// <summary>
        /// Looks up a user by username.
        /// </summary>
        public User GetUserWithUsernameOrNull(string username)
        {
            UserApi userApi = new UserApi();
            return userApi.GetUserWithUsernameOrNull(username);
        }

        /// <summary>
        /// Looks up a user by email address.
        /// </summary>
        public User GetUserWithEmailOrNull(string email)
        {
            UserApi userApi = new UserApi();
            return userApi.GetUserWithEmailOrNull(email);
        }

        /// <summary>
        /// Returns nothing; it only forwards the user id to UserApi.
        /// </summary>
        public void LogonPing(int userID)
        {
            UserApi userApi = new UserApi();
            userApi.LogonPing(userID);
        }

        /// <summary>
        /// owningUser is passed by ref so UserApi can write a value back with the status.
        /// </summary>
        public RequestStatus LockUserAccountForEditing(User userToLock, int userWhoWantsLock, ref string owningUser)
        {
            UserApi userApi = new UserApi();
            return userApi.LockUserAccountForEditing(userToLock, userWhoWantsLock, ref owningUser);
        }

        /// <summary>
        /// Read counterpart of SetDaysBeforeUsersMustRefreshPasswords, reached through UserApi
        /// rather than SettingsApi.
        /// </summary>
        public int GetDaysBeforeUsersMustRefreshPasswords()
        {
            UserApi userApi = new UserApi();
            return userApi.GetDaysBeforeUsersMustRefreshPasswords();
        }

        /// <summary>
        /// Unlocking is keyed by username, while locking takes a user id.
        /// </summary>
        public RequestStatus UnlockUserAccountForEditing(User userToUnlock, string username)
        {
            UserApi userApi = new UserApi();
            return userApi.UnlockUserAccountForEditing(userToUnlock, username);
        }

        /// <summary>
        /// Locks the file id to the named user through UserApi.
        /// </summary>
        public RequestStatus LockFileToUser(int fileId, string username)
        {
            UserApi userApi = new UserApi();
            return userApi.LockFileToUser(fileId, username);
        }

        /// <summary>
        /// The username is passed along to UserApi.
        /// </summary>
        public int GetNumberOfLoggedInUsers(string username)
        {
            UserApi userApi = new UserApi();
            return userApi.GetNumberOfLoggedInUsers(username);
        }

        /// <summary>
        /// Same lookup as the count, but returns the user objects.
        /// </summary>
        public List<User> GetLoggedInUsers(string username)
        {
            UserApi userApi = new UserApi();
            return userApi.GetLoggedInUsers(username);
        }

        /// <summary>
        /// Deactivated users are counted unless false is passed.
        /// </summary>
        public int GetNumberofUsers(bool shouldIncludeDeactivated = true)
        {
            UserApi userApi = new UserApi();
            return userApi.GetNumberofUsers(shouldIncludeDeactivated);
        }

        /// <summary>
        /// Returns the string UserApi produces for the manager email validation.
        /// </summary>
        public string CreateAndSendManagerEmailValidation(string email, string title, string body)
        {
            UserApi userApi = new UserApi();
            return userApi.CreateAndSendManagerEmailValidation(email, title, body);
        }

        /// <summary>
        /// The bool comes from UserApi's send attempt.
        /// </summary>
        public bool SendUserEmailVerification(User user, string subject, string body)
        {
            UserApi userApi = new UserApi();
            return userApi.SendUserEmailVerification(user, subject, body);
        }

        /// <summary>
        /// Resets a user by generating a new password and key pair. Every live folder's key is
        /// re-encrypted for the new public key, and the master key is stored encrypted for the
        /// user. The outcomes are AccessDenied for a wrong master key, Fail when the save fails or
        /// any exception is thrown, and otherwise OK or CouldNotSendEmail depending on the mail.
        /// </summary>
        public RequestStatus ResetUserAccount(User user, string managerName, string masterkey, string emailTitle, string emailBody, ref string newPassword)
        {
            try
            {
                // Validation is done on the hash of the master key, but the plain master key is
                // still needed below to decrypt the folder keys.
                if (!MasterKeyIsValid(SecurityContext.Instance.PasswordHash(masterkey)))
                {
                    return RequestStatus.AccessDenied;
                }

                // newPassword is written to the caller's ref variable here, before anything else
                // can fail.
                newPassword = SecurityContext.Instance.GenerateAESKey();
                // The key pair is protected by the new password; by the assignments below, Item1
                // is the private key and Item2 the public key.
                var keys = SecurityContext.Instance.CreateKeyPair(new Password(newPassword));
                user.PrivateKey = keys.Item1;
                user.PublicKey = keys.Item2;
                var projectFolderApi = new ProjectFolderApi();
                // false skips deleted folders, so their share keys for this user are left as they
                // were.
                var folderItems = projectFolderApi.GetAllProjectFolders(false);
                var folderKeyController = new FolderShareKeyController();

                foreach (var folderItem in folderItems)
                {
                    // Folders with a null or empty key are skipped and get no share-key row.
                    if (folderItem.FolderKey != null && folderItem.FolderKey != string.Empty)
                    {
                        var data = SecurityContext.Instance.DecryptString(folderItem.FolderKey, new GVSecurity.Password(masterkey));
                        // Deleting before adding replaces any existing row for this user and
                        // folder. The statuses from both calls are ignored, and these rows are
                        // written before UpdateUser saves the new key pair.
                        folderKeyController.Delete(user.Id, folderItem.ID);
                        folderKeyController.Add(new FolderShareKey
                        {
                            User = user.Id,
                            FolderID = folderItem.ID,
                            Key = SecurityContext.Instance.EncryptStringRSA(data, user.PublicKey)
                        });
                        // Drops this method's reference to the decrypted folder key before the
                        // next iteration.
                        data = null;
                    }
                }
                // Encrypted with the new public key, so only the matching new private key, which
                // the new password unlocks, can recover the master key.
                user.MasterKey = SecurityContext.Instance.EncryptStringRSA(masterkey, user.PublicKey);
                user.Password = SecurityContext.Instance.PasswordHash(newPassword);
                user.ShouldChangePassword = true;
                // The templates use {0} for the fixed product name and, in the body, {1} for the
                // new password, as in "Your {0} password is {1}". Any other placeholder index
                // throws FormatException, which the catch turns into Fail.
                var title = string.Format(emailTitle, "DorriNor");
                var body = string.Format(emailBody, "DorriNor",newPassword);

                // The user's new keys are saved before the mail goes, so the folder keys just
                // re-encrypted for them stay readable even when the mail fails.
                if (UpdateUser(user, managerName) != RequestStatus.OK)
                {
                    return RequestStatus.Fail;
                }
                else if (SendEmail( user.Email, title,body))
                {
                    return RequestStatus.OK;
                }
                else
                {
                    return RequestStatus.CouldNotSendEmail;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.Fail;
            }
        }

        /// <summary>
        /// Both the user and the old password go to UserApi; the user is passed by ref so the
        /// updated keys come back.
        /// </summary>
        public SecurityResponse.Type UpdateUsersSecurityKeysAndAssets(ref User user, string oldPass)
        {
            UserApi userApi = new UserApi();
            return userApi.UpdateUsersSecurityKeysAndAssets(ref user, oldPass);
        }

        

        #endregion

        #region AccessRightsServices

        /// <summary>
        /// Updates an access right through a new AccessRightApi.
        /// </summary>
        public RequestStatus UpdateAccessRight(AccessRight accessRight, string username)
        {
            var accesRightApi = new AccessRightApi();
            return accesRightApi.UpdateAccessRight(accessRight, username);
        }

        /// <summary>
        /// Looks the right up by user.Name; a null user throws here.
        /// </summary>
        public AccessRight GetUserAccessRight(User user)
        {
            return this.GetAccessForUser(user.Name);
        }

        /// <summary>
        /// The acting username goes along with the new right.
        /// </summary>
        public RequestStatus AddUserAccessRight(AccessRight accessRight, string username)
        {
            var accesRightApi = new AccessRightApi();
            return accesRightApi.AddUserAccessRight(accessRight, username);
        }

        #endregion

        #region FileHistory

        /// <summary>
        /// Returns the full, unpaged history for the file.
        /// </summary>
        public List<FileHistory> GetHistoryForFile(int fileId)
        {
            var projectFileApi = new ProjectFileApi();
            return projectFileApi.GetHistoryForFile(fileId);
        }

        /// <summary>
        /// Same gate as the other paged audit calls, without logging: non-OK credential statuses
        /// pass through, and a missing CanViewReports gives AccessDenied. ProjectFileApi then sets
        /// the out list and the final status.
        /// </summary>
        public RequestStatus GetHistoryForFilePaged(Dto.AuditEvents auditEventsFile, out List<FileHistory> fileHistories)
        {
            fileHistories = null;
            var result = GetUserAccessForUser(auditEventsFile.Authentication.Username, 
                auditEventsFile.Authentication.Password,
                out var accessRight);

            if (result != RequestStatus.OK)
            {
                return result;
            }

            if (!accessRight.CanViewReports)
            {
                return RequestStatus.AccessDenied;
            }
            
            var projectFileApi = new ProjectFileApi();
            return projectFileApi.GetHistoryForFilePaged(auditEventsFile,out fileHistories);
        }

        /// <summary>
        /// Forwards the count request with no credential check.
        /// </summary>
        public long GetHistoryForFileCount(Dto.AuditEventsCount auditEventsCount)
        {
            var projectFileApi = new ProjectFileApi();
            return projectFileApi.GetHistoryForFileCount(auditEventsCount);
        }

        #endregion

        #region Project File Services

        /// <summary>
        /// The file item is passed by ref so the stored record, which may carry new values, comes
        /// back.
        /// </summary>
        public RequestStatus AddFileToDatabase(ref FileItem fileItem, string username)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.AddFileToDatabase(ref fileItem, username);
        }

        /// <summary>
        /// ProjectFileApi splits the input into the added and rejected out lists.
        /// </summary>
        public RequestStatus AddFiles(List<FileItem> items, string username, out List<FileItem> itemsAdded, out List<FileItem> itemsRejected)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.AddFiles(items,username, out itemsAdded,out itemsRejected);
        }

        /// <summary>
        /// Returns all files of a personal folder for the given user.
        /// </summary>
        public IEnumerable<FileItem> GetAllFilesForPersonalFolder(int folderId, string username)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.GetAllFilesForPersonalFolder(folderId, username);
        }

        /// <summary>
        /// The filter string is passed through; how it matches is decided by ProjectFileApi.
        /// </summary>
        public IEnumerable<FileItem> GetAllFilesForPersonalFolderWithFilter(int folderId, string username, string filter)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.GetAllFilesForPersonalFolderWithFilter(folderId, username, filter);
        }

        /// <summary>
        /// Returns only the locked files in the folder.
        /// </summary>
        public List<FileItem> GetAllLockedFilesForFolder(int folderId, string username)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.GetAllLockedFilesForFolder(folderId, username);
        }

        /// <summary>
        /// Returns the folder's files, including deleted ones when the flag is set.
        /// </summary>
        public List<FileItem> GetAllFilesForFolder(int folderId, string username, bool shouldIncludeDeleted)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.GetAllFilesForFolder(folderId, username,shouldIncludeDeleted);
        }

        /// <summary>
        /// Here the filter comes before the username, unlike the personal-folder variant.
        /// </summary>
        public IEnumerable<FileItem> GetAllFilesForFolderWithFilter(int folderId, string filter, string username, bool shouldIncludeDeleted)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.GetAllFilesForFolderWithFilter(folderId, filter, username, shouldIncludeDeleted);
        }

        /// <summary>
        /// No credentials are involved; the count depends only on the folder, filter and deleted
        /// flag.
        /// </summary>
        public int CountFilesInfolder(int folderId, string filter, bool shouldIncludeDeletedFiles)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.CountFilesInfolder(folderId, filter, shouldIncludeDeletedFiles);
        }

        /// <summary>
        /// The credentials must resolve to a user with an access right; after that, the username
        /// and user id are forwarded without the password.
        /// </summary>
        public RequestStatus MarkFilesAsDeleteDFromFolders(List<FolderItem> folders, bool shouldDeleteRecords,  string username, string password, int userId)
        {
            var result = GetUserAccessForUser(username, password,
                out var accessRight);

            if (result == RequestStatus.OK)
            {
                var projecFileApi = new ProjectFileApi();
                return projecFileApi.MarkFilesAsDeleteDFromFolders(folders, shouldDeleteRecords,  username, userId);
            }
            return result;
        }
        
        /// <summary>
        /// Besides valid credentials, this requires CanViewDeletedFilesAndFolders; a user without
        /// it gets AccessDenied.
        /// </summary>
        public RequestStatus DeleteFileRecords(List<FileItem> fileItems, string username, string password)
        {
            var result = GetUserAccessForUser(username, password,
                out var accessRight);

            if (result == RequestStatus.OK)
            {
                if (accessRight.CanViewDeletedFilesAndFolders)
                {
                    var projecFileApi = new ProjectFileApi();
                    return projecFileApi.DeleteFileRecords(fileItems, username);
                }
                else
                {
                    return RequestStatus.AccessDenied;
                }
            }
            return result;
        }

        /// <summary>
        /// The single-record form has no credential or right check in this class.
        /// </summary>
        public RequestStatus DeleteFileRecord(FileItem fileItem, string username)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.DeleteFileRecord(fileItem, username);
        }

        /// <summary>
        /// Releases the lock through ProjectFileApi for the given file and user.
        /// </summary>
        public RequestStatus RemoveFileLockFromFile(FileItem fileItem, string username)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.RemoveFileLockFromFile(fileItem, username);
        }

        /// <summary>
        /// Checks the folders and returns a bool, not a status.
        /// </summary>
        public bool CanDeleteFilesFromFolders(List<FolderItem> folders)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.CanDeleteFilesFromFolders(folders);
        }


        /// <summary>
        /// Single-file update, forwarded with the acting username.
        /// </summary>
        public RequestStatus UpdateFile(FileItem fileItem, string username)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.UpdateFile(fileItem,username);
        }

        /// <summary>
        /// Batch update, logging unless shouldLogEvent is false.
        /// </summary>
        public RequestStatus UpdateFiles(List<FileItem> items, string username, bool shouldLogEvent = true)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.UpdateFiles(items, username, shouldLogEvent);
        }

        /// <summary>
        /// The lookup is keyed by the passed FileItem.
        /// </summary>
        public FileItem GetFileItemOrNull(FileItem fileItem)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.GetFileItemOrNull(fileItem);
        }

        /// <summary>
        /// The lookup is keyed by a path string.
        /// </summary>
        public FileItem GetFileItemFromPathOrNull(string path)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.GetFileItemFromPathOrNull(path);
        }

        /// <summary>
        /// Returns the status enum nested in FileItem.
        /// </summary>
        public FileItem.FileStatus GetFileStatus(FileItem fileItem)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.GetFileStatus(fileItem);
        }

        /// <summary>
        /// Filename-based delete, with credentials passed to ProjectFileApi for checking.
        /// </summary>
        public RequestStatus DeleteFileFromServer(string filename, string username, string passwordHash)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.DeleteFileFromServer(filename, username, passwordHash);
        }

        /// <summary>
        /// Locked files are removed only when shouldRemoveLockedFiles is true. By default the file
        /// is also removed from the file system and the event is logged.
        /// </summary>
        public RequestStatus DeleteFile(FileItem fileItem, string username, bool shouldRemoveLockedFiles, bool shouldRemoveFromFileSystem = true, bool shouldLogEvent = true)
        {
            var projecFileApi = new ProjectFileApi();
            return projecFileApi.DeleteFile(fileItem,username,shouldRemoveLockedFiles,shouldRemoveFromFileSystem, shouldLogEvent);
        }

        #endregion
    }
}
