using System.IO.Compression;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// an enumerator for the items inside an archive file (ZIP container), with checked exceptions
    /// </summary>
    public class ArchiveFiles(AbstractObject parent) : IDisposable
    {
        private readonly AbstractObject Parent = parent;
        private Stack<ArchiveFile>? ArchiveFileList = null;

        public static bool IsArchiveFileName(string? name)
            => (name is not null) && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True for a folder inside an archive or for a plain file whose name ends in ".zip".
        /// </summary>
        public static bool IsArchiveAnchor(AbstractObject? anchor)
        {
            if (anchor is null)
            {
                return false;
            }
            if (anchor.IsArchive)
            {
                return anchor.IsFolder; // the entry is a sub folder of the archive structure
            }
            return anchor.IsFile
                && anchor.AbstractType == AbstractType.Native
                && IsArchiveFileName(anchor.Name);
        }

        /// <summary>
        /// all files of the given archive - as path (relative to the archive root) and entry data
        /// </summary>
        public static IReadOnlyList<(string Path, ArchiveFile Entry)> ReadAllEntries(string archivePath)
        {
            return ArchiveIndex.ReadAll(archivePath);
        }

        /// <summary>
        /// resolves the physical archive and the location inside the archive of a parent object.
        /// 'folderInArchive' is the path relative to the archive root ("" for the root folder itself)
        /// </summary>
        public static bool TryGetLocation(AbstractObject anchor, out string archivePath, out string folderInArchive)
        {
            archivePath = string.Empty;
            folderInArchive = string.Empty;

            return IsArchiveAnchor(anchor)
                && TryWalkToArchive(anchor, out archivePath, out folderInArchive);
        }

        /// <summary>
        /// resolves the physical archive and the path of an entry inside its archive.
        /// 'pathInArchive' is the full entry path ("folder/file.txt"), "" if the object is the archive itself
        /// </summary>
        public static bool TryGetEntryLocation(AbstractObject entry, out string archivePath, out string pathInArchive)
        {
            archivePath = string.Empty;
            pathInArchive = string.Empty;

            return (entry is not null)
                && entry.IsArchive
                && TryWalkToArchive(entry, out archivePath, out pathInArchive);
        }

        /// <summary>
        /// Climbs the parents while they lie inside the archive; the first parent outside it is the
        /// archive file. For "a.zip" › "docs" › "x.txt" this gives "docs/x.txt".
        /// </summary>
        private static bool TryWalkToArchive(AbstractObject start, out string archivePath, out string pathInArchive)
        {
            archivePath = string.Empty;
            pathInArchive = string.Empty;

            var names = new List<string>();
            AbstractObject? current = start;
            while ((current is not null) && current.IsArchive)
            {
                names.Add(current.Name);
                current = current.Parent;
            }
            // 'current' is the physical container file the archive is stored in
            if (current is null)
            {
                return false;
            }
            // Names were gathered from the leaf upwards, so they are reversed into root-to-leaf
            // order.
            names.Reverse();

            archivePath = current.FullPath;
            pathInArchive = string.Join("/", names);
            return true;
        }

        /// <summary>
        /// extracts a single file entry from its archive into the given target file.
        /// The target must not exist yet. Throws <see cref="IOException"/> if the
        /// entry cannot be extracted (e.g. it is encrypted) - any written target
        /// file is deleted again in that case
        /// </summary>
        public static void ExtractFile(AbstractObject entry, string targetFilePath, CancellationToken cancellationToken = default)
        {
            // The entry is looked up in the cached index first, so a missing or encrypted entry
            // fails before the archive is opened again.
            if (!entry.IsFile || !TryGetEntryLocation(entry, out string archivePath, out string pathInArchive))
            {
                throw new ArgumentException("Not a file inside an archive", nameof(entry));
            }

            var archiveFile = ArchiveIndex.FindEntry(archivePath, pathInArchive);
            // A missing, folder or synthesized entry has nothing to extract, so it is reported as
            // not found.
            if (archiveFile is null || archiveFile.IsDirectory || (archiveFile.EntryName.Length == 0))
            {
                throw new FileNotFoundException(null, entry.FullPath);
            }
            if (archiveFile.FileAttributes.HasFlag(FileAttributes.Encrypted))
            {
                throw new ArchiveEntryEncryptedException(entry.FullPath);
            }

            bool targetCreated = false;
            try
            {
                // The share flags let other processes keep writing, renaming or deleting the
                // archive while it is read.
                using var archiveStream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using var zip = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: false);

                // Looked up with the stored raw name, because the index keys use normalized
                // separators and casing.
                var zipEntry = zip.GetEntry(archiveFile.EntryName)
                    ?? throw new FileNotFoundException(null, entry.FullPath);

                using (Stream entryStream = zipEntry.Open())
                using (var targetStream = new FileStream(targetFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    targetCreated = true;

                    // Copied block by block so cancellation is checked between blocks; the partial
                    // file is deleted on cancel as well.
                    var buffer = new byte[81920];
                    int bytesRead;
                    while ((bytesRead = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        targetStream.Write(buffer, 0, bytesRead);
                    }
                }

                // give the extracted file the same time stamp as the archive entry
                File.SetLastWriteTime(targetFilePath, archiveFile.LastWriteTime);
            }
            catch (Exception exc)
            {
                if (targetCreated)
                {
                    try
                    {
                        File.Delete(targetFilePath);
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }
                // Corrupt compressed data is turned into an IOException, so callers need to catch
                // only IOException.
                if (exc is InvalidDataException)
                {
                    throw new IOException(exc.Message, exc);
                }
                throw;
            }
        }

        // enumerator - returns the next entry of the folder, null when there are no more
        public ArchiveFile? Find()
        {
            if (ArchiveFileList is null)
            {
                if (TryGetLocation(Parent, out string archivePath, out string folderInArchive))
                {
                    ArchiveFileList = new Stack<ArchiveFile>(ArchiveIndex.ReadFolder(archivePath, folderInArchive));
                }
                else
                {
                    ArchiveFileList = new Stack<ArchiveFile>();
                }
            }
            return (ArchiveFileList.Count > 0) ? ArchiveFileList.Pop() : null;
        }

        #region IDisposable Members

        public void Dispose()
        {
            ArchiveFileList = null;
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
