/*
 * Lists the entries under one parent object by routing each Find call to one of five backends. The
 * backend is chosen from the parent's own type or from its root volume's type. Each backend is
 * created lazily on the first call that needs it and then kept, so later calls reuse the same
 * instance. Non-remote results are wrapped into AbstractFile entries, while the remote backend
 * returns them ready-made. Disposal follows the standard pattern and is guarded by the Disposed
 * flag.
 */
using System;
using System.Threading;

namespace MelsaRa.Shared.FileSystem
{
    public class AbstractFiles : IDisposable
    {
        private bool UseGetFileInformationByHandleEx;
        protected bool ReadAhead;
        protected AbstractObject Parent { get; set; }
        public CancellationToken CancellationToken { get; init; } = default(CancellationToken);
        private NativeFiles? NativeFiles;
        private DiskImageFiles? DiskImageFiles;
        private DiskBackupFiles? DiskBackupFiles;
        private ArchiveFiles? ArchiveFiles;
        private RemoteFiles? RemoteFiles;
        /// <summary>
        /// Only the remote backend reports an error. Before the first remote Find, or while other
        /// backends are in use, this is null.
        /// </summary>
        public Exception? Error => RemoteFiles?.Error;
        protected bool Disposed;
        public AbstractFiles(AbstractObject parent, bool useGetFileInformationByHandleEx, bool readAhead)
        {
            Parent = parent;
            UseGetFileInformationByHandleEx = useGetFileInformationByHandleEx;
            ReadAhead = readAhead;
        }

        ~AbstractFiles()
        {
            Dispose(false);
        }

        /// <summary>
        /// The order of tests matters. A remote parent wins over every other test. The archive test
        /// runs before the volume tests, so an archive inside a disk image or backup is read
        /// through the archive backend, not the image or backup one.
        /// </summary>
        public virtual AbstractFile? Find()
        {
            if (Parent?.IsRemote == true)
            {
                return FindRemote();
            }
            else if ((Parent?.IsArchive == true) || ArchiveFiles.IsArchiveAnchor(Parent))
            {
                return FindArchive();
            }
            else if (Parent?.RootVolume?.IsImageDriveOrContainer == true)
            {
                return FindDiskImage();
            }
            else if (Parent?.RootVolume?.IsBackupDriveOrContainer == true)
            {
                return FindDiskBackup();
            }
            else
            {
                return FindNative();
            }
        }

        private AbstractFile? FindNative()
        {
            // Created once per instance from the parent's FullPath. Later calls skip construction
            // and query the same enumerator again.
            NativeFiles ??= new NativeFiles(Parent?.FullPath, UseGetFileInformationByHandleEx);
            var nativeFile = NativeFiles.Find();
            if (nativeFile == null)
            {
                return null;
            }

            // The source record's directory flag decides whether the entry is typed Folder or
            // File, and a null result ends with null.
            return new AbstractFile(nativeFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, nativeFile);
        }

        private AbstractFile? FindDiskImage()
        {
            DiskImageFiles ??= new DiskImageFiles(Parent);
            var nativeFile = DiskImageFiles.Find();
            if (nativeFile == null)
            {
                return null;
            }

            return new AbstractFile(nativeFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, nativeFile);
        }

        private AbstractFile? FindDiskBackup()
        {
            DiskBackupFiles ??= new DiskBackupFiles(Parent);
            var nativeFile = DiskBackupFiles.Find();
            if (nativeFile == null)
            {
                return null;
            }

            return new AbstractFile(nativeFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, nativeFile);
        }

        private AbstractFile? FindArchive()
        {
            ArchiveFiles ??= new ArchiveFiles(Parent);
            var nativeFile = ArchiveFiles.Find();
            if (nativeFile == null)
            {
                return null;
            }

            return new AbstractFile(nativeFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, nativeFile);
        }

        private AbstractFile? FindRemote()
        {
            RemoteFiles ??= new RemoteFiles(Parent, CancellationToken);
            // RemoteFiles already yields AbstractFile entries, so no wrapping is needed. It
            // receives the token set through the CancellationToken init property.
            return RemoteFiles.Find();
        }

        /// <summary>
        /// Looks up a single path without creating an instance. Only remote or native handling is
        /// offered, and the remote call gets a default token that can never be cancelled. A null
        /// parent is passed through unchanged to the new entry.
        /// </summary>
        public static AbstractFile? FindOneFile(string fullPath, AbstractObject? parent, bool useGetFileInformationByHandleEx)
        {
            if (parent?.IsRemote == true)
            {
                return RemoteFiles.FindOneFile(fullPath, parent, default(CancellationToken));
            }
            else
            {
                var nativeFile = NativeFiles.FindOneFile(fullPath, useGetFileInformationByHandleEx);
                if (nativeFile == null)
                {
                    return null;
                }

                return new AbstractFile(nativeFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, parent, nativeFile);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already run, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The Disposed flag turns repeat calls into no-ops. When called from the finalizer
        /// (disposing false), the backend objects are left alone, because they may already have
        /// been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing)
            {
                NativeFiles?.Dispose();
                ArchiveFiles?.Dispose();
                RemoteFiles?.Dispose();
            }

            Disposed = true;
        }
    }
}
