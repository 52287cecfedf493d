/*
 * Stores application-wide server state as a SQLite.Net row whose Id must be assigned by hand,
 * because it has no AutoIncrement. The Int64 date fields hold numeric timestamps. Four of them
 * carry NotNull and a Default attribute with value 0.
 */
using System;
using SQLite.Net.Attributes;

namespace DataObjects.Model
{
    public class ApplicationInfo
    {
        [PrimaryKey] public int Id { get; set; }
        public bool SystemSetup { get; set; }
        public int RegistrationStatus { get; set; }
        /// <summary>
        /// Explicit numbers keep stored status values stable if members are reordered.
        /// </summary>
        public enum ServerStatus
        {
            OK = 0,
            RotatingKeys = 1,
            DatabaseBusy = 2,
        }
        public ServerStatus Status { get; set; }
        public Int64 LastKeyRotationDate { get; set; }
        public int DaysBeforeRotationRequest { get; set; }
        [NotNull, Default(true, 0)]
        public Int64 LastKeyBackupDate { get; set; }
        [NotNull, Default(true, 0)]
        public int DaysBeforeUsersMustRefreshPassword { get; set; }
        [NotNull, Default(true, 0)]
        public Int64 LastServerBackupBackupDate { get; set; }
        [NotNull, Default(true, 0)]
        public Int64 LastRepoValidationDate { get; set; }
    }
}
