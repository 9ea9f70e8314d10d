/*
 * Enumerates the entries of one folder inside a mounted backup volume, one per call. Find reads
 * the folder of the parent's object ID through DiskBackupProcessing on its first call, keeps the
 * result as a stack, and pops one entry per later call until it returns null. Dispose only drops
 * that cached stack.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.Shared.FileSystem.DiskImage;
using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Disk Image Files
    /// </summary>
    public class DiskBackupFiles : IDisposable
    {
        /// <summary>
        /// The parent
        /// </summary>
        private readonly AbstractObject? Parent;
        /// <summary>
        /// The disk image file list
        /// </summary>
        private Stack<DiskBackupFile>? DiskImageFileList;


        /// <summary>
        /// Initializes a new instance of the <see cref="DiskBackupFiles"/> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        public DiskBackupFiles(AbstractObject? parent)
        {
            Parent = parent;
        }

        #region Disposing

        bool Disposed = false;

        ~DiskBackupFiles()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed) { return; }

            if (disposing)
            {
                if (DiskImageFileList != null)
                {
                    DiskImageFileList = null;
                }
            }

            Disposed = true;
        }
        #endregion

        /// <summary>
        /// Finds this instance.
        /// </summary>
        /// <returns></returns>
        public DiskBackupFile? Find()
        {
            // The folder is read only once; if the parent has no volume file system yet, the list
            // stays null and the next call tries again.
            if (DiskImageFileList == null)
            {
                if (Parent?.RootVolume?.VolumeFilesystem != null)
                {
                    var DiskImageProcessing = new DiskBackupProcessing(Parent.RootVolume.VolumeFilesystem);
                    DiskImageFileList = DiskImageProcessing.ReadFolder(Parent.ObjectID);
                }
            }

            DiskBackupFile? diskImageFile = null;

            // Once every entry has been popped, the empty stack is kept, so further calls return
            // null without rereading the folder.
            if (DiskImageFileList?.Count > 0)
            {
                diskImageFile = DiskImageFileList.Pop();
            }

            return diskImageFile;
        }
    }
}
