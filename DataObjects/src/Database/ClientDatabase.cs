using SQLite.Net;
using System;
using System.IO;
using Utils;
using FileShredder;
using DataObjects.Model;
using DataObjects.Model.Client;

namespace Database
{
    public sealed class ClientDatabase
    {
        private static readonly Lazy<ClientDatabase> lazy =
            new Lazy<ClientDatabase>(() => new ClientDatabase());

        public static ClientDatabase Instance => lazy.Value;

        /// <summary>
        /// Sets only the version; ClientDataBasePath must be assigned before Connection is used.
        /// </summary>
        public ClientDatabase(string databasePath)
        {
            Version = 1;            
        }

        private ClientDatabase()
        {
            Version = 1;
            ClientDataBasePath = SystemInfo.SystemInfo.Instance.ClientDatabasePath;            
        }

        private int Version { get; set; }

        /// <summary>
        /// The folder step always runs here, and false means the folder could not be created.
        /// </summary>
        public bool Create()
        {
            if (!CreateClientDatabaseFolder())
            {
                return false;
            }

            using (var connection = Connection)
            {
                connection.CreateTable<FolderItemView>();
                connection.CreateTable<OpenFile>();
                connection.CreateTable<Issue>();
                connection.CreateTable<RecentFile>();
                connection.CreateTable<Settings>();
                connection.CreateTable<Favourite>();
                connection.ExecuteScalar<int>("pragma user_version;");
                // Stamps the header version so that a later ShouldUpgradeDatabase sees 1 rather
                // than the default 0.
                connection.Execute($"pragma user_version = {Version}");
            }

            return true;
        }

        public void DropTables()
        {
            using (var connection = Connection)
            {
            }
        }

        private bool CreateClientDatabaseFolder()
        {
            // When the folder is missing, returns the result of creating it with restricted
            // access; an existing folder passes unchecked.
            if (!Directory.Exists(SystemInfo.SystemInfo.Instance.ClientDatabaseFolder))
                return DirectoryManager.CreateLimitedAccessDirectory(SystemInfo.SystemInfo.Instance.ClientDatabaseFolder, true);
            
            return true;
        }
               
        public SQLiteConnection Connection
        {
            get
            {
                return new SQLiteConnection(new SQLite.Net.Platform.Win32.SQLitePlatformWin32(), ClientDataBasePath);
            }
        }

        public string ClientDataBasePath { get; set; }

        public bool Exists => File.Exists(ClientDataBasePath);

        public void Delete()
        {
            FileDestoyer.Instance.Destroy(ClientDataBasePath, FileDestoyer.DestructionType.StandardDelete);
        }

        public int GetDatabaseVersion()
        {
            return Connection.ExecuteScalar<int>("pragma user_version;");
        }

        public bool ShouldUpgradeDatabase()
        {
            var result = false;

            if (GetDatabaseVersion() != Version)
            {
                result = true;
            }

            return result;
        }

        public void UpgradeDatabase()
        {
            var version = GetDatabaseVersion();

            // When the stored version is 1, the upgrade step runs before the version is rewritten
            // to Version.
            if (version == 1) UpgradeToVersion2();

            
            Connection.ExecuteScalar<int>("pragma user_version;");
            Connection.Execute($"pragma user_version = {Version}");
        }

        private void UpgradeToVersion2()
        {
            
        }
    }
}
