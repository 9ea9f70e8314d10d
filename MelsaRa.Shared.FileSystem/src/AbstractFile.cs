/*
 * Represents one file or folder entry in the object tree. It is built from one of four source
 * records: native, disk image, disk backup or archive. Each overloaded constructor tags the
 * entry's AbstractType with its origin and copies the name, times, attributes and sizes. The Is*
 * properties then answer from the stored attribute bits without any further lookup. AbstractFiles
 * creates these entries and chooses Folder or File from the source record's own directory flag.
 */
using System;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    public class AbstractFile : AbstractObject
    {
        /// <summary>
        /// Leaves every field at its default, including the base ObjectID of -1. AbstractType is
        /// not set here.
        /// </summary>
        public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent)
            : base(abstractObjectType, parent)
        {
        }

        public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, NativeFile nativeFile)
            : base(abstractObjectType, parent)
        {
            // AbstractType is set before the null check, so a null source still yields an entry
            // tagged with its origin, with an empty Name and zero sizes.
            AbstractType = AbstractType.Native;

            if (nativeFile != null)
            {
                Name = SharedNames.Share(nativeFile.Name);
                LastWriteTime = nativeFile.LastWriteTime;
                CreationTime = nativeFile.CreationTime;
                FileAttributes = nativeFile.FileAttributes;
                Size = nativeFile.Size;
                SizeOnDisk = nativeFile.SizeOnDisk;
            }
        }

        public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, DiskImageFile diskImageFile)
            : base(abstractObjectType, parent)
        {
            AbstractType = AbstractType.ImageDrive;

            if (diskImageFile != null)
            {
                Name = SharedNames.Share(diskImageFile.Name);
                LastWriteTime = diskImageFile.LastWriteTime;
                CreationTime = diskImageFile.CreationTime;
                FileAttributes = diskImageFile.FileAttributes;
                Size = diskImageFile.Size;
                SizeOnDisk = diskImageFile.SizeOnDisk;
                // Only the image and backup constructors copy ObjectID. Native and archive entries
                // keep the base default of -1.
                ObjectID = diskImageFile.ObjectID;
            }
        }

        public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, DiskBackupFile diskImageFile)
            : base(abstractObjectType, parent)
        {
            AbstractType = AbstractType.BackupDrive;

            if (diskImageFile != null)
            {
                Name = SharedNames.Share(diskImageFile.Name);
                LastWriteTime = diskImageFile.LastWriteTime;
                CreationTime = diskImageFile.CreationTime;
                FileAttributes = diskImageFile.FileAttributes;
                Size = diskImageFile.Size;
                SizeOnDisk = diskImageFile.SizeOnDisk;
                ObjectID = diskImageFile.ObjectID;
            }
        }

        public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, ArchiveFile archiveFile)
            : base(abstractObjectType, parent)
        {
            AbstractType = AbstractType.Archive;

            if (archiveFile != null)
            {
                Name = SharedNames.Share(archiveFile.Name);
                LastWriteTime = archiveFile.LastWriteTime;
                CreationTime = archiveFile.CreationTime;
                FileAttributes = archiveFile.FileAttributes;
                Size = archiveFile.Size;
                SizeOnDisk = archiveFile.SizeOnDisk;
            }
        }

        public DateTime CreationTime { get; set; }

        public DateTime LastWriteTime { get; set; }

        public long Size { get; set; }

        public long SizeOnDisk { get; set; }

        public FileAttributes FileAttributes { get; set; }

        /// <summary>
        /// HasFlag requires every bit of the given flag to be set. Each flag tested here is a
        /// single bit, so this amounts to a plain bit test.
        /// </summary>
        public bool IsDirectory => FileAttributes.HasFlag(FileAttributes.Directory);

        public bool IsReparsePoint => FileAttributes.HasFlag(FileAttributes.ReparsePoint);

        public bool IsEncrypted => FileAttributes.HasFlag(FileAttributes.Encrypted);

        public bool IsCompressed => FileAttributes.HasFlag(FileAttributes.Compressed);

        public bool IsSparseFile => FileAttributes.HasFlag(FileAttributes.SparseFile);

        /// <summary>
        /// The recall bit has no FileAttributes member, so the value is cast to int and masked. For
        /// example, 0x00400020 &amp; 0x00400000 gives 0x00400000, which is above zero, so the
        /// result is true.
        /// </summary>
        public bool IsAvailableOnlineOnly => ((int)FileAttributes & (int)Attribute.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) > 0;

        public bool IsHidden => FileAttributes.HasFlag(FileAttributes.Hidden);

#pragma warning disable IDE1006 // Benennungsstile
        /// <summary>
        /// Raw attribute bit values with no counterpart in System.IO.FileAttributes. They serve as
        /// masks against the integer value of FileAttributes.
        /// </summary>
        private enum Attribute
#pragma warning restore IDE1006 // Benennungsstile
        {
            FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000,
            FILE_ATTRIBUTE_UNPINNED = 0x00100000,
            FILE_ATTRIBUTE_PINNED = 0x00080000,
            FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000
        }
    }
}
