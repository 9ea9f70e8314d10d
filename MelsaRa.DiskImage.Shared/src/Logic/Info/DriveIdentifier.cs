using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.DiskImage.Shared.Logic.Info
{
    /// <summary>
    /// Tells a drive apart from others whatever letter it gets: by the serial number of its volume,
    /// else by label, file system and size.
    /// </summary>
    [Serializable]
    public class DriveIdentifier
    {
        /// <summary>The letter the drive had when it was read, e.g. "E:".</summary>
        public string DriveLetter { get; set; }
        public string VolumeLabel { get; set; }
        public string FileSystem { get; set; }
        public long TotalSize { get; set; }
        public uint? VolumeSerialNumber { get; set; }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationW(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>The identity of the ready drive <paramref name="driveName"/> ("E:" or "E:\"), or null.</summary>
        public static DriveIdentifier FromDriveLetter(string driveName)
        {
            try
            {
                string root = driveName.TrimEnd('\\', '/') + "\\";
                var drive = new System.IO.DriveInfo(root);
                if (!drive.IsReady)
                    return null;
                return new DriveIdentifier
                {
                    DriveLetter = driveName.TrimEnd('\\', '/'),
                    VolumeLabel = drive.VolumeLabel,
                    FileSystem = drive.DriveFormat,
                    TotalSize = drive.TotalSize,
                    VolumeSerialNumber = ReadSerialNumber(root)
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Logging.Internals.Log?.Debug($"DriveIdentifier: {driveName} not read: {ex.Message}");
                return null;
            }
        }

        private static uint? ReadSerialNumber(string root)
        {
            try
            {
                return GetVolumeInformationW(root, null, 0, out uint serial, out _, out _, null, 0) ? serial : null;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
        }

        public bool IsSameDrive(DriveIdentifier other)
        {
            if (other == null)
                return false;
            if (VolumeSerialNumber.HasValue && other.VolumeSerialNumber.HasValue)
                return VolumeSerialNumber == other.VolumeSerialNumber;
            return TotalSize == other.TotalSize
                   && string.Equals(VolumeLabel, other.VolumeLabel, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(FileSystem, other.FileSystem, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"Label (E:)", or the letter alone for a drive without a label.</summary>
        public string GetDescription()
        {
            return string.IsNullOrWhiteSpace(VolumeLabel) ? DriveLetter : $"{VolumeLabel} ({DriveLetter})";
        }
    }
}
