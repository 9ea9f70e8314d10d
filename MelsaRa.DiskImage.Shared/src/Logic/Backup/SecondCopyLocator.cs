using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Where a secondary copy lives (a local or network folder, or a cloud store) and which versions of a backup set it holds.
/// </summary>
public static class SecondCopyLocator
{
    /// <summary>
    /// Local and network copies are re-listed at most every five minutes unless the caller asks
    /// otherwise.
    /// </summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A cloud copy is never listed more often than this; a shorter ttl passed in is raised to it.
    /// </summary>
    public static readonly TimeSpan CloudTtl = TimeSpan.FromHours(1);

    // ------------------------------------------------------------------
    // Checking the copy
    // ------------------------------------------------------------------

    /// <summary>
    /// Lists the copy and pins <see cref="BackupFile.IsInSecondCopy"/> on every version: true when its complete
    /// chain is there, false otherwise. Rate-limited to once per <paramref name="ttl"/> (five minutes by default,
    /// at least an hour for a cloud copy). A copy that cannot be reached is a definite false, not null.
    /// </summary>
    /// <returns>Whether any version's flag changed - re-render when it did.</returns>
    public static bool Refresh(BackupSet backupSet, TimeSpan? ttl = null)
    {
        SecondCopy copy = backupSet.SecondCopy;
        // A set with no versions yields an empty list, so the loops below simply do nothing.
        List<BackupFile> versions = backupSet.BackupFiles?.ToList() ?? new List<BackupFile>();

        // Unconfigured, or cloud while fortress mode is on: the state is unknown, so every flag
        // goes to null rather than false.
        if (!copy.IsConfigured || (copy.IsCloud && SharedConfig.IsFortressMode))
        {
            copy.ResolvedFolder = null;
            return SetAll(versions, null);
        }

        // Example: ttl of 10 minutes on a cloud copy becomes one hour; ttl of 2 hours stays 2
        // hours.
        TimeSpan effectiveTtl = copy.IsCloud
            ? (ttl is { } t && t > CloudTtl ? t : CloudTtl)
            : (ttl ?? DefaultTtl);

        DateTime now = DateTime.UtcNow;
        if (copy.LastProbedUtc != null && now - copy.LastProbedUtc.Value < effectiveTtl)
        {
            return false; // Rate-limited; nothing changed since the last probe.
        }
        // Stamped before probing, so a failed or slow probe still counts and is not retried at
        // once.
        copy.LastProbedUtc = now;

        HashSet<string>? present;
        if (copy.IsCloud)
        {
            // A cloud copy has no folder to open directly, so the resolved folder is always
            // cleared.
            copy.ResolvedFolder = null;
            present = ListCloudNames(backupSet);
        }
        else
        {
            string? folder = ResolveFolder(backupSet);
            copy.ResolvedFolder = folder;
            present = folder == null ? null : ListFileNames(folder);
        }

        // Reached only after a real probe, so false here means seen as unreachable, not merely
        // unchecked.
        if (present == null)
        {
            return SetAll(versions, false); // Cannot see it: definitively not there right now.
        }

        bool changed = false;
        foreach (BackupFile version in versions)
        {
            // A deleted version is never counted as being on the copy, even if its files are
            // there.
            bool? complete = !version.FileDeleted && IsChainPresent(version, present);
            if (version.IsInSecondCopy != complete)
            {
                version.IsInSecondCopy = complete;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// The second copy's folder, when it can be reached right now - through the UNC path of a mapped drive
    /// (<see cref="NetworkDrivePathResolver"/>), by connecting to the share (<see cref="NetworkShareConnector"/>)
    /// or on another drive letter.
    /// </summary>
    public static string? ResolveFolder(BackupSet backupSet)
    {
        string? configured = backupSet.SecondCopy.TargetFolder;
        if (string.IsNullOrWhiteSpace(configured) || backupSet.SecondCopy.IsCloud)
        {
            return null;
        }

        // Prefer the UNC path of a mapped drive, else the path as configured.
        string candidate = NetworkDrivePathResolver.ResolveMappedDriveToUnc(configured) ?? configured;

        try
        {
            // UNC paths are never searched on other drive letters; the share either connects or
            // the folder is null.
            if (NetworkCredentialManager.IsUncPath(candidate))
            {
                return NetworkShareConnector.EnsureShareAccessible(candidate) && Directory.Exists(candidate)
                    ? candidate
                    : null;
            }
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
            // The configured letter is missing; the same relative path may sit on another letter.
            return FindOnAnotherDrive(candidate, backupSet);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug("Second copy: cannot probe '" + candidate + "': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The file in <paramref name="fromFolder"/> (by default the resolved copy) that carries this version's
    /// name, materialised as a detached <see cref="BackupFile"/> for restore, browser and viewer to consume - or
    /// null when there is none. The caller owns it.
    /// </summary>
    /// <remarks>
    /// The row is pinned to <paramref name="version"/> (see <see cref="BackupFile.SecondCopyOf"/>).
    /// </remarks>
    public static BackupFile? OpenCopy(BackupSet backupSet, BackupFile version, string? fromFolder = null)
    {
        string? folder = fromFolder ?? ResolveFolder(backupSet);
        if (folder == null)
        {
            return null;
        }

        // Only the file name is kept, so a copy is matched by name whatever folder the primary was
        // in.
        string file = Path.Combine(folder, Path.GetFileName(version.Filename)!);
        if (!File.Exists(file))
        {
            return null;
        }

        var copy = BackupSet.CreateNewBackupFileFromFile(file, false);
        if (copy == null)
        {
            return null;
        }

        // A same-named copy can belong to another run - showing it as this version's second copy would be wrong.
        // Nothing to restore from it; the caller falls back to the primary.
        if (version.IsImageGuid && copy.IsImageGuid && copy.ID != version.ID)
        {
            Logging.Internals.Log?.Warning($"Second copy: '{file}' is a different backup than '{version.Filename}' (image {copy.ID}, expected {version.ID}); not used.");
            return null;
        }

        // Pins the detached row to the version it stands in for.
        copy.SecondCopyOf = version;
        return copy;
    }

    /// <summary>True only when the version's whole chain is on the copy - a full with no increments on it is useless.</summary>
    private static bool IsChainPresent(BackupFile version, HashSet<string> present)
    {
        string? name = Path.GetFileName(version.Filename);
        // Parents are matched by file name only, so a chain moved between folders still counts as
        // present.
        return !string.IsNullOrEmpty(name)
            && present.Contains(name)
            && (version.ParentList == null || version.ParentList.All(parent => present.Contains(Path.GetFileName(parent))));
    }

    private static HashSet<string>? ListCloudNames(BackupSet backupSet)
    {
        try
        {
            using IFileStore store = CloudCopyStore.Open(backupSet.SecondCopy.Remote!);
            // Case-insensitive, like the local listing, so cloud and disk names compare the same
            // way.
            return new HashSet<string>(CloudCopyStore.Files(store).Keys, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug("Second copy: cannot list the cloud copy '" + backupSet.SecondCopy.TargetFolder + "': " + ex.Message);
            return null;
        }
    }

    private static HashSet<string>? ListFileNames(string folder)
    {
        try
        {
            // Only the top level is listed; files in subfolders of the copy are not seen.
            return new HashSet<string>(Directory.EnumerateFiles(folder).Select(Path.GetFileName)!, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug("Second copy: cannot list '" + folder + "': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The folder's drive may be plugged in under another letter, so the same folder (relative path) is probed on
    /// every ready drive. A drive is accepted only if it holds a file of this backup set with the size recorded for
    /// the version. Nothing found: null.
    /// </summary>
    private static string? FindOnAnotherDrive(string folder, BackupSet backupSet)
    {
        return FindOnAnotherDrive(folder, backupSet, ReadyDriveRoots());
    }

    /// <summary>Testable core of <see cref="FindOnAnotherDrive(string, BackupSet)"/>: the ready drives come from the caller.</summary>
    internal static string? FindOnAnotherDrive(string folder, BackupSet backupSet, IEnumerable<string> driveRoots)
    {
        string? original = Path.GetPathRoot(folder);
        // Only plain drive roots like "E:\" (three characters or fewer) are moved; longer roots
        // are left alone.
        if (string.IsNullOrEmpty(original) || original.Length > 3)
        {
            return null; // UNC paths and the like: the letter did not move.
        }
        // Example: "E:\Backups\PC" gives root "E:\" and relative "Backups\PC", probed later as
        // "F:\Backups\PC".
        string relative = folder[original.Length..];

        // Deleted or nameless versions cannot prove a drive holds the copy, so they are dropped
        // first.
        List<BackupFile> versions = backupSet.BackupFiles?.Where(f => !f.FileDeleted && !string.IsNullOrEmpty(Path.GetFileName(f.Filename))).ToList() ?? new List<BackupFile>();
        if (versions.Count == 0)
        {
            return null;
        }
        // The set's own targets hold the primary files, which must not be taken for the copy.
        List<string> primary = PrimaryFolders(backupSet, versions);

        foreach (var driveRoot in driveRoots)
        {
            try
            {
                // Roots are compared ignoring case, so "e:\" and "E:\" count as the same drive.
                if (string.Equals(driveRoot, original, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // The original letter was already probed.
                }
                string candidate = Path.Combine(driveRoot, relative);
                if (primary.Any(p => SecondCopy.IsSameFolder(candidate, p)))
                {
                    Logging.Internals.Log?.Debug("Second copy: '" + candidate + "' is where the backup itself is written; not taken for the copy.");
                    continue;
                }
                if (Directory.Exists(candidate) && HoldsACopy(candidate, versions))
                {
                    Logging.Internals.Log?.Info($"Second copy: '{folder}' found as '{candidate}'.");
                    return candidate;
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("Second copy: cannot probe drive " + driveRoot + ": " + ex.Message);
            }
        }
        return null;
    }

    /// <summary>Where this set keeps its own files - top target, target folders and the versions' folders.</summary>
    private static List<string> PrimaryFolders(BackupSet backupSet, IEnumerable<BackupFile> versions)
    {
        var folders = new List<string>();
        if (!string.IsNullOrWhiteSpace(backupSet.TargetFolder))
        {
            folders.Add(backupSet.TargetFolder);
        }
        var datedTargets = backupSet.BackupSettings?.TargetFolders;
        if (datedTargets != null)
        {
            folders.AddRange(datedTargets.Select(t => t.Path).Where(p => !string.IsNullOrWhiteSpace(p)).OfType<string>());
        }
        // Version folders are added too, since files may live outside the configured targets.
        folders.AddRange(versions.Select(v => Path.GetDirectoryName(v.Filename)).Where(d => !string.IsNullOrWhiteSpace(d)).OfType<string>());
        return folders;
    }

    private static bool HoldsACopy(string candidate, IEnumerable<BackupFile> versions)
    {
        // Size, not merely existence, when a size is recorded.
        foreach (BackupFile version in versions)
        {
            var file = new FileInfo(Path.Combine(candidate, Path.GetFileName(version.Filename)!));
            // A recorded size of 0 means unknown, so existence alone is enough then.
            if (file.Exists && (version.Size == 0 || file.Length == (long)version.Size))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Roots of the drives that can answer; any that cannot is skipped, the search must never throw.</summary>
    private static IEnumerable<string> ReadyDriveRoots()
    {
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            bool ready;
            try
            {
                // IsReady can throw for some drives; such a drive is skipped, not fatal to the
                // search.
                ready = drive.IsReady;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("Second copy: cannot probe drive " + drive.Name + ": " + ex.Message);
                continue;
            }
            if (ready)
            {
                yield return drive.Name;
            }
        }
    }

    /// <summary>
    /// Returns whether any flag actually changed, so callers can skip a needless re-render.
    /// </summary>
    private static bool SetAll(IEnumerable<BackupFile> versions, bool? value)
    {
        bool changed = false;
        foreach (BackupFile version in versions)
        {
            if (version.IsInSecondCopy != value)
            {
                version.IsInSecondCopy = value;
                changed = true;
            }
        }
        return changed;
    }
}
