using MelsaRa.DiskImage.Contracts.DTOs;
using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Service.Security;
using MelsaRa.DiskImage.Service.Settings;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Keeps the second backup copy's chains complete. It finds the earlier versions that an incremental image builds on but that the copy does not hold, and it
/// removes old versions from the copy. The copy can be a local or network folder, or an S3 or WebDAV store.
/// </summary>
public sealed class SecondCopyMirror : ISecondCopyMirror
{
    private readonly SecurityValidator _securityValidator;
    private readonly ServiceCredentialManager _credentialManager;
    private readonly ILogger<SecondCopyMirror> _logger;
    /// <summary>
    /// Settable so the header read can be replaced; every path that decides whether a backup is
    /// incremental reads through this delegate.
    /// </summary>
    public static Func<string, ImageHeaderReader.ImageHeader?> ReadHeader { get; set; } = ImageHeaderReader.TryReadHeader;

    public SecondCopyMirror(
        SecurityValidator securityValidator,
        ServiceCredentialManager credentialManager,
        ILogger<SecondCopyMirror> logger,
        IRemoteStoreFactory? remoteStores = null)
    {
        _securityValidator = securityValidator;
        _credentialManager = credentialManager;
        _logger = logger;
        _remoteStores = remoteStores;
    }

    /// <summary>
    /// Whether the copy folder can be seen. <see cref="Exists"/> lets the chain be checked against it. <see cref="NotCreatedYet"/> is not a failure to reach it:
    /// the drive is there but the folder is not, so the copy is empty and every earlier version is missing. For <see cref="Unreachable"/>, nothing is assumed.
    /// </summary>
    private enum CopyFolderState
    {
        Exists,
        NotCreatedYet,
        Unreachable
    }

    /// <summary>
    /// The earlier versions that a new incremental image builds on and that the copy does not hold. They are returned as paths in the primary folder, ordered by
    /// last write time.
    /// </summary>
    public IReadOnlyList<string> MissingAncestors(string newBackupPath, string copyDestination, RemoteDestinationDto? remote = null)
    {
        if (remote is not null)
            return MissingAncestorsInCloud(newBackupPath, remote);
        var primaryFolder = Path.GetDirectoryName(newBackupPath);
        if (string.IsNullOrEmpty(primaryFolder))
            return Array.Empty<string>();
        // Only an incremental image has earlier versions it builds on, so a full image or an
        // unreadable header needs nothing from the copy.
        var header = ReadHeader(newBackupPath);
        if (header is null || !header.IsIncremental)
            return Array.Empty<string>();

        string copyFolder;
        // The probe runs only after the header check, so a full image never needs the destination
        // to be reachable or connected.
        switch (ProbeCopyFolder(copyDestination, out copyFolder))
        {
            case CopyFolderState.Exists:
                return AncestorsNotIn(newBackupPath, primaryFolder,
                    name => File.Exists(Path.Combine(copyFolder, name)));
            case CopyFolderState.NotCreatedYet:
                _logger.LogInformation("Second copy: '{Folder}' does not exist yet; every earlier version '{Backup}' builds on is missing there", copyFolder, newBackupPath);
                // The folder is absent while its drive is there, so nothing can be in the copy and
                // every parent found in the primary folder is reported.
                return AncestorsNotIn(newBackupPath, primaryFolder, _ => false);
            default:
                // An unreachable destination throws instead of returning an empty list, because
                // empty would read as a complete chain.
                throw new SecondCopyUnreachableException(
                    "The second copy's destination '" + copyDestination
                    + "' cannot be reached, so it is not known which earlier versions it is missing.");
        }
    }

    /// <summary>
    /// The cloud form of <see cref="MissingAncestors"/>. The store is opened once and its root is listed once. The chain is then checked against those names.
    /// </summary>
    private IReadOnlyList<string> MissingAncestorsInCloud(string newBackupPath, RemoteDestinationDto remote)
    {
        var primaryFolder = Path.GetDirectoryName(newBackupPath);
        if (string.IsNullOrEmpty(primaryFolder))
            return Array.Empty<string>();
        var header = ReadHeader(newBackupPath);
        if (header is null || !header.IsIncremental)
            return Array.Empty<string>();

        // The store is disposed as soon as the names have been read.
        Dictionary<string, string> inCopy;
        try
        {
            using var store = OpenRemote(remote);
            inCopy = NamesInCloud(store);
        }
        catch (Exception ex) when (!DestinationMonitor.IsLasting(ex))
        {
            // Not knowing which earlier versions an incremental is missing is not the same as the chain being complete.
            throw new SecondCopyUnreachableException(
                "The second copy's destination '" + remote.ToDisplayLocation()
                + "' cannot be reached, so it is not known which earlier versions it is missing.", ex);
        }
        // The lookup is case-insensitive, so a parent named "Full.img" counts as present when the
        // store holds "full.img".
        return AncestorsNotIn(newBackupPath, primaryFolder, inCopy.ContainsKey);
    }

