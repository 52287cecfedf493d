/*
 * Manages User rows in the server database: adding, updating and deleting accounts, lookups by id,
 * name, email and password hash, logon state, edit locks, and re-keying a user's encryption keys.
 * Lookups return a user only when exactly one row matches, with names and emails compared
 * case-insensitively. Logon runs AttemptLogon, which maps account flags to a status, then
 * CompleteLogon, which marks the user logged in and stamps a ping time.
 * RemoveStaleLogonStatusFromUsers clears that flag once the ping is over three minutes old, and
 * runs before user listings and edit locks. Most methods open their own connection and turn
 * exceptions into DatabaseBusy, Fail or null after logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataObjects;
using DataObjects.Model;
using GVSecurity;
using SQLite.Net;
using Utils;

namespace DataControllers
{
    public class UserController
    {
        /// <summary>
        /// Inserts u only when no stored user shares its name. A taken name returns
        /// AssetAlreadyExists, and any exception returns DatabaseBusy.
        /// </summary>
        public RequestStatus AddUser(User u, string username)
        {
            try
            {
                var status = RequestStatus.OK;

                using (var connection = ServerDatabase.Instance.Connection)
                {
                    // The duplicate check compares Name case-insensitively, as the lookups do.
                    if (connection.Table<User>().Where(v => v.Name.ToLower() == u.Name.ToLower()).Count() == 0)
                    {
                        connection.Insert(u);
                    }
                    else
                    {
                        status = RequestStatus.AssetAlreadyExists;
                    }
                }

                return status;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// Writes one user by primary key. Anything other than exactly one changed row, such as a
        /// user whose Id no longer exists, is Fail.
        /// </summary>
        public RequestStatus Update(User user, string username, EventType eventType)
        {
            try
            {
                var status = RequestStatus.OK;

                using (
                    var connection =
                        ServerDatabase.Instance.Connection)
                {
                    var alteredCount = connection.Update(user);
                    if (alteredCount != 1)
                    {
                        status = RequestStatus.Fail;
                    }
                }

                return status;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// Updates every user inside one transaction. When shouldLogEvent is true it also inserts
        /// an UpdateUser Event per user in the same transaction, and an exception rolls back all of
        /// them and yields DatabaseBusy. Unlike the single-user Update, changed-row counts are not
        /// checked here.
        /// </summary>
        public RequestStatus Update(List<User> users, string username, bool shouldLogEvent = true)
        {
            var status = RequestStatus.OK;

            try
            {
                using (
                    var connection =
                        ServerDatabase.Instance.Connection)
                {
                    connection.RunInTransaction(() =>
                    {
                        foreach (var user in users)
                        {
                            connection.Update(user);

                            if (shouldLogEvent)
                            {
                                var log = new Event
                                {
                                    Username = username,
                                    Source = string.Format("User account {0} updated", user.Name),
                                    Type = (int)EventType.UpdateUser
                                };

                                connection.Insert(log);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                status = RequestStatus.DatabaseBusy;
            }

            return status;
        }

        /// <summary>
        /// Deletes users one at a time without a transaction and stops at the first failure, so
        /// users handled before it stay deleted. For each deleted user it writes a Deleted history
        /// entry and removes the user's access records through AccessController. A failed access
        /// removal returns Fail even though the user row is already gone.
        /// </summary>
        public RequestStatus Delete(List<User> users, string username)
        {
            try
            {
                var accessController = new AccessController();
                var status = RequestStatus.OK;

                using (
                    var connection =
                        ServerDatabase.Instance.Connection)
                {
                    foreach (var user in users)
                    {
                        var alteredCount = connection.Delete(user);
                        if (alteredCount != 1)
                        {
                            status = RequestStatus.Fail;
                            break;
                        }
                        // UserHistoryController.Add logs and swallows its own errors, so a missing
                        // history entry does not stop the deletion.
                        UserHistoryController.Add(new UserHistory
                        {
                            EventType = UserHistory.UserHistoryEventType.Deleted,
                            UserId = user.Id,
                            User = username,
                            ClientComputer = "-"
                        });
                        var result = accessController.Delete(user.Id, username);
                        if (result != RequestStatus.OK)
                        {
                            status = RequestStatus.Fail;
                            break;
                        }
                    }
                }

                return status;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// Clears stale logons first so the LoggedIn values in the returned list are current.
        /// Returns null on error.
        /// </summary>
        public List<User> GetAllUsers(string currentUser, bool isManager)
        {
            try
            {
                RemoveStaleLogonStatusFromUsers(currentUser);

                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var sqlQuery = "select * from User where Name != ? and UserRole != ?";
                    // Non-managers never see the caller or Manager-role users. Managers see
                    // everyone but the caller. A null name becomes the empty string so the
                    // parameter binds.
                    var parameters = new object[] { currentUser ?? string.Empty, (int)User.EUserRoles.Manager };

                    if (isManager)
                    {
                        sqlQuery = "select * from User where Name != ?";
                        parameters = new object[] { currentUser ?? string.Empty };
                    }
                    return connection.Query<User>(sqlQuery, parameters);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }

        /// <summary>
        /// Matches the stored hash exactly and the name ignoring case. Zero matches, or two rows
        /// sharing name and hash, return Fail with user set to null.
        /// </summary>
        public RequestStatus Get(string userName, string passwordHash, out User user)
        {
            user = null;

            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var userQuery =
                        connection.Table<User>()
                            .Where(v => v.Password == passwordHash && v.Name.ToLower() == userName.ToLower());
                    if (userQuery.Count() == 1)
                    {
                        user = userQuery.ElementAt(0);
                        return RequestStatus.OK;
                    }

                    user = null;
                    return RequestStatus.Fail;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// Uses the manager view, so every user except the caller is flagged to change password.
        /// The caller's own row is left alone, and the batch update logs no events.
        /// </summary>
        public void ForceAllUsersToUpdatePassword(string username)
        {
            var users = GetAllUsers(username, true);
            foreach (var user in users)
            {
                user.ShouldChangePassword = true;
            }

            Update(users, username, false);
        }

        /// <summary>
        /// Returns the user with this Id, or null when there is none, more than one, or an error.
        /// </summary>
        public User GetOrNull(int userID)
        {
            try
            {
                User user = null;

                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var userQuery = connection.Table<User>().Where(v => v.Id == userID);
                    if (userQuery.Count() == 1)
                    {
                        user = userQuery.ElementAt(0);
                    }

                    return user;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive name lookup. A name stored on two rows in different case returns null
        /// rather than either row.
        /// </summary>
        public User GetUserWithUsernameOrNull(string username)
        {
            try
            {
                User user = null;

                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var userQuery = connection.Table<User>().Where(v => v.Name.ToLower() == username.ToLower());
                    if (userQuery.Count() == 1)
                    {
                        user = userQuery.ElementAt(0);
                    }

                    return user;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }

        /// <summary>
        /// Same single-match rule as Get, but returns the user or null instead of a status.
        /// </summary>
        public User GetUserWithUsernameAndPasswordOrNull(string username, string passwordHash)
        {
            try
            {
                User user = null;

                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var userQuery = connection.Table<User>().Where(v => v.Name.ToLower() == username.ToLower() 
                    && v.Password == passwordHash);
                    if (userQuery.Count() == 1)
                    {
                        user = userQuery.ElementAt(0);
                    }

                    return user;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive email lookup with the same single-match rule; two accounts sharing an
        /// address return null.
        /// </summary>
        public User GetUserWithEmailOrNull(string emailAddress)
        {
            try
            {
                User user = null;

                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var userQuery = connection.Table<User>().Where(v => v.Email.ToLower() == emailAddress.ToLower());
                    if (userQuery.Count() == 1)
                    {
                        user = userQuery.ElementAt(0);
                    }

                    return user;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }

        /// <summary>
        /// Turns a credential match into the first blocking condition found, checked in this order:
        /// locked, must change password, must validate email, already logged in, reset password,
        /// deactivated, expired password. For example, a locked user who must also change password
        /// gets AccessDenied. OK means none apply and CompleteLogon can follow, and Fail or
        /// DatabaseBusy from Get pass through unchanged.
        /// </summary>
        public RequestStatus AttemptLogon(string userName, string passwordHash, out User user)
        {
            var status = Get(userName, passwordHash, out user);
            if (status == RequestStatus.OK)
            {
                if (user.AccountLocked)
                {
                    status = RequestStatus.AccessDenied;
                }
                else if (user.ShouldChangePassword)
                {
                    status = RequestStatus.PasswordRefresh;
                }
                else if (user.ShouldValidateEmail)
                {
                    status = RequestStatus.ValidateEmailRequired;
                }
                else if (user.LoggedIn)
                {
                    status = RequestStatus.AlreadyLoggedIn;
                }
                else if (user.ResetPassword)
                {
                    status = RequestStatus.ResetPassword;
                }
                else if (user.Deactivated)
                {
                    status = RequestStatus.AccountDeactivated;
                }
                else if (PasswordHasExpired(user))
                {
                    status = RequestStatus.PasswordRefresh;
                }
            }

            return status;
        }

        /// <summary>
        /// Marks the user logged in and stamps the ping time that RemoveStaleLogonStatusFromUsers
        /// later measures. Returns Update's status.
        /// </summary>
        public RequestStatus CompleteLogon(User user, string username)
        {
            user.LoggedIn = true;
            user.LoggedInPingTimeStamp = DateTime.Now.ToFileTimeUtc();
            return Update(user, username, EventType.Logon);
        }

        /// <summary>
        /// Treats the password as expired once the last change plus
        /// DaysBeforeUsersMustRefreshPassword is less than one whole day ahead. A value of -1
        /// switches expiry off.
        /// </summary>
        private bool PasswordHasExpired(User user)
        {
            var controller = new ApplicationInfoController();
            var expirationDays = controller.Get().DaysBeforeUsersMustRefreshPassword;

            if (expirationDays != -1)
            {
                var expirationDate = DateTime.FromFileTimeUtc(user.LastPasswordChangeTimestamp).AddDays(expirationDays);

                // span.Days truncates toward zero, so a remaining span under one whole day, such
                // as 12 hours, already counts as expired. A remaining 2 days 3 hours gives Days 2
                // and returns false.
                var span = expirationDate - DateTime.Now;

                if (span.Days <= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears LoggedIn on every logged-in user other than username whose last ping is more than
        /// three minutes old. For each one it writes a StaleUserLogoff update and a LogonTimedOut
        /// history entry, and it returns the users still logged in.
        /// </summary>
        public List<User> RemoveStaleLogonStatusFromUsers(string username)
        {
            var loggedInUsers = GetAllLoggedInUsers(username);
            // Iterates over a copy, because Remove on the list inside a foreach over that same
            // list would throw.
            foreach (var user in loggedInUsers.ToArray())
            {
                var lastPingDate = DateTime.FromFileTimeUtc(user.LoggedInPingTimeStamp);
                // Both sides are UTC here, so staleness is the real age of the ping. A ping 4
                // minutes old gives 4 > 3 and is cleared; one exactly 3 minutes old is kept.
                var staleness = DateTime.UtcNow - lastPingDate;

                var staleTimeOffsetMinutes = 3;

                if (staleness.TotalMinutes > staleTimeOffsetMinutes)
                {
                    user.LoggedIn = false;
                    Update(user, username, EventType.StaleUserLogoff);
                    UserHistoryController.Add(new UserHistory
                    {
                        UserId = user.Id,
                        EventType = UserHistory.UserHistoryEventType.LogonTimedOut,
                        ClientComputer = Environment.MachineName
                    });
                    loggedInUsers.Remove(user);
                }
            }

            return loggedInUsers;
        }

        /// <summary>
        /// Returns logged-in users other than username. A null username binds as an empty string,
        /// so only a user with an empty name is excluded. Returns null on error.
        /// </summary>
        public List<User> GetAllLoggedInUsers(string username)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var sqlQuery = "select * from User where Name != ? and LoggedIn = 1";
                    return connection.Query<User>(sqlQuery, username ?? string.Empty);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }

        /// <summary>
        /// Counts after stale logons are cleared, so the number matches the list
        /// RemoveStaleLogonStatusFromUsers returns.
        /// </summary>
        public int GetAllLoggedInUserCount(string username)
        {
            return RemoveStaleLogonStatusFromUsers(username).Count;
        }

        /// <summary>
        /// Counts all users, or only those not deactivated when shouldIncludeDeactivated is false.
        /// Returns 0 on error.
        /// </summary>
        public int Count(bool shouldIncludeDeactivated = true)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    if (shouldIncludeDeactivated)
                    {
                        return connection.Table<User>().Count();
                    }

                    return connection.Table<User>().Count(x => x.Deactivated == false);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return 0;
            }
        }

        /// <summary>
        /// Takes the edit lock on a user for userWhoIsLockingAccount, and returns Fail when the
        /// locking user does not exist. A lock held by someone else is refused with AccessDenied,
        /// and owningUser is set to the holder's name, only while that holder is still logged in. A
        /// holder who logged off or timed out loses the lock, and a relock by the same holder
        /// succeeds. If the holder's account no longer exists, the result is still AccessDenied
        /// with owningUser unchanged.
        /// </summary>
        public RequestStatus LockUserAccountForEditing(User userToLock, int userWhoIsLockingAccount, ref string owningUser)
        {
            var status = RequestStatus.OK;

            //make sure everything is up to date first
            userToLock = GetOrNull(userToLock.Id);

            var lockingUser = GetOrNull(userWhoIsLockingAccount);
            if (lockingUser == null)
            {
                return RequestStatus.Fail;
            }
            //remove stale logins.  Do it this way to avoid which user is passed in.
            RemoveStaleLogonStatusFromUsers(lockingUser.Name);


            if (null != userToLock && userToLock.EditingStatus == User.Status.LockedForEditing
                    && userToLock.Editor != userWhoIsLockingAccount)
            {
                status = RequestStatus.AccessDenied;

                var owner = GetOrNull(userToLock.Editor);
                if (owner != null)
                {
                    if (owner.LoggedIn == false)
                    {
                        status = RequestStatus.OK;
                    }
                    else
                    {
                        owningUser = owner.Name;
                    }
                }
            }

            // Reached with OK when the user is unlocked, already locked by this caller, or held by
            // a logged-out editor. The lock records the locking user's Id and logs under that
            // user's name.
            if (status == RequestStatus.OK)
            {
                userToLock.EditingStatus = User.Status.LockedForEditing;
                userToLock.Editor = lockingUser.Id;
                status = Update(userToLock, lockingUser.Name, EventType.LockUserAccountForEditing);
            }

            return status;
        }

        /// <summary>
        /// Reloads the user, then sets status Ready and Editor 0, releasing the lock whoever held
        /// it. Returns Update's status, or Fail when the user no longer exists.
        /// </summary>
        public RequestStatus UnlockAccountForEditing(User userToUnlock, string username)
        {

            //make sure editing status and editor is up to date
            userToUnlock = GetOrNull(userToUnlock.Id);

            if (null != userToUnlock)
            {
                userToUnlock.EditingStatus = User.Status.Ready;
                userToUnlock.Editor = 0;
                return Update(userToUnlock, username, EventType.UnlockUserAccountForEditing);
            }

            return RequestStatus.Fail;
        }

        /// <summary>
        /// Thin wrappers over FolderShareKeyController, used by the re-keying method below.
        /// </summary>
        public List<FolderShareKey> GetAllFolderShareKeysForUser(int userId)
        {
            var controller = new FolderShareKeyController();
            return controller.GetAllForUser(userId);
        }

        public RequestStatus UpdateUserShareKeys(List<FolderShareKey> keys)
        {
            var controller = new FolderShareKeyController();
            return controller.UpdateShareKeys(keys);
        }

        /// <summary>
        /// Replaces the user's key pair and re-encrypts what it protects. user.Password is used as
        /// the passphrase of the new pair and then replaced by PasswordHash of itself. The old
        /// private key is unlocked with oldPass, and each folder share key and, where allowed, the
        /// master key are decrypted with it and encrypted with the new public key. Share keys are
        /// saved before the user row and restored if that write fails. Only SecurityException is
        /// caught; other exceptions propagate.
        /// </summary>
        public SecurityResponse.Type UpdateUsersSecurityKeysAndAssets(ref User user, string oldPass)
        {
            var result = SecurityResponse.Type.Success;
            var sharedKeysToUpdateOnServer = new List<FolderShareKey>();

            try
            {
                var encryptedMasterKey = user.MasterKey;
                var decryptedOldPrivateKey = SecurityContext.Instance.DecryptString(user.PrivateKey,
                    new Password(oldPass));
                if (decryptedOldPrivateKey == null)
                {
                    return SecurityResponse.Type.DecryptionFailed;
                }

                // The master key is decrypted with the old private key now, before the key pair is
                // replaced.
                string decryptedMasterKeyPassword = null;
                if (user.HasAccessToMasterKey() && !string.IsNullOrEmpty(encryptedMasterKey))
                {
                    decryptedMasterKeyPassword = SecurityContext.Instance.DecryptStringRSA(encryptedMasterKey,
                        decryptedOldPrivateKey);
                }

                var allSharedKeys = GetAllFolderShareKeysForUser(user.Id);
                // Snapshot of the old encrypted values, in list order, for the rollback below; the
                // loop overwrites key.Key in place.
                var oldSharedKeys = allSharedKeys.Select(k => k.Key).ToList();

                //all encrypting keys are just regenerated on server as encrypted with user's public key
                var newKeys = SecurityContext.Instance.CreateKeyPair(new Password(user.Password));
                user.PrivateKey = newKeys.Item1;
                user.PublicKey = newKeys.Item2;

                foreach (var key in allSharedKeys)
                {
                    var decryptedKey = SecurityContext.Instance.DecryptStringRSA(key.Key, decryptedOldPrivateKey);
                    key.Key = SecurityContext.Instance.EncryptStringRSA(decryptedKey, user.PublicKey);
                    sharedKeysToUpdateOnServer.Add(key);
                }

                // A failed share-key update writes no key, so the user row keeps its old key pair.
                if (UpdateUserShareKeys(sharedKeysToUpdateOnServer) != RequestStatus.OK)
                {
                    return SecurityResponse.Type.Failed;
                }

                //if user is allow to share, re-encrypt master key with user's public key
                if (user.HasAccessToMasterKey() && !string.IsNullOrEmpty(decryptedMasterKeyPassword))
                {
                    user.MasterKey = SecurityContext.Instance.EncryptStringRSA(decryptedMasterKeyPassword,
                        user.PublicKey);
                }

                // Hashing comes after CreateKeyPair because the key pair was made from the
                // unhashed value.
                user.Password = SecurityContext.Instance.PasswordHash(user.Password);

                // A user row that is not written keeps the old key pair, so the share keys go back.
                if (Update(user, user.Name, EventType.UpdateUser) != RequestStatus.OK)
                {
                    // Index i pairs each key with its snapshot, since both lists share
                    // allSharedKeys' order. The rollback's status is not checked, and the caller's
                    // user, passed by ref, still holds the new keys and hash.
                    for (var i = 0; i < allSharedKeys.Count; i++)
                        allSharedKeys[i].Key = oldSharedKeys[i];
                    UpdateUserShareKeys(allSharedKeys);
                    result = SecurityResponse.Type.Failed;
                }
            }
            catch (SecurityException ex)
            {
                Logger.Instance.Log(ex);
                result = ex.Type;
            }

            return result;
        }
    }
}
