using System.Collections.Concurrent;

using MelsaRa.Shared.FileSystem.DiskImage;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// The "exclusions only" estimate of saved space: size per drive-letter volume,
/// each volume counted once and capped at its used space.
/// </summary>
public static class KnownExclusionsEstimate
{
    /// <summary>
    /// One source volume the exclusions apply to, with its used space as the
    /// per-volume cap -- an exclusion can never account for more than used.
    /// </summary>
    public readonly record struct SourceVolume(string Name, ulong UsedBytes);

    /// <summary>
    /// One already-known backup file: its full path and size.
    /// </summary>
    public readonly record struct KnownFile(string Path, ulong Size);

    /// <summary>
    /// The summed savings over all volumes. Each path is counted at most once per volume.
    /// </summary>
    public static ulong Estimate(IEnumerable<SourceVolume> volumes,
        IReadOnlyCollection<string> exclusionEntries,
        IReadOnlyCollection<KnownFile> knownBackups,
        Func<string, ulong?> fileSize)
    {
        ulong total = 0;
        // Duplicate volume names differ only in case collapse to the first, so one volume is never
        // capped and added twice.
        foreach (SourceVolume volume in volumes.DistinctBy(v => v.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Only "X:" names pass; mount-point or GUID-named volumes add nothing, since rule
            // matching needs a drive letter.
            if (!IsDriveLetter(volume.Name))
            {
                continue;
            }
            ImageExclusionRules rules = new ImageExclusionRules(exclusionEntries, volume.Name[0]);
            // No rule applies to this volume, so it saves nothing; this also skips the
            // known-backup and single-file scans.
            if (rules.IsEmpty)
            {
                continue;
            }
            string prefix = volume.Name + "\\";
            // Shared by both passes, so a known backup that is also named by a single-file entry
            // is counted once, at its known size.
            HashSet<string> countedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ulong saved = 0;
            // 1. Known backups on this volume that the rules exclude.
            foreach (KnownFile backup in knownBackups)
            {
                // Order matters: the path is marked counted before the rule check, so a known
                // backup on the volume that the rules keep still blocks step 2 from counting that
                // same path. Substring(2) drops "C:" and leaves the "\..." form the rules match.
                if (backup.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && countedPaths.Add(backup.Path)
                    && rules.IsExcluded(backup.Path.Substring(2), false, false))
                {
                    saved += backup.Size;
                }
            }
            // 2. A single-file entry nothing in the backup set stores still
            //    takes its size out of the backup when the file is on disk.
            foreach (string entry in exclusionEntries)
            {
                string? file = SingleFileOnVolume(entry, volume.Name[0]);
                if (file != null)
                {
                    string fullPath = volume.Name + file;
                    if (countedPaths.Add(fullPath)
                        && rules.IsExcluded(file, false, false))
                    {
                        // A file that is missing or unreadable adds 0 rather than failing the
                        // estimate.
                        saved += fileSize(fullPath) ?? 0;
                    }
                }
            }
            // Capped per volume, so overlapping rules can never report more than the used space,
            // e.g. 80 GB saved on a 50 GB-used volume adds 50 GB.
            total += Math.Min(saved, volume.UsedBytes);
        }
        return total;
    }

    /// <summary>
    /// An exclusion entry that names exactly one file on the volume, as its
    /// path on the volume with a leading '\' -- null for a directory,
    /// wildcard or another volume's path.
    /// </summary>
    internal static string? SingleFileOnVolume(string entry, char driveLetter)
    {
        // The wildcard and trailing-slash checks run on the untrimmed entry, so "dir\ " with a
        // trailing space is not caught here.
        if (string.IsNullOrWhiteSpace(entry) || entry.Contains('*') || entry.Contains('?')
            || entry.EndsWith('\\'))
        {
            return null; // a trailing backslash names a directory only
        }
        string trimmed = entry.Trim();
        // An entry with a drive letter must match this volume; one without is taken to apply to
        // every volume.
        if (trimmed.Length >= 2 && trimmed[1] == ':' && char.IsLetter(trimmed[0]))
        {
            if (char.ToUpperInvariant(trimmed[0]) != char.ToUpperInvariant(driveLetter))
            {
                return null;
            }
            trimmed = trimmed.Substring(2);
        }
        if (!trimmed.StartsWith('\\'))
        {
            // Normalises "a.txt" to "\a.txt" so it joins with "C:" as "C:\a.txt".
            trimmed = "\\" + trimmed;
        }
        // A bare "\" or "C:" names the root, not a file.
        return trimmed.Length > 1 ? trimmed : null;
    }

    /// <summary>How long a looked-up file size stays cached.</summary>
    private static readonly TimeSpan FileSizeTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Keyed case-insensitively, like Windows paths; entries are overwritten after the TTL, never
    /// removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (ulong? Size, DateTime At)> _fileSizes =
        new ConcurrentDictionary<string, (ulong? Size, DateTime At)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The file size, read once and cached briefly -- a not-found
    /// caches as null so the estimate re-reads after the short window.
    /// </summary>
    public static ulong? CachedFileSize(string path)
    {
        DateTime now = DateTime.UtcNow;
        // A stale entry falls through and is re-read and overwritten below.
        if (_fileSizes.TryGetValue(path, out (ulong? Size, DateTime At) entry) && now - entry.At < FileSizeTtl)
        {
            return entry.Size;
        }
        ulong? size;
        try
        {
            FileInfo info = new FileInfo(path);
            size = info.Exists ? (ulong?)info.Length : null;
        }
        catch
        {
            // Access or path errors are cached as not found for the same window.
            size = null;
        }
        _fileSizes[path] = (size, now);
        return size;
    }

    private static bool IsDriveLetter(string name)
    {
        return name != null && name.Length == 2 && name[1] == ':' && char.IsLetter(name[0]);
    }
}
