using System.Text.Json;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

/// <summary>One attachment made by <see cref="VirtualDiskMounter.Mount"/>.</summary>
public sealed class MountedVirtualDiskEntry
{
    /// <summary>Full path of the mounted container.</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>\\.\PhysicalDriveN path of the attached disk.</summary>
    public string PhysicalPath { get; set; } = string.Empty;

    /// <summary>The overlay differencing disk the mount went through, or null.</summary>
    public string? OverlayPath { get; set; }

    /// <summary>True for a read-only mount.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>When the mount was made (UTC).</summary>
    public DateTime MountedAtUtc { get; set; }

    /// <summary>Virtual size of the container in bytes, 0 when unknown.</summary>
    public ulong SizeBytes { get; set; }

    /// <summary>The file that is actually attached: the overlay when one was used, else the container.</summary>
    public string AttachedFilePath => string.IsNullOrEmpty(OverlayPath) ? FilePath : OverlayPath;
}

/// <summary>
/// Mounts made by this program, kept in a JSON file under <see cref="AppDataFolderProvider"/> so that a
/// later session can still list and unmount them (the attachments outlive the process).
/// </summary>
public sealed class MountedVirtualDiskRegistry
{
    private const string FileName = "MountedVirtualDisks.json";

    private static readonly Lazy<MountedVirtualDiskRegistry> _default =
        new(() => new MountedVirtualDiskRegistry(() => Path.Combine(AppDataFolderProvider(), FileName)));

    private readonly object _sync = new();
    private readonly Func<string> _filePathProvider;
    private readonly Func<string, string?> _attachedPathResolver;

    /// <summary>Folder the registry file of <see cref="Default"/> lives in.</summary>
    public static Func<string> AppDataFolderProvider { get; set; } = () =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaRa");

    /// <summary>The registry of this process.</summary>
    public static MountedVirtualDiskRegistry Default => _default.Value;

    /// <summary>Creates a registry stored at the path <paramref name="filePathProvider"/> returns.</summary>
    /// <param name="attachedPathResolver">Tells whether a file is still attached; null uses the Win32 backend.</param>
    public MountedVirtualDiskRegistry(Func<string> filePathProvider, Func<string, string?>? attachedPathResolver = null)
    {
        _filePathProvider = filePathProvider ?? throw new ArgumentNullException(nameof(filePathProvider));
        _attachedPathResolver = attachedPathResolver ?? new Win32VirtualDiskProvider().TryGetAttachedPhysicalPath;
    }

    /// <summary>Records an attachment.</summary>
    public void Add(MountedVirtualDiskEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_sync)
        {
            List<MountedVirtualDiskEntry> entries = Load();
            entries.Add(entry);
            Save(entries);
        }
    }

    /// <summary>All entries for the container <paramref name="filePath"/>.</summary>
    public IReadOnlyList<MountedVirtualDiskEntry> FindAll(string filePath)
    {
        lock (_sync)
        {
            return Load().Where(e => SamePath(e.FilePath, filePath)).ToList();
        }
    }

    /// <summary>Removes every entry for the container <paramref name="filePath"/>.</summary>
    public void Remove(string filePath) => RemoveWhere(e => SamePath(e.FilePath, filePath));

    /// <summary>Removes the entries whose attached file (container or overlay) is <paramref name="attachedFilePath"/>.</summary>
    public void RemoveAttached(string attachedFilePath) => RemoveWhere(e => SamePath(e.AttachedFilePath, attachedFilePath));

    /// <summary>
    /// Drops the entries whose attachment is gone and returns the rest. An entry whose state cannot be
    /// queried is kept.
    /// </summary>
    public IReadOnlyList<MountedVirtualDiskEntry> Refresh()
    {
        lock (_sync)
        {
            List<MountedVirtualDiskEntry> entries = Load();
            List<MountedVirtualDiskEntry> live = entries.Where(IsStillAttached).ToList();
            if (live.Count != entries.Count)
                Save(live);
            return live;
        }
    }

    /// <summary>Deletes the overlay file of <paramref name="entry"/>, if any; failures are logged.</summary>
    public static void DeleteOverlay(MountedVirtualDiskEntry entry)
    {
        if (string.IsNullOrEmpty(entry?.OverlayPath))
            return;

        try
        {
            File.Delete(entry.OverlayPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            VirtualDiskLog.Warning($"MountedVirtualDiskRegistry: overlay '{entry.OverlayPath}' of '{entry.FilePath}' cannot be deleted: {ex.Message}");
        }
    }

    private bool IsStillAttached(MountedVirtualDiskEntry entry)
    {
        try
        {
            return _attachedPathResolver(entry.AttachedFilePath) is not null;
        }
        catch (Exception ex)
        {
            VirtualDiskLog.Debug($"MountedVirtualDiskRegistry: attach state of '{entry.AttachedFilePath}' unknown: {ex.Message}");
            return true;
        }
    }

    private void RemoveWhere(Func<MountedVirtualDiskEntry, bool> match)
    {
        lock (_sync)
        {
            List<MountedVirtualDiskEntry> entries = Load();
            if (entries.RemoveAll(e => match(e)) > 0)
                Save(entries);
        }
    }

    private List<MountedVirtualDiskEntry> Load()
    {
        string path = _filePathProvider();
        try
        {
            if (!File.Exists(path))
                return new List<MountedVirtualDiskEntry>();
            return JsonSerializer.Deserialize<List<MountedVirtualDiskEntry>>(File.ReadAllText(path)) ?? new List<MountedVirtualDiskEntry>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            VirtualDiskLog.Warning($"MountedVirtualDiskRegistry: '{path}' cannot be read: {ex.Message}");
            return new List<MountedVirtualDiskEntry>();
        }
    }

    private void Save(List<MountedVirtualDiskEntry> entries)
    {
        string path = _filePathProvider();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(entries));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            VirtualDiskLog.Warning($"MountedVirtualDiskRegistry: '{path}' cannot be written: {ex.Message}");
        }
    }

    private static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
