/*
 * Lists one folder level of a file backup that the disk engine has opened, turning each native
 * entry into a DiskBackupFile pushed onto a stack. ReadFolder starts either at the tree root (ID
 * -1) or at a given folder's first child, and ProcessSiblings then follows the engine's sibling
 * chain until it returns a null pointer. Each entry is copied out of engine memory and freed
 * before it is converted, and Map translates the engine's type bits into FileAttributes. Entries
 * whose dates fail to convert, or are judged invalid, are left out. Popping the returned stack
 * yields entries in reverse of the engine's order.
 */
using MelsaRa.DiskImage.EAL.Lib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    internal class DiskBackupProcessing
    {
        /// <summary>
        /// Holds the engine handle in fileSystem; a null object or a zero handle makes every read
        /// return an empty stack.
        /// </summary>
        private DiskImageFileSystem VolumeFilesystem { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="volumeFileSystem">volume file system</param>
        public DiskBackupProcessing(DiskImageFileSystem volumeFileSystem)
        {
            VolumeFilesystem = volumeFileSystem;
        }

        /// <summary>
        /// REads the folder
        /// </summary>
        /// <param name="parentObjectID">parentobject id for the files to read</param>
        /// <returns></returns>
        public Stack<DiskBackupFile> ReadFolder(long parentObjectID)
        {
            Stack<DiskBackupFile> backupBackupFiles = new Stack<DiskBackupFile>();

            if (VolumeFilesystem == null)
                return backupBackupFiles;

            if (VolumeFilesystem.fileSystem == IntPtr.Zero)
                return backupBackupFiles;

            // The value -1 asks for the top level: the root entry is pushed first, followed by
            // each entry chained after it as a sibling. Any other value lists that object's direct
            // children, one level deep.
            if (parentObjectID == -1)
            {
                IntPtr pEntry = DiskImageEAL.GetBackupFileTreeRootEntry(VolumeFilesystem.fileSystem);
                var sGetEntry = (DiskImageEAL.FILESYSTEM_ENTRY)Marshal.PtrToStructure(pEntry, typeof(DiskImageEAL.FILESYSTEM_ENTRY));

                // The name is stored in the same engine block, ulNameOffset bytes past the start
                // of the entry. usNameLength is treated as a byte count and halved to get UTF-16
                // characters, so 10 bytes give a 5-character name. Both the struct and the string
                // are copied into managed memory before the block is freed below.
                string strName = Marshal.PtrToStringUni(new IntPtr(pEntry.ToInt64() + sGetEntry.ulNameOffset), sGetEntry.usNameLength / 2);
                // If the engine's own release reports failure, the block is passed to the general
                // pointer release instead.
                if (DiskImageEAL.FreeEntry(pEntry) == false)
                {
                    DiskImageEAL.FreeEalPointer(pEntry);
                }

                // DateTime.FromFileTime throws ArgumentOutOfRangeException for a negative or
                // too-large file time; the empty catch drops that one entry and lets the walk
                // continue.
                try
                {
                    var backupBackupFile = new DiskBackupFile
                    {
                        Name = strName,
                        ObjectID = sGetEntry.llObjectID,
                        CreationTime = DateTime.FromFileTime(sGetEntry.llCreationTime),
                        LastWriteTime = DateTime.FromFileTime(sGetEntry.llWriteTime),
                        Size = (long)sGetEntry.ullFileSize,
                        SizeOnDisk = (long)sGetEntry.ullFileSize,
                        FileAttributes = Map(sGetEntry.uiFileType),
                    };
                    if (backupBackupFile.HasValidDates)
                        backupBackupFiles.Push(backupBackupFile);
                }
                catch
                {

                }

                // The sibling walk starts from the root's ID, so it runs even when the root entry
                // itself was skipped.
                parentObjectID = sGetEntry.llObjectID;
                ProcessSiblings(VolumeFilesystem.fileSystem, parentObjectID, ref backupBackupFiles);
            }
            else
            {
                ProcessChildren(VolumeFilesystem.fileSystem, parentObjectID, ref backupBackupFiles);
            }
            return backupBackupFiles;
        }

        /// <summary>
        /// Processes the childern of a directory
        /// </summary>
        /// <param name="volumeFilesystem"></param>
        /// <param name="objectID"></param>
        /// <param name="fileTree"></param>
        private static void ProcessChildren(IntPtr volumeFilesystem, long objectID, ref Stack<DiskBackupFile> fileTree)
        {
            if (volumeFilesystem == IntPtr.Zero)
                return;

            // A folder without children returns before GetFirstChild is called, leaving the stack
            // unchanged.
            if (!DiskImageEAL.HasChildren(volumeFilesystem, objectID))
                return;

            IntPtr pEntry = DiskImageEAL.GetFirstChild(volumeFilesystem, objectID);
            var sGetEntry = (DiskImageEAL.FILESYSTEM_ENTRY)Marshal.PtrToStructure(pEntry, typeof(DiskImageEAL.FILESYSTEM_ENTRY));
            string strName = Marshal.PtrToStringUni(new IntPtr(pEntry.ToInt64() + sGetEntry.ulNameOffset), sGetEntry.usNameLength / 2);
                DiskImageEAL.FreeEntry(pEntry);

                try
                {
                    var backupFile = new DiskBackupFile
                    {
                        Name = strName,
                        ObjectID = sGetEntry.llObjectID,
                        CreationTime = DateTime.FromFileTime(sGetEntry.llCreationTime),
                        LastWriteTime = DateTime.FromFileTime(sGetEntry.llWriteTime),
                        Size = (long)sGetEntry.ullFileSize,
                        SizeOnDisk = (long)sGetEntry.ullFileSize,
                        FileAttributes = Map(sGetEntry.uiFileType),
                    };

                // An entry that HasValidDates rejects is dropped, but its ID is still the starting
                // point of the sibling walk below.
                if (backupFile.HasValidDates)
                    fileTree.Push(backupFile);
                }
                catch
                {

                }

            ProcessSiblings(volumeFilesystem, sGetEntry.llObjectID, ref fileTree);  // Children after - parent 1st
        }

        /// <summary>
        /// Prcoesses the siblings forthe specified item
        /// </summary>
        /// <param name="volumeFilesystem"></param>
        /// <param name="objectID"></param>
        /// <param name="fileTree"></param>
        private static void ProcessSiblings(IntPtr volumeFilesystem, long objectID, ref Stack<DiskBackupFile> fileTree)
        {
            // Each pass asks for the sibling of the last entry read, so the walk runs from the
            // first entry to the next and onward until GetSibling returns IntPtr.Zero. The start
            // object itself is not pushed here.
            var parentObjectID = objectID;
            while (true)
            {
                IntPtr pEntry = DiskImageEAL.GetSibling(volumeFilesystem, parentObjectID);
                if (pEntry == IntPtr.Zero)
                    break;

                var sGetEntry = (DiskImageEAL.FILESYSTEM_ENTRY)Marshal.PtrToStructure(pEntry, typeof(DiskImageEAL.FILESYSTEM_ENTRY));
                string strName = Marshal.PtrToStringUni(new IntPtr(pEntry.ToInt64() + sGetEntry.ulNameOffset), sGetEntry.usNameLength / 2);
                DiskImageEAL.FreeEntry(pEntry);
                try
                {
                    var backupFile = new DiskBackupFile
                    {
                        Name = strName,
                        ObjectID = sGetEntry.llObjectID,
                        CreationTime = DateTime.FromFileTime(sGetEntry.llCreationTime),
                        LastWriteTime = DateTime.FromFileTime(sGetEntry.llWriteTime),
                        Size = (long)sGetEntry.ullFileSize,
                        SizeOnDisk = (long)sGetEntry.ullFileSize,
                        FileAttributes = Map(sGetEntry.uiFileType),
                    };

                    if (backupFile.HasValidDates)
                        fileTree.Push(backupFile);
                }
                catch
                {

                }
                // The walk advances outside the try, so a dropped entry does not end it.
                parentObjectID = sGetEntry.llObjectID;
            }
        }
        /// <summary>
        /// Converts a file time to local time, returning DateTime.MinValue instead of throwing when
        /// the value is out of range.
        /// </summary>
        private static DateTime SafeFileTimeToDateTime(long fileTime)
        {
            try
            {
                return DateTime.FromFileTime(fileTime);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Invalid file time: return an empty date.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Maps → IO.FileAttributes
        /// </summary>
        /// <param name="fileType"></param>
        /// <returns></returns>
        private static System.IO.FileAttributes Map(DiskImageEAL.FileSystemEntryType fileType)
        {
            // Each engine flag that is set adds its FileAttributes counterpart, bits without a
            // counterpart are ignored, and zero gives None. For example, IsDirectory plus Hidden
            // yields Directory | Hidden.
            System.IO.FileAttributes attrs = System.IO.FileAttributes.None;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.IsDirectory) > 0)
                attrs |= System.IO.FileAttributes.Directory;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.System) > 0)
                attrs |= System.IO.FileAttributes.System;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.ReadOnly) > 0)
                attrs |= System.IO.FileAttributes.ReadOnly;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.Hidden) > 0)
                attrs |= System.IO.FileAttributes.Hidden;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.Archive) > 0)
                attrs |= System.IO.FileAttributes.Archive;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.Sparse) > 0)
                attrs |= System.IO.FileAttributes.SparseFile;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.Temporary) > 0)
                attrs |= System.IO.FileAttributes.Temporary;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.IsReparsePoint) > 0)
                attrs |= System.IO.FileAttributes.ReparsePoint;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.IsCompressed) > 0)
                attrs |= System.IO.FileAttributes.Compressed;
            if (((uint)fileType & (uint)DiskImageEAL.FileSystemEntryType.IsCrypted) > 0)
                attrs |= System.IO.FileAttributes.Encrypted;

            return attrs;
        }
    }
}
