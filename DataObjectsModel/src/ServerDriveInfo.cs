/*
 * Copies a System.IO.DriveInfo into a DataContract object so drive details can be serialized;
 * DriveType keeps the enum as its int value.
 */
using System.Runtime.Serialization;
using System.IO;

namespace DataObjects.Model
{
    [DataContract]
    public class ServerDriveInfo
    {
        /// <summary>
        /// Every value is read at construction. Reading TotalFreeSpace first throws when the drive
        /// is not ready, so construction fails rather than copying an IsReady of false.
        /// </summary>
        public ServerDriveInfo(DriveInfo driveInfo)
        {
            TotalFreeSpace = driveInfo.TotalFreeSpace;
            TotalSize = driveInfo.TotalSize;
            DriveType = (int)driveInfo.DriveType;
            DriveFormat = driveInfo.DriveFormat;
            Name = driveInfo.Name;
            VolumeLabel = driveInfo.VolumeLabel;
            IsReady = driveInfo.IsReady;
        }
        [DataMember]
        public long TotalSize { get; set; }        
        [DataMember]
        public int DriveType { get; set; }       
        [DataMember]
        public string DriveFormat { get; set; }
        [DataMember]
        public long TotalFreeSpace { get; set; }

        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string VolumeLabel { get; set; }
        [DataMember]
        public bool IsReady { get; set; }

    }
}
