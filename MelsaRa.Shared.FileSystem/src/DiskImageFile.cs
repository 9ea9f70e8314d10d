using MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Disk Image File
    /// </summary>
    public class DiskImageFile
    {
        /// <summary>
        /// Gets or sets the last write time.
        /// </summary>
        /// <value>
        /// The last write time.
        /// </value>
        public DateTime LastWriteTime { get; set; }
        /// <summary>
        /// Gets or sets the last access time.
        /// </summary>
        /// <value>
        /// The last access time.
        /// </value>
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// Gets the full path.
        /// </summary>
        /// <value>
        /// The full path.
        /// </value>
        public string FullPath { get { return Path.Combine(ParentFolderFullname, Name); } }
        /// <summary>
        /// Gets the root path.
        /// </summary>
        /// <value>
        /// The root path.
        /// </value>
        public string RootPath { get { return Path.GetPathRoot(FullPath)!; } }
        /// <summary>
        /// Gets the Logical Disk Volume.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string LogicalDiskVolume { get { return FileOps.RemoveLastDirectorySeparator(RootPath); } }
        /// <summary>
        /// Gets or sets the parent folder fullname.
        /// </summary>
        /// <value>
        /// The parent folder fullname.
        /// </value>
        public string ParentFolderFullname { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the object identifier.
        /// </summary>
        /// <value>
        /// The object identifier.
        /// </value>
        public long ObjectID { get; set; } = -1;

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>
        /// The size.
        /// </value>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the size on disk.
        /// </summary>
        /// <value>
        /// The size on disk.
        /// </value>
        public long SizeOnDisk { get; set; }
        /// <summary>
        /// Gets or sets the file attributes.
        /// </summary>
        /// <value>
        /// The file attributes.
        /// </value>
        public FileAttributes FileAttributes { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is directory.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is directory; otherwise, <c>false</c>.
        /// </value>
        public bool IsDirectory { get { return FileAttributes.HasFlag(FileAttributes.Directory); } }

    }
}
