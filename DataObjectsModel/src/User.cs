using SQLite.Net.Attributes;
using System;

namespace DataObjects.Model
{
    /// <summary>
    /// Account row with role, keys and login state.
    /// </summary>
    public class User
    {
        /// <summary>
        /// UserRole stores these as ints, so order must be kept.
        /// </summary>
        public enum EUserRoles
        {
            Reader,
            Contributor,
            Editor,
            Administrator,
            Manager,
        }

        /// <summary>
        /// Manager counts as administrator as well.
        /// </summary>
        public static bool IsAdministrator(int type)
        {
            // Example: 3 and 4 return true, while 2 returns false.
            return type == (int)EUserRoles.Administrator || type == (int)EUserRoles.Manager;
        }

        public static bool IsReader(int type)
        {

            return type == (int)EUserRoles.Reader;
        }


        public static bool IsContributor(int type)
        {

            if (type == (int)EUserRoles.Contributor)
                return true;
            return false;
        }


        public static bool IsEditor(int type)
        {
            if (type == (int)EUserRoles.Editor)
                return true;

            return false;
        }


        public static bool IsManager(int type)
        {
            if (type == (int)EUserRoles.Manager)
                return true;

            return false;
        }
        /// <summary>
        /// Same rule as the static version, applied to UserRole.
        /// </summary>
        public bool IsAdministrator()
        {

            return UserRole == (int)EUserRoles.Administrator || UserRole == (int)EUserRoles.Manager;
        }

        public bool IsManager()

        {
            if (UserRole == (int)EUserRoles.Manager)
                return true;

            return false;


        }

        public bool IsEditor()
        {
            if (UserRole == (int)EUserRoles.Editor)
                return true;

            return false;
        }


        public bool IsContributor()
        {
            if (UserRole == (int)EUserRoles.Contributor)
                return true;


            return false;


        }

        /// <summary>
        /// Editors also reach the master key, beside administrators and managers.
        /// </summary>
        public bool HasAccessToMasterKey()
        {
            return this.IsAdministrator() || UserRole == (int)EUserRoles.Editor;
        }
        public enum Status
        {
            Ready,
            LockedForEditing
        }
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        public string PasswordHint { get; set; }
        public string MasterKey { get; set; }
        //is user logged in
        public bool LoggedIn { get; set; }
        //timestamp for ping thread that reports as user goes idle until auto logoff
        public Int64 LoggedInPingTimeStamp { get; set; }
        public bool AccountLocked { get; set; }
        //should user be forced to change password at logon
        public bool ShouldChangePassword { get; set; }
        //has user forgotten password and administrator has issued a temporary password
        public bool ResetPassword { get; set; }
        public bool TemporaryPasswordIssued { get; set; }
        //should user validate email address
        public bool ShouldValidateEmail { get; set; }
        //user private key
        public string PrivateKey { get; set; }
        //user public key
        public string PublicKey { get; set; }
        //when was the last password change - used in conditional expiration of passwords.
        public Int64 LastPasswordChangeTimestamp { get; set; }
        //int value of enum for user roles
        public int UserRole { get; set; }
        /// <summary>
        /// Identifier kept apart from the numeric Id.
        /// </summary>
        public string UID { get; set; }
        //flag for marking users who have been notified of invitation to join a project.
        public bool OnBoarded { get; set; }
        //user configuration setting
        public bool ShowKeyRotationMessages { get; set; }
        //flag user as deactivated
        public bool Deactivated { get; set; }
        //notes about user taken by administrator/manager.
        public string Notes { get; set; }
        
        /// <summary>
        /// Marks the account as held for editing by another user.
        /// </summary>
        public User.Status EditingStatus { get; set; }
        // Is the account in editing mode who is editing this user account
        public int Editor { get; set; }

    }
}
