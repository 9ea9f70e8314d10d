/*
 * Lists one folder level of a mounted disk image as DiskImageFile objects on a stack, leaving out
 * excluded entries. VHD/VHDX surfaces are read in a single call to GetDirectoryEntries. Other
 * images are walked through the disk engine, starting at the root entry (ID -1) or at a folder's
 * first child and following the sibling chain until a null pointer. Every candidate gets the
 * caller's path as ParentFolderFullname, and IsIgnored checks its volume-relative path against
 * fixed NTFS metadata rules and then against the image's own exclusion list. Popping the stack
 * yields entries in reverse of the read order.
 */
using MelsaRa.DiskImage.EAL.Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    internal class DiskImageProcessing
    {
        /// <summary>
        /// Supplies the engine handle in fileSystem. When it is null, or when a non-VHD handle is
        /// zero, ReadFolder returns an empty stack.
        /// </summary>
        private DiskImageFileSystem VolumeFilesystem { get; set; }
        private ImageExclusionRules ExclusionRules { get; }

        // The mounted volume's root as it appears at the start of every file's FullPath
        // (e.g. "\\?\D:\Image"). Volume-relative exclusion entries are matched against the
        // remainder after this root.
        private string VolumeRootPath { get; }

        /// <summary>
        /// Shared by every instance and applied without a drive letter. Under ImageExclusionRules
        /// parsing, "\$Extend\" hides that folder and its whole tree. Each name-only entry becomes
        /// a rule with directory prefix "\", and because every parent path starts with "\", it
        /// hides a file of exactly that name, ignoring case, in any folder. Name-only entries never
        /// hide directories.
        /// </summary>
        private static readonly ImageExclusionRules BaseExclusionRules = new ImageExclusionRules(
            new[]
            {
                "\\$Extend\\",
                "\\$MFT",
                "\\$LogFile",
                "\\$Volume",
                "\\$AttrDef",
                "\\$BadClus",
                "\\$Secure",
                "\\$UpCase",
                "\\$Bitmap",
                "\\$Boot",
                "\\$MFTMirr"
            });

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="volumeFileSystem">volume file system</param>
        public DiskImageProcessing(DiskImageFileSystem volumeFileSystem, List<string> exclusionList, string volumeRootPath = null)
        {
            VolumeFilesystem = volumeFileSystem;
            VolumeRootPath = volumeRootPath;
            // Passing the volume's drive letter makes drive-qualified exclusion entries for other
            // drives drop out. Without a file system the letter is '\0', and no entry is dropped
            // because of its drive.
            ExclusionRules = new ImageExclusionRules(exclusionList, volumeFileSystem?.driveLetter ?? '\0');
        }

        /// <summary>
        /// Reads a folder's children.
        /// </summary>
        public Stack<DiskImageFile> ReadFolder(long parentObjectID, string path)
        {
            Stack<DiskImageFile> diskImageFiles = new Stack<DiskImageFile>();

            if (VolumeFilesystem == null)
                return diskImageFiles;

            // VHD surfaces are tested before the handle check because they are read through
            // GetDirectoryEntries and never use the fileSystem handle.
            if (VolumeFilesystem is VhdImageFileSystem vhdFileSystem)
            {
                ReadVhdFolder(vhdFileSystem, parentObjectID, diskImageFiles, path);
                return diskImageFiles;
            }

            if (VolumeFilesystem.fileSystem == IntPtr.Zero)
                return diskImageFiles;

            if (parentObjectID == -1)
            {
                IntPtr pEntry = DiskImageEAL.GetFileSystemRootEntry(VolumeFilesystem.fileSystem);
                var sGetEntry = (DiskImageEAL.FILESYSTEM_ENTRY)Marshal.PtrToStructure(pEntry, typeof(DiskImageEAL.FILESYSTEM_ENTRY))!;

                // ulNameOffset is a byte offset into the same engine block, and usNameLength is a
                // byte count halved to UTF-16 characters, so 12 bytes give 6 characters. The
                // struct and the name are copied out before the block is freed.
                string strName = Marshal.PtrToStringUni(new IntPtr(pEntry.ToInt64() + sGetEntry.ulNameOffset), sGetEntry.usNameLength / 2)!;
                // When the engine's release reports failure, the block is released with
                // Marshal.FreeHGlobal instead.
                if (DiskImageEAL.FreeEntry(pEntry) == false)
                {
                    Marshal.FreeHGlobal(pEntry);
                }

                // Engine times go through EngineFileTime.ToLocalTime, which returns
                // DateTime.MinValue for negative or out-of-range values instead of throwing, so no
                // entry is lost to a bad date here.
                var diskImageFile = new DiskImageFile
                {
                    Name = strName,
                    ObjectID = sGetEntry.llObjectID,
                    CreationTime = EngineFileTime.ToLocalTime(sGetEntry.llCreationTime),
                    LastWriteTime = EngineFileTime.ToLocalTime(sGetEntry.llWriteTime),
                    Size = (long)sGetEntry.ullFileSize,
                    SizeOnDisk = (long)sGetEntry.ullFileSize,
                    FileAttributes = Map(sGetEntry.uiFileType),
                    ParentFolderFullname = path,
                };

                if (!IsIgnored(diskImageFile))
                    diskImageFiles.Push(diskImageFile);

                // The sibling walk starts from the root's ID whether or not the root itself was
                // excluded.
                parentObjectID = sGetEntry.llObjectID;
                ProcessSiblings(VolumeFilesystem.fileSystem, parentObjectID, ref diskImageFiles, path);
            }
            else
            {
                // Any other ID lists only that object's direct children; subfolders are not
                // entered.
                ProcessChildren(VolumeFilesystem.fileSystem, parentObjectID, ref diskImageFiles, path);
            }
            return diskImageFiles;
        }

        /// <summary>
        /// Reads one folder of a VHD/VHDX surface and pushes each entry as a DiskImageFile.
        /// </summary>
        private void ReadVhdFolder(VhdImageFileSystem vhdFileSystem, long parentObjectID, Stack<DiskImageFile> diskImageFiles, string path)
        {
            IReadOnlyList<(long ObjectID, VirtualDiskFileEntry Entry)> entries;
            try
            {
                entries = vhdFileSystem.GetDirectoryEntries(parentObjectID);
            }
            catch (Exception)
            {
                // Any exception while reading the VHD directory leaves the stack empty for this
                // folder instead of propagating.
                return;
            }

            foreach (var file in entries)
            {
                long objectID = file.ObjectID;
                VirtualDiskFileEntry entry = file.Entry;

                // Use VHD decoded attributes, but ensure Directory flag is always set if IsDirectory
                var attrs = entry.Attributes;
                // Forces the Directory bit to agree with IsDirectory, so FileAttributes marks a
                // folder even when the decoded attributes lack that bit.
                if (entry.IsDirectory)
                    attrs |= System.IO.FileAttributes.Directory;

                var diskImageFile = new DiskImageFile
                {
                    Name = entry.Name,
                    ObjectID = objectID,
                    CreationTime = entry.CreationTimeUtc.ToLocalTime(),
                    LastWriteTime = entry.LastWriteTimeUtc.ToLocalTime(),
                    Size = entry.Length,
                    SizeOnDisk = entry.Length,
                    FileAttributes = attrs,
                    ParentFolderFullname = path,
                };

                if (!IsIgnored(diskImageFile))
                    diskImageFiles.Push(diskImageFile);
            }
        }

        /// <summary>
        /// True when the file falls under one of the image's excluded folders; such entries are not
        /// turned into nodes at all (an excluded subtree never surfaces, not merely collapsed).
        /// </summary>
        private bool IsIgnored(DiskImageFile diskImageFile)
        {
            string volumePath = ToVolumePath(diskImageFile.FullPath);
            // ToVolumePath returns an empty result only for an empty FullPath, and such an entry
            // is always dropped.
            if (string.IsNullOrEmpty(volumePath))
                return true; // malformed path: never a valid node

            // Engine built-ins first, then the image's own exclusion list, which never
            // excludes reparse points.
            return BaseExclusionRules.IsExcluded(volumePath, diskImageFile.IsDirectory)
                || ExclusionRules.IsExcluded(volumePath, diskImageFile.IsDirectory, diskImageFile.FileAttributes.HasFlag(System.IO.FileAttributes.ReparsePoint));
        }

        /// <summary>
        /// Converts a file's full filesystem path (e.g. "\\?\D:\Image\Users") to the engine volume
        /// path (e.g. "\Users") against the mounted volume's root. An empty path yields null.
        /// </summary>
        private string ToVolumePath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
                return null;

            // With root "\\?\E:\Mnt", the path "\\?\E:\Mnt\Data\a.txt" becomes "\Data\a.txt" and
            // the root itself becomes "\"; the prefix test ignores case. With no root, or for a
            // path outside it, the fallback drops the first two segments: "X:\Mount\Users\a.txt"
            // splits into X:, Mount, Users and a.txt and yields "\Users\a.txt".
            if (!string.IsNullOrEmpty(VolumeRootPath) && fullPath.StartsWith(VolumeRootPath, StringComparison.OrdinalIgnoreCase))
                return "\\" + fullPath.Substring(VolumeRootPath.Length).TrimStart('\\');

            // Fallback (root unavailable): drop the first two path segments.
            return "\\" + string.Join("\\", fullPath.Split('\\').Skip(2));
        }

        /// <summary>
        /// Processes the childern of a directory
        /// </summary>
        /// <param name="volumeFilesystem"></param>
        /// <param name="objectID"></param>
        /// <param name="fileTree"></param>
        private void ProcessChildren(IntPtr volumeFilesystem, long objectID, ref Stack<DiskImageFile> fileTree, string path)
        {
            if (volumeFilesystem == IntPtr.Zero)
                return;

            // A folder without children returns before GetFirstChild is called, leaving the stack
            // empty for it.
            if (!DiskImageEAL.HasChildren(volumeFilesystem, objectID))
                return;

            // Only the first child is handled here; ProcessSiblings handles every later one,
            // starting from this child's ID even if the child was excluded.
            IntPtr pEntry = DiskImageEAL.GetFirstChild(volumeFilesystem, objectID);
            var sGetEntry = (DiskImageEAL.FILESYSTEM_ENTRY)Marshal.PtrToStructure(pEntry, typeof(DiskImageEAL.FILESYSTEM_ENTRY))!;
            string strName = Marshal.PtrToStringUni(new IntPtr(pEntry.ToInt64() + sGetEntry.ulNameOffset), sGetEntry.usNameLength / 2);
            DiskImageEAL.FreeEntry(pEntry);

            var diskImageFile = new DiskImageFile
            {
                Name = strName,
                ObjectID = sGetEntry.llObjectID,
                CreationTime = EngineFileTime.ToLocalTime(sGetEntry.llCreationTime),
                LastWriteTime = EngineFileTime.ToLocalTime(sGetEntry.llWriteTime),
                Size = (long)sGetEntry.ullFileSize,
                SizeOnDisk = (long)sGetEntry.ullFileSize,
                FileAttributes = Map(sGetEntry.uiFileType),
                ParentFolderFullname = path,
            };

            if (!IsIgnored(diskImageFile))
                fileTree.Push(diskImageFile);
            ProcessSiblings(volumeFilesystem, sGetEntry.llObjectID, ref fileTree, path);  // Children after - parent 1st
        }

        /// <summary>
        /// Prcoesses the siblings forthe specified item
        /// </summary>
        /// <param name="volumeFilesystem"></param>
        /// <param name="objectID"></param>
        /// <param name="fileTree"></param>
        private void ProcessSiblings(IntPtr volumeFilesystem, long objectID, ref Stack<DiskImageFile> fileTree, string path)
        {
            var parentObjectID = objectID;
            while (true)
            {
                // Each pass asks for the sibling of the previous entry, so the walk follows the
                // engine's chain until it returns IntPtr.Zero. The start object itself is not
                // pushed.
                IntPtr pEntry = DiskImageEAL.GetSibling(volumeFilesystem, parentObjectID);
                if (pEntry == IntPtr.Zero)
                    break;

                var sGetEntry = (DiskImageEAL.FILESYSTEM_ENTRY)Marshal.PtrToStructure(pEntry, typeof(DiskImageEAL.FILESYSTEM_ENTRY))!;
                string strName = Marshal.PtrToStringUni(new IntPtr(pEntry.ToInt64() + sGetEntry.ulNameOffset), sGetEntry.usNameLength / 2)!;
                DiskImageEAL.FreeEntry(pEntry);

                var diskImageFile = new DiskImageFile
                {
                    Name = strName,
                    ObjectID = sGetEntry.llObjectID,
                    CreationTime = EngineFileTime.ToLocalTime(sGetEntry.llCreationTime),
                    LastWriteTime = EngineFileTime.ToLocalTime(sGetEntry.llWriteTime),
                    Size = (long)sGetEntry.ullFileSize,
                    SizeOnDisk = (long)sGetEntry.ullFileSize,
                    FileAttributes = Map(sGetEntry.uiFileType),
                    ParentFolderFullname = path,
                };

                // Excluded entries are skipped, but the walk still advances through them, so later
                // siblings are not lost.
                if (!IsIgnored(diskImageFile))
                    fileTree.Push(diskImageFile);
                parentObjectID = sGetEntry.llObjectID;
            }
        }

        /// <summary>
        /// Maps → IO.FileAttributes
        /// </summary>
        /// <param name="fileType"></param>
        /// <returns></returns>
        private static System.IO.FileAttributes Map(DiskImageEAL.FileSystemEntryType fileType)
        {
            // Each engine flag that is set adds its FileAttributes counterpart, and zero gives
            // None. For example, Archive plus IsCompressed gives Archive | Compressed.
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
