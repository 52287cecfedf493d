/*
 * Turns the event codes of file, folder and user audit records into localized display text for
 * reports. The file and folder entry points take a history record, read its EventType and pass it
 * to the matching enum-taking method, so both paths end in the same lookup. Each lookup method
 * starts from String.Empty and runs one switch in which every case reads a single resource key.
 * The result is never cached, so every call repeats the lookup against the current resources. The
 * three methods hold no shared state, so they can be called in any order.
 */
using System;
using System.Text;
using DataObjects.Model;

namespace DorriNor.Reports
{
    /// <summary>
    /// Maps audit event enum values to display text from the shared localized resource table. A
    /// value with no case yields String.Empty, and a key missing from the resources yields null, as
    /// ResourceManager.GetString does.
    /// </summary>
    public static class AuditEventToString {
        /// <summary>
        /// Casts the stored numeric EventType to the file enum. A number with no matching member
        /// falls through the switch and returns String.Empty, not an exception.
        /// </summary>
        public static String GetFileHistoryEventType(FileHistory fileHistory) {
            // A null fileHistory throws NullReferenceException here, before any lookup runs. The
            // enum cast itself never throws: a stored number with no member becomes an undefined
            // enum value, matches no case below and returns String.Empty.
            return GetFileHistoryEventFromType((FileHistory.FileHistoryEventType)fileHistory.EventType);
        }

