using System.Text;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// A drive of this machine: the <see cref="DriveInfo"/> values plus the volume serial number and,
    /// for a mapped network drive, the share it is connected to.
    /// </summary>
    public class NativeDrive
    {
        public string Name { get; }
        public DriveType DriveType { get; }
        public bool IsReady { get; }
        public string VolumeLabel { get; } = string.Empty;
        public long TotalSize { get; }
        public long AvailableFreeSpace { get; }
        public string MachineName { get; } = Environment.MachineName;
        public string? SerialNo { get; }
        /// <summary>Share name of a network drive (e.g. "data").</summary>
        public string? NetworkShare { get; }
        /// <summary>UNC path a network drive is connected to (e.g. \\server\data).</summary>
        public string? NetworkPath { get; }

        public NativeDrive(DriveInfo driveInfo)
        {
            Name = driveInfo.Name;
            DriveType = driveInfo.DriveType;
            IsReady = driveInfo.IsReady;

            if (IsReady)
            {
                // A drive can go away between the ready check and the reads.
                try
                {
                    VolumeLabel = driveInfo.VolumeLabel;
                    TotalSize = driveInfo.TotalSize;
                    AvailableFreeSpace = driveInfo.AvailableFreeSpace;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    IsReady = false;
                }

                if (NativeMethods.GetVolumeInformation(Name, null, 0, out uint serial, out _, out _, null, 0))
                {
                    SerialNo = $"{serial >> 16:X4}-{serial & 0xFFFF:X4}";
                }
            }

            if (DriveType == DriveType.Network)
            {
                var remoteName = new StringBuilder(1024);
                int length = remoteName.Capacity;
                if (NativeMethods.WNetGetConnection(Name.TrimEnd('\\'), remoteName, ref length) == 0)
                {
                    // \\server\share
                    NetworkPath = remoteName.ToString();
                    string[] parts = NetworkPath.TrimStart('\\').Split('\\', 2);
                    MachineName = parts[0];
                    NetworkShare = parts.Length > 1 ? parts[1] : string.Empty;
                }
            }
        }
    }

    public static class NativeDrives
    {
        /// <summary>
        /// The fixed and network drives of this machine, removable and optical drives too when
        /// <paramref name="allowRemovableDrives"/> is set; drives that are not ready are left out when
        /// <paramref name="hideDrivesNotReady"/> is set.
        /// </summary>
        public static List<NativeDrive> GetAllDrives(bool allowRemovableDrives, bool hideDrivesNotReady)
        {
            var drives = new List<NativeDrive>();
            foreach (var driveInfo in DriveInfo.GetDrives())
            {
                bool wanted = driveInfo.DriveType switch
                {
                    DriveType.Fixed or DriveType.Network => true,
                    DriveType.Removable or DriveType.CDRom => allowRemovableDrives,
                    _ => false
                };
                if (!wanted)
                {
                    continue;
                }

                var drive = new NativeDrive(driveInfo);
                if (hideDrivesNotReady && !drive.IsReady)
                {
                    continue;
                }

                drives.Add(drive);
            }

            return drives;
        }
    }
}
