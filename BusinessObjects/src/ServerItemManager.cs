/*
 * Keeps a list of known database servers and persists it as indented JSON at SystemInfo's
 * ProjectFilePath. The constructor loads the file if it exists. AddServerItem, RemoveServer and
 * SetDefaultServer each call Save after a change, so the file matches the list. Changes made
 * directly through Projects are not written until Save is called.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using SystemInfo;

namespace BusinessObjects
{
    public class ServerItemManager
    {
        #region variables

        private List<ServerItem> _databaseEntries;

        #endregion variables
        #region constructors

        public ServerItemManager()
        {
            _databaseEntries = new List<ServerItem>();
            // Load replaces the empty list only when the file exists, so a first run starts with
            // no entries.
            Load();
        }

        #endregion constructors
        #region properties

        /// <summary>
        /// Returns the live list rather than a copy.
        /// </summary>
        public List<ServerItem> Projects { get { return _databaseEntries; } }
        
        public ServerItem DefaultItem
        {
            get
            {
                if (_databaseEntries == null)
                    return null;

                // Returns the first entry flagged IsDefault, or null if none is flagged.
                return _databaseEntries.Find(x => x.IsDefault);
            }
        }

        #endregion properties

        public bool AddServerItem(string pathToDatabase, string serverComputerName)
        {
            if (_databaseEntries == null)
                _databaseEntries = new List<ServerItem>();

            string ipAddress = string.Empty;
            // Dns.GetHostAddresses throws if the name cannot be resolved, so no entry is added in
            // that case.
            var host = Dns.GetHostAddresses(serverComputerName);

            foreach (var ip in host)
            {
                // Only the first IPv4 address is kept; a host with only IPv6 addresses gets an
                // empty IpAddress.
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddress = ip.ToString();
                    break;
                }
            }

            // The application directory is created even if the entry turns out to be a duplicate.
            CreateProjectFolder();

            ServerItem item = new ServerItem()
            {
                DatabasePath = pathToDatabase,
                ServerComputerName = serverComputerName,
                IpAddress = ipAddress,
                IsDefault = false
            };


            // Duplicates are matched by case-sensitive computer name; a duplicate returns false
            // and is not saved.
            if (_databaseEntries.Find(x => x.ServerComputerName == item.ServerComputerName) == null)
            {
                _databaseEntries.Add(item);
                Save();
                return true;
            }
            else
                return false;
        }

        public bool RemoveServer(ServerItem serverItem)
        {
            bool retVal = false;

            // List.Remove uses ServerItem's default reference equality, so the argument must be an
            // instance taken from Projects.
            if (_databaseEntries.Remove(serverItem))
            {
                Save();
                retVal = true;
            }

            return retVal;
        }

        public void Save()
        {
            var serializedData = JsonConvert.SerializeObject(_databaseEntries, Formatting.Indented);
            System.IO.File.WriteAllText(SystemInfo.SystemInfo.Instance.ProjectFilePath, serializedData);
        }

        public bool AddServerItem(string serverAddress)
        {
            return AddServerItem(SystemInfo.SystemInfo.Instance.ServerDatabasePath, serverAddress);
        }

        private void CreateProjectFolder()
        {
            if (!System.IO.Directory.Exists(SystemInfo.SystemInfo.Instance.ApplicationDirName))
                System.IO.Directory.CreateDirectory(SystemInfo.SystemInfo.Instance.ApplicationDirName);
        }

        public void SetDefaultServer(string server)
        {
            foreach (var entry in _databaseEntries)
            {
                // Clears every other entry's flag; an unknown name leaves no default, and that
                // state is still saved.
                entry.IsDefault = entry.ServerComputerName == server;
            }
            Save();
        }

        public void Load()
        {
            if (System.IO.File.Exists(SystemInfo.SystemInfo.Instance.ProjectFilePath))
            {
                var serializedData = System.IO.File.ReadAllText(SystemInfo.SystemInfo.Instance.ProjectFilePath);
                // Replaces the whole list, discarding any unsaved in-memory changes.
                _databaseEntries = JsonConvert.DeserializeObject<List<ServerItem>>(serializedData);
            }
        }

        #region sub classes

        public class ServerItem
        {
            public string DatabasePath { get; set; }
            public string ServerComputerName { get; set; }
            public string IpAddress { get; set; }
            public bool IsDefault { get; set; }
        }
        #endregion sub classes

    }
}
