/*
 * User operations: counting and listing users, edit locks on accounts and files, deletion, email
 * verification, and permission checks for master-key actions. Most methods wrap one UserController
 * call in a Log. The composite ones are DeleteUsers and the email paths. DeleteUsers clears each
 * user's share keys and access records before one batch delete. The email paths create a pin or a
 * stored token, place it into a caller-supplied body with string.Format, and send it through
 * SendEmail. ForceAllUsersToUpdatePassword and CanRotateKeys share one gate: a matching username
 * and password hash, plus master-key access.
 */
using System;
using System.Collections.Generic;
using DataObjects.Model;

namespace EvviTia
{
    public class UserApi
    {
        /// <summary>
        /// Deactivated users are counted unless the caller passes false.
        /// </summary>
        public int GetNumberofUsers(bool shouldIncludeDeactivated = true)
        {
            var log= new Log($"Get number of users");
            var number = new DataControllers.UserController().Count(shouldIncludeDeactivated);
            log.Finished();
            return number;
        }

        public List<User> GetLoggedInUsers(string username)
        {
            var log = new Log($"Get all logged in users");
            var users = new DataControllers.UserController().GetAllLoggedInUsers(username);
            log.Finished();
            return users;
        }

        public int GetNumberOfLoggedInUsers(string username)
        {
            var log = new Log($"Get all logged in user count");
            var count = new DataControllers.UserController().GetAllLoggedInUserCount(username);
            log.Finished();
            return count;
        }

        /// <summary>
        /// The file item controller decides the outcome, and its status is returned unchanged.
        /// </summary>
        public DataControllers.RequestStatus LockFileToUser(int fileId, string username)
        {
            var log = new Log($"Lock file {fileId} to user {username}");
            var retVal = new DataControllers.FileItemController().LockFileToUser(fileId, username);
            log.Finished();
            return retVal;
        }

        public GVSecurity.SecurityResponse.Type UpdateUsersSecurityKeysAndAssets(ref User user, string oldPass)
        {
            var log = new Log($"Updating users securoty keys and assets");
            var retVal = new DataControllers.UserController().UpdateUsersSecurityKeysAndAssets(ref user, oldPass);
            log.Finished();
            return retVal;
        }

        /// <summary>
        /// The pin is returned to the caller only when the email was sent; a send failure returns
        /// null. The body is a composite format string: {0} receives a fixed name and {1} the pin.
        /// </summary>
        public string CreateAndSendManagerEmailValidation(string email, string title, string body)
        {
            var log = new Log($"Creating and sending manager email validation");
            string pin = GVSecurity.SecurityContext.Instance.GeneratePinNumber(6);
            var newBody = string.Format(body, "DorriNor", pin);

            if (SendEmail(email, title, newBody))
            {
                log.Finished();
                return pin;
            }

            return null;
        }

        public bool SendUserEmailVerification(User user, string subject, string body)
        {
            var log = new Log($"Send user email verification email");
            var userController = new DataControllers.UserController();
            // The user must match an existing record by email or by name. The method fails here
            // only when neither lookup succeeds.
            if (userController.GetUserWithEmailOrNull(user.Email) == null &&
                userController.GetUserWithUsernameOrNull(user.Name) == null)
            {
                log.Failed();
                return false;
            }

            // A null token means the token record could not be stored, and that case is logged as
            // access denied.
            var token = CreateUserValidationToken(user);
            if (token == null)
            {
                log.AccessDenied();
                return false;
            }

            // Same format convention as the manager email: {0} is a fixed name and {1} the token
            // string. Placeholders beyond {1} in body would make string.Format throw.
            var newBody = string.Format(body, "DorriNor", token);

            if (SendEmail(user.Email, subject, newBody))
            {
                log.Finished();
                return true;
            }

            log.Failed();
            return false;
        }

