/*
 * Runs the user, logon, key, password, email and access right calls on the shared fixture's
 * EvviTia object, using real key material built the way a client builds it. The constructor seeds
 * application info and manager settings whose MasterKeyHash hashes MasterKey, which
 * ResetUserAccount is later checked against. AddUser stores a hashed password, and logon calls
 * send Hash of the plain password. MailTo reads the mail the server writes under
 * ApplicationDirName/Mail to recover tokens, pins and new passwords. Each test uses its own user
 * names, because the database is shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DataControllers;
using DataObjects.Model;
using GVSecurity;
using GVSecurity.Tokens;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The logon, user, key and password, email verification and access right jobs, called on
    /// the EvviTia service class as WCF dispatches to it, with the client's own hashing and keys.
    /// </summary>
    [Collection("Server")]
    public class UserJobsTests
    {
        private const string MasterKey = ServerFixture.MasterKey;
        /// <summary>
        /// The server assembly's own version, sent with each logon as a client of the same build
        /// would.
        /// </summary>
        private static readonly string Version = typeof(EvviTia.EvviTia).Assembly.GetName().Version.ToString();
        private readonly EvviTia.EvviTia server;

        public UserJobsTests(ServerFixture fixture)
        {
            server = fixture.Server;
            server.AddApplicationInformation(new ApplicationInfo { Id = 1, DaysBeforeUsersMustRefreshPassword = -1 });
            server.AddOrUpdateManagerSettings(new SystemSettings { Id = 1, MasterKeyHash = SecurityContext.Instance.PasswordHash(MasterKey) });
        }

        /// <summary>
        /// Adds a user as the client's UserContext.AddUser builds one: keys under the password,
        /// the master key under the public key, the password hashed.
        /// </summary>
        private User AddUser(string name, User.EUserRoles role, string email = null)
        {
            var keys = SecurityContext.Instance.CreateKeyPair(new Password(name + "-pass"));
            var user = new User
            {
                Name = name,
                Email = email ?? name + "@example.com",
                UID = Guid.NewGuid().ToString(),
                UserRole = (int)role,
                PrivateKey = keys.Item1,
                PublicKey = keys.Item2,
                Password = SecurityContext.Instance.PasswordHash(name + "-pass")
            };
            // Only roles allowed the master key get a copy, encrypted with the user's RSA public
            // key.
            if (user.HasAccessToMasterKey())
            {
                user.MasterKey = SecurityContext.Instance.EncryptStringRSA(MasterKey, user.PublicKey);
            }
            Assert.Equal(RequestStatus.OK, server.AddUser(ref user, "mgr"));
            // The stored Id comes back through the ref parameter.
            Assert.NotEqual(0, user.Id);
            return user;
        }

        private static string Hash(string password)
        {
            return new Password(password).ToPBKDF2_String();
        }

        private string MailTo(string address)
        {
            // Files are ordered by last write time, and the last one mentioning the address is the
            // newest mail sent to it.
            return Directory.GetFiles(Path.Combine(SystemInfo.SystemInfo.Instance.ApplicationDirName, "Mail")).OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText)
                .Last(m => m.Contains(address));
        }

        [Fact]
        public void LogonRefusesAWrongPasswordAndKeepsTheSession()
        {
            var ann = AddUser("ann", User.EUserRoles.Reader);

            // A wrong password fails and returns no user.
            Assert.Equal(RequestStatus.Fail, server.AttemptLogon("ann", Hash("wrong"), Version, out var refused));
            Assert.Null(refused);
            // The name match ignores case: ANN logs on as ann.
            Assert.Equal(RequestStatus.OK, server.AttemptLogon("ANN", Hash("ann-pass"), Version, out var user));
            Assert.Equal(RequestStatus.OK, server.CompleteLogon(user, "ann"));
            server.LogonPing(user.Id);
            Assert.Contains(server.GetLoggedInUsers("x"), u => u.Id == ann.Id);
            Assert.Equal(1, server.GetNumberOfLoggedInUsers("x"));
            // A second logon while the session is live answers AlreadyLoggedIn.
            Assert.Equal(RequestStatus.AlreadyLoggedIn, server.AttemptLogon("ann", Hash("ann-pass"), Version, out user));

            Assert.Equal(RequestStatus.OK, server.GetUser("ann", Hash("ann-pass"), out user));
            // With the ping timestamp moved four minutes back, the user is no longer counted as
            // logged in.
            user.LoggedInPingTimeStamp = DateTime.UtcNow.AddMinutes(-4).ToFileTimeUtc();
            Assert.Equal(RequestStatus.OK, server.UpdateUser(user, "ann"));
            Assert.Equal(0, server.GetNumberOfLoggedInUsers("x"));
            Assert.False(server.GetUserOrNull(ann.Id).LoggedIn);
        }

        [Fact]
        public void ManagerListsLocksUpdatesAndDeletesUsers()
        {
            var mona = AddUser("mona", User.EUserRoles.Manager);
            var bob = AddUser("bob", User.EUserRoles.Reader);
            var copy = bob;
            // Adding the same user again, or the same name in upper case, is refused.
            Assert.Equal(RequestStatus.AssetAlreadyExists, server.AddUser(ref copy, "mona"));
            var upper = new User { Name = "BOB", Password = bob.Password };
            Assert.Equal(RequestStatus.AssetAlreadyExists, server.AddUser(ref upper, "mona"));

            Assert.Contains(server.GetAllUsers("mona", true), u => u.Name == "bob");
            // Listed for the Reader bob, the users exclude the manager mona.
            Assert.DoesNotContain(server.GetAllUsers("bob", false), u => u.Name == "mona");
            Assert.Equal(bob.Id, server.GetUserWithEmailOrNull("BOB@example.com").Id);
            Assert.Equal(bob.Id, server.GetUserWithUsernameOrNull("Bob").Id);
            Assert.True(server.GetNumberofUsers() >= 2);

            string owner = null;
            Assert.Equal(RequestStatus.OK, server.LockUserAccountForEditing(bob, mona.Id, ref owner));
            Assert.Equal(User.Status.LockedForEditing, server.GetUserOrNull(bob.Id).EditingStatus);
            Assert.Equal(RequestStatus.OK, server.UnlockUserAccountForEditing(bob, "mona"));
            Assert.Equal(User.Status.Ready, server.GetUserOrNull(bob.Id).EditingStatus);

            // Forcing password changes needs the manager's own password; it flags bob but not
            // mona.
            Assert.Equal(RequestStatus.AccessDenied, server.ForceAllUsersToUpdatePassword("mona", Hash("wrong")));
            Assert.Equal(RequestStatus.OK, server.ForceAllUsersToUpdatePassword("mona", Hash("mona-pass")));
            Assert.True(server.GetUserOrNull(bob.Id).ShouldChangePassword);
            Assert.False(server.GetUserOrNull(mona.Id).ShouldChangePassword);
            Assert.Equal(RequestStatus.OK, server.SetDaysBeforeUsersMustRefreshPasswords(-1));
            Assert.Equal(-1, server.GetDaysBeforeUsersMustRefreshPasswords());

            server.AddUserHistoryEvent(new UserHistory { UserId = bob.Id, EventType = UserHistory.UserHistoryEventType.CreatedNewUser });
            Assert.Contains(server.GetUSerHistoryEvents(bob.Id), h => h.EventType == UserHistory.UserHistoryEventType.CreatedNewUser);

            var ghost = new User { Id = 999, Name = "ghost", Password = Hash("ghost") };
            // The unknown ghost is returned in notRemoved while bob is deleted, and the call still
            // reports OK.
            Assert.Equal(RequestStatus.OK, server.DeleteUsers(new List<User> { bob, ghost }, "mona", out var notRemoved));
            Assert.Equal("ghost", Assert.Single(notRemoved).Name);
            Assert.Null(server.GetUserOrNull(bob.Id));
        }

        [Fact]
        public void PasswordChangeRenewsKeysAndResetMailsANewPassword()
        {
            var carl = AddUser("carl", User.EUserRoles.Editor);
            // The share key is encrypted for carl's public key, so reading it later proves the
            // private key still matches.
            var shareKey = new FolderShareKey { User = carl.Id, FolderID = 1, Key = SecurityContext.Instance.EncryptStringRSA("folder-key", carl.PublicKey) };
            Assert.Equal(RequestStatus.OK, server.AddFolderShareKey(shareKey));
            Assert.True(server.CanRotateKeys("carl", Hash("carl-pass")));
            Assert.False(server.CanRotateKeys("carl", Hash("wrong")));

            Assert.Equal(RequestStatus.OK, server.GetUser("carl", Hash("carl-pass"), out var user));
            // user.Password carries the new password and the second argument the old one; a wrong
            // old password gives no Success.
            user.Password = "wrong-old";
            Assert.NotEqual(SecurityResponse.Type.Success, server.UpdateUsersSecurityKeysAndAssets(ref user, "wrong-old"));
            // The user is fetched again because the failed call got it by ref.
            Assert.Equal(RequestStatus.OK, server.GetUser("carl", Hash("carl-pass"), out user));
            user.Password = "carl-new";
            Assert.Equal(SecurityResponse.Type.Success, server.UpdateUsersSecurityKeysAndAssets(ref user, "carl-pass"));
            Assert.Equal(RequestStatus.Fail, server.AttemptLogon("carl", Hash("carl-pass"), Version, out _));
            Assert.Equal(RequestStatus.OK, server.AttemptLogon("carl", Hash("carl-new"), Version, out user));
            // After the change, the private key decrypts with the new password and still opens
            // both the share key and the master key.
            var privateKey = SecurityContext.Instance.DecryptString(user.PrivateKey, new Password("carl-new"));
            Assert.Equal("folder-key", SecurityContext.Instance.DecryptStringRSA(server.GetFolderShareKeyOrNull(1, carl.Id).Key, privateKey));
            Assert.Equal(MasterKey, SecurityContext.Instance.DecryptStringRSA(user.MasterKey, privateKey));

            string newPassword = null;
            Assert.Equal(RequestStatus.AccessDenied, server.ResetUserAccount(user, "mgr", "wrong", "{0}", "{1}", ref newPassword));
            // The templates place the new password in the body via {1}; it is read back from the
            // mail, and logon with it asks for a password refresh.
            Assert.Equal(RequestStatus.OK, server.ResetUserAccount(user, "mgr", MasterKey, "{0} reset", "Password: {1}", ref newPassword));
            Assert.Contains("Password: " + newPassword, MailTo("carl@example.com"));
            Assert.Equal(RequestStatus.PasswordRefresh, server.AttemptLogon("carl", Hash(newPassword), Version, out user));

            // A mail that cannot be sent (the new keys are kept all the same) and a user row that cannot be written each report their own failure.
            var noMail = AddUser("nomail", User.EUserRoles.Reader, "not an address");
            Assert.Equal(RequestStatus.CouldNotSendEmail, server.ResetUserAccount(noMail, "mgr", MasterKey, "{0}", "{1}", ref newPassword));
            Assert.Equal(RequestStatus.PasswordRefresh, server.AttemptLogon("nomail", Hash(newPassword), Version, out _));
            var ghost = new User { Id = 999, Name = "ghost", Email = "ghost@example.com" };
            // A user with no stored row makes the reset fail.
            Assert.Equal(RequestStatus.Fail, server.ResetUserAccount(ghost, "mgr", MasterKey, "{0}", "{1}", ref newPassword));
        }

        [Fact]
        public void PasswordChangeWithAWrongOldPasswordIsRefusedForAUserWithoutKeys()
        {
            AddUser("rita", User.EUserRoles.Reader);
            Assert.Equal(RequestStatus.OK, server.GetUser("rita", Hash("rita-pass"), out var user));
            user.Password = "rita-new";
            // A Reader with a wrong old password gets DecryptionFailed, and the old password still
            // logs on.
            Assert.Equal(SecurityResponse.Type.DecryptionFailed, server.UpdateUsersSecurityKeysAndAssets(ref user, "wrong-old"));
            Assert.Equal(RequestStatus.OK, server.AttemptLogon("rita", Hash("rita-pass"), Version, out _));
        }

        [Fact]
        public void EmailTokenValidatesOnceAndManagerPinIsMailed()
        {
            var dora = AddUser("dora", User.EUserRoles.Contributor);

            Assert.True(server.SendUserEmailVerification(dora, "{0} check", "{0} code {1}"));
            // The token is the 32 hex characters that follow "code " in the mail built from the
            // template.
            var token = Regex.Match(MailTo("dora@example.com"), "code ([0-9A-F]{32})").Groups[1].Value;
            // A wrong token is rejected; the real one verifies once and is then reported as
            // already used.
            Assert.Equal(TokenValidationStatus.RejectedNullToken, server.ValidateUsersEmail(dora, "0000"));
            Assert.Equal(TokenValidationStatus.UserVerified, server.ValidateUsersEmail(dora, token));
            Assert.Equal(TokenValidationStatus.UserVerifiedUsedToken, server.ValidateUsersEmail(dora, token));
            // A user with no stored row gets no verification mail.
            Assert.False(server.SendUserEmailVerification(new User { Name = "ghost", Email = "ghost@example.com" }, "{0}", "{1}"));

            var pin = server.CreateAndSendManagerEmailValidation("boss@example.com", "Pin", "{0} pin {1}");
            // The manager pin is six digits, and the same value appears in the mail.
            Assert.Matches("^[0-9]{6}$", pin);
            Assert.Contains("pin " + pin, MailTo("boss@example.com"));
        }

        [Fact]
        public void AccessRightsAreAddedReadAndUpdated()
        {
            var eve = AddUser("eve", User.EUserRoles.Editor);

            Assert.Equal(RequestStatus.OK, server.AddUserAccessRight(new AccessRight { UserId = eve.Id, CanViewFiles = true }, "mgr"));
            // A second right for the same user is refused; changes go through UpdateAccessRight.
            Assert.Equal(RequestStatus.AssetAlreadyExists, server.AddUserAccessRight(new AccessRight { UserId = eve.Id }, "mgr"));
            var right = server.GetUserAccessRight(eve);
            Assert.True(right.CanViewFiles);
            right.CanEditFiles = true;
            Assert.Equal(RequestStatus.OK, server.UpdateAccessRight(right, "mgr"));
            Assert.True(server.GetUserAccessRight(eve).CanEditFiles);

            // Updating a right for an unknown user answers AssetDoesNotExist, and reading one for
            // an unknown name gives null.
            Assert.Equal(RequestStatus.AssetDoesNotExist, server.UpdateAccessRight(new AccessRight { UserId = 999 }, "mgr"));
            Assert.Null(server.GetUserAccessRight(new User { Name = "ghost" }));
        }
    }
}
