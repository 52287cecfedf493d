/*
 * Audit row for an action involving a user. UserId carries a foreign-key attribute naming
 * FileItem, and User holds a name as text. EventType is typed by the nested UserHistoryEventType
 * enum. Timestamp, client computer and notes are stored as strings.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class UserHistory
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [ForeignKey(typeof(FileItem))] public int UserId { get; set; }
        public string User { get; set; }
        public UserHistoryEventType EventType { get; set; }
        public string Timestamp { get; set; }
        public string ClientComputer { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Every member has an explicit number from 0 to 39, with None as 0, so a new UserHistory
        /// whose EventType is never set reads as None. New events should take numbers from 40
        /// onward, and existing numbers must not move because stored rows depend on them.
        /// </summary>
        public enum UserHistoryEventType
        {
            None = 0,
            Created = 1,
            Deleted = 2,
            Locked = 3,
            Unlocked = 4,
            PasswordManagerReset = 5,
            PasswordChanged = 6,
            PasswordExpired = 7,
            PasswordUnExpired = 8,
            EmailAddressChanged = 9,
            Loggon = 10,
            Logoff = 11,
            LogonTimedOut = 12,
            RotatedMasterKeys = 13,
            BackedUpEncryptionkeys = 14,
            BackedUpProject = 15,
            CreatedNewUser = 16,
            Deactivated = 17,
            Reactivated = 18,
            ChangePasswordExpireSettings = 19,
            ChangeAutoLogoutSettings = 20,
            CahngeKeyRotationTime = 21,
            SoftwareActivated = 22,
            SoftwareDeactivated = 23,
            SoftwareUpgraded = 24,
            FileAddedToFolder = 25,
            FileDeletedFromFolder = 26,
            FolderAddedToProject = 27,
            FolderDeletedFromProject = 28,
            OpenFileForEditing = 29,
            ChangeFileContents = 30,
            OpenFileForViewing = 31,
            DownloadedFileToLocal = 32,
            MovedFolder = 33,
            RenamedFolder = 34,
            InvitedUserToFolder = 35,
            DeniedUserFromFolder = 36,
            RanAuditReport = 37,
            PurgeFileRecord = 38,
            PurgeFolderRecord = 39
        }
    }
}
