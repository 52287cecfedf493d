/*
 * Declares the WCF service contract that clients call for repository, user, folder, file, audit,
 * licensing and key-rotation work. It also declares the streamed upload message, a callback
 * interface and a notification enum. Many operations return a RequestStatus and deliver their data
 * through out or ref parameters, which WCF sends back in the same reply. File contents move as
 * Stream values, separately from the FileItem records. Subscribe issues a Guid that Unsubscribe
 * and Broadcast take back. Most calls name the calling user by username, and some also take a
 * password hash.
 */
using DataObjects;
using System;
using System.Collections.Generic;
using GVSecurity;
using System.IO;
using DataObjects.Model;
using DataControllers;
using GVSecurity.Tokens;
using System.ServiceModel;
using Dto;
namespace DalmeTro
{
    [ServiceContract]
    public interface IEvviTia
    {
        [OperationContract]
        bool CanRotateKeys(string userName, string passwordHash);

        [OperationContract]
        void PromoteRotatedFilesToLive(string folder);

        [OperationContract]
        void DestroyRotatedFiles(string folder);

        /// <summary>
        /// Takes no argument, so the stored value is chosen on the server, never by the caller;
        /// GetLastRotationDate reads it back as a long.
        /// </summary>
        [OperationContract]
        void SetlastRotationDate();

        [OperationContract]
        long GetLastRotationDate();

        /// <summary>
        /// The decision comes back as the bool and the day count through the out parameter, so the
        /// client gets both in one round trip.
        /// </summary>
        [OperationContract]
        bool ShouldAskUserToRotateKeys(out int daysSinceLastRotate);

        [OperationContract]
        int GetDaysBeforeRotationRequest();

        /// <summary>
        /// Reports the outcome as a RequestStatus rather than throwing, so callers must inspect the
        /// returned value to learn whether the setting took effect.
        /// </summary>
        [OperationContract]
        RequestStatus SetDaysBeforeRotationRequest(int days);

      

        /// <summary>
        /// Returning a Stream lets WCF send the contents as a stream when the binding uses streamed
        /// transfer; the client owns the returned stream and must close it.
        /// </summary>
        [OperationContract]
        Stream GetDatabaseFromServer(string databasePath, User user);

    
        [OperationContract]
        Boolean DoesFileExist(string filename);

        /// <summary>
        /// Locates the file by both id and path, and carries the history event type, client machine
        /// name and notes in the same request.
        /// </summary>
        [OperationContract]
        Stream GetFileFromServer(int fileId, string filePath, string username, string passwordHash, FileHistory.FileHistoryEventType fileHistoryEventType, string clientComputer, string notes);

        /// <summary>
        /// Takes a message contract rather than plain parameters because a streamed WCF body may
        /// hold only the stream, so the target path travels in a header.
        /// </summary>
        [OperationContract]
        void AddFileToServer(UploadFileRequest uploadData);

        [OperationContract]
        void UpdateFileToServer(UploadFileRequest uploadData);

        /// <summary>
        /// Answers with a RequestStatus only and moves no file data, unlike the Stream-based
        /// transfer calls.
        /// </summary>
        [OperationContract]
        RequestStatus CanUploadFileToServer(string username, string passwordHash, int folderId, FileItem filename);

        [OperationContract]
        RequestStatus CanDownloadFile(string username, string passwordHash, int folderId, FileItem fileItem, FileHistory.FileHistoryEventType fileHistoryEventType);
        
        [OperationContract]
        RequestStatus SetWorkingDiskAndPath(string disk, string path);

        [OperationContract]
        string GetRepoLocationRoot();
        
        /// <summary>
        /// Has a void return, so the drive list comes back only through the ref parameter; WCF
        /// serializes it in both directions, so whatever list the caller passes is also sent to the
        /// server.
        /// </summary>
        [OperationContract]
        void GetAvailableDiskDrives(ref List<ServerDriveInfo> drives);

        [OperationContract]
        RepoInformation GetRepoInformation(string repoRoot);

        /// <summary>
        /// The returned Guid is the handle the client later passes to Unsubscribe and Broadcast.
        /// </summary>
        [OperationContract]
        Guid Subscribe(NotificationType notificationType);

        /// <summary>
        /// One-way, so the client continues as soon as the message is sent and receives neither a
        /// result nor a fault; WCF requires such operations to return void.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Unsubscribe(Guid clientId);