        /// <summary>
        /// Each case reads its text from the resources, so the wording changes with the current UI
        /// culture. Keys are looked up exactly as written here, so renaming a resource entry
        /// silently blanks that event in reports.
        /// </summary>
        public static String GetFileHistoryEventFromType(FileHistory.FileHistoryEventType fileHistoryEventType) {
            // String.Empty is the result only when no case matches. A matched case replaces it
            // with whatever GetString returns, so a caller can receive either String.Empty or null
            // and should test for both before use.
            String Event = String.Empty;
            // There is no default branch. Enum members added later show as empty text until a case
            // is added here.
            switch (fileHistoryEventType) {
                case FileHistory.FileHistoryEventType.Added:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditAdded");
                break;
                case FileHistory.FileHistoryEventType.Deleted:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditDeleted");
                break;
                case FileHistory.FileHistoryEventType.Viewed:
                // Viewed and Edited map to keys that describe opening the file ("OpenForView",
                // "OpenForEdit"), not to keys named after the enum members. Search the resources
                // for these key names when changing the wording.
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditOpenForView");
                break;
                case FileHistory.FileHistoryEventType.Edited:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditOpenForEdit");
                break;
                case FileHistory.FileHistoryEventType.Closed:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditClosed");
                break;
                case FileHistory.FileHistoryEventType.SentToDevice:
                // SentToDevice reads the "Shared" key and SentToCloud reads "CloudShare", so the
                // two sharing events keep separate texts.
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditShared");
                break;
                case FileHistory.FileHistoryEventType.SentToCloud:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditCloudShare");
                break;
                case FileHistory.FileHistoryEventType.ForceClose:
                // ForceClose is shown with the "ManagerClosed" text, and Changed with
                // "ChangedWhilstEditing". The key names, not the enum names, decide which resource
                // entry is used.
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditManagerClosed");
                break;
                case FileHistory.FileHistoryEventType.Changed:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditChangedWhilstEditing");
                break;
                case FileHistory.FileHistoryEventType.ChangedPassword:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditPasswordChanged");
                break;
                case FileHistory.FileHistoryEventType.Transient:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditTransient");
                break;
                case FileHistory.FileHistoryEventType.ClonedToLocal:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditClonedToLocal");
                break;
                case FileHistory.FileHistoryEventType.BackedUp:
                // BackedUp uses the key "FileAuditBackup", not "FileAuditBackedUp".
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditBackup");
                break;
                // These two keys ("Download", "Moved") are generic and not "FileAudit"-prefixed.
                // Folder events also use "Moved", so editing that resource changes both reports.
                case FileHistory.FileHistoryEventType.Downloaded:
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("Download");
                break;
            case FileHistory.FileHistoryEventType.Moved:
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("Moved");
                break;

            }
            // Tracing Moved through this method gives GetString("Moved"), the same key the folder
            // method uses for its own Moved case.
            return Event;
                
        }
        /// <summary>
        /// Takes the enum directly, unlike the file and folder variants, which take the history
        /// record. Values with no case return String.Empty.
        /// </summary>
        public static String GetUserHistoryEventType(UserHistory.UserHistoryEventType userHistoryEventType) {
            // The value is passed in directly, so no null record can reach this method, and an
            // undefined value simply falls through to String.Empty.
            var Event = String.Empty;
            // Cached once so each case avoids walking the singleton chain again. The later cases
            // still go through Instance and reach the same manager.
            System.Resources.ResourceManager resourceManager =
                ResourceStringManager.Instance.ResourceManager;
            // Resource keys mostly carry the "UserAuditReport" prefix, but the folder and purge
            // cases use bare keys. Match key names exactly when adding entries.
            switch (userHistoryEventType) {
                case UserHistory.UserHistoryEventType.Created:
                    
                    // Each case only assigns and breaks, so reordering cases is harmless. A
                    // duplicate case label would not compile, so each enum member can map to at
                    // most one key.
                    Event = resourceManager.GetString("UserAuditReportCreated");
                    break;
                case UserHistory.UserHistoryEventType.Deleted:
                    Event = resourceManager.GetString("UserAuditReportDeleted");
                    break;
                case UserHistory.UserHistoryEventType.Locked:
                    Event = resourceManager.GetString("UserAuditReportAccountLocked");
                    break;
                case UserHistory.UserHistoryEventType.Unlocked:
                    Event = resourceManager.GetString("UserAuditReportAccountUnlocked");
                    break;
                case UserHistory.UserHistoryEventType.PasswordManagerReset:
                    Event = resourceManager.GetString("UserAuditReportPasswordResetByManager");
                    break;
                case UserHistory.UserHistoryEventType.PasswordChanged:
                    Event = resourceManager.GetString("UserAuditReportPasswordChanged");
                    break;
                case UserHistory.UserHistoryEventType.PasswordExpired:
                    Event = resourceManager.GetString("UserAuditReportPasswordExpired");
                    break;
                case UserHistory.UserHistoryEventType.PasswordUnExpired:
                    // PasswordUnExpired reads "UserAuditReportUnExpired", a key without "Password"
                    // in it, unlike the PasswordExpired key just above.
                    Event = resourceManager.GetString("UserAuditReportUnExpired");
                    break;
                case UserHistory.UserHistoryEventType.EmailAddressChanged:
                    Event = resourceManager.GetString("UserAuditReportChangedEmail");
                    break;
                case UserHistory.UserHistoryEventType.Loggon:
                    // Loggon and Logoff map to "LoggedOn" and "LoggedOff" keys. LogonTimedOut uses
                    // a separate "LoggedOffSystem" key, so timed-out and user-initiated logoffs
                    // can carry different texts.
                    Event = resourceManager.GetString("UserAuditReportLoggedOn");
                    break;
                case UserHistory.UserHistoryEventType.Logoff:
                    Event = resourceManager.GetString("UserAuditReportLoggedOff");
                    break;
                case UserHistory.UserHistoryEventType.LogonTimedOut:
                    Event = resourceManager.GetString("UserAuditReportLoggedOffSystem");
                    break;
                case UserHistory.UserHistoryEventType.RotatedMasterKeys:
                    Event = resourceManager.GetString("UserAuditReportRotatedKeys");
                    break;
                case UserHistory.UserHistoryEventType.BackedUpEncryptionkeys:
                    Event = resourceManager.GetString("UserAuditReportBackedUpKeys");
                    break;
                case UserHistory.UserHistoryEventType.BackedUpProject:
                    // BackedUpProject reads the "BackedUpServer" key, and BackedUpEncryptionkeys
                    // the "BackedUpKeys" key. Enum names and key names differ here, so look up by
                    // key.
                    Event = resourceManager.GetString("UserAuditReportBackedUpServer");
                    break;
                case UserHistory.UserHistoryEventType.CreatedNewUser:
                    Event = resourceManager.GetString("UserAuditReportCreatedUser");
                    break;
                case UserHistory.UserHistoryEventType.Deactivated:
                    Event = resourceManager.GetString("UserAuditReportDeactivated");
                    break;
                case UserHistory.UserHistoryEventType.Reactivated:
                    Event = resourceManager.GetString("UserAuditReportReactivated");
                    break;
                case UserHistory.UserHistoryEventType.ChangePasswordExpireSettings:
                    // This key and the rotation key two cases below must match the resource
                    // entries character for character. Keep their spelling exactly as written
                    // here, or these events will show null.
                    Event = resourceManager.GetString("UserAuditReportChangedPasswordExpireryPeriod");
                    break;
                case UserHistory.UserHistoryEventType.ChangeAutoLogoutSettings:
                    Event = resourceManager.GetString("UserAuditReportChangedAutoLogoutPeriod");
                    break;
                case UserHistory.UserHistoryEventType.CahngeKeyRotationTime:
                    Event = resourceManager.GetString("UserAuditReportChangedRotationPerid");
                    break;
                case UserHistory.UserHistoryEventType.SoftwareActivated:
                    Event = resourceManager.GetString("UserAuditReportActivatedApp");
                    break;
                case UserHistory.UserHistoryEventType.SoftwareDeactivated:
                    Event = resourceManager.GetString("UserAuditReportDeactivatedApp");
                    break;
                case UserHistory.UserHistoryEventType.SoftwareUpgraded:
                    Event = resourceManager.GetString("UserAuditReportUpgradedTheApp");
                    break;
                case UserHistory.UserHistoryEventType.FileAddedToFolder:
                    // FileAddedToFolder and FileDeletedFromFolder use "AddedFile" and
                    // "RemovedFile" keys. The folder history method has its own, separate keys for
                    // file added and file removed.
                    Event = resourceManager.GetString("UserAuditReportAddedFile");
                    break;
                case UserHistory.UserHistoryEventType.FileDeletedFromFolder:
                    Event = resourceManager.GetString("UserAuditReportRemovedFile");
                    break;
                case UserHistory.UserHistoryEventType.OpenFileForEditing:
                    Event = resourceManager.GetString("UserAuditReportOpenFileForEdit");
                    break;
                case UserHistory.UserHistoryEventType.ChangeFileContents:
                    // ChangeFileContents is shown with the "OpenFileForEditChanged" text, which is
                    // the edit key with a "Changed" suffix.
                    Event = resourceManager.GetString("UserAuditReportOpenFileForEditChanged");
                    break;
                case UserHistory.UserHistoryEventType.OpenFileForViewing:
                    Event = resourceManager.GetString("UserAuditReportOpenFileForReading");
                    break;
                case UserHistory.UserHistoryEventType.FolderAddedToProject:
                    // The folder added and deleted cases use this method's own "UserAuditReport"
                    // keys, so they do not share the file audit texts that the folder history
                    // method reuses.
                    Event = resourceManager.GetString("UserAuditReportNewFolderAdded");
                    break;
                case UserHistory.UserHistoryEventType.FolderDeletedFromProject:
                    Event = resourceManager.GetString("UserAuditReportFolderDeleted");
                    break;
                case UserHistory.UserHistoryEventType.DownloadedFileToLocal:
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("UserAuditReportDownloadFileToLocal");
                break;
            case UserHistory.UserHistoryEventType.MovedFolder:
                    // MovedFolder reads the bare key "MovedProjectFolder", not the generic "Moved"
                    // used by the file and folder methods.
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("MovedProjectFolder");
                break;
            case UserHistory.UserHistoryEventType.RenamedFolder:
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("RenamedFolder");
                break;
            // This key has a "Label" suffix that the enum member lacks. It is the resource name in
            // use, so keep it when renaming.
            case UserHistory.UserHistoryEventType.InvitedUserToFolder:
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("InvitedUserToFolderLabel");
                break;
            case UserHistory.UserHistoryEventType.DeniedUserFromFolder:
                    // DeniedUserFromFolder reads "DeniedFolderAccessToUser", whose words run in a
                    // different order from the enum member's name.
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("DeniedFolderAccessToUser");
                break;
            case UserHistory.UserHistoryEventType.RanAuditReport:
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("RanAuditReport");
                break;
            case UserHistory.UserHistoryEventType.PurgeFileRecord:
                // The two purge keys differ in form: the file key is "PurgedFileRecord" and the
                // folder key is "PurgeFolderRecord". Each must be matched exactly as written.
                Event = ResourceStringManager.Instance.ResourceManager.GetString("PurgedFileRecord");
                break;
            case UserHistory.UserHistoryEventType.PurgeFolderRecord:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("PurgeFolderRecord");
                break;
            }
            // If a value matches no case, for example an undefined enum value, String.Empty comes
            // back unchanged.
            return Event;
        }
        /// <summary>
        /// EventType here is already the folder enum, so no cast is needed, unlike the file history
        /// wrapper.
        /// </summary>
        public static String GetFolderHistoryEventType(FolderHistory folderHistory) {
            // A null folderHistory throws NullReferenceException here. Because EventType already
            // has the enum type, no cast happens and no numeric value is reinterpreted.
            return GetFolderHistoryFromEventType(folderHistory.EventType);
        }

