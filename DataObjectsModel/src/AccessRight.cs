/*
 * Holds one row of permission flags per user for the SQLite.Net store. The row is keyed by an
 * auto-incremented AccessId and tied to a user only through the plain integer UserId, which has no
 * foreign-key attribute. Each Can property is its own boolean column and is false until set. The
 * nested Access enum is declared here, but no property of this class uses it.
 */
using SQLite.Net.Attributes;

namespace DataObjects.Model
{
    public class AccessRight
    {
        /// <summary>
        /// Members have implicit values in declaration order, All 0, None 1 and Partial 2, so
        /// reordering them changes any integer made from them.
        /// </summary>
        public enum Access
        {
            All,
            None,
            Partial
        }

        /// <summary>
        /// AutoIncrement lets the store assign the key on insert, so a new object can be inserted
        /// with AccessId left at 0.
        /// </summary>
        [ PrimaryKey, AutoIncrement ] public int AccessId { get; set; }
        public int UserId { get; set; }
        public bool CanViewFiles { get; set; }
        public bool CanEditFiles { get; set; }
        public bool CanDownloadFiles { get; set; }
        public bool CanSendToCloud { get; set; }
        public bool CanSendToDevice { get; set; }

        public bool CanManageRepo { get; set; }
        public bool CanManageDatabase { get; set; }
        public bool CanAddProjectFolder { get; set; }
        public bool CanEditProjectFolder { get; set; }
        public bool CanRemoveProjectFolder { get; set; }
        public bool CanAddFiles { get; set; }
        public bool CanRemoveFiles { get; set; }
        public bool CanAddFolders { get; set; }
        public bool CanDestroyFiles { get; set; }
        public bool CanViewDeletedFilesAndFolders { get; set; }
        public bool CanViewReports { get; set; }
        public bool CanChangeSettings { get; set; }
        public bool CanChangeMasterKey { get; set; }
        public bool CanAddUsers { get; set; }
        public bool CanEditUsers { get; set; }
        public bool CanDeleteUsers { get; set; }
        public bool CanLockUserAccount { get; set; }
        public bool CanExpireUserPassword { get; set; }
        public bool CanResetUserPassword { get; set; }

    }
}