        /// <summary>
        /// Not one-way, unlike Unsubscribe, so the caller blocks until the server replies or
        /// faults.
        /// </summary>
        [OperationContract]
        void Broadcast(Guid clientId, string message, NotificationType notificationType);

        [OperationContract]
        string IsAlive();

        [OperationContract]
        bool IsSetupOnThisServer();

        [OperationContract]
        RequestStatus CreateServerDatabase();

        [OperationContract]
        Boolean ServerDatabaseExists();

        [OperationContract]
        void DeleteServerDatabase();

        [OperationContract]
        void AddUserHistoryEvent(UserHistory userHistory);

        [OperationContract]
        List<UserHistory> GetUSerHistoryEvents(int userId);

        /// <summary>
        /// The page comes back through the out parameter, while GetUserHistoryCount gives the total
        /// for a query described by a separate AuditEventsCount.
        /// </summary>
        [OperationContract]
        RequestStatus GetUserHistoryEventsPaged(AuditEvents auditEventsUser, out List<UserHistory> userHistories);

        [OperationContract]
        long GetUserHistoryCount(AuditEventsCount auditEventsUserCount);

        [OperationContract]
        int GetDaysBeforeUsersMustRefreshPasswords();

        [OperationContract]
        RequestStatus SetDaysBeforeUsersMustRefreshPasswords(int days);

        /// <summary>
        /// owningUser is ref so the server can write a name back alongside the status. The
        /// requester is identified here by user id, but by username in UnlockUserAccountForEditing.
        /// </summary>
        [OperationContract]
        RequestStatus LockUserAccountForEditing(User userToLock, int userWhoWantsLock, ref string owningUser);

        [OperationContract]
        RequestStatus UnlockUserAccountForEditing(User userToLock, string username);

        [OperationContract]
        RequestStatus LockFileToUser(int fileId, string username);

        [OperationContract]
        void LogonPing(int userId);

        [OperationContract]
        int GetNumberOfLoggedInUsers(string username);

        [OperationContract]
        List<User> GetLoggedInUsers(string username);

        [OperationContract]
        List<User> GetAllUsers(string currentUser, bool includeManagers);

        [OperationContract]
        RequestStatus GetUser(string userName, string passwordHash, out User user);

        [OperationContract]
        User GetUserOrNull(int userID);

        [OperationContract]
        User GetUserWithUsernameOrNull(string username);

        [OperationContract]
        User GetUserWithEmailOrNull(string email);
        
        /// <summary>
        /// u is ref, so the server's version of the user comes back in the reply and any values the
        /// server sets reach the caller's copy.
        /// </summary>
        [OperationContract]
        RequestStatus AddUser(ref User u, string username);

        [OperationContract]
        RequestStatus UpdateUser(User user, string username);

        [OperationContract]
        RequestStatus ForceAllUsersToUpdatePassword(string username, string passwordHash);

        [OperationContract]
        RequestStatus UpdateUsers(ref List<User> users, string username);

        /// <summary>
        /// Users that are not deleted are listed in the out parameter, so one call can partly
        /// succeed.
        /// </summary>
        [OperationContract]
        RequestStatus DeleteUsers(List<User> users, string username, out List<User> usersNotRemoved);

        /// <summary>
        /// The default of true applies only to callers compiling against this interface, because C#
        /// writes the value into their call site.
        /// </summary>
        [OperationContract]
        int GetNumberofUsers(bool shouldIncludeDeactivated = true);

        [OperationContract]
        TokenValidationStatus ValidateUsersEmail(User user, String token);

        [OperationContract]
        Boolean SendUserEmailVerification(User user, string subject, string body);



        [OperationContract]
        string CreateAndSendManagerEmailValidation(string email, string title, string body);
        
        /// <summary>
        /// The new password is returned through the ref string, so the caller must pass a variable
        /// to receive it.
        /// </summary>
        [OperationContract]
        RequestStatus ResetUserAccount(User user, string managerName, string masterkey, string emailTitle, string emailBody, ref string newUserPassword);

        /// <summary>
        /// Returns a SecurityResponse.Type instead of a RequestStatus. The user is ref so updated
        /// key material can be sent back to the caller.
        /// </summary>
        [OperationContract]
        SecurityResponse.Type UpdateUsersSecurityKeysAndAssets(ref User user, String oldPass);