        public DataControllers.RequestStatus UnlockUserAccountForEditing(User userToUnlock, string username)
        {
            var log = new Log($"Attempting to unlock user account: {userToUnlock.Name}");
            var retVal = new DataControllers.UserController().UnlockAccountForEditing(userToUnlock, username);
            log.Finished();
            return retVal;
        }

        /// <summary>
        /// Read from the same application info record that SettingsApi uses for the rotation
        /// settings.
        /// </summary>
        public int GetDaysBeforeUsersMustRefreshPasswords()
        {
            var log = new Log("Get number of days before users must refresh their passwords");
            var days = new DataControllers.ApplicationInfoController().Get().DaysBeforeUsersMustRefreshPassword;
            log.Finished();
            return days;
        }

        public DataControllers.RequestStatus LockUserAccountForEditing(User userToLock, int userWhoWantsLock, ref string owningUser)
        {
            var log = new Log($"Attempting to lock user account: {userToLock.Name}");
            // Cleared before the call, so owningUser carries only what the controller writes back
            // for this request.
            owningUser = null;
            var retVal = new DataControllers.UserController().LockUserAccountForEditing(userToLock, userWhoWantsLock, ref owningUser);
            log.Finished();
            return retVal;
        }

        /// <summary>
        /// Refreshes the user's liveness timestamp, but only while the account's editing status is
        /// Ready. Unknown ids and users in any other status are ignored without a log entry.
        /// </summary>
        public void LogonPing(int userID)
        {
            var user = GetUserOrNull(userID);
            if (user != null)
            {

                if (user.EditingStatus == User.Status.Ready)
                {
                    var log = new Log($"Login ping for user: {user.Name}");
                    // Stored as a Windows file time: 100-nanosecond intervals since 1601,
                    // converted to UTC from the local clock reading.
                    user.LoggedInPingTimeStamp = DateTime.Now.ToFileTimeUtc();
                    new DataControllers.UserController().Update(user, user.Name,
                        DataControllers.EventType.LogonPing);
                    log.Finished();
                }
            }
        }

        public User GetUserWithEmailOrNull(string email)
        {
            var log= new Log("Get user with email address");
            var user = new DataControllers.UserController().GetUserWithEmailOrNull(email);
            log.Finished();
            return user;
        }

        public User GetUserWithUsernameOrNull(string username)
        {
            var log = new Log("Get user with username");
            var user = new DataControllers.UserController().GetUserWithUsernameOrNull(username);
            log.Finished();
            return user;
        }

        public User GetUserOrNull(int userID)
        {
            var log = new Log("Get user or null");
            var user = new DataControllers.UserController().GetOrNull(userID);
            log.Finished();
            return user;
        }

        /// <summary>
        /// Each entry is re-read by name and password. Entries that do not match, and users still
        /// logged in, go to usersNotRemoved. The overall status is OK even when some or all users
        /// were skipped, so callers must inspect usersNotRemoved.
        /// </summary>
        public DataControllers.RequestStatus DeleteUsers(List<User> users, string username, out List<User> usersNotRemoved)
        {
            var log = new Log("Delete user");
            var userController = new DataControllers.UserController();
            var shareKeyController = new DataControllers.FolderShareKeyController();
            var folderItemAccessController = new DataControllers.FolderItemAccessController();
            var accessController = new DataControllers.AccessController();
            usersNotRemoved = new List<User>();

            var usersToDelete = new List<User>();
            foreach (var userIn in users)
            {
                User user;
                if (userController.Get(userIn.Name, userIn.Password, out user) != DataControllers.RequestStatus.OK)
                {
                    usersNotRemoved.Add(userIn);
                }
                else if (!user.LoggedIn)
                {
                    // Share keys, folder item access and general access rows are removed per user
                    // inside the loop. The user rows themselves go only in the final batch Delete.
                    shareKeyController.DeleteAllForUser(user.Id);
                    var folderItems = folderItemAccessController.GetAllForUser(user.Id);
                    folderItemAccessController.Delete(folderItems, username);
                    accessController.Delete(user.Id, username);
                    usersToDelete.Add(user);
                }
                else
                {
                    // The logged-in case adds the stored record, while a failed lookup adds the
                    // caller's original object.
                    usersNotRemoved.Add(user);
                }

            }
            // One batch delete after the loop. If every user was skipped, the controller still
            // receives the empty list.
            userController.Delete(usersToDelete, username);
            log.Finished();
            return DataControllers.RequestStatus.OK;
        }

