/*
 * Collects one disk drive's description from WMI objects into plain properties. The caller passes
 * the drive object first, then each partition, and after each partition the logical disks that
 * belong to it. Every value is read by property name through one helper that turns a missing
 * property into null. Sizes are parsed from that text, so an absent or non-numeric value becomes
 * 0.
 */
using System.Management;

namespace MelsaRa.DiskImage.Shared.Logic.Info.USB
{
    /// <summary>A USB disk as WMI describes it (Win32_DiskDrive), with its partitions and their lettered volumes.</summary>
    public class DriveInfo
    {
        public class LogicalDisk
        {
            /// <summary>The drive letter, e.g. "E:".</summary>
            public string LogicalDiskVolume { get; set; }
            public string VolumeName { get; set; }
            public string FileSystem { get; set; }
            public ulong Size { get; set; }
        }

        /// <summary>
        /// One partition, kept in the order GetDiskPartitionInfo is called; its LogicalDisks list
        /// grows only while it is the last partition added.
        /// </summary>
        public class Partition
        {
            public string DeviceID { get; set; }
            public ulong Size { get; set; }
            public List<LogicalDisk> LogicalDisks { get; } = new List<LogicalDisk>();
        }

        public string DeviceID { get; set; }
        public string Model { get; set; }
        public string Caption { get; set; }
        public string InterfaceType { get; set; }
        public string PnpDeviceID { get; set; }
        public string SerialNumber { get; set; }
        public ulong Size { get; set; }
        public List<Partition> Partitions { get; } = new List<Partition>();

        /// <summary>
        /// Sets only the drive's own fields and leaves Partitions alone, so a second call
        /// overwrites them and keeps the partitions already read.
        /// </summary>
        public void GetDiskDriveInfo(ManagementBaseObject drive)
        {
            DeviceID = Text(drive, "DeviceID");
            Model = Text(drive, "Model");
            Caption = Text(drive, "Caption");
            InterfaceType = Text(drive, "InterfaceType");
            PnpDeviceID = Text(drive, "PNPDeviceID");
            SerialNumber = Text(drive, "SerialNumber")?.Trim();
            Size = Number(drive, "Size");
        }

        public void GetDiskPartitionInfo(ManagementBaseObject partition)
        {
            Partitions.Add(new Partition { DeviceID = Text(partition, "DeviceID"), Size = Number(partition, "Size") });
        }

        /// <summary>Adds a lettered volume to the partition read last.</summary>
        public void GetLogicalDiskInfo(ManagementBaseObject logicalDisk)
        {
            // With no partition read yet, LastOrDefault yields null and the volume is dropped.
            Partitions.LastOrDefault()?.LogicalDisks.Add(new LogicalDisk
            {
                LogicalDiskVolume = Text(logicalDisk, "DeviceID"),
                VolumeName = Text(logicalDisk, "VolumeName"),
                FileSystem = Text(logicalDisk, "FileSystem"),
                Size = Number(logicalDisk, "Size")
            });
        }

        private static string Text(ManagementBaseObject source, string name)
        {
            try
            {
                return source[name]?.ToString();
            }
            catch (ManagementException)
            {
                return null;
            }
        }

        /// <summary>
        /// A Size of "500107862016" parses to 500107862016; null, empty or non-numeric text gives
        /// 0.
        /// </summary>
        private static ulong Number(ManagementBaseObject source, string name)
            => ulong.TryParse(Text(source, name), out ulong value) ? value : 0;
    }
}
