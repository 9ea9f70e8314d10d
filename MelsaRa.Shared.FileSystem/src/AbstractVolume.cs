/*
 * Describes one volume in the object tree, filled from one of five sources: a native drive, a disk
 * image container or drive, or a disk backup container or drive. Each public constructor tags
 * AbstractType for its source and calls the matching private Init overload, which copies the drive
 * facts. The image and backup overloads also record the image file path in DatabasePath. The image
 * overloads additionally copy the exclusion list and the file system type. IsValid and
 * IsSameDevice then use AbstractType to decide whether the live drive or the image file identifies
 * and validates the volume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelsaRa.DiskImage.EAL.Lib;
using FileSystemType = MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemType;

namespace MelsaRa.Shared.FileSystem
{
    public class AbstractVolume : AbstractObject
    {
        public long ID { get; set; }

        public string VolumeLabel { get; set; } = string.Empty;

        public DriveType DriveType { get; set; }

        public bool IsReady { get; set; }

        public long TotalSize { get; set; }

        public long AvailableFreeSpace { get; set; }

        /// <summary>
        /// Derived on each read. For example, a TotalSize of 500 with 120 available gives 380.
        /// </summary>
        public long UsedSpace => TotalSize - AvailableFreeSpace;

        public bool IsFixed => DriveType == DriveType.Fixed && !IsRemovable;

        public bool IsNetwork => DriveType == DriveType.Network;

        public bool IsRemovable => DriveType == DriveType.Removable;

        public DateTime? DateCreated { get; set; }

        public DiskImageFileSystem? VolumeFilesystem { get; set; }

        public FileSystemType? FileSystem { get; set; }

        public List<string>? ExclusionList { get; set; }

        public string NetworkShare { get; set; } = string.Empty;

        public string NetworkPath { get; set; } = string.Empty;

        public string SerialNo { get; set; } = string.Empty;

        public string MachineName { get; set; } = string.Empty;

        public string DatabasePath { get; set; } = string.Empty;

        /// <summary>
        /// For subclasses only. It sets just the Volume object type, leaving AbstractType and all
        /// drive fields at their defaults.
        /// </summary>
        protected AbstractVolume(AbstractObject? parent)
            : base(AbstractObjectType.Volume, parent)
        {
        }

        public AbstractVolume(AbstractObject parent, NativeDrive nativeDrive)
            : base(AbstractObjectType.Volume, parent)
        {
            AbstractType = AbstractType.Native;
            Init(nativeDrive);
        }

        public AbstractVolume(AbstractObject parent, DiskImageContainerFile imageFile)
            : base(AbstractObjectType.Volume, parent)
        {
            AbstractType = AbstractType.ImageContainer;
            Init(imageFile);
        }

        public AbstractVolume(AbstractObject parent, DiskImageDrive drive)
            : base(AbstractObjectType.Volume, parent)
        {
            AbstractType = AbstractType.ImageDrive;
            Init(drive);
        }

        public AbstractVolume(AbstractObject parent, DiskBackupContainerFile backupFile)
            : base(AbstractObjectType.Volume, parent)
        {
            AbstractType = AbstractType.BackupContainer;
            Init(backupFile);
        }

        public AbstractVolume(AbstractObject parent, DiskBackupDrive drive)
            : base(AbstractObjectType.Volume, parent)
        {
            AbstractType = AbstractType.BackupDrive;
            Init(drive);
        }

        /// <summary>
        /// Native volumes are checked against the live drive. Virtual, image-drive and backup-drive
        /// volumes only need their image file to exist. Image containers, backup containers,
        /// archives and remote types fall through to the default case and report false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                switch (AbstractType)
                {
                    // The DriveInfo constructor throws when the name is not a valid drive letter
                    // or root, so Name must hold one for native volumes.
                    case AbstractType.Native: return new DriveInfo(Name)?.IsReady == true;
                    case AbstractType.Virtual: return File.Exists(DatabasePath);
                    case AbstractType.ImageDrive: return File.Exists(DatabasePath);
                    case AbstractType.BackupDrive: return File.Exists(DatabasePath);
                    default: return false;
                }
            }
        }

        /// <summary>
        /// Always rebuilds from the live drive named by Name, whatever the AbstractType. Only the
        /// fields that the native Init sets are overwritten, so DatabasePath, DateCreated,
        /// VolumeFilesystem, ExclusionList and FileSystem keep their earlier values.
        /// </summary>
        public void Refresh()
        {
            Init(new NativeDrive(new DriveInfo(Name)));
        }

        /// <summary>
        /// Name uses ordinal, case-sensitive string equality, so C:\ and c:\ count as different
        /// devices.
        /// </summary>
        public bool IsSameDevice(AbstractVolume? otherDevice)
        {
            var b = otherDevice is not null
                    && DriveType == otherDevice.DriveType
                    && Name == otherDevice.Name
                    && AbstractType == otherDevice.AbstractType;

            if (b)
            {
                // Image, backup and virtual volumes can share a name and drive type while coming
                // from different image files, so their file paths must match as well. Two native
                // C:\ volumes match without this extra check.
                if (IsVirtual || IsImageDriveOrContainer || IsBackupDriveOrContainer)
                {
                    b = DatabasePath == otherDevice?.DatabasePath;
                }
            }

            return b;
        }

        private void Init(NativeDrive nativeDrive)
        {
            Name = nativeDrive.Name;
            DriveType = nativeDrive.DriveType;
            VolumeLabel = nativeDrive.VolumeLabel;
            IsReady = nativeDrive.IsReady;
            TotalSize = nativeDrive.TotalSize;
            AvailableFreeSpace = nativeDrive.AvailableFreeSpace;
            MachineName = nativeDrive.MachineName;
            // Null source strings are replaced with empty strings, so these properties never
            // become null.
            SerialNo = nativeDrive.SerialNo ?? string.Empty;
            NetworkShare = nativeDrive.NetworkShare ?? string.Empty;
            NetworkPath = nativeDrive.NetworkPath ?? string.Empty;
        }

        private void Init(DiskImageContainerFile drive)
        {
            Name = drive.Name;
            DriveType = drive.DriveType;
            VolumeLabel = drive.VolumeLabel;
            IsReady = drive.IsReady;
            TotalSize = drive.TotalSize;
            AvailableFreeSpace = drive.AvailableFreeSpace;
            MachineName = drive.MachineName;
            SerialNo = drive.SerialNo;
            NetworkShare = drive.NetworkShare;
            NetworkPath = drive.NetworkPath;
            // The image file path is stored as DatabasePath, which IsValid and IsSameDevice rely
            // on for these volumes.
            DatabasePath = drive.ImageFilePath;
            DateCreated = drive.DateCreated;
            VolumeFilesystem = drive.VolumeFilesystem;
            ExclusionList = drive.ExclusionList;
            FileSystem = drive.FileSystem;
        }

        private void Init(DiskImageDrive drive)
        {
            Name = drive.Name;
            DriveType = drive.DriveType;
            VolumeLabel = drive.VolumeLabel;
            IsReady = drive.IsReady;
            TotalSize = drive.TotalSize;
            AvailableFreeSpace = drive.AvailableFreeSpace;
            MachineName = drive.MachineName;
            SerialNo = drive.SerialNo;
            NetworkShare = drive.NetworkShare;
            NetworkPath = drive.NetworkPath;
            DatabasePath = drive.ImageFilePath;
            DateCreated = drive.DateCreated;
            VolumeFilesystem = drive.VolumeFilesystem;
            ExclusionList = drive.ExclusionList;
            FileSystem = drive.FileSystem;
        }

        /// <summary>
        /// Unlike the image overloads, this one copies no exclusion list or file system type, so
        /// both stay null for backup volumes.
        /// </summary>
        private void Init(DiskBackupContainerFile drive)
        {
            Name = drive.Name;
            DriveType = drive.DriveType;
            VolumeLabel = drive.VolumeLabel;
            IsReady = drive.IsReady;
            TotalSize = drive.TotalSize;
            AvailableFreeSpace = drive.AvailableFreeSpace;
            MachineName = drive.MachineName;
            SerialNo = drive.SerialNo;
            NetworkShare = drive.NetworkShare;
            NetworkPath = drive.NetworkPath;
            DatabasePath = drive.ImageFilePath;
            DateCreated = drive.DateCreated;
            VolumeFilesystem = drive.VolumeFilesystem;
        }

        private void Init(DiskBackupDrive drive)
        {
            Name = drive.Name;
            DriveType = drive.DriveType;
            VolumeLabel = drive.VolumeLabel;
            IsReady = drive.IsReady;
            TotalSize = drive.TotalSize;
            AvailableFreeSpace = drive.AvailableFreeSpace;
            MachineName = drive.MachineName;
            SerialNo = drive.SerialNo;
            NetworkShare = drive.NetworkShare;
            NetworkPath = drive.NetworkPath;
            DatabasePath = drive.ImageFilePath;
            DateCreated = drive.DateCreated;
            VolumeFilesystem = drive.VolumeFilesystem;
        }
    }
}