    /// <summary>
    /// Every file at the store's root. The key is matched without regard to case, and the value is the name as it is stored.
    /// </summary>
    private static Dictionary<string, string> NamesInCloud(IFileStore store)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only the root is listed, without recursion, so a version kept in a subfolder of the
        // store counts as missing.
        foreach (var entry in store.Enumerate(string.Empty, false))
        {
            if (!entry.IsDirectory)
                names.TryAdd(entry.RelativePath, entry.RelativePath);
        }
        return names;
    }

    /// <summary>
    /// The parents of the image that are in the primary folder but for which <paramref name="inCopy"/> says the copy does not hold them.
    /// </summary>
    private IReadOnlyList<string> AncestorsNotIn(string newBackupPath, string primaryFolder, Func<string, bool> inCopy)
    {
        // The header is read again here, so a replaced ReadHeader may be called twice for one
        // backup.
        var header = ReadHeader(newBackupPath);
        if (header is null || !header.IsIncremental)
            return Array.Empty<string>();

        var missing = new List<string>();
        foreach (var parent in header.Parents)
        {
            // Only the file name of each parent path is used, because the chain is looked up in
            // the primary folder and the copy, not where the parent was first written.
            var name = Path.GetFileName(parent);
            if (string.IsNullOrEmpty(name))
                continue;
            var path = Path.Combine(primaryFolder, name);
            // A parent that the primary folder also lacks cannot be copied, so it is logged and
            // left out instead of being reported as missing.
            if (!File.Exists(path))
            {
                _logger.LogWarning("Second copy: '{Name}', which '{Backup}' builds on, is not in the primary folder",
                    name, newBackupPath);
                continue;
            }
            // A parent listed twice in the header is returned once, compared without regard to
            // case.
            if (!missing.Contains(path, StringComparer.OrdinalIgnoreCase) && !inCopy(name))
                missing.Add(path);
        }
        // Oldest first, so the copy receives versions in the order they were written; a file whose
        // time cannot be read goes to the front.
        return missing.OrderBy(SafeWriteTimeUtc).ToList();
    }

    /// <summary>
    /// Returns bare file names, not paths. A name the local copy does not hold is in neither list,
    /// but an unreachable destination puts every given name, unchanged, into Failed.
    /// </summary>
    public (IReadOnlyList<string> Deleted, IReadOnlyList<string> Failed) DeleteFromCopy(string copyDestination, IReadOnlyList<string> fileNames, RemoteDestinationDto? remote = null)
    {
        if (remote is not null)
            return DeleteFromCloud(remote, fileNames);
        var deleted = new List<string>();
        var failed = new List<string>();
        var copyFolder = ResolveCopyFolder(copyDestination);
        if (copyFolder is null)
        {
            // When the folder cannot be resolved, every name is failed as given, including any
            // that would later be skipped for having no file name.
            failed.AddRange(fileNames);
            return (deleted, failed);
        }
        foreach (var fileName in fileNames)
        {
            var name = Path.GetFileName(fileName);
            if (string.IsNullOrEmpty(name))
                continue;
            var path = Path.Combine(copyFolder, name);
            try
            {
                // A file already gone counts neither as deleted nor as failed.
                if (!File.Exists(path))
                    continue;
                File.Delete(path);
                // Checked again after the delete, so a file that still exists is reported as
                // failed even though no exception was raised.
                if (File.Exists(path))
                    failed.Add(name);
                else
                    deleted.Add(name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Second copy: could not remove '{Path}'", path);
                failed.Add(name);
            }
        }
        return (deleted, failed);
    }

    /// <summary>
    /// The cloud form of <see cref="DeleteFromCopy"/>. The store is opened once and its root is listed once. Each name that it holds is then deleted by the key
    /// it is stored under.
    /// </summary>
    private (IReadOnlyList<string> Deleted, IReadOnlyList<string> Failed) DeleteFromCloud(
        RemoteDestinationDto remote, IReadOnlyList<string> fileNames)
    {
        var deleted = new List<string>();
        var failed = new List<string>();
        IChecksummedFileStore store;
        Dictionary<string, string> inCopy;
        try
        {
            // The store is disposed here only when listing fails; once listing succeeds, the using
            // declaration further down takes over.
            store = OpenRemote(remote);
            try
            {
                inCopy = NamesInCloud(store);
            }
            catch
            {
                store.Dispose();
                throw;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Second copy: could not reach '{Destination}' to remove old versions", remote.ToDisplayLocation());
            // Unlike the local path, names without a file-name part are dropped here instead of
            // being reported as failed.
            foreach (var fileName in fileNames)
            {
                var name = Path.GetFileName(fileName);
                if (!string.IsNullOrEmpty(name))
                    failed.Add(name);
            }
            return (deleted, failed);
        }
        using var _ = store;
        foreach (var fileName in fileNames)
        {
            var name = Path.GetFileName(fileName);
            // Names the store does not hold are skipped, so they appear in neither list, as in the
            // local form.
            if (string.IsNullOrEmpty(name) || !inCopy.TryGetValue(name, out var key))
                continue;
            try
            {
                // Deletes by the key as stored, since the requested name may differ in case.
                store.DeleteFile(key);
                deleted.Add(name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Second copy: could not remove '{Name}' from '{Destination}'",
                    name, remote.ToDisplayLocation());
                failed.Add(name);
            }
        }
        return (deleted, failed);
    }

    /// <summary>
    /// Opens the remote store through the injected factory. When the service was built without a factory, this throws and names the missing part.
    /// </summary>
    private IChecksummedFileStore OpenRemote(RemoteDestinationDto remote)
        => (_remoteStores
            ?? throw new InvalidOperationException("This service cannot reach S3 or WebDAV destinations."))
            .Open(remote);

    /// <summary>
    /// Null when the service was built without a factory; then only local and network destinations
    /// work.
    /// </summary>
    private readonly IRemoteStoreFactory? _remoteStores;

    /// <summary>
    /// The copy's folder when it exists, otherwise null.
    /// </summary>
    private string? ResolveCopyFolder(string copyDestination)
        => ProbeCopyFolder(copyDestination, out var folder) == CopyFolderState.Exists ? folder : null;

    /// <summary>
    /// Tells three cases apart: a reachable folder, a copy whose folder has not been created yet while its drive is there, and a destination that cannot be
    /// reached at all.
    /// </summary>
    private CopyFolderState ProbeCopyFolder(string copyDestination, out string folder)
    {
        // Set before validation so the out value still holds the input when the destination is
        // unreachable.
        folder = copyDestination;
        var resolved = _securityValidator.ValidateDestinationPath(copyDestination, out var kind);
        if (resolved is null)
        {
            _logger.LogWarning("Second copy: the destination '{Destination}' is not available to the background service", copyDestination);
            return CopyFolderState.Unreachable;
        }
        // A network path counts as reachable only after connecting with the stored credentials
        // succeeds.
        if (kind == SecurityValidator.DestinationKind.Unc && !_credentialManager.ConnectWithStoredCredentials(resolved))
        {
            _logger.LogWarning("Second copy: could not connect to '{Destination}'", resolved);
            return CopyFolderState.Unreachable;
        }

        folder = resolved;
        if (Directory.Exists(folder))
            return CopyFolderState.Exists;

        // An existing root with a missing folder means the copy is not created yet; a missing
        // root, such as an absent drive or share, is unreachable.
        var root = Path.GetPathRoot(folder);
        if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
            return CopyFolderState.NotCreatedYet;

        _logger.LogWarning("Second copy: '{Folder}' cannot be reached", folder);
        return CopyFolderState.Unreachable;
    }

    /// <summary>
    /// The sort key for the missing versions. A file whose time cannot be read sorts first.
    /// </summary>
    private static DateTime SafeWriteTimeUtc(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }
}

/// <summary>
/// Thrown when the second copy's destination cannot be reached, so it is not known which earlier versions the copy is missing.
/// </summary>
public sealed class SecondCopyUnreachableException : IOException
{
    public SecondCopyUnreachableException(string message)
        : base(message)
    {
    }

    public SecondCopyUnreachableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
