using System;
using System.Configuration;
using System.IO;

namespace SystemInfo
{
    /// <summary>
    /// Names, folders, links and server details of the running program. Each value comes from the
    /// program's App.config appSettings under the property's name, else from the default below.
    /// Folders lie under the user's local application data folder; the server is this machine.
    /// </summary>
    public class SystemInfo
    {
        private static readonly Lazy<SystemInfo> lazy =
            new Lazy<SystemInfo>(() => new SystemInfo());
        public static SystemInfo Instance { get { return lazy.Value; } }

        private SystemInfo()
        {
            ServerName = Setting(nameof(ServerName), "localhost");
            ServerPort = Setting(nameof(ServerPort), "8523");
            ServerIpAddress = Setting(nameof(ServerIpAddress), string.Empty);
            DatabaseDirName = Setting(nameof(DatabaseDirName), ApplicationDirName);
        }

        /// <summary>
        /// The appSettings value for key, or the default when it is missing or empty.
        /// </summary>
        private static string Setting(string key, string defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        #region server
        /// <summary>
        /// Host name of the server; the client sets it from its server list.
        /// </summary>
        public string ServerName { get; set; }
        /// <summary>
        /// net.tcp port of the server, as text.
        /// </summary>
        public string ServerPort { get; set; }
        public string ServerIpAddress { get; set; }
        #endregion

        #region names
        public string ApplicationName => Setting(nameof(ApplicationName), "DorriNor");
        /// <summary>
        /// The helper program that opens decrypted files, started from the client's folder.
        /// </summary>
        public string DorriNorFileControllerName => Setting(nameof(DorriNorFileControllerName), "DorriNorFileController");
        public string AutoUpdateExeName => Setting(nameof(AutoUpdateExeName), "DorriNorUpdate.exe");
        public string ReaderAppName => Setting(nameof(ReaderAppName), "DorriNorReader.exe");
        public string ReaderAppFolderName => Setting(nameof(ReaderAppFolderName), "DorriNorReader");
        public string ServerDatabaseFileName => Setting(nameof(ServerDatabaseFileName), "DorriNorServer.db");
        public int MaxLoginAttempts => int.TryParse(Setting(nameof(MaxLoginAttempts), "5"), out int attempts) ? attempts : 5;
        #endregion

        #region file extensions
        public string EncryptedFileExension => Setting(nameof(EncryptedFileExension), ".gv");
        /// <summary>
        /// Must match the suffix the server's FileManager gives files during key rotation.
        /// </summary>
        public string RotatedFileExension => Setting(nameof(RotatedFileExension), ".gv_rotate");
        public string KeyfileExtension => Setting(nameof(KeyfileExtension), ".gvkey");
        #endregion

        #region folders and files
        /// <summary>
        /// The program's data folder: the log, key files and databases live here.
        /// </summary>
        public string ApplicationDirName => Setting(nameof(ApplicationDirName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriNor"));
        /// <summary>
        /// Folder of the server database; the client sets it to the folder its server reported.
        /// </summary>
        public string DatabaseDirName { get; set; }
        public string ServerDatabasePath => Path.Combine(DatabaseDirName, ServerDatabaseFileName);
        public string ClientDatabaseFolder => Setting(nameof(ClientDatabaseFolder), Path.Combine(ApplicationDirName, "Client"));
        public string ClientDatabasePath => Path.Combine(ClientDatabaseFolder, "DorriNorClient.db");
        /// <summary>
        /// The client's list of servers.
        /// </summary>
        public string ProjectFilePath => Setting(nameof(ProjectFilePath), Path.Combine(ApplicationDirName, "Servers.json"));
        /// <summary>
        /// Where the client keeps the encrypted and opened copies of files.
        /// </summary>
        public string ClientRepositoryLocation => Setting(nameof(ClientRepositoryLocation), Path.Combine(ApplicationDirName, "Repository"));
        public string ClientReportFolder => Setting(nameof(ClientReportFolder), Path.Combine(ApplicationDirName, "Reports"));
        #endregion

        #region links
        public string HomePageLink => Setting(nameof(HomePageLink), "https://localhost/");
        public string BuyNowLink => Setting(nameof(BuyNowLink), "https://localhost/buy");
        public string DownloadAppFromWebLink => Setting(nameof(DownloadAppFromWebLink), "https://localhost/download");
        public string TermsOfServiceLink => Setting(nameof(TermsOfServiceLink), "https://localhost/terms");
        /// <summary>
        /// Page names and ".html" are appended to this.
        /// </summary>
        public string HelpLinkBase => Setting(nameof(HelpLinkBase), "https://localhost/help/");
        /// <summary>
        /// The breached-password range service; the first five hex digits of a SHA-1 are appended.
        /// </summary>
        public string HaveIBeenPwnedLink => Setting(nameof(HaveIBeenPwnedLink), "https://api.pwnedpasswords.com/range/");
        #endregion
    }
}
