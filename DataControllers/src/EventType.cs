/*
 * Lists kinds of event; no member has an explicit value, so each takes its position as its number,
 * and inserting or reordering members renumbers every one after.
 */
namespace DataControllers
{
    public enum EventType
    {
        /// <summary>
        /// Zero, the value of any unset EventType.
        /// </summary>
        None,
        Logon,
        Logoff,
        StaleUserLogoff,
        NewUser,
        DeleteUser,
        UpdateUser,
        LockUserAccountForEditing,
        UnlockUserAccountForEditing,
        AddFile,
        RemoveFile,
        ReadingFile,
        EditFile,
        AddProjectFolder,
        EditProjectFolder,
        LockProjectFolder,
        UnlockProjectFolder,
        RemoveProjectFolder,
        AccessRightDeleted,
        AccessRightAdded,
        AccesssRightUpdated,
        ProjectFolderAccessGranted,
        ProjectFolderKeyChanged,
        ProjectFolderAccessRemoved,
        Moved,
        LogonPing
    };
}