        [OperationContract]
        bool SendEmail(string to, string subject, string body);


        [OperationContract]
        RequestStatus AddUserAccessRight(AccessRight accessRight, string username);

        [OperationContract]
        AccessRight GetUserAccessRight(User user);
          
        [OperationContract]
        RequestStatus UpdateAccessRight(AccessRight accessRight, string username);

        
        /// <summary>
        /// The User is delivered through the out parameter and is of the type that CompleteLogon
        /// then accepts; the client version string travels with the credentials.
        /// </summary>
        [OperationContract]
        RequestStatus AttemptLogon(string username, string password, string version, out User user);

        [OperationContract]
        RequestStatus CompleteLogon(User user, string username);

        [OperationContract]
        RequestStatus AddEntitlement(Entitlement entitlement);
          
        [OperationContract]
        int GetUserEntitlement();

        [OperationContract]
        int GetServerEntitlement();

        /// <summary>
        /// As with user locking, owningUser is written back through ref. Locking takes an int user
        /// id, while UnlockProjectFolder takes a username.
        /// </summary>
        [OperationContract]
        RequestStatus LockProjectFolder(FolderItem folderItem,int userId, ref string owningUser);

        [OperationContract]
        RequestStatus UnlockProjectFolder(FolderItem folderItem, string username);

        [OperationContract]
        RequestStatus DeleteDirectoryAndAllChildAssets(string folder, string username);

        /// <summary>
        /// shouldDeleteRecords selects between removing the stored records and only acting on the
        /// folders.
        /// </summary>
        [OperationContract]
        RequestStatus DeleteProjectFolders(List<FolderItem> items, string username, bool shouldDeleteRecords);

        [OperationContract]
        RequestStatus UpdateProjectFolder(ref FolderItem folder,string username);

        [OperationContract]
        RequestStatus UpdateProjectFoldersKey(List<FolderItem> folders, string username);

        [OperationContract]
        RequestStatus UpdateProjectFolderKey(FolderItem folder, string username);

        /// <summary>
        /// newFolder is ref so the server-populated item returns to the caller; the parent and
        /// child paths are passed separately from the item.
        /// </summary>
        [OperationContract]
        RequestStatus CreateExplorerFolderAndProjectItem(ref FolderItem newFolder, string parentPath, string childPath, string username);

        [OperationContract]
        RequestStatus CanAddProjectFolder(int parent, string folderName, string username);

        /// <summary>
        /// shouldLogEvent defaults to true for direct interface callers, so passing false is needed
        /// to skip logging.
        /// </summary>
        [OperationContract]
        RequestStatus AddProjectFolder(ref FolderItem folder,string username, bool shouldLogEvent = true);


        /// <summary>
        /// The caller supplies the source's child folders itself rather than the server looking
        /// them up from the source item.
        /// </summary>
        [OperationContract]
        RequestStatus MoveFolder(string username, FolderItem source, FolderItem destination, List<FolderItem> sourceChildrenFolders);

        [OperationContract]
        RequestStatus AddProjectFolders(List<FolderItem> items,string username, bool shouldLogEvent = true);
         

        [OperationContract]
        List<FolderItem> GetAllFolderKeys(string username, string passwordHash);

        [OperationContract]
        void SetlastEncryptionKeyBackupDate();

        /// <summary>
        /// Returns an Int64, and the matching setter takes no argument, so the timestamp is
        /// produced on the server.
        /// </summary>
        [OperationContract]
        Int64 GetlastEncryptionKeyBackupDate();

        [OperationContract]
        Int64 GetlastServerBackupBackupDate();

        [OperationContract]
        void SetlastServerBackupBackupDate();

        /// <summary>
        /// Same shape as ShouldAskUserToRotateKeys: a bool decision plus the day count through the
        /// out parameter.
        /// </summary>
        [OperationContract]
        bool ShouldAskUserToBackupKeys(out int daysSinceLastBackup);

        [OperationContract]
        List<FolderItem> GetAllProjectFolders(bool shouldIncludeDeletedRecords);

        [OperationContract]
        List<FolderItem> GetAllDeletedProjectFolders();

        /// <summary>
        /// The folder item is passed by ref so its refreshed state replaces the caller's copy when
        /// the reply arrives.
        /// </summary>
        [OperationContract]
        RequestStatus RefreshFolderItem(ref FolderItem folderItem);

