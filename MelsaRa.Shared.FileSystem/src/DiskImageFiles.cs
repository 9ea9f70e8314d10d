/*
 * Enumerates the entries of one folder inside a mounted image volume, one per call. On its first
 * call, Find builds a DiskImageProcessing from the root volume's file system and full path, reads
 * the folder by the parent's object ID and full path, and caches the result as a stack. Each call
 * then pops one entry until it returns null. Dispose only drops the cached stack.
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
    public class DiskImageFiles : IDisposable
    {
        /// <summary>
        /// The parent
        /// </summary>
        private readonly AbstractObject? Parent;
        /// <summary>
        /// The disk image file list
        /// </summary>
        private Stack<DiskImageFile>? DiskImageFileList;


        /// <summary>
        /// Initializes a new instance of the <see cref="DiskImageFiles"/> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        public DiskImageFiles(AbstractObject? parent)
        {
            Parent = parent;
        }

        #region Disposing

        bool Disposed = false;

        ~DiskImageFiles()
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
        public DiskImageFile? Find()
        {
            // The folder is read only once; with no volume file system the list stays null, so
            // later calls try again.
            if (DiskImageFileList == null)
            {
                if (Parent?.RootVolume?.VolumeFilesystem != null)
                {
                    // The root volume's exclusion list is applied only when the parent is an image
                    // drive or container; otherwise null is passed.
                    var DiskImageProcessing = new DiskImageProcessing(Parent.RootVolume.VolumeFilesystem, 
                        Parent.IsImageDriveOrContainer ? Parent.RootVolume.ExclusionList : null, 
                        Parent.RootVolume.FullPath);
                    DiskImageFileList = DiskImageProcessing.ReadFolder(Parent.ObjectID, Parent.FullPath);
                }
            }

            DiskImageFile? diskImageFile = null;

            // An emptied stack stays cached, so once all entries are popped each call returns
            // null.
            if (DiskImageFileList?.Count > 0)
            {
                diskImageFile = DiskImageFileList.Pop();
            }

            return diskImageFile;
        }
    }
}
