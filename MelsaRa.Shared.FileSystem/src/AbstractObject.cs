/*
 * Base node of a tree of file system objects. Each node holds a Parent link, a Name, its kind
 * (AbstractObjectType) and its origin (AbstractType). Paths and roots are not stored; they are
 * computed on each access by walking the Parent chain. FullPath joins names upward until it
 * reaches a root or sub-root parent, whose own names are left out. RootVolume and RemoteRoot climb
 * the chain until they find a volume or a remote connection.
 */
using System.IO;
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.Shared.FileSystem
{
    public abstract class AbstractObject
    {
        public AbstractObject Parent { get; set; }

        public bool IsVirtual => AbstractType == AbstractType.Virtual;

        public bool IsImageDriveOrContainer => AbstractType == AbstractType.ImageDrive || AbstractType == AbstractType.ImageContainer;

        public bool IsBackupDriveOrContainer => AbstractType == AbstractType.BackupDrive || AbstractType == AbstractType.BackupContainer;

        public bool IsDiskImageContainer => AbstractType == AbstractType.ImageContainer || AbstractType == AbstractType.BackupContainer;

        public bool IsArchive => AbstractType == AbstractType.Archive;

        public bool IsRemote => AbstractType == AbstractType.Remote;

        public AbstractType AbstractType { get; set; }

        public AbstractObjectType AbstractObjectType { get; set; }

        public string? ParentPath => Parent?.FullPath;

        public string? FullPath
        {
            get
            {
                // Recursion stops at a root or sub-root parent. For example, a volume named C:\
                // under a Computer node has FullPath C:\. A folder Docs under that volume then
                // gives Path.Combine of C:\ and Docs, which is C:\Docs. The separator style is
                // picked by this object's IsRemote, not the parent's.
                if (Parent is not null && !Parent.IsSubRoot && !Parent.IsRoot)
                {
                    if (!IsRemote)
                    {
                        return Path.Combine(Parent.FullPath, Name);
                    }
                    else
                    {
                        return RemoteConnection.CombinePath(Parent.FullPath, Name);
                    }
                }
                else
                {
                    return Name;
                }
            }
        }

        public string? RootPath
        {
            get
            {
                if (!IsRemote)
                {
                    // Path.GetPathRoot yields the root of the full path, for example C:\ for
                    // C:\Docs. A null FullPath stays null.
                    return FullPath == null ? null : Path.GetPathRoot(FullPath);
                }
                else
                {
                    return RemoteRoot?.FullPath;
                }
            }
        }

        public string? LogicalDiskVolume
        {
            get
            {
                return RootPath == null ? null : FileOps.RemoveLastDirectorySeparator(RootPath);
            }
        }

        /// <summary>
        /// Climbs until it reaches a Volume-typed node. Yields null when no ancestor is a volume,
        /// or when that node is not an AbstractVolume.
        /// </summary>
        public AbstractVolume? RootVolume => (IsVolume ? this : Parent?.RootVolume) as AbstractVolume;

        public RemoteConnection? RemoteRoot
        {
            get
            {
                if (IsRemote)
                {
                    // The walk continues only while nodes are remote. A non-remote ancestor
                    // returns null, which ends the walk.
                    return (this as RemoteConnection) ?? Parent?.RemoteRoot;
                }
                else
                {
                    return null;
                }
            }
        }

        public bool IsRoot => AbstractObjectType == AbstractObjectType.Root;

        public bool IsFolder => AbstractObjectType == AbstractObjectType.Folder;

        public bool IsFile => AbstractObjectType == AbstractObjectType.File;

        public bool IsVolume => AbstractObjectType == AbstractObjectType.Volume;

        public bool IsComputer => AbstractObjectType == AbstractObjectType.Computer;

        public bool IsLocalDrives => AbstractObjectType == AbstractObjectType.LocalDrives;

        public bool IsNetworkDrives => AbstractObjectType == AbstractObjectType.NetworkDrives;

        public bool IsCloudRootFolder => AbstractObjectType == AbstractObjectType.CloudRootFolder;

        public bool IsLoadedDrives => AbstractObjectType == AbstractObjectType.LoadedAnalyses;

        public bool IsLoadedImages => AbstractObjectType == AbstractObjectType.LoadedImages;

        public bool IsRemoteStorages => AbstractObjectType == AbstractObjectType.RemoteStorages;

        public bool IsRemoteConnection => AbstractObjectType == AbstractObjectType.RemoteConnection;

        /// <summary>
        /// CloudRootFolder, LoadedImages and RemoteConnection are not sub-roots, so their names do
        /// appear in their children's FullPath.
        /// </summary>
        public bool IsSubRoot => IsComputer || IsLocalDrives || IsNetworkDrives || IsLoadedDrives || IsRemoteStorages;

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Stays -1 until a source supplies an ID. AbstractFile copies one in from image and backup
        /// sources.
        /// </summary>
        public long ObjectID { get; set; } = -1;

        /// <summary>
        /// AbstractType is not set here. It keeps its enum default until a derived constructor
        /// assigns it.
        /// </summary>
        public AbstractObject(AbstractObjectType abstractObjectType, AbstractObject? parent)
        {
            AbstractObjectType = abstractObjectType;
            Parent = parent;
        }
    }
}
