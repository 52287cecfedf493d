using System;
using DataObjects.Model;
using GVSecurity;
using SQLite.Net;
using System.IO;
using FileShredder;
using Utils;

namespace DataObjects
{
    public sealed class ServerDatabase
    {
        /// <summary>
        /// Static, so all instances share one key statement; each constructor overwrites it by
        /// calling SetKey.
        /// </summary>
        private static string Key { get; set; }

        /// <summary>
        /// Lazy&lt;T&gt; initializes thread-safely by default, so the private constructor runs once
        /// even when several threads reach Instance first at the same time.
        /// </summary>
        private static readonly Lazy<ServerDatabase> lazy =
            new Lazy<ServerDatabase>(() => new ServerDatabase());

        public static ServerDatabase Instance => lazy.Value;

        /// <summary>
        /// Sets the version and key but not ServerDataBasePath, which the caller must assign before
        /// Connection is read.
        /// </summary>
        public ServerDatabase(string databasePath)
        {
            Version = 1;
            SetKey();
        }

        private ServerDatabase()
        {
            Version = 1;
            ServerDataBasePath = SystemInfo.SystemInfo.Instance.ServerDatabasePath;
            SetKey();
        }

        private void SetKey()
        {
            Key = SecurityContext.Instance.DbServerKey();
        }

        private int Version { get; set; }

        /// <summary>
        /// Returns false only when the folder step fails; errors from opening the connection or
        /// creating tables surface as exceptions. Pass false when the folder is known to exist.
        /// </summary>
        public bool Create(bool shouldCreateFolder = true)
        {

            if (shouldCreateFolder)
            {
                if (!CreateServerDatabaseFolder())
                {
                    return false;
                }
            }
            // The using block disposes the connection once the tables and the version stamp are
            // written.
            using (var connection = Connection)
            {                
                connection.CreateTable<User>();
                connection.CreateTable<AccessRight>();
                connection.CreateTable<FileItem>();
                connection.CreateTable<FolderItem>();
                connection.CreateTable<Model.FileAccess>();
                connection.CreateTable<Event>();
                connection.CreateTable<ApplicationInfo>();
                connection.CreateTable<Entitlement>();
                connection.CreateTable<Licence>();
                connection.CreateTable<FolderItemAccess>();
                connection.CreateTable<FolderShareKey>();
                connection.CreateTable<SystemSettings>();
                connection.CreateTable<Token>();
                connection.CreateTable<Repo>();
                connection.CreateTable<FileHistory>();
                connection.CreateTable<UserPasswordHistory>();
                connection.CreateTable<FolderHistory>();
                connection.CreateTable<UserHistory>();
                connection.ExecuteScalar<int>("pragma user_version;");
                // user_version lives in the database header and reads 0 on a new file until this
                // sets it to Version, which is 1.
                connection.Execute($"pragma user_version = {Version}");
            }

            return true;
        }
        
        public void DropTables()
        {
            using (var connection = Connection)
            {
                connection.DropTable<User>();
                connection.DropTable<AccessRight>();
                connection.DropTable<FileItem>();
                connection.DropTable<FolderItem>();
                connection.DropTable<Model.FileAccess>();
                connection.DropTable<Event>();
                connection.DropTable<ApplicationInfo>();
                connection.DropTable<Entitlement>();
                connection.DropTable<Licence>();
                connection.DropTable<FolderItemAccess>();
                connection.DropTable<FolderShareKey>();
                connection.DropTable<Token>();
                connection.DropTable<Repo>();
                connection.DropTable<FileHistory>();
                connection.DropTable<SystemSettings>();
                connection.DropTable<UserPasswordHistory>();
                connection.DropTable<FolderHistory>();
                connection.DropTable<UserHistory>();
            }
        }

        /// <summary>
        /// Creates the application directory with limited access only when it is missing; an
        /// existing directory is accepted as it is.
        /// </summary>
        private bool CreateServerDatabaseFolder()
        {
            if (!Directory.Exists(SystemInfo.SystemInfo.Instance.ApplicationDirName))
                if (!DirectoryManager.CreateLimitedAccessDirectory(SystemInfo.SystemInfo.Instance.ApplicationDirName, true))
                    return false;

            return true;
        }
               
        public SQLiteConnection Connection
        {
            get
            {
                // With BusyTimeout set, a statement waits up to 10 seconds on a locked database
                // before it fails.
                var conn = new SQLiteConnection(new SQLite.Net.Platform.Win32.SQLitePlatformWin32(), ServerDataBasePath)
                {
                    BusyTimeout = new TimeSpan(0, 0, 10)
                };
                                
                // The key is run as a SQL statement on every new connection, so the encrypted
                // store can only be read through connections opened by this getter. It goes
                // first: the engine needs the key before any other statement.
                conn.CreateCommand(Key).ExecuteNonQuery();

                // SQLite keeps foreign-key enforcement per connection and off by default, so it
                // has to be switched on for each new connection.
                conn.Execute("PRAGMA foreign_keys=ON");

                return conn;
            }
        }
        
        private string Get_k()
        {
            return "";
        }

        public string ServerDataBasePath { get; set; }

        public bool Exists => File.Exists(ServerDataBasePath);

        /// <summary>
        /// Passes the file to the shredder in standard delete mode; connections that are still open
        /// are not closed here.
        /// </summary>
        public void Delete()
        {
            FileDestoyer.Instance.Destroy(ServerDataBasePath, FileDestoyer.DestructionType.StandardDelete);
        }

        public int GetDatabaseVersion()
        {
            return Connection.ExecuteScalar<int>("pragma user_version;");
        }

        /// <summary>
        /// Any mismatch counts, higher or lower: a file whose user_version is 0 gives true while
        /// Version is 1.
        /// </summary>
        public bool ShouldUpgradeDatabase()
        {
            var result = false;

            if (GetDatabaseVersion() != Version)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Reads the stored version, runs the matching step, then stamps Version so that a later
        /// ShouldUpgradeDatabase call sees a match.
        /// </summary>
        public void UpgradeDatabase()
        {
            var version = GetDatabaseVersion();

            if (version == 2) UpgradeToVersion2();
            

            Connection.ExecuteScalar<int>("pragma user_version;");
            Connection.Execute($"pragma user_version = {Version}");
        }

        private void UpgradeToVersion2()
        {
           
        }
    }
}
