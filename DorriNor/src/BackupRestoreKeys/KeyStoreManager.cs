using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Xml.Serialization;
using DataControllers;
using DataObjects.Model;
using GVSecurity;
using Utils;

namespace DorriNor.BackupRestoreKeys
{
    /// <summary>
    /// The start of a key file: the master key and where it belongs.
    /// </summary>
    public class KeyStoreHeader
    {
        public string MasterKey { get; set; }
        public string ServerName { get; set; }
        public string ServerPort { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
    }

    /// <summary>
    /// One project folder's key, still encrypted with the master key.
    /// </summary>
    public class KeyStoreFolderKey
    {
        public int FolderId { get; set; }
        public string RelativeSource { get; set; }
        public string FolderKey { get; set; }
    }

    /// <summary>
    /// Everything a key file holds.
    /// </summary>
    public class KeyStore
    {
        public KeyStoreHeader Header { get; set; }
        public List<KeyStoreFolderKey> FolderKeys { get; set; }
    }

    /// <summary>
    /// Backs up the master key and the project folder keys into a key file, and reads one back.
    /// The file is the key store as XML, encrypted with Password, so it cannot be read without
    /// the password chosen for the backup.
    /// </summary>
    public class KeyStoreManager
    {
        public string KeyStorePath { get; set; }
        public Password Password { get; set; }
        public KeyStore KeyStore { get; private set; }

        /// <summary>
        /// Fetches the folder keys from the server and builds the key store in memory. The server
        /// refuses the keys to anyone whose name and password hash it does not know: AccessDenied.
        /// </summary>
        public RequestStatus CollectKeys(Password masterKey, string serverName, string serverPort, User user)
        {
            using (ChannelFactory<DalmeTro.IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
            {
                DalmeTro.IEvviTia proxy = channelFactory.CreateChannel();
                List<FolderItem> folders = proxy.GetAllFolderKeys(user.Name, user.Password);
                ((ICommunicationObject)proxy).Close();

                if (folders == null)
                {
                    return RequestStatus.AccessDenied;
                }

                KeyStore = new KeyStore()
                {
                    Header = new KeyStoreHeader()
                    {
                        MasterKey = masterKey.Plaintext,
                        ServerName = serverName,
                        ServerPort = serverPort,
                        CreatedBy = user.Name,
                        Created = DateTime.Now
                    },
                    FolderKeys = new List<KeyStoreFolderKey>()
                };

                foreach (FolderItem folder in folders)
                {
                    KeyStore.FolderKeys.Add(new KeyStoreFolderKey()
                    {
                        FolderId = folder.ID,
                        RelativeSource = folder.RelativeSource,
                        FolderKey = folder.FolderKey
                    });
                }
            }

            return RequestStatus.OK;
        }

        /// <summary>
        /// Writes the collected key store to KeyStorePath, encrypted with Password, and records the
        /// backup date on the server. A folder the user may not write to gives AccessDenied.
        /// </summary>
        public RequestStatus SaveToFile()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(KeyStore));
                string plaintext;
                using (StringWriter writer = new StringWriter())
                {
                    serializer.Serialize(writer, KeyStore);
                    plaintext = writer.ToString();
                }

                File.WriteAllText(KeyStorePath, SecurityContext.Instance.EncryptString(plaintext, Password));
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.AccessDenied;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.Fail;
            }

            // The file is written; a failure to record the date does not undo the backup.
            try
            {
                using (ChannelFactory<DalmeTro.IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    DalmeTro.IEvviTia proxy = channelFactory.CreateChannel();
                    proxy.SetlastEncryptionKeyBackupDate();
                    ((ICommunicationObject)proxy).Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
            }

            return RequestStatus.OK;
        }

        /// <summary>
        /// Reads the key file at KeyStorePath with Password. A wrong password gives AccessDenied,
        /// a missing or damaged file Fail.
        /// </summary>
        public RequestStatus LoadFromFile()
        {
            try
            {
                string plaintext = SecurityContext.Instance.DecryptString(File.ReadAllText(KeyStorePath), Password);
                if (plaintext == null)
                {
                    return RequestStatus.AccessDenied;
                }

                XmlSerializer serializer = new XmlSerializer(typeof(KeyStore));
                using (StringReader reader = new StringReader(plaintext))
                {
                    KeyStore = (KeyStore)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.Fail;
            }

            return RequestStatus.OK;
        }
    }
}