        [OperationContract]
        int GetProjectFolderCount(string username);

        [OperationContract]
        RequestStatus CanAddExplorerFolder(List<string> folders);

        [OperationContract]
        RequestStatus AddProjectFoldersAccess(List<FolderItemAccess> items,string username);
        
 
        [OperationContract]
        RequestStatus DeleteProjectFoldersAcccess(List<FolderItemAccess> items, string username);
        
        [OperationContract]
        RequestStatus GetProjectFolderAccessForUser(int folderId, int userId, out FolderItemAccess folderAccessItem);
        
        [OperationContract]
        List<User> GetUsersWhosHaveAcccessToProjectFolder(string username, int folderId);

        [OperationContract]
        List<User> GetUsersWithDeniedAccessToFolder(string username, int folderId);

        [OperationContract]
        IEnumerable<FolderItemAccess> GetFolderAccess(int folderId);
        
        [OperationContract]
        RequestStatus AddUserAccessToNewProjectFolder(List<FolderItemAccess> items, string username);

        [OperationContract]
        Boolean UserHasAccessToProjectFolder(int userId, int folderId);
        
        [OperationContract]
        RequestStatus DeleteFolderShareKey(int userId, int folderId);

        [OperationContract]
        RequestStatus AddFolderShareKey(FolderShareKey folderKey);

        [OperationContract]
        RequestStatus AddFolderShareKeys(List<FolderShareKey> folderKeys);
        
        [OperationContract]
        RequestStatus UpdateUserShareKeys(List<FolderShareKey> keys);

        [OperationContract]
        List<FolderShareKey> GetAllFolderShareKeysForUser(int userId);

        [OperationContract]
        FolderShareKey GetFolderShareKeyOrNull(int folder, int userId);

        [OperationContract]
        List<FolderShareKey> GetFolderShareKeysForFolder(int folderId);
        
        [OperationContract]
        List<FileHistory> GetHistoryForFile(int fileId);

        [OperationContract]
        RequestStatus GetHistoryForFilePaged(AuditEvents auditEventsFile, out List<FileHistory> fileHistories);

        [OperationContract]
        Int64 GetHistoryForFileCount(AuditEventsCount auditEventsCount);

        /// <summary>
        /// The input list is split across two out lists, accepted and rejected, so a single call
        /// can partly succeed.
        /// </summary>
        [OperationContract]
        RequestStatus AddFiles(List<FileItem> items,string username, out List<FileItem> itemsAdded, out List<FileItem> itemsRejected);

        [OperationContract]
        RequestStatus AddFileToDatabase(ref FileItem fileItem, string username);

        [OperationContract]
        IEnumerable<FileItem> GetAllFilesForPersonalFolder(int folderId, string username);

        [OperationContract]
        IEnumerable<FileItem> GetAllFilesForPersonalFolderWithFilter(int folderId, string username, string filter);
        
        [OperationContract]
        List<FileItem> GetAllFilesForFolder(int folderId, string username, bool shouldIncludeDeleted);

        [OperationContract]
        List<FileItem> GetAllLockedFilesForFolder(int folderId, string username);

        [OperationContract]
        IEnumerable<FileItem> GetAllFilesForFolderWithFilter(int folderId, string filter, string username, bool shouldIncludeDeleted);

        [OperationContract]
        int CountFilesInfolder(int folderId, string filter, bool shouldIncludeDeletedFiles);


        /// <summary>
        /// Takes the username, password and user id together, alongside a flag for deleting
        /// records.
        /// </summary>
        [OperationContract]
        RequestStatus MarkFilesAsDeleteDFromFolders(List<FolderItem> folders, bool shouldDeleteRecords, string username, string password, int userId);
       
        [OperationContract]
        bool CanDeleteFilesFromFolders(List<FolderItem> folders);

        [OperationContract]
        FileItem GetFileItemOrNull(FileItem fileItem);

        [OperationContract]
        FileItem GetFileItemFromPathOrNull(string path);

        [OperationContract]
        RequestStatus UpdateFile(FileItem fileItem, string username);

        [OperationContract]
        RequestStatus UpdateFiles(List<FileItem> items, string username, bool shouldLogEvent = true);

