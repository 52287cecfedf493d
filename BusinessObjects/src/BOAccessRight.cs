/*
 * Builds permission sets for user roles and wraps them, or a username and password pair, in a
 * business object. Five static factories each return a new AccessRight that sets only its listed
 * flags to true. FromUserRole picks one factory per role and wraps the result through the
 * AccessRight constructor. The presets nest: Reader is within Contributor, which is within Editor,
 * which is within Administrator, which is within Manager.
 */
using System;
using DataObjects.Model;

namespace BusinessObjects
{
    /// <summary>
    /// Holds either credentials or an AccessRight data object; each constructor fills one side and
    /// leaves the other unset.
    /// </summary>
    public class BOAccessRight
    {
        #region properties
        public string Username { get; set; }
        public string Password { get; set; }
        #endregion properties

        #region constructors
        /// <summary>
        /// DataObject is set to null here, so a credential-based instance carries no permissions
        /// until DataObject is assigned.
        /// </summary>
        public BOAccessRight(string username, string password)
        {
            DataObject = null;

            Username = username;
            Password = password;
        }

        /// <summary>
        /// Username and Password stay null on this path; only DataObject is filled.
        /// </summary>
        public BOAccessRight(DataObjects.Model.AccessRight accessRight)
        {
            DataObject = accessRight;
        }

        #endregion constructors

        #region Functions

        /// <summary>
        /// Manager has every Administrator flag plus CanViewReports, CanChangeSettings and
        /// CanChangeMasterKey.
        /// </summary>
        public static AccessRight GetDefaultManagerAccess()
        {
            return new AccessRight
            {
                CanAddUsers = true,
                CanEditUsers = true,
                CanDeleteUsers = true,
                CanViewDeletedFilesAndFolders = true,
                CanLockUserAccount = true,
                CanExpireUserPassword = true,
                CanResetUserPassword = true,
                CanViewReports = true,
                CanChangeSettings = true,
                CanChangeMasterKey = true,
                CanAddFiles = true,
                CanRemoveFiles = true,
                CanAddFolders = true,
                CanDestroyFiles = true,
                CanAddProjectFolder = true,
                CanEditProjectFolder = true,
                CanRemoveProjectFolder = true,
                CanViewFiles = true,
                CanEditFiles = true,
                CanDownloadFiles = true,
                CanSendToCloud = true,
                CanManageDatabase = true,
                CanManageRepo = true,
                CanSendToDevice = true,
            };
        }

        /// <summary>
        /// Reader is the narrowest preset, with only CanViewFiles and CanSendToCloud set.
        /// </summary>
        public static AccessRight GetDefaultReaderAccess()
        {
            return new AccessRight()
            {
                CanViewFiles = true,
                CanSendToCloud = true
            };
        }

        /// <summary>
        /// Contributor adds editing, downloading, adding and removing files, and CanSendToDevice to
        /// the Reader flags, but no folder rights.
        /// </summary>
        public static AccessRight GetDefaultContributorAccess()
        {
            return new AccessRight()
            {
                CanViewFiles = true,
                CanEditFiles = true,
                CanDownloadFiles = true,
                CanRemoveFiles = true,
                CanAddFiles = true,
                CanSendToCloud = true,
                CanSendToDevice = true
            };
        }

        /// <summary>
        /// Editor adds CanAddFolders, CanDestroyFiles and the three project-folder flags to the
        /// Contributor set.
        /// </summary>
        public static AccessRight GetDefaultEditorAccess()
        {
            return new AccessRight()
            {
                CanViewFiles = true,
                CanEditFiles = true,
                CanDownloadFiles = true,
                CanRemoveFiles = true,
                CanAddFolders = true,
                CanAddFiles = true,
                CanSendToCloud = true,
                CanSendToDevice = true,
                CanDestroyFiles = true,
                CanEditProjectFolder = true,
                CanAddProjectFolder = true,
                CanRemoveProjectFolder = true
            };
        }

        /// <summary>
        /// Administrator adds user management, CanViewDeletedFilesAndFolders, CanManageDatabase and
        /// CanManageRepo to the Editor set, but lacks the reports, settings and master-key flags.
        /// </summary>
        public static AccessRight GetDefaultAdminAccess()
        {
            return new AccessRight
            {
                CanAddUsers = true,
                CanEditUsers = true,
                CanDeleteUsers = true,
                CanViewDeletedFilesAndFolders = true,
                CanLockUserAccount = true,
                CanExpireUserPassword = true,
                CanResetUserPassword = true,
                CanAddFiles = true,
                CanRemoveFiles = true,
                CanAddFolders = true,
                CanDestroyFiles = true,
                CanAddProjectFolder = true,
                CanEditProjectFolder = true,
                CanRemoveProjectFolder = true,
                CanViewFiles = true,
                CanEditFiles = true,
                CanDownloadFiles = true,
                CanSendToCloud = true,
                CanManageDatabase = true,
                CanManageRepo = true,
                CanSendToDevice = true
            };
        }

        /// <summary>
        /// Each call builds a fresh AccessRight, so a caller can change the returned flags without
        /// affecting other instances.
        /// </summary>
        public static BOAccessRight FromUserRole(User.EUserRoles eUserRole)
        {
            switch (eUserRole)
            {
                case User.EUserRoles.Reader:
                    return new BOAccessRight(GetDefaultReaderAccess());
                case User.EUserRoles.Contributor:
                    return new BOAccessRight(GetDefaultContributorAccess());
                case User.EUserRoles.Editor:
                    return new BOAccessRight(GetDefaultEditorAccess());
                case User.EUserRoles.Administrator:
                    return new BOAccessRight(GetDefaultAdminAccess());
                case User.EUserRoles.Manager:
                    return new BOAccessRight(GetDefaultManagerAccess());
                // Any role value not listed above, such as a role added to EUserRoles later,
                // throws instead of falling back to a default set.
                default:
                    throw new NotImplementedException("Undefined access");
            }
        }



        #endregion Functions

        /// <summary>
        /// Null after the credential constructor; set by the AccessRight constructor.
        /// </summary>
        public AccessRight DataObject { get; set; }
    }

}
