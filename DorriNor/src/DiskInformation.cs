/*
 * Pairs a text label with a ServerDriveInfo value in one mutable holder.
 */
using DataObjects.Model;

namespace DorriNor
{
    public class DiskInformation
    {
        public string Label { get; set; }
        public ServerDriveInfo DriveInfo { get; set; }
    }
}
