/*
 * Opens a backup image through the native layer and exposes its metadata, drive and volume lists,
 * backup set, entries and file tree. The information handle is created under the shared EALLock,
 * and Create returns null when that fails. Each method that reads or extracts files first calls
 * InitFiletreeIfNeccessary, which opens one native tree lazily and keeps it in the owned
 * BackupFileSystem. Dispose frees both handles, while the finalizer frees only the information
 * handle.
 */
using MelsaRa.DiskImage.EAL.Lib.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// Holds one parsed backup entry. GetBackupEntry fills it from the seven pipe-separated fields
    /// of a native content string, or sets only Name when fewer fields are present.
    /// </summary>
    public class BackupEntry
    {
        /// <summary>
        /// The Name of the Entry
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The Creation Time of the Object
        /// </summary>
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// The Last Access Time of the Object
        /// </summary>
        public DateTime LastAccessTime { get; set; }
        /// <summary>
        /// The Write Time of the Object
        /// </summary>
        public DateTime WriteTime { get; set; }
        /// <summary>
        /// The Entry Type of the Object
        /// </summary>
        public DiskImageEAL.FileSystemEntryType EntryType { get; set; }
        /// <summary>
        /// The File Size of the Object
        /// </summary>
        public ulong FileSize { get; set; }
        /// <summary>
        /// The ObjectID of the object
        /// </summary>
        public long ObjectID { get; set; }
    }

    public class BaseInformation
    {
        /// <summary>
        /// Static and shared with DiskImageFileSystem.FreeFileSystem, so native opens and frees of
        /// all instances run one at a time.
        /// </summary>
        protected internal static readonly object EALLock = new object();

        protected internal string Filename = string.Empty;
    }

    public class BackupInformation : BaseInformation, IDisposable
    {
        /// <summary>
        /// Native information handle, which is zero when opening failed or after Release; several
        /// getters pass it on unchecked.
        /// </summary>
        internal IntPtr backupInformation = IntPtr.Zero;
        private bool _released;
        /// <summary>
        /// Raw content strings from LoadEntries. LoadEntries appends without clearing, so each
        /// further call adds another copy of every entry.
        /// </summary>
        private List<string> BackupEntries = new List<string>();
        private BackupFileSystem FileSystem = new BackupFileSystem();
        /// <summary>
        /// Set only after a successful LoadEntries, so GetBackupEntry retries loading while the
        /// tree cannot be opened.
        /// </summary>
        private bool entriesLoaded;

        private BackupInformation(string filename)
        {
            lock (EALLock) { backupInformation = DiskImageEAL.GetBackupInformation(DiskImageEAL.backupInterface, filename); }
            Filename = filename;
        }

        public static BackupInformation Create(string filename)
        {
            var information = new BackupInformation(filename);
            // A zero handle means the native open failed; the caller gets null, and the discarded
            // instance has nothing to free.
            return information.backupInformation == IntPtr.Zero ? null : information;
        }

        ~BackupInformation()
        {
            Release(false);
        }

        public void Dispose()
        {
            Release(true);
            GC.SuppressFinalize(this);
        }

        private void Release(bool disposing)
        {
            if (_released)
            {
                return;
            }
            // Marking released first turns any second Release call into a no-op.
            _released = true;
            // The owned file system is disposed only on an explicit Dispose. From the finalizer it
            // is left to its own finalizer, because finalization order between objects is not
            // fixed.
            if (disposing)
            {
                FileSystem.Dispose();
            }
            if (backupInformation != IntPtr.Zero)
            {
                lock (EALLock)
                {
                    DiskImageEAL.FreeEalPointer(backupInformation);
                }
            }
            backupInformation = IntPtr.Zero;
        }

        public string GetBackupCreationDate()
        {
            var buf = new StringBuilder(DiskImageEAL.STRINGBUILDER_INITIAL_SIZE);
            DiskImageEAL.GetBackupCreationDate(backupInformation, buf);
            return buf.ToString();
        }

        public string GetBackupCreationUser()
        {
            var buf = new StringBuilder(DiskImageEAL.STRINGBUILDER_INITIAL_SIZE);
            DiskImageEAL.GetBackupCreationUser(backupInformation, buf);
            return buf.ToString();
        }

        public string GetBackupCreationComputer()
        {
            var buf = new StringBuilder(DiskImageEAL.STRINGBUILDER_INITIAL_SIZE);
            DiskImageEAL.GetBackupCreationComputer(backupInformation, buf);
            return buf.ToString();
        }

        public string GetBackupComments()
        {
            var buf = new StringBuilder(DiskImageEAL.STRINGBUILDER_INITIAL_SIZE);
            DiskImageEAL.GetBackupComments(backupInformation, buf);
            return buf.ToString();
        }

        public bool IsIncrementalBackup()
        {
            return DiskImageEAL.IsIncrementalBackup(backupInformation);
        }

        /// <summary>
        /// Retrieves the list of incremental backups for this backup.
        /// </summary>
        /// <returns>The list of incremental backups</returns>
        public IEnumerable<string> GetBackupParentList()
        {
            List<string> list = new List<string>();
            // For a backup that is not incremental, an empty list is returned without asking
            // native code for parents.
            if (!IsIncrementalBackup())
            {
                return list;
            }

            IntPtr backupParentList = DiskImageEAL.GetParentBackupList(backupInformation);
            if (backupParentList == IntPtr.Zero)
            {
                return list;
            }
            try
            {
                // The native size is read again on each pass. The finally block frees the native
                // list even when reading a string throws.
                for (ulong i = 0; i < DiskImageEAL.GetStringListSize(backupParentList); i++)
                {
                    StringBuilder buffer = new StringBuilder(DiskImageEAL.STRINGBUILDER_INITIAL_SIZE);
                    DiskImageEAL.GetStringFromList(backupParentList, i, buffer);
                    list.Add(buffer.ToString());
                }
            }
            finally
            {
                DiskImageEAL.TryFreeStringList(backupParentList);
            }

            return list;
        }

        /// <summary>
        /// Retrieves all entries from a backup image eg. files, folders, etc.
        /// </summary>
        /// <returns>The number of entries retrieved</returns>
        public int LoadEntries()
        {
            // The tree is opened without a password here. If GetFileTree or GetFileSystem opened
            // it earlier with one, that open tree is reused.
            if (!InitFiletreeIfNeccessary())
            {
                return 0;
            }
            IntPtr stringList = DiskImageEAL.GetBackupContents(FileSystem.fileSystem);
            if (stringList == IntPtr.Zero)
            {
                return 0;
            }
            try
            {
                StringList contentList = new StringList(stringList);
                for (ulong i = 0; i < contentList.GetStringListSize(); i++)
                {
                    BackupEntries.Add(contentList.GetStringFromList(i));
                }
            }
            finally
            {
                DiskImageEAL.TryFreeStringList(stringList);
            }
            entriesLoaded = true;
            return BackupEntries.Count;
        }

        /// <summary>
        /// This function returns the backup entry which is at the given index location
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public BackupEntry GetBackupEntry(int index)
        {
            // Loads lazily on first access; a failed load leaves the list empty, and the index
            // check below then returns null.
            if (!entriesLoaded)
            {
                LoadEntries();
            }
            // Only the upper bound is checked; a negative index makes the List indexer throw
            // ArgumentOutOfRangeException.
            if (index >= BackupEntries.Count)
            {
                return null;
            }

            string[] tmp = BackupEntries[index].Split('|');
            // A name containing '|' splits into extra fields. For example, "readme" with no
            // separator yields one field, so the entry carries only Name, with default times,
            // type, size and ID.
            if (tmp.Length < 7)
            {
                return new BackupEntry
                {
                    Name = tmp[0]
                };
            }

            // Fields in order are name, creation, last-access and write file times, entry type,
            // size and object ID. For example, "docs|0|0|0|1|0|42" gives EntryType IsDirectory and
            // ObjectID 42; a non-numeric field makes Convert throw FormatException.
            return new BackupEntry
            {
                Name = tmp[0],
                CreationTime = DateTime.FromFileTime(Convert.ToInt64(tmp[1])),
                LastAccessTime = DateTime.FromFileTime(Convert.ToInt64(tmp[2])),
                WriteTime = DateTime.FromFileTime(Convert.ToInt64(tmp[3])),
                EntryType = (DiskImageEAL.FileSystemEntryType)Convert.ToUInt32(tmp[4]),
                FileSize = Convert.ToUInt64(tmp[5]),
                ObjectID = Convert.ToInt64(tmp[6])
            };
        }

        public BackupDriveList GetBackupDriveList()
        {
            return new BackupDriveList(this);
        }

        public BackupDriveVolumeList GetBackupVolumeList()
        {
            return new BackupDriveVolumeList(this);
        }

        public ulong GetDiskCount()
        {
            return DiskImageEAL.GetBackupDiskCount(backupInformation);
        }

        public BackupSet GetBackupSet()
        {
            // A released or never-opened backup yields null rather than passing a zero handle on.
            if (backupInformation == IntPtr.Zero)
            {
                return null;
            }
            IntPtr backupSet = DiskImageEAL.GetBackupSetFromInformation(backupInformation);
            return backupSet != IntPtr.Zero ? new BackupSet(backupSet) : null;
        }

        private bool InitFiletreeIfNeccessary(SecureString password = null)
        {
            // After Release no tree is opened, so each file method returns its empty or failure
            // result.
            if (_released) return false;
            if (FileSystem.fileSystem == IntPtr.Zero)
            {
                // The SecureString becomes a plain string for the native call, with null turned
                // into an empty string. The password only matters on the call that actually opens
                // the tree, since later calls reuse it. A failed open leaves the handle zero, so
                // the next call tries again.
                FileSystem.fileSystem = DiskImageEAL.GetBackupContentFileTree(DiskImageEAL.backupInterface, Filename, (password != null ? SecureStringEx.ConvertToString(password) : null) ?? "");
            }
            return FileSystem.fileSystem != IntPtr.Zero;
        }

        public FileTree GetFileTree(SecureString password = null)
        {
            if (!InitFiletreeIfNeccessary(password)) return null;

            IntPtr ptr = DiskImageEAL.GetBackupFileTreeRootEntry(FileSystem.fileSystem);
            // The struct is copied out of native memory. The name is then read as UTF-16 at
            // ulNameOffset bytes from the entry start, and usNameLength is in bytes, so a length
            // of 10 gives 5 characters. Both are managed copies, so the block can be freed right
            // after.
            DiskImageEAL.FILESYSTEM_ENTRY rootEntry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(ptr);
            string rootEntryName = Marshal.PtrToStringUni(new IntPtr(ptr.ToInt64() + rootEntry.ulNameOffset), rootEntry.usNameLength / 2);
            Marshal.FreeHGlobal(ptr);

            // A synthetic ROOT node sits above the image root. ProcessChildren fills the image
            // root's descendants, and ProcessSibling adds any siblings of the root entry as
            // further children of ROOT.
            FileTree rootNode = new FileTree { Name = "ROOT" };
            FileTree imageRoot = new FileTree { Name = rootEntryName, Parent = rootNode, Entry = rootEntry };
            rootNode.Children.Add(imageRoot);
            FileSystem.ProcessChildren(rootEntry.llObjectID, ref imageRoot);
            FileSystem.ProcessSibling(rootEntry.llObjectID, ref rootNode);
            return rootNode;
        }

        public bool ExtractFile(long objectId, string destination)
        {
            if (!InitFiletreeIfNeccessary()) return false;

            return FileSystem.ExtractFile(objectId, destination) == 0;
        }

        public ulong GetFileAndFolderCount()
        {
            if (!InitFiletreeIfNeccessary()) return 0;

            return DiskImageEAL.GetFileAndFolderCount(FileSystem.fileSystem);
        }

        public bool ExtractFiles(IEnumerable<long> objectIds, string destination)
        {
            if (!InitFiletreeIfNeccessary()) return false;

            // Starting at zero makes an empty sequence count as success. The loop stops at the
            // first nonzero status, and earlier extractions are not undone.
            uint status = 0;
            foreach (var objId in objectIds)
            {
                status = FileSystem.ExtractFile(objId, destination);
                if (status != 0)
                {
                    break;
                }
            }
            return status == 0;
        }

        public BackupFileSystem GetFileSystem(SecureString password = null)
        {
            if (!InitFiletreeIfNeccessary(password)) return null;

            // The returned object is the one this instance owns. Disposing it frees the tree
            // handle, and the next file method here reopens it.
            return FileSystem;
        }

        public DiskImageEAL.EncryptionTypes GetEncryptionType()
        {
            return (DiskImageEAL.EncryptionTypes)DiskImageEAL.GetBackupEncryptionType(backupInformation);
        }
    }
}
