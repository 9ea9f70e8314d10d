using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.Shared.FileSystem.DiskImage;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    /// <summary>One file or folder of a volume inside a VHD/VHDX; times are in UTC.</summary>
    public sealed class VirtualDiskFileEntry
    {
        public string Name { get; init; } = string.Empty;
        public long Length { get; init; }
        public FileAttributes Attributes { get; init; }
        public DateTime CreationTimeUtc { get; init; }
        public DateTime LastWriteTimeUtc { get; init; }
        public bool IsDirectory => Attributes.HasFlag(FileAttributes.Directory);
    }
}

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// The NTFS file system of one volume inside a VHD/VHDX, read without the engine through the
    /// library's own reader. Entries are addressed by object IDs this class hands out per path;
    /// -1 is the volume root.
    /// </summary>
    public sealed class VhdImageFileSystem : ImageFileSystem
    {
        private const uint ErrorFileNotFound = 2;
        private const uint ErrorAccessDenied = 5;
        private const uint ErrorGenFailure = 31;

        private readonly object _sync = new();
        private readonly VirtualDiskHandler _handler;
        private readonly VirtualFileSystem _fileSystem;
        private readonly Dictionary<long, string> _pathsById = new();
        private readonly Dictionary<string, long> _idsByPath = new(StringComparer.OrdinalIgnoreCase);
        private long _nextId;
        private bool _disposed;

        private VhdImageFileSystem(VirtualDiskHandler handler, VirtualFileSystem fileSystem)
        {
            _handler = handler;
            _fileSystem = fileSystem;
        }

        /// <summary>Message of the last failed <see cref="ExtractFile"/>, or null.</summary>
        public string? LastError { get; private set; }

        /// <summary>
        /// Opens the file system of the volume <paramref name="volumeIdentity"/> (the volume ID the
        /// image reports) of the virtual disk <paramref name="imagePath"/>; null when the volume does not
        /// exist or holds no readable NTFS.
        /// </summary>
        public static VhdImageFileSystem? Open(string imagePath, string volumeIdentity)
        {
            var handler = new VirtualDiskHandler();
            try
            {
                handler.Open(imagePath, FileAccess.Read);
                var volume = handler.GetVolumeManager().GetLogicalVolumes().FirstOrDefault(v => v.Identity == volumeIdentity);
                var detected = volume is null ? null : FileSystemManager.DetectFileSystems(volume);
                if (detected is { Count: > 0 })
                {
                    return new VhdImageFileSystem(handler, detected[0].Open(volume!));
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                Lib.Base.Logging.Internals.Log?.Debug($"{nameof(VhdImageFileSystem)}: volume {volumeIdentity} of {imagePath} cannot be read: {ex.Message}");
            }

            handler.Dispose();
            return null;
        }

        /// <summary>The folders and files directly inside the folder <paramref name="parentObjectID"/>.</summary>
        public IReadOnlyList<(long ObjectID, VirtualDiskFileEntry Entry)> GetDirectoryEntries(long parentObjectID)
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                string folder = PathOf(parentObjectID) ?? throw new DirectoryNotFoundException($"Unknown object {parentObjectID}.");

                var result = new List<(long, VirtualDiskFileEntry)>();
                foreach (string path in _fileSystem.GetDirectories(folder).Concat(_fileSystem.GetFiles(folder)))
                {
                    var details = _fileSystem.GetFileInfo(path);
                    result.Add((IdOf(path), new VirtualDiskFileEntry
                    {
                        Name = Path.GetFileName(path),
                        Length = details.Length,
                        Attributes = details.Attributes,
                        CreationTimeUtc = details.CreationTimeUtc,
                        LastWriteTimeUtc = details.LastWriteTimeUtc
                    }));
                }

                return result;
            }
        }

        /// <summary>
        /// Copies the file <paramref name="objectId"/> into the folder <paramref name="destination"/>
        /// under its own name. Returns 0, or a Win32 error code with <see cref="LastError"/> set.
        /// </summary>
        public override uint ExtractFile(long objectId, string destination)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return Fail(ErrorInvalidHandle, "The virtual disk is closed.");
                }

                string? path = PathOf(objectId);
                if (path is null || objectId == -1)
                {
                    return Fail(ErrorFileNotFound, $"Object {objectId} is no file of this volume.");
                }

                string target = Path.Combine(destination, Path.GetFileName(path));
                try
                {
                    using (var source = _fileSystem.OpenFile(path, FileMode.Open, FileAccess.Read))
                    using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        source.CopyTo(output);
                    }

                    LastError = null;
                    return 0;
                }
                catch (UnauthorizedAccessException ex)
                {
                    return Fail(ErrorAccessDenied, ex.Message);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException)
                {
                    return Fail(ErrorGenFailure, ex.Message);
                }
            }
        }

        public override void Dispose()
        {
            lock (_sync)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    _fileSystem.Dispose();
                    _handler.Dispose();
                }
            }

            base.Dispose();
        }

        private uint Fail(uint code, string message)
        {
            LastError = message;
            return code;
        }

        private string? PathOf(long objectId)
            => objectId == -1 ? "\\" : _pathsById.TryGetValue(objectId, out string? path) ? path : null;

        private long IdOf(string path)
        {
            if (!_idsByPath.TryGetValue(path, out long id))
            {
                id = _nextId++;
                _idsByPath[path] = id;
                _pathsById[id] = path;
            }

            return id;
        }
    }
}
