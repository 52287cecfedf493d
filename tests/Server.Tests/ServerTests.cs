/*
 * Checks the server's start-up and administration answers on the shared fixture's EvviTia object.
 * IsAlive is called directly and through a net.tcp host built from the configuration. The database
 * is created, probed and deleted under a separate directory that is restored afterwards. Manager
 * settings are stored and read back, and the licence calls are checked with no activation in
 * place.
 */
using System.IO;
using System.ServiceModel;
using DataControllers;
using DataObjects;
using DataObjects.Model;
using Licencing;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The server's start, database, settings and licence jobs, called on the EvviTia service class as WCF dispatches to it.
    /// </summary>
    [Collection("Server")]
    public class ServerTests
    {
        private readonly EvviTia.EvviTia server;

        public ServerTests(ServerFixture fixture)
        {
            server = fixture.Server;
        }

        [Fact]
        public void IsAliveAnswersOverNetTcpFromTheShippedConfig()
        {
            // The same fixed string is expected directly and over the channel.
            Assert.Equal("dorrinor", server.IsAlive());

            var host = new ServiceHost(typeof(EvviTia.EvviTia));
            host.Open();
            try
            {
                var factory = EvviTia.EvviTia.GetServerChannelFactory();
                Assert.Equal("dorrinor", factory.CreateChannel().IsAlive());
                factory.Close();
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void ServerDatabaseIsSetUpStatusedAndDeleted()
        {
            // A database of its own, so that users other tests add don't block its deletion.
            var shared = SystemInfo.SystemInfo.Instance.DatabaseDirName;
            SystemInfo.SystemInfo.Instance.DatabaseDirName = Path.Combine(shared, "Setup");
            Directory.CreateDirectory(SystemInfo.SystemInfo.Instance.DatabaseDirName);
            // The database path is re-read after changing the directory name, because
            // ServerDatabase keeps its own copy; finally restores both so later tests use the
            // shared database again.
            ServerDatabase.Instance.ServerDataBasePath = SystemInfo.SystemInfo.Instance.ServerDatabasePath;
            try
            {
                Assert.False(server.ServerDatabaseExists());
                Assert.Equal(RequestStatus.OK, server.CreateServerDatabase());
                Assert.True(server.ServerDatabaseExists());
                // A fresh database has no application row, so the server is not yet set up here.
                Assert.False(server.IsSetupOnThisServer());
                // With no application row to write back, the probe fails.
                Assert.False(server.HasSufficientDatabaseAccessAccess());

                var info = new ApplicationInfo { Id = 1, DaysBeforeRotationRequest = 30, DaysBeforeUsersMustRefreshPassword = -1 };
                Assert.Equal(RequestStatus.OK, server.AddApplicationInformation(info));
                // A second add of the same Id is refused; changes go through
                // UpdateApplicationInformation.
                Assert.Equal(RequestStatus.AssetAlreadyExists, server.AddApplicationInformation(info));
                info.DaysBeforeRotationRequest = 60;
                Assert.Equal(RequestStatus.OK, server.UpdateApplicationInformation(info));
                Assert.Equal(60, server.GetDaysBeforeRotationRequest());
                // With the application row present, the access probe now succeeds.
                Assert.True(server.HasSufficientDatabaseAccessAccess());

                server.SetServerStatus(ApplicationInfo.ServerStatus.RotatingKeys);
                Assert.Equal(ApplicationInfo.ServerStatus.RotatingKeys, server.GetServerStatus());
                // While keys are rotating, logon answers ServerBusyRotatingKeys even for a name
                // that is not a user.
                Assert.Equal(RequestStatus.ServerBusyRotatingKeys, server.AttemptLogon("nobody", "x", "1.4.3.0", out _));
                server.SetServerStatus(ApplicationInfo.ServerStatus.OK);
                Assert.Equal(ApplicationInfo.ServerStatus.OK, server.GetServerStatus());

                server.DeleteServerDatabase();
                Assert.False(server.ServerDatabaseExists());
            }
            finally
            {
                SystemInfo.SystemInfo.Instance.DatabaseDirName = shared;
                ServerDatabase.Instance.ServerDataBasePath = SystemInfo.SystemInfo.Instance.ServerDatabasePath;
            }
        }

        [Fact]
        public void ManagerSettingsAreStoredAndRead()
        {
            var settings = new SystemSettings { Id = 1, InactivityTimeout = 12, UsersShouldValidateEmailAddress = false, MasterKeyHash = "hash" };
            Assert.Equal(RequestStatus.OK, server.AddOrUpdateManagerSettings(settings));
            settings.InactivityTimeout = 20;
            // The second call with the same Id updates the row rather than adding one, so the
            // timeout reads back as 20.
            Assert.Equal(RequestStatus.OK, server.AddOrUpdateManagerSettings(settings));

            Assert.Equal("hash", server.GetManagerSettingsOrNull().MasterKeyHash);
            Assert.Equal(20, server.GetInactivityTimeout());
            Assert.False(server.UsersShouldValidateEmailAddress());
            // The master key check compares against the stored MasterKeyHash.
            Assert.True(server.MasterKeyIsValid("hash"));
        }

        [Fact]
        public void RefusedLicenceGivesAnExpiredTrialAndEntitlementsAreKept()
        {
            // With no licence, the claim is an expired trial with 0 days left and no activation.
            Assert.Equal(RequestStatus.OK, server.GetLicenceClaim(out Claim claim));
            Assert.True(claim.IsTrialMode);
            Assert.True(claim.TrialHasExpired);
            Assert.False(claim.IsActivated);
            Assert.Equal(0u, claim.NumberOfDaysRemainingOnTrial);

            // A refused activation still gives a reason text; upgrading without activation answers
            // Lime_NotActivatedException.
            Assert.NotEqual(RequestStatus.OK, server.ActivateServer("AAAA-BBBB-CCCC", out var reason));
            Assert.NotEmpty(reason);
            Assert.Equal(RequestStatus.Lime_NotActivatedException, server.UpgradeServer("AAAA-BBBB-CCCC", out reason));
            Assert.NotEmpty(reason);
            string productCode = null;
            Assert.Equal(RequestStatus.OK, server.GetLicenceProductCode(ref productCode));
            // No activated licence leaves the product code empty, while the call itself reports
            // OK.
            Assert.Equal(string.Empty, productCode);
            Assert.NotEqual(RequestStatus.OK, server.DeactivateServerLicence(new User { Id = 99 }));

            // Entitlements are stored and read back apart from licence activation.
            Assert.Equal(RequestStatus.OK, server.AddEntitlement(new Entitlement { Users = 3, Servers = 1 }));
            Assert.Equal(3, server.GetUserEntitlement());
            Assert.Equal(1, server.GetServerEntitlement());
        }
    }
}
