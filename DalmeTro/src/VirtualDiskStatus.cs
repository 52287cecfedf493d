/*
 * Integer-backed status codes for virtual disk outcomes, with OK as 0 and Failed as 1.
 */
namespace DalmeTro
{
    public enum VirtualDiskStatus : int
    {
        OK = 0,
        Failed=1,
        /// <summary>
        /// Unnumbered members count up from Failed, so DetachFailed is 2 and
        /// NotADorriNorVirtualDisk is 11.
        /// </summary>
        DetachFailed,
        CouldNotCreate,
        AlreadyExists,
        CouldNotCreateValidVolumeID,
        AccessDenied,
        CouldNotMount,
        NoSuchFile,
        CouldNotDiscoverDriveLetter,
        DatabaseInsertFailed,
        NotADorriNorVirtualDisk
    }
}
