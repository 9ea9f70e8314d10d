// Stand-in for the maker's MelsaRa.Shared.Lib (not available): facts about the drive a path lies on.
using System;
using System.IO;
using System.Management;
using MelsaRa.Shared.Lib.Fortress;

namespace MelsaRa.Shared.Lib.Support
{
    /// <summary>Size and free space of a file system, where they could be read.</summary>
    public struct FileSystemSpace
    {
        public long? TotalBytes { get; set; }
        public long? FreeBytes { get; set; }
    }

    [Serializable]
    public class DriveInfoEx
    {
        public DriveInfoEx() { }

        public DriveInfoEx(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        private string Root => string.IsNullOrEmpty(Path) || IsUnc ? null : System.IO.Path.GetPathRoot(Path);

        private bool IsUnc => Path != null && (Path.StartsWith(@"\\", StringComparison.Ordinal) || Path.StartsWith("//", StringComparison.Ordinal));

        private DriveInfo Drive
        {
            get
            {
                try
                {
                    return string.IsNullOrEmpty(Root) ? null : new DriveInfo(Root);
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
        }

        public bool IsReady => IsUnc ? Directory.Exists(Path) : Drive?.IsReady == true;

        public bool IsNetwork => IsUnc || Drive?.DriveType == DriveType.Network;

        public bool IsRemovable => DriveType == DriveType.Removable;

        private DriveType? _driveType;

        /// <summary>The drive's type; a caller that finds out more (an external disk) may set it.</summary>
        public DriveType DriveType
        {
            get => _driveType ?? Drive?.DriveType ?? DriveType.Unknown;
            set => _driveType = value;
        }

        public string VolumeLabel
        {
            get
            {
                try
                {
                    return Drive is { IsReady: true } drive ? drive.VolumeLabel : string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>"Label (C:)" for a drive, the path itself for a share.</summary>
        public string DisplayName
        {
            get
            {
                string root = Root?.TrimEnd('\\', '/');
                if (string.IsNullOrEmpty(root))
                    return Path ?? string.Empty;
                string label = VolumeLabel;
                return string.IsNullOrEmpty(label) ? root : $"{label} ({root})";
            }
        }

        /// <summary>Free bytes for the caller at the path (0 when it cannot be read).</summary>
        public ulong AvailableFreeSpace => (ulong)(FSProperties?.FreeBytes ?? 0);

        /// <summary>Size and free space of the file system the path is on; null when it cannot be read.</summary>
        public FileSystemSpace? FSProperties => FileSystemProperties.GetProperties(Path, 5000);

        public override string ToString() => Path ?? string.Empty;
    }

    public enum VolumeEncryptionStatus
    {
        Unknown,
        /// <summary>Not encrypted.</summary>
        Open,
        /// <summary>Encrypted and unlocked.</summary>
        Mounted,
        /// <summary>Encrypted and locked.</summary>
        Locked,
        /// <summary>Encryption or decryption is in progress.</summary>
        Converting
    }

    public static class VolumeSecurity
    {
        private const string EncryptionScope = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

        /// <summary>BitLocker state of the volume the path is on, read from Win32_EncryptableVolume.</summary>
        public static VolumeEncryptionStatus GetEncryptionStatus(string path)
        {
            try
            {
                string root = System.IO.Path.GetPathRoot(path)?.TrimEnd('\\');
                if (string.IsNullOrEmpty(root))
                    return VolumeEncryptionStatus.Unknown;
                using var searcher = new ManagementObjectSearcher(EncryptionScope,
                    $"SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '{root}'");
                foreach (ManagementObject volume in searcher.Get())
                {
                    using (volume)
                    {
                        uint conversion = Convert.ToUInt32(volume["ConversionStatus"] ?? 0u);
                        var lockArgs = volume.InvokeMethod("GetLockStatus", null, null);
                        uint lockStatus = Convert.ToUInt32(lockArgs?["LockStatus"] ?? 0u);
                        if (lockStatus == 1)
                            return VolumeEncryptionStatus.Locked;
                        return conversion switch
                        {
                            0 => VolumeEncryptionStatus.Open,
                            1 => VolumeEncryptionStatus.Mounted,
                            _ => VolumeEncryptionStatus.Converting
                        };
                    }
                }
                return VolumeEncryptionStatus.Open;
            }
            catch (Exception)
            {
                return VolumeEncryptionStatus.Unknown;
            }
        }

        /// <summary>Whether the path is on a removable drive or on a disk attached over USB.</summary>
        public static bool IsPortableDevice(string path)
        {
            try
            {
                string root = System.IO.Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                    return false;
                if (new DriveInfo(root).DriveType == DriveType.Removable)
                    return true;
                return new Base.Drives.ExternalDriveDetector().IsUSBDrive(root.TrimEnd('\\'));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
