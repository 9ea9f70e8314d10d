using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Image Container File
    /// </summary>
    public class DiskImageContainerFile
    {
        /// <summary>
        /// Gets or sets the type of the drive.
        /// </summary>
        /// <value>
        /// The type of the drive.
        /// </value>
        public DriveType DriveType { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is ready.
        /// </summary>
        /// <value>
        /// True if this instance is ready; otherwise, false.
        /// </value>
        public bool IsReady { get; set; }
        /// <summary>
        /// Gets or sets the total size.
        /// </summary>
        /// <value>
        /// The total size.
        /// </value>
        public long TotalSize { get; set; }
        /// <summary>
        /// Gets or sets the available free space.
        /// </summary>
        /// <value>
        /// The available free space.
        /// </value>
        public long AvailableFreeSpace { get; set; }
        /// <summary>
        /// Gets the used space.
        /// </summary>
        /// <value>
        /// The used space.
        /// </value>
        public long UsedSpace { get { return TotalSize - AvailableFreeSpace; } }
        /// <summary>
        /// Gets a value indicating whether this instance is fixed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is fixed; otherwise, <c>false</c>.
        /// </value>
        public bool IsFixed { get { return DriveType == DriveType.Fixed && !IsRemovable; } }
        /// <summary>
        /// Gets a value indicating whether this instance is network.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is network; otherwise, <c>false</c>.
        /// </value>
        public bool IsNetwork { get { return DriveType == DriveType.Network; } }
        /// <summary>
        /// Gets a value indicating whether this instance is removable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is removable; otherwise, <c>false</c>.
        /// </value>
        public bool IsRemovable { get { return DriveType == DriveType.Removable; } }

        /// <summary>
        /// Gets the Logical Disk Volume.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string LogicalDiskVolume { get { return FileOps.RemoveLastDirectorySeparator(Path.GetPathRoot(Name)); } }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the name of the volume.
        /// </summary>
        /// <value>
        /// The name of the volume.
        /// </value>
        public string VolumeLabel { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the serial no.
        /// </summary>
        /// <value>
        /// The serial no.
        /// </value>
        public string SerialNo { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the name of the machine.
        /// </summary>
        /// <value>
        /// The name of the machine.
        /// </value>
        public string MachineName { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the network share.
        /// </summary>
        /// <value>
        /// The network share.
        /// </value>
        public string NetworkShare { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the network path.
        /// </summary>
        /// <value>
        /// The network path.
        /// </value>
        public string NetworkPath { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the date created.
        /// </summary>
        /// <value>
        /// The date created.
        /// </value>
        public DateTime? DateCreated { get; set; }
        /// <summary>
        /// Gets or sets the image file path.
        /// </summary>
        /// <value>
        /// The image file path.
        /// </value>
        public string ImageFilePath { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the volume.
        /// </summary>
        /// <value>
        /// The volume.
        /// </value>
        public DiskImageFileSystem? VolumeFilesystem { get; set; }
        /// <summary>
        /// Gets or sets the File System Type of the Image.
        /// </summary>
        public DiskImageEAL.FileSystemType? FileSystem { get; set; } = null;
        /// <summary>
        /// Gets or sets the Exclusion list of the image.
        /// </summary>
        public List<string>? ExclusionList { get; set; } = null;
    }
}
