using System.Text.Json;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// The state of each unfinished upload to a network destination, kept in a JSON file, so an
/// upload that was cut off can continue when that file is sent again.
/// </summary>
public sealed class CloudUploadResumeStore
{
    /// <summary>How long an upload may stay unfinished before neither this store nor the cleanup
    /// in CloudTransferExecutor still expects it back.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

    private readonly ILogger<CloudUploadResumeStore> _logger;
    private readonly string _path;
    private readonly Dictionary<string, Entry> _entries;
    private readonly object _lock = new object();

    public CloudUploadResumeStore(ILogger<CloudUploadResumeStore> logger, string? path = null)
    {
        _logger = logger;
        _path = path ?? Path.Combine(ServiceIdentity.DataDirectory, "cloud-uploads.json");
        _entries = Load();
    }

    /// <summary>The state recorded for the target and name from this source path, or null when
    /// there is nothing worth continuing: no earlier run, another source, or a run older than
    /// MaxAge.</summary>
    public ResumableUploadState? Get(string target, string name, string sourcePath)
    {
        lock (_lock)
        {
            // A state recorded for a different source path is ignored, so a different file
            // uploaded under the same name starts over instead of continuing someone else's
            // upload.
            return _entries.TryGetValue(KeyOf(target, name), out Entry? entry)
                && string.Equals(entry.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase)
                && DateTime.UtcNow - entry.State.StartedUtc < MaxAge
                ? entry.State : null;
        }
    }

    /// <summary>Records the state and writes the file; a null state forgets the entry.</summary>
    public void Save(string target, string name, string sourcePath, ResumableUploadState? state)
    {
        lock (_lock)
        {
            string key = KeyOf(target, name);
            if (state == null)
            {
                // Forgetting a key that is not present skips the file write.
                if (!_entries.Remove(key))
                    return;
            }
            else
            {
                _entries[key] = new Entry { SourcePath = sourcePath, State = state };
            }
            Persist();
        }
    }

    /// <summary>
    /// A trailing slash is trimmed so that "x/" and "x" give the same key; for example
    /// "dav/backups/" with "a.img" gives "dav/backups/a.img".
    /// </summary>
    private static string KeyOf(string target, string name)
        => target.TrimEnd('/') + "/" + name;

    private Dictionary<string, Entry> Load()
    {
        // Keys are compared without regard to case, matching the case-insensitive checks made
        // elsewhere in this class.
        Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_path))
            {
                Dictionary<string, Entry>? stored = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path), JsonOptions);
                if (stored != null)
                    foreach ((string key, Entry entry) in stored)
                        if (entry.State != null && DateTime.UtcNow - entry.State.StartedUtc < MaxAge)
                            entries[key] = entry;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The unfinished uploads in {Path} could not be read; they start over", _path);
        }
        return entries;
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_entries, JsonOptions));
            // The file is written to a temporary file and then moved over the original, so a crash
            // part way through leaves the old file whole rather than a truncated one.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The unfinished uploads could not be written to {Path}; an interrupted upload would start over", _path);
        }
    }

    private sealed class Entry
    {
        public string SourcePath { get; set; } = string.Empty;
        public ResumableUploadState State { get; set; } = new ResumableUploadState();
    }
}
