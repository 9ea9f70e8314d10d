using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// data of an object inside an archive file (ZIP container)
    /// </summary>
    public class ArchiveFile
    {
        public string Name { get; set; } = string.Empty;

        // Full entry path inside the archive, e.g. "folder/file.txt".
        // Needed for extracting archive entries.
        public string EntryName { get; set; } = string.Empty;

        public DateTime LastWriteTime { get; set; }
        public DateTime CreationTime { get; set; }
        public long Size { get; set; }
        public long SizeOnDisk { get; set; }
        public FileAttributes FileAttributes { get; set; }

        /// <summary>
        /// Folders in the index carry only the Directory flag; files never get it.
        /// </summary>
        public bool IsDirectory => FileAttributes.HasFlag(FileAttributes.Directory);
    }
}
