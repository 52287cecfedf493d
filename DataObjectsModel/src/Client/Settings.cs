/*
 * Holds client-side state: two Int64 timestamps for nag messages and one boolean per guided tour,
 * each false until set.
 */
using System;
using SQLite.Net.Attributes;

namespace DataObjects.Model.Client
{
    /// <summary>
    /// Used by the client database
    /// </summary>
    public class Settings
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public Int64 LastActivateNagMessage { get; set; }
        public Int64 LastBackupMasterKeysNagMessage { get; set; }
        public bool HadTheTour { get; set; }
        public bool HadTheFileTour { get; set; }
        public bool HadTheUserTour { get; set; }
        public bool HadTheSettingsTour { get; set; }
        public bool HadTheFolderTour { get; set; }
    }
}
