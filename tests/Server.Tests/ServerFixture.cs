using System;
using System.Configuration;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests
{
    /// <summary>
    /// Points the shipped configuration's data folder at a fresh temp folder before anything reads it,
    /// then makes the server database there. Shared by every test class in the "Server" collection.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// The company master key; every folder key in the shared store is encrypted under it.
        /// </summary>
        public const string MasterKey = "Master-key-of-the-tests-1";

        public ServerFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "DorriNorServerTests" + Guid.NewGuid().ToString("N"));
            var config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile },
                ConfigurationUserLevel.None);
            config.AppSettings.Settings["ApplicationDirName"].Value = Folder;
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            Server = new EvviTia.EvviTia();
            Server.CreateServerDatabase();
        }

        public string Folder { get; }

        public EvviTia.EvviTia Server { get; }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