        /// <summary>
        /// Added and Deleted reuse the file audit texts, so file and folder reports read the same
        /// for those events. Unmatched values return String.Empty.
        /// </summary>
        public static String GetFolderHistoryFromEventType(FolderHistory.FolderHistoryEventType folderHistoryEventType) {
            // As in the file method, the result is String.Empty when no case matches, or the
            // GetString result, which may be null, when one does.
            String Event = String.Empty;
            switch (folderHistoryEventType) {
                case FolderHistory.FolderHistoryEventType.Added:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditAdded");
                break;
                case FolderHistory.FolderHistoryEventType.Deleted:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileAuditDeleted");
                break;
                case FolderHistory.FolderHistoryEventType.Changed:
                // A folder Changed event is shown with the name-change text
                // "FolderEventChangedName".
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FolderEventChangedName");
                break;
                case FolderHistory.FolderHistoryEventType.FolderKeyChanged:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FolderEventKeyChanged");
                break;
                case FolderHistory.FolderHistoryEventType.AccessRightGranted:
                // The granted and removed access-right events use keys with a "FolderKeyAccess"
                // prefix, not "FolderEvent".
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FolderKeyAccessGranted");
                break;
                case FolderHistory.FolderHistoryEventType.AccessRightRemoved:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FolderKeyAccessRemoved");
                break;
                case FolderHistory.FolderHistoryEventType.FileAdded:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FolderEventFileAdded");
                break;
                case FolderHistory.FolderHistoryEventType.FileRemoved:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FolderEventFileRemoved");
                break;
                case FolderHistory.FolderHistoryEventType.FileMoved:
                // FileMoved reads "FileMoved", while the folder's own Moved case below reads the
                // generic "Moved", so a moved file and a moved folder can show different wording.
                Event = ResourceStringManager.Instance.ResourceManager.GetString("FileMoved");
                break;
            case FolderHistory.FolderHistoryEventType.Moved:
                Event = ResourceStringManager.Instance.ResourceManager.GetString("Moved");
                break;
            case FolderHistory.FolderHistoryEventType.Locked:
                    // The folder Locked and Unlocked cases read bare "Locked" and "Unlocked" keys.
                    // Account lock events in the user method use separate "UserAuditReportAccount"
                    // keys, so changing one set of texts leaves the other as it is.
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("Locked");
                break;
            case FolderHistory.FolderHistoryEventType.Unlocked:
                    Event = ResourceStringManager.Instance.ResourceManager.GetString("Unlocked");
                break;

            }
            // The returned text is never cached. A change of UI culture between calls gives
            // different wording for the same enum value.
            return Event;
                
        }
    }
}