        /// <summary>
        /// Both trailing flags default to true for direct callers, so by default the file is
        /// removed from the file system and the event is logged.
        /// </summary>
        [OperationContract]
        RequestStatus DeleteFile(FileItem fileItem, string username, bool shouldRemoveLockedFiles, bool shouldRemoveFromFileSystem = true, bool shouldLogEvent = true);
      

        [OperationContract]
        RequestStatus DeleteFileFromServer(string filename, string username, string password);

        [OperationContract]
        RequestStatus DeleteFileRecords(List<FileItem> fileItems, string username, string password);

        [OperationContract]
        RequestStatus DeleteFileRecord(FileItem fileItems, string username);

        [OperationContract]
        FileItem.FileStatus GetFileStatus(FileItem fileItem);

        [OperationContract]
        RequestStatus RemoveFileLockFromFile(FileItem fileItem, string username);

        [OperationContract]
        List<FileItem> GetRecentFiles(List<RecentFile> recentFiles);

        [OperationContract]
        RequestStatus AddOrUpdateManagerSettings(SystemSettings managerSettings);

        [OperationContract]
        SystemSettings GetManagerSettingsOrNull();

        [OperationContract]
        Int32 GetInactivityTimeout();

        [OperationContract]
        Boolean UsersShouldValidateEmailAddress();

        [OperationContract]
        void AddEvent(string username, string source, EventType type);

        [OperationContract]
        void AddFileEvent(FileHistory fileHistory);

     

        [OperationContract]
        RequestStatus AddApplicationInformation(ApplicationInfo application);

        [OperationContract]
        RequestStatus UpdateApplicationInformation(ApplicationInfo applicationInfo);

        [OperationContract]
        Boolean HasSufficientDatabaseAccessAccess();
     

        [OperationContract]
        ApplicationInfo.ServerStatus GetServerStatus();

        [OperationContract]
        void SetServerStatus(ApplicationInfo.ServerStatus status);

        [OperationContract]
        Boolean MasterKeyIsValid(string masterkey);
    

        [OperationContract]
        RequestStatus RepositoryExists();

        /// <summary>
        /// The claim arrives through the out parameter, with the RequestStatus reporting whether it
        /// was obtained.
        /// </summary>
        [OperationContract]
        RequestStatus GetLicenceClaim(out Licencing.Claim claim);

        /// <summary>
        /// On failure the reason comes back as text through the out parameter, in addition to the
        /// status.
        /// </summary>
        [OperationContract]
        RequestStatus ActivateServer(string productCode, out string failureReason);

        [OperationContract]
        RequestStatus UpgradeServer(string productCode, out string failureReason);

        /// <summary>
        /// productCode is ref, so the caller's string is sent to the server and replaced by the
        /// value in the reply.
        /// </summary>
        [OperationContract]
        RequestStatus GetLicenceProductCode(ref string productCode);
        
        [OperationContract]
        RequestStatus DeactivateServerLicence(User user);

        [OperationContract]
        void AddFolderEvent(FolderHistory fileHistory);

        [OperationContract]
        List<FolderHistory> GetHistoryForFolder(int fileId);

        [OperationContract]
        List<FolderHistory> GetFolderHistoryForUser(String user);

        [OperationContract]
        RequestStatus GetHistoryForFolderPaged(AuditEvents auditEventsFolder, out List<FolderHistory> folderHistories);

        [OperationContract]
        long GetFolderHistoryCount(AuditEventsCount auditEventsCount);

        /// <summary>
        /// Results accumulate in the ref list, which is sent both ways, and Immediate is passed
        /// through to the server with the credentials.
        /// </summary>
        [OperationContract]
        RequestStatus ValidateRepo(bool Immediate, string username, string passwordHash, ref List<FileItem> results);
    }

    /// <summary>
    /// Message contract for streamed uploads: Path goes in a SOAP header so that the Stream can be
    /// the only body member.
    /// </summary>
    [MessageContract]
    public class UploadFileRequest
    {
        [MessageHeader]
        public string Path;

        [MessageBodyMember]
        public Stream Stream;
    }




    /// <summary>
    /// Declares a one-way HandleMessage, so the sender does not wait for the receiver to process
    /// the text.
    /// </summary>
    public interface INotificationServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void HandleMessage(string message);
    }

    /// <summary>
    /// Notification kinds passed to Subscribe and Broadcast; GeneralMessage is the only member and
    /// has the value 0.
    /// </summary>
    public enum NotificationType
    {
        GeneralMessage
    }
}
