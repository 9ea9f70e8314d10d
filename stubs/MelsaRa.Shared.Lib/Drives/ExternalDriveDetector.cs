// Stand-in for the maker's MelsaRa.Shared.Lib (not available): external (USB, removable-media) disk detection over WMI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace MelsaRa.Shared.Lib.Base.Drives
{
    public class ExternalDriveInfo
    {
        public string DeviceID { get; set; }
        public string SerialNumber { get; set; }
        public string InterfaceType { get; set; }
        public string MediaType { get; set; }
        public string PnpDeviceID { get; set; }
        public bool IsUSB { get; set; }
        public bool IsExternal { get; set; }
        public List<string> VolumeLetters { get; set; } = new List<string>();
    }

    /// <summary>Reads Win32_DiskDrive (with its partitions and logical disks when asked deep) of the machine.</summary>
    public class ExternalDriveDetector
    {
        private readonly ManagementScope _scope;

        public ExternalDriveDetector() : this(string.Empty) { }

        public ExternalDriveDetector(string computerName)
        {
            string machine = string.IsNullOrEmpty(computerName) || string.Equals(computerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                ? "." : computerName;
            _scope = new ManagementScope($@"\\{machine}\root\cimv2");
        }

        public IEnumerable<ExternalDriveInfo> DetectExternalDrives(bool deep = true)
        {
            var drives = new List<ExternalDriveInfo>();
            using var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery("SELECT * FROM Win32_DiskDrive"));
            foreach (ManagementObject disk in searcher.Get())
            {
                using (disk)
                {
                    var info = new ExternalDriveInfo
                    {
                        DeviceID = disk["DeviceID"] as string,
                        SerialNumber = (disk["SerialNumber"] as string)?.Trim(),
                        InterfaceType = disk["InterfaceType"] as string,
                        MediaType = disk["MediaType"] as string,
                        PnpDeviceID = disk["PNPDeviceID"] as string
                    };
                    info.IsUSB = string.Equals(info.InterfaceType, "USB", StringComparison.OrdinalIgnoreCase)
                        || (info.PnpDeviceID ?? string.Empty).StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase)
                        || (info.PnpDeviceID ?? string.Empty).StartsWith("USB", StringComparison.OrdinalIgnoreCase);
                    info.IsExternal = info.IsUSB
                        || (info.MediaType ?? string.Empty).IndexOf("External", StringComparison.OrdinalIgnoreCase) >= 0
                        || (info.MediaType ?? string.Empty).IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0
                        || string.Equals(info.InterfaceType, "1394", StringComparison.OrdinalIgnoreCase);
                    if (deep)
                        info.VolumeLetters = VolumeLettersOf(info.DeviceID);
                    drives.Add(info);
                }
            }
            return drives;
        }

        /// <summary>The disk with the device id ("\\.\PHYSICALDRIVE1"), or null.</summary>
        public ExternalDriveInfo GetDriveInfo(string deviceId)
            => DetectExternalDrives(false).FirstOrDefault(d => string.Equals(d.DeviceID, deviceId, StringComparison.OrdinalIgnoreCase));

        public bool IsExternalDrive(string volumeLetter) => DiskOfVolume(volumeLetter)?.IsExternal == true;

        public bool IsUSBDrive(string volumeLetter) => DiskOfVolume(volumeLetter)?.IsUSB == true;

        private ExternalDriveInfo DiskOfVolume(string volumeLetter)
        {
            string letter = (volumeLetter ?? string.Empty).Trim().TrimEnd('\\');
            if (letter.Length == 0)
                return null;
            return DetectExternalDrives(true).FirstOrDefault(d => d.VolumeLetters.Contains(letter, StringComparer.OrdinalIgnoreCase));
        }

        private List<string> VolumeLettersOf(string deviceId)
        {
            var letters = new List<string>();
            var partitions = new RelatedObjectQuery($"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{deviceId?.Replace(@"\", @"\\")}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
            using var partitionSearcher = new ManagementObjectSearcher(_scope, partitions);
            foreach (ManagementObject partition in partitionSearcher.Get())
            {
                using (partition)
                {
                    var disks = new RelatedObjectQuery($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");
                    using var diskSearcher = new ManagementObjectSearcher(_scope, disks);
                    foreach (ManagementObject logical in diskSearcher.Get())
                        using (logical)
                            letters.Add(logical["DeviceID"] as string);
                }
            }
            return letters;
        }
    }
}