        public List<User> GetAllUsers(string currentUser, bool isManager)
        {
            var log = new Log($"Getting all users");
            var users = new DataControllers.UserController().GetAllUsers(currentUser,isManager);
            log.Finished();
            return users;
        }

        public DataControllers.RequestStatus AddUser(ref User u, string username)
        {
            var log = new Log("Add user");
            var retVal = new DataControllers.UserController().AddUser(u, username);
            log.Finished();
            return retVal;
        }

        public DataControllers.RequestStatus UpdateUsers(ref List<User> users, string username)
        {
            var log = new Log("Update users");
            var retVal = new DataControllers.UserController().Update(users, username, true);
            log.Finished();
            return retVal;
        }

        /// <summary>
        /// Requires the caller's own name and password hash to match an account with master-key
        /// access. Otherwise it returns AccessDenied and nothing changes.
        /// </summary>
        public DataControllers.RequestStatus ForceAllUsersToUpdatePassword(string username, string passwordHash)
        {
            var log = new Log("Force all users to update passwords");
            var userController = new DataControllers.UserController();
            var user = userController.GetUserWithUsernameAndPasswordOrNull(username, passwordHash);
            if (user == null)
            {
                log.AccessDenied();
                return DataControllers.RequestStatus.AccessDenied;
            }

            if (!user.HasAccessToMasterKey())
            {
                log.AccessDenied();
                return DataControllers.RequestStatus.AccessDenied;
            }

            userController.ForceAllUsersToUpdatePassword(username);
            log.Finished();
            return DataControllers.RequestStatus.OK;
        }

        /// <summary>
        /// Records the change under the UpdateUser event type, whereas LogonPing updates the same
        /// record under LogonPing.
        /// </summary>
        public DataControllers.RequestStatus UpdateUser(User user, string username)
        {
            var log = new Log("Update user");
            var retVal = new DataControllers.UserController().Update(user, username,
                DataControllers.EventType.UpdateUser);
            log.Finished();
            return retVal;
        }

        /// <summary>
        /// Both the status and the user come from a credential lookup by name and password hash.
        /// The controller must assign user on every path, since it is an out parameter.
        /// </summary>
        public DataControllers.RequestStatus GetUser(string userName, string passwordHash, out User user)
        {
            var log = new Log("Get users");
            var retVal = new DataControllers.UserController().Get(userName, passwordHash, out user);
            log.Finished();
            return retVal;
        }

        /// <summary>
        /// Success is whatever the email server reports; no retry is made.
        /// </summary>
        public bool SendEmail(string to, string subject, string body)
        {
            var log = new Log("Sending email");
            var emailServer = new EmailServer();
            return emailServer.SendEmail(to, subject, body);
        }

        private string CreateUserValidationToken(User user)
        {
            var userTokenApi = new UserTokenApi();
            return userTokenApi.CreateUserValidationToken(user);
        }

        /// <summary>
        /// Same two gates as ForceAllUsersToUpdatePassword, returned as a bool: unknown credentials
        /// and lacking master-key access both give false.
        /// </summary>
        public bool CanRotateKeys(string userName, string passwordHash)
        {
            var log = new Log($"Can user {userName} rotate keys");
            User user;
            var userController = new DataControllers.UserController();
            user = userController.GetUserWithUsernameAndPasswordOrNull(userName, passwordHash);
            if (user == null)
            {
                log.AccessDenied();
                return false;
            }

            if (!user.HasAccessToMasterKey())
            {
                log.AccessDenied();
                return false;
            }

            log.Finished();
            return true;
        }
    }
}
