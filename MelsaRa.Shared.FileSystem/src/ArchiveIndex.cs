using System.IO.Compression;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// reads and caches the structure of ZIP archives. The file list is read once per archive file -
    /// always with one single stream - instead of per folder
    /// </summary>
    internal sealed class ArchiveIndex
    {
        /// <summary>
        /// At most 8 archive indexes are kept; the least recently used one is dropped first.
        /// </summary>
        private const int CacheSize = 8;

        private static readonly LinkedList<ArchiveIndex> Cache = new();
        private static readonly object CacheLock = new();
        private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();

        private readonly string ArchivePath;
        private readonly long ArchiveSize;
        private readonly DateTime ArchiveLastWriteTimeUtc;
        // folder path inside the archive ("" for the root) -> folder contents (case-insensitive names)
        private readonly Dictionary<string, Dictionary<string, ArchiveFile>> Folders =
            new(StringComparer.OrdinalIgnoreCase);

        private ArchiveIndex(string archivePath, long archiveSize, DateTime archiveLastWriteTimeUtc)
        {
            ArchivePath = archivePath;
            ArchiveSize = archiveSize;
            ArchiveLastWriteTimeUtc = archiveLastWriteTimeUtc;
        }

        /// <summary>
        /// entries of one folder inside an archive ('folderInArchive' is the path relative to the root,
        /// "" for the root folder itself). Archives that cannot be read yield no entries at all
        /// </summary>
        public static List<ArchiveFile> ReadFolder(string archivePath, string folderInArchive)
        {
            // A missing or unreadable archive, or an unknown folder, gives an empty list and not
            // an error.
            var index = Get(archivePath);
            if ((index is not null) && index.Folders.TryGetValue(folderInArchive, out var folder))
            {
                return new List<ArchiveFile>(folder.Values);
            }
            return new List<ArchiveFile>();
        }

        /// <summary>
        /// all entries of an archive as pair of archive-relative path and entry data
        /// </summary>
        public static List<(string Path, ArchiveFile Entry)> ReadAll(string archivePath)
        {
            var result = new List<(string Path, ArchiveFile Entry)>();
            var index = Get(archivePath);
            if (index is not null)
            {
                foreach (var folderPair in index.Folders)
                {
                    foreach (var entry in folderPair.Value.Values)
                    {
                        // Root entries keep their bare name, others get the folder key as prefix,
                        // e.g. "docs" and "a.txt" give "docs/a.txt".
                        result.Add(((folderPair.Key.Length == 0) ? entry.Name : folderPair.Key + "/" + entry.Name, entry));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// the entry with the full relative path 'pathInArchive' ("folder/file.txt"), or null if there is none
        /// </summary>
        public static ArchiveFile? FindEntry(string archivePath, string pathInArchive)
        {
            // With no "/" the index is -1, so the parent is the root and the name is the whole
            // path.
            int lastSeparator = pathInArchive.LastIndexOf('/');
            string parentFolder = (lastSeparator < 0) ? string.Empty : pathInArchive.Substring(0, lastSeparator);
            string name = pathInArchive.Substring(lastSeparator + 1);

            var index = Get(archivePath);
            return ((index is not null) && index.Folders.TryGetValue(parentFolder, out var folder) && folder.TryGetValue(name, out var entry))
                ? entry
                : null;
        }

        /// <summary>
        /// cached index of an archive file - reloads it only if the file changed.
        /// A broken archive simply shows as being empty
        /// </summary>
        private static ArchiveIndex? Get(string archivePath)
        {
            FileInfo fileInfo;
            long archiveSize;
            DateTime archiveLastWriteTimeUtc;
            try
            {
                fileInfo = new FileInfo(archivePath);
                // A missing or unreachable file is not cached, so a later call tries again.
                if (!fileInfo.Exists)
                {
                    return null;
                }
            }
            catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException || exc is ArgumentException || exc is NotSupportedException)
            {
                return null;
            }
            archiveSize = fileInfo.Length;
            archiveLastWriteTimeUtc = fileInfo.LastWriteTimeUtc;

            lock (CacheLock)
            {
                for (var node = Cache.First; node is not null; node = node.Next)
                {
                    var entry = node.Value;
                    // Paths are matched ignoring case, so the same file named with other casing
                    // uses one cache entry.
                    if (0 != string.Compare(entry.ArchivePath, archivePath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // found - moved to the front (most recently used)
                    Cache.Remove(node);
                    // A node for a changed file has already been removed and is not added back, so
                    // only the fresh index below stays cached.
                    if ((entry.ArchiveSize != archiveSize) || (entry.ArchiveLastWriteTimeUtc != archiveLastWriteTimeUtc))
                    {
                        break; // the archive file changed - reload it below
                    }
                    Cache.AddFirst(node);
                    return entry;
                }
            }

            // not cached (or outdated): read the structure - outside of the lock, because this may take a while
            var index = new ArchiveIndex(archivePath, archiveSize, archiveLastWriteTimeUtc);
            index.Read();
            lock (CacheLock)
            {
                Cache.AddFirst(index);
                while (Cache.Count > CacheSize)
                {
                    Cache.RemoveLast(); // least recently used beyond the cache size
                }
            }
            return index;
        }

        /// <summary>
        /// reads the directory of an archive. With this the 'LastWriteTime' is that of the archive entry -
        /// this is hidden inside the ZIP container and not the Windows 'last write' time of the archive file itself.
        /// Corrupt archives, archives with explicit folder entries only or 'strange' paths (e. g. absolute paths)
        /// yield potentially incomplete results - folders, that are referenced by entries, are synthesized
        /// </summary>
        private void Read()
        {
            // The root folder always exists, even for an archive that cannot be read, so the
            // lookups above always find it.
            Folders[string.Empty] = new Dictionary<string, ArchiveFile>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var stream = new FileStream(ArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);

                foreach (var entry in zip.Entries)
                {
                    AddEntry(entry);
                }
            }
            catch (Exception exc) when (exc is InvalidDataException || exc is IOException || exc is UnauthorizedAccessException || exc is NotSupportedException || exc is ArgumentException)
            {
                // unreadable archive - folders of entries read so far remain available
            }
        }

        private void AddEntry(ZipArchiveEntry entry)
        {
            // Backslashes are read as separators, so entries written with Windows paths build the
            // same folder tree.
            string fullName = entry.FullName.Replace('\\', '/');
            bool isDirectoryEntry = fullName.EndsWith('/');

            var components = SplitPath(fullName);
            if ((components is null) || (components.Count == 0))
            {
                return;
            }

            var lastWriteTime = entry.LastWriteTime.LocalDateTime;
            // the entry itself is always located inside the last written folder
            string folderKey = string.Empty;
            // For a file entry the last component is the file itself, so only the components
            // before it are folders.
            int folderComponentCount = isDirectoryEntry ? components.Count : components.Count - 1;
            for (int i = 0; i < folderComponentCount; i++)
            {
                // explicit directory entries carry the directory's last write time
                bool isLastFolder = isDirectoryEntry && (i == folderComponentCount - 1);
                folderKey = AddFolder(folderKey, components[i], isLastFolder ? lastWriteTime : null);
            }

            if (isDirectoryEntry)
            {
                return;
            }

            var folder = Folders[folderKey];
            string name = components[components.Count - 1];
            // Names are compared ignoring case, so "A.txt" and "a.txt" in one folder also count as
            // duplicates.
            if (folder.ContainsKey(name))
            {
                return; // duplicate entries in archives exist - the first one wins
            }

            // Only the low byte of the external attributes is used, and only the archive,
            // read-only, hidden and system flags are kept.
            var attributes = (FileAttributes)(entry.ExternalAttributes & 0xFF & ((int)(FileAttributes.Archive | FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)));
            if (entry.IsEncrypted)
            {
                attributes |= FileAttributes.Encrypted;
            }
            // Windows expects Normal when no other attribute is set, so an empty set becomes
            // Normal.
            if ((int)attributes == 0)
            {
                attributes = FileAttributes.Normal;
            }

            folder[name] = new ArchiveFile
            {
                Name = name,
                EntryName = entry.FullName,
                LastWriteTime = lastWriteTime,
                CreationTime = lastWriteTime,
                Size = entry.Length,
                SizeOnDisk = entry.CompressedLength,
                FileAttributes = attributes
            };
        }

        /// <summary>
        /// creates a folder inside its parent folder (and an own content dictionary), returns the folder path
        /// </summary>
        private string AddFolder(string parentKey, string name, DateTime? lastWriteTime)
        {
            string folderKey = (parentKey.Length == 0) ? name : parentKey + "/" + name;

            // the parent folder always exists - every folder is registered on creation
            var parent = Folders[parentKey];
            // A file entry with the same name as a folder is replaced by the folder.
            if (parent.TryGetValue(name, out var folder) && folder.IsDirectory)
            {
                if (lastWriteTime.HasValue)
                {
                    // A folder made earlier from a file path has no time yet; the first explicit
                    // folder entry fills it in, and later ones never overwrite it.
                    if (folder.LastWriteTime == default)
                    {
                        folder.LastWriteTime = lastWriteTime.Value;
                        folder.CreationTime = lastWriteTime.Value;
                    }
                }
            }
            else
            {
                parent[name] = new ArchiveFile
                {
                    Name = name,
                    LastWriteTime = lastWriteTime ?? default,
                    CreationTime = lastWriteTime ?? default,
                    FileAttributes = FileAttributes.Directory
                };
            }

            if (!Folders.ContainsKey(folderKey))
            {
                Folders[folderKey] = new Dictionary<string, ArchiveFile>(StringComparer.OrdinalIgnoreCase);
            }
            return folderKey;
        }

        /// <summary>
        /// splits an archive entry path into its components, relative to the archive root.
        /// "." components are skipped - entries with ".." components or invalid characters are discarded
        /// </summary>
        private static List<string>? SplitPath(string fullName)
        {
            var result = new List<string>();
            foreach (string component in fullName.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (component == ".")
                {
                    continue;
                }
                // One bad component drops the whole entry, so no path can point outside the
                // archive root.
                if ((component == "..") || (component.IndexOfAny(InvalidNameChars) >= 0))
                {
                    return null;
                }
                result.Add(component);
            }
            return result;
        }
    }
}
