using System.IO;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text.RegularExpressions;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Support;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskImage.Shared.Logic.Info;

[Serializable]
public class TargetPath : DriveInfoEx
{
    public TargetPath()
    {
    }

    public TargetPath(string path) : base(path)
    {
    }

    /// <summary>
    /// Optional AWS region for S3-compatible path IDs (e.g. <c>s3c:us-east-1:bucket</c>).
    /// Empty = default (<c>s3c:bucket</c>, <see cref="MelsaRa.Shared.Lib.Storage.S3StoragePath.DefaultRegion"/>).
    /// </summary>
    public string S3Region { get; set; }

    /// <summary>
    /// Optional object-key prefix for S3-compatible targets (after the bucket); see
    /// <see cref="MelsaRa.Shared.Lib.Storage.CloudPrefix"/>.
    /// </summary>
    public string S3PathPrefix { get; set; }

    /// <summary>
    /// Optional cloud-repository display name (e.g. a custom bucket name) replacing the
    /// UI header/tooltip; see <see cref="MelsaRa.Shared.Lib.Storage.S3StoragePath.DisplayName"/>.
    /// </summary>
    public string CustomName { get; set; }

    /// <summary>
    /// Copies the <see cref="CustomName"/> / <see cref="S3Region"/> / <see cref="S3PathPrefix"/>
    /// cloud settings from <paramref name="source"/>. They are independent <see cref="TargetPath"/>
    /// properties (not derived from <see cref="DriveInfoEx.Path"/>), so every place that replicates
    /// a target across a fresh <c>new TargetPath(...)</c> must carry them over explicitly.
    /// </summary>
    public void CopyCloudSettingsFrom(TargetPath source)
    {
        if (source is null)
        {
            return;
        }

        S3Region = source.S3Region;
        S3PathPrefix = source.S3PathPrefix;
        CustomName = source.CustomName;
    }

    /// <summary>
    /// Whether this target path is on an external device.
    /// </summary>
    public new bool IsRemovable
    {
        get
        {
            // If related to translator diskimages, 
            //      USB is not returned by base class
            // If USB was disconnected, read throws exception
            if (base.IsRemovable)
            {
                return true;
            }

            // When the base check fails, the drive is looked up by display name in the disk-image
            // partition list, so a partition flagged external, or one whose parent disk is
            // external, also counts as removable.
            var diskImageControl = SharedGlobals.DiskImageControl.DiskImagePartitionList;
            DiskImagePartition driveByName = diskImageControl.FindByName(DisplayName);
            if (driveByName != null)
            {
                if (driveByName.IsExternal
                    || driveByName.ParentDisk?.IsExternal == true)
                {
                    // Caches the finding in DriveType, so later reads of the base drive type
                    // report Removable as well.
                    DriveType = DriveType.Removable;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Current recommendation for backup destination.
    /// </summary>
    public RecommendationType Recommendation
    {
        get
        {
            // Order matters: a removable network-mapped device is reported as Removable, never as
            // Network.
            if( IsRemovable)
            {
                return RecommendationType.Removable;
            }
            if (IsNetwork)
            {
                return RecommendationType.Network;
            }
            return RecommendationType.Fixed;
        }
    }

    // Preference order for destinations off the Windows boot disk: a network path or a
    // portable/external device first, then any other internal disk, the Windows disk last.
    // See WholePcDestinationRank.
    private const int RankExternalOrNetwork = 0;
    private const int RankOtherInternalDisk = 1;
    private const int RankWindowsDisk = 2;

    /// <summary>
    /// The OS/system disk number(s), resolved once per process via <see cref="DiskExtentsProbe"/>.
    /// Null when they can't be resolved — callers then fall back to a drive-root comparison.
    /// </summary>
    private static readonly Lazy<IReadOnlySet<int>> WindowsDiskNumbers =
        new(DiskExtentsProbe.GetSystemDiskNumbers);

    /// <summary>
    /// Get best fitting target path for the backup and permitting the minimum space available.
    /// </summary>
    /// <param name="folders">Possible target paths to be checked for their size.</param>
    /// <param name="minimumSpaceRequired">Minimum space required at the target paths.</param>
    /// <returns> The TargetPath or null.</returns>
    public static TargetPath GetDefaultTargetPath(TargetPathCollection folders, ulong minimumSpaceRequired = 0)
    {
        return GetDefaultTargetPath(
            folders,
            path => minimumSpaceRequired);
    }

    /// <summary>
    /// Get best fitting target path for the backup with individual minimum space requirements per path.
    /// </summary>
    /// <param name="folders">Target paths to check.</param>
    /// <param name="minimumSpaceRequiredAt">Minimum space required per path.</param>
    /// <returns>Fitting target or the default path.</returns>
    public static TargetPath GetDefaultTargetPath(
        TargetPathCollection folders,
        Func<string, ulong> minimumSpaceRequiredAt)
    {
        return GetDefaultTargetPath(folders, minimumSpaceRequiredAt, avoidWindowsDisk: false);
    }

    /// <summary>
    /// Prefers a fitting destination on a different disk than the Windows disk and falls back to Windows only when needed.
    /// </summary>
    /// <param name="avoidWindowsDisk">When <c>true</c>, configured targets and detected drives off the Windows disk
    /// are tried first, external/network before other internal disks.</param>
    public static TargetPath GetDefaultTargetPath(
        TargetPathCollection folders,
        Func<string, ulong> minimumSpaceRequiredAt,
        bool avoidWindowsDisk)
    {
        if (avoidWindowsDisk)
        {
            // Within each rank, the configured targets are tried before the detected drives.
            var rankedOffer = folders.Select(tp => (tp, rank: WholePcDestinationRank(tp.Path))).ToList();

            // Other detected drives off the Windows disk.
            var rankedDetected = DetectedDrivesOffWindowsDisk()
                .Select(root => (target: new TargetPath(root), rank: WholePcDestinationRank(root)))
                .ToList();

            static IEnumerable<TargetPath> Rank(IEnumerable<(TargetPath tp, int rank)> candidates, int rank) =>
                candidates.Where(c => c.rank == rank).Select(c => c.tp);

            // Two passes over the same ranking: first with the required space, then with no
            // space requirement at all. The Windows disk is not taken here; it is left to the
            // general fallback below.
            foreach (Func<string, ulong> required in new Func<string, ulong>[]
                     {
                         minimumSpaceRequiredAt,
                         _ => 0UL,
                     })
            {
                // Only ranks 0 and 1 are walked; rank 2 (Windows disk) is left to
                // GetBestFittingTargetPath.
                for (int rank = RankExternalOrNetwork; rank < RankWindowsDisk; rank++)
                {
                    // A configured target of a rank beats every detected drive of the same rank,
                    // so an external configured path with room wins over a larger external drive
                    // that was only detected.
                    TargetPath found =
                        FindFittingTargetPath(Rank(rankedOffer, rank), required)
                        ?? FindFittingTargetPath(Rank(rankedDetected, rank), required);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
        }

        // Reached when avoidWindowsDisk is false or nothing off the Windows disk exists even with
        // no space requirement; the result may then lie on the Windows disk.
        return GetBestFittingTargetPath(folders, minimumSpaceRequiredAt);
    }

    /// <summary>
    /// The destination to recommend off the Windows disk: among the configured targets that are
    /// reachable and the detected drives, an external/network destination first, then another internal
    /// disk. Returns <c>null</c> when no destination other than the Windows disk exists.
    /// </summary>
    /// <param name="configured">Already-configured destination paths, in priority order.</param>
    /// <param name="isReachable">Whether a configured path is actually present in this session.</param>
    public static string SuggestDestinationOffWindowsDisk(
        IEnumerable<string> configured, Func<string, bool> isReachable)
    {
        // Null input is treated as empty; blank paths, the recovery X: drive and Windows-disk
        // paths are dropped before ranking.
        var cfg = (configured ?? Enumerable.Empty<string>())
                  .Where(p => !string.IsNullOrEmpty(p) && !IsExcludedInRecoveryEnvironment(p))
                  .Select(p => (path: p, rank: WholePcDestinationRank(p)))
                  .Where(c => c.rank < RankWindowsDisk)
                  .ToList();
        var detected = DetectedDrivesOffWindowsDisk()
                       .Select(root => (path: root, rank: WholePcDestinationRank(root)))
                       .ToList();

        // Walk the ranks below the Windows disk in priority order. Within a rank, a reachable
        // configured target wins; otherwise a detected drive of the same rank is taken.
        for (int rank = RankExternalOrNetwork; rank < RankWindowsDisk; rank++)
        {
            // isReachable is asked only for configured paths; detected drives are already ready,
            // as DetectedDrivesOffWindowsDisk keeps only ready drives.
            string pick =
                cfg.Where(c => c.rank == rank).Select(c => c.path).FirstOrDefault(isReachable)
                ?? detected.Where(c => c.rank == rank).Select(c => c.path).FirstOrDefault();
            if (pick is not null)
            {
                return pick;
            }
        }

        return null;
    }

    /// <summary>
    /// Rank of a destination path: <see cref="RankExternalOrNetwork"/> for UNC/URL paths, network
    /// drives and portable devices, <see cref="RankOtherInternalDisk"/> for other internal disks and
    /// <see cref="RankWindowsDisk"/> for the Windows boot disk (and empty paths).
    /// </summary>
    public static int WholePcDestinationRank(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return RankWindowsDisk;
        }

        if (path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.Contains("://", StringComparison.Ordinal))
        {
            return RankExternalOrNetwork;
        }

        try
        {
            var root = System.IO.Path.GetPathRoot(path);
            // DriveInfo can throw for odd roots; the catch lets such paths still go through the
            // portable-device and disk checks.
            if (!string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network)
            {
                return RankExternalOrNetwork;
            }
        }
        catch
        {
            // Fall through to the remaining checks.
        }

        if (VolumeSecurity.IsPortableDevice(path))
        {
            return RankExternalOrNetwork;
        }

        // A path whose disk can't be determined counts as off the Windows disk (IsOnWindowsDisk
        // returns false), so it ranks as another internal disk.
        return IsOnWindowsDisk(path) ? RankWindowsDisk : RankOtherInternalDisk;
    }

    private static TargetPath FindFittingTargetPath(
        IEnumerable<TargetPath> candidates,
        Func<string, ulong> requiredSizeAt)
    {
        foreach (TargetPath tp in candidates)
        {
            try
            {
                if (IsExcludedInRecoveryEnvironment(tp.Path))
                {
                    continue;
                }

                // AvailableFreeSpace is read only after IsReady, because reading it from a drive
                // that isn't ready throws; any throw only skips this candidate.
                if (tp.IsReady && tp.AvailableFreeSpace >= requiredSizeAt(tp.Path))
                {
                    Log?.Debug("Best fitting target path off the Windows disk: " + tp.Path);
                    return tp;
                }
            }
            catch (Exception)
            {
                Log?.Warning("Error accessing target path: '" + tp.Path + "'");
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a path lies on the Windows boot disk. UNC shares and URL paths never count,
    /// and paths that can't be checked count as off the Windows disk.
    /// </summary>
    public static bool IsOnWindowsDisk(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.Contains("://", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // The system disk set is resolved once per process; a null set or an unresolved path
            // disk falls back to comparing drive roots with the system directory, which misses
            // other volumes on the same physical disk.
            IReadOnlySet<int> systemDisks = WindowsDiskNumbers.Value;
            IReadOnlySet<int> pathDisks = systemDisks is not null ? DiskExtentsProbe.GetPhysicalDiskNumbers(path) : null;
            if (systemDisks is not null && pathDisks is not null)
            {
                // Overlaps covers volumes spanning several disks: one shared disk number is enough
                // to count as the Windows disk.
                return pathDisks.Overlaps(systemDisks);
            }

            return ArePathsOnSameDisk(path, Environment.SystemDirectory);
        }
        catch
        {
            // Failures count as off the Windows disk, matching the summary's rule for paths that
            // can't be checked.
            return false;
        }
    }

    /// <summary>
    /// Fixed and removable drives that are ready and NOT on the Windows boot disk (the WinRE/WinPE X: volume
    /// excluded in recovery mode). Removable drives first, then by larger free space.
    /// </summary>
    private static IEnumerable<string> DetectedDrivesOffWindowsDisk()
    {
        List<DriveInfo> drives;
        try
        {
            // GetDrives can throw; the catch then offers no detected drives, and callers fall back
            // to configured targets.
            drives = DriveInfo.GetDrives()
                              .Where(d => (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable) && d.IsReady)
                              .ToList();
        }
        catch
        {
            return Enumerable.Empty<string>();
        }

        // Removable drives come first (true sorts above false in descending order); drives whose
        // free space can't be read sort last, with 0.
        return drives.Where(d => !IsExcludedInRecoveryEnvironment(d.Name) && !IsOnWindowsDisk(d.Name))
                     .OrderByDescending(d => d.DriveType == DriveType.Removable)
                     .ThenByDescending(d => SafeFreeSpace(d))
                     .Select(d => d.Name)
                     .ToList();
    }

    private static long SafeFreeSpace(DriveInfo drive)
    {
        try
        {
            return drive.AvailableFreeSpace;
        }
        catch
        {
            return 0L;
        }
    }

    private static bool IsExcludedInRecoveryEnvironment(string path) =>
        SharedConfig.IsFortressMode && IsVolatileRecoveryDrive(path);

    /// <summary>
    /// True when <paramref name="path"/> is equal to <paramref name="folder"/> or located underneath it
    /// (case-insensitive, directory-separator aware).
    /// </summary>
    public static bool IsUnder(string path, string folder)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder))
        {
            return false;
        }
        var p = Normalize(path);
        var f = Normalize(folder);
        // The separator guard keeps "D:\Backup2" from counting as under "D:\Backup"; a folder like
        // "\" normalizes to empty and never matches.
        return f.Length > 0
               && (p.Equals(f, StringComparison.OrdinalIgnoreCase)
                   || p.StartsWith(f + @"\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when <paramref name="a"/> and <paramref name="b"/> denote the same folder
    /// (case-insensitive, directory-separator aware) — unlike <see cref="IsUnder"/>, subfolders don't match.
    /// </summary>
    public static bool IsSameFolder(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }

        return Normalize(a).Equals(Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "C:/Data/" becomes "C:\Data"; a bare drive root "C:\" becomes "C:", so the root folder and
    /// its children still compare consistently.
    /// </summary>
    private static string Normalize(string path) => path.Replace('/', '\\').TrimEnd('\\');

    /// <summary>
    /// Resolves the destination root for a written backup path: the chosen root when the path lies
    /// under it, otherwise the longest configured path the written path lies under, otherwise the
    /// parent folder of the written path; null when the path is empty or can't be resolved.
    /// </summary>
    public static string ResolveDestinationRoot(string targetPath, string chosenRoot, IEnumerable<string> configuredPaths)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return null;
        }

        if (IsUnder(targetPath, chosenRoot))
        {
            return chosenRoot;
        }

        // The longest match wins, so with "D:\" and "D:\Images" configured, "D:\Images\pc.tib"
        // resolves to "D:\Images".
        var configured = configuredPaths?.Where(p => IsUnder(targetPath, p))
                                         .OrderByDescending(p => Normalize(p).Length)
                                         .FirstOrDefault();
        if (!string.IsNullOrEmpty(configured))
        {
            return configured;
        }

        try
        {
            return System.IO.Path.GetDirectoryName(targetPath);
        }
        catch
        {
            return null;
        }
    }

    private static bool ArePathsOnSameDisk(string path1, string path2)
    {
        if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
        {
            return false;
        }

        var root1 = System.IO.Path.GetPathRoot(path1).RemoveLastDirectorySeparator();
        var root2 = System.IO.Path.GetPathRoot(path2).RemoveLastDirectorySeparator();

        // Roots are compared case-sensitively, so "c:" and "C:" count as different disks.
        return root1 != null && root2 != null && root1 == root2;
    }

    private static TargetPath GetBestFittingTargetPath(
        TargetPathCollection folders,
        Func<string, ulong> requiredSizeAt)
    {
        bool recoveryMode = SharedConfig.IsFortressMode;
        foreach (TargetPath tp in folders)
        {
            try
            {
                // Skip the volatile WinRE/WinPE X: drive (defence in depth — an image
                // must never be defaulted onto the volatile RAM-backed recovery drive).
                if (recoveryMode && IsVolatileRecoveryDrive(tp.Path))
                {
                    continue;
                }

                // First pass: the first configured target in list order that is ready and has the
                // required space for its own path.
                if (tp.IsReady && tp.AvailableFreeSpace >= requiredSizeAt(tp.Path))
                {
                    Log?.Debug("Best fitting target path: " + tp.Path);
                    Log?.Debug($@"Space available: {tp.AvailableFreeSpace} Bytes");
                    return tp;
                }
            }
            catch (ArgumentException)
            {
                Log?.Warning("Skipping invalid target path: '" + tp.Path + "'");
            }
            catch (UnauthorizedAccessException)
            {
                Log?.Warning("Access denied to target path: '" + tp.Path + "'");
            }
            catch (IOException)
            {
                Log?.Warning("I/O error accessing target path: '" + tp.Path + "'");
            }
            catch (Exception)
            {
                Log?.Warning("Error accessing target path: '" + tp.Path + "'");
            }
        }

        // no fitting return first target path
        foreach (TargetPath tp in folders)
        {
            if (!string.IsNullOrEmpty(tp.Path))
            {
                // Never default to the volatile WinRE/WinPE X: drive (configured paths on it).
                if (recoveryMode && IsVolatileRecoveryDrive(tp.Path))
                {
                    continue;
                }

                Log?.Debug("No fitting path found - defaulting to configured primary: " + tp.Path);
                return tp;
            }
        }

        // Recovery (WinRE/WinPE): a MyDocuments/Windows default would resolve to the volatile
        // X: drive, so the destination is left empty instead.
        if (recoveryMode)
        {
            Log?.Debug("Recovery environment (WinRE/WinPE): no suitable drive available"
                + " - leaving backup destination empty instead of defaulting to the volatile X: boot drive");
            // An empty path is returned rather than null, so callers always get a TargetPath
            // instance.
            return new TargetPath(string.Empty);
        }

        Log?.Debug("No fitting path found and no destination configured - defaulting to MyDocuments");
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (String.IsNullOrEmpty(folder))
        {
            Log?.Debug("MyDocuments is empty - defaulting to Windows drive");
            folder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // MyDocuments can be empty (for example for system accounts); the root of the Windows
            // folder, such as "C:\", is used then.
            folder = Directory.GetDirectoryRoot(folder);
        }
        return new TargetPath(folder);
    }

    private static bool IsVolatileRecoveryDrive(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        try
        {
            var root = System.IO.Path.GetPathRoot(path);
            // Only the drive letter is checked, so both "X:" and "X:\Images" match; in recovery
            // mode this is treated as the volatile RAM drive.
            return !string.IsNullOrEmpty(root) && string.Equals(root.TrimEnd('\\', '/'), "X:", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static string DefaultTemplatePath => Settings.DefaultTemplatePath;
    public static string DefaultTemplateFileName => Settings.DefaultTemplateFileName;

    /// <summary>
    /// True when <paramref name="value"/> is a default report-template value as it would be written
    /// in ANY shipped language — see <see cref="MelsaRa.DiskImage.Shared.Report.ReportTextLabels.Variants"/>.
    /// The resource default for the current culture need not be the value that was saved, so a direct
    /// <c>== DefaultTemplatePath</c> comparison misfires for other languages. The returned flag means
    /// "the shipped default template" — the caller must recompute the default for the current culture.
    /// </summary>
    public static bool IsDefaultTemplatePathInAnyLanguage(string value)
        => IsDefaultInAnyLanguage(value, nameof(Settings.DefaultTemplatePath));

    /// <summary>File-name counterpart of <see cref="IsDefaultTemplatePathInAnyLanguage"/> — see there.</summary>
    public static bool IsDefaultTemplateFileNameInAnyLanguage(string value)
        => IsDefaultInAnyLanguage(value, nameof(Settings.DefaultTemplateFileName));

    private static bool IsDefaultInAnyLanguage(string value, string key)
        => !string.IsNullOrEmpty(value)
           // Strict (ordinal) comparison on purpose.
           && MelsaRa.DiskImage.Shared.Report.ReportTextLabels
                   .Variants(MelsaRa.DiskImage.Resources.Properties.Settings.ResourceManager, key)
                   .Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// Compiles a template (the same user-editable value as <see cref="DefaultTemplateFileName"/>,
    /// e.g. <c>{DiskImage}.tib</c>) into an anchored regex that a backup file name must match —
    /// literal text is matched exactly (case-insensitive), placeholders by kind (4-digit year,
    /// 2-digit clock parts, weekday name, dotted extension, anything else by non-greedy run).
    /// </summary>
    public static Regex TemplateFileNamePattern(string template)
    {
        var sb = new System.Text.StringBuilder("^");
        // The capturing group in the split pattern keeps placeholders as their own pieces:
        // "{DiskImage}.tib" splits into "", "{DiskImage}", ".tib".
        foreach (var piece in Regex.Split(template ?? string.Empty, @"(\{[A-Za-z]+\})"))
        {
            // Braced names that aren't enum members are escaped and matched literally.
            if (piece.Length > 2 && piece[0] == '{' && piece[^1] == '}'
                && Enum.TryParse(piece[1..^1], ignoreCase: true, out PlaceholderEnum placeholder))
            {
                sb.Append(placeholder switch
                {
                    PlaceholderEnum.Year => @"\d{4}",
                    PlaceholderEnum.Month or PlaceholderEnum.Day or PlaceholderEnum.Hours or
                        PlaceholderEnum.Minutes or PlaceholderEnum.Seconds or PlaceholderEnum.CalendarWeek => @"\d{2}",
                    PlaceholderEnum.Weekday => @"[A-Za-z]+",
                    PlaceholderEnum.Extension => @"\.[A-Za-z0-9]+",
                    _ => ".+?",
                });
            }
            else
            {
                // Escaping keeps dots and brackets in literal template text from acting as regex
                // syntax.
                sb.Append(Regex.Escape(piece));
            }
        }
        return new Regex(sb.Append('$').ToString(),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Same as <see cref="TemplateFileNamePattern(string)"/> but for the template and every shipped
    /// culture's translation of the built-in default (see
    /// <see cref="MelsaRa.DiskImage.Shared.Report.ReportTextLabels.Variants"/>): a backup
    /// written in ANY language must still be found under ANY language. Duplicated
    /// expressions collapse. Empty entries are skipped on purpose: they would compile to a pattern
    /// that matches every file.
    /// </summary>
    public static Regex[] TemplateFileNamePatterns(string template)
        => new[] { template }
           .Concat(MelsaRa.DiskImage.Shared.Report.ReportTextLabels.Variants(
                       MelsaRa.DiskImage.Resources.Properties.Settings.ResourceManager,
                       nameof(Settings.DefaultTemplateFileName)))
           .Where(t => !string.IsNullOrEmpty(t))
           .Distinct(StringComparer.OrdinalIgnoreCase)
           .Select(t => TemplateFileNamePattern(t))
           .ToArray();

    public static string GetPlaceholderString(PlaceholderEnum placeholder)
    {
        return '{' + placeholder.ToString() + '}';
    }

    /// <summary>
    /// Replaces the placeholders in path and returns the new path
    /// </summary>
    /// <param name="pathWithPlaceholders">path with placeholders</param>
    /// <param name="defaultPath">default path</param>
    public static string ReplacePlaceholders(string pathWithPlaceholders, string defaultPath, string extension)
    {
        if (string.IsNullOrEmpty(pathWithPlaceholders))
        {
            return pathWithPlaceholders;
        }

        if (defaultPath != null)
        {
            // Strips a trailing separator, so "{DefaultPath}\file" doesn't produce a doubled
            // backslash.
            defaultPath = defaultPath.RemoveLastDirectorySeparator();    // remove last dir sep if required
        }

        // DefaultPath
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.DefaultPath, defaultPath ?? string.Empty);

        // Computer name
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.ComputerName, Environment.MachineName);

        // User name
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.UserName, Environment.UserName);

        // Date
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.Year, DateTime.Now.Year.ToString());
        // Each step reads DateTime.Now afresh; a run crossing a second, minute or midnight
        // boundary can mix parts of two different times.
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.Month, DateTime.Now.Month.ToString("00"));
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.Day, DateTime.Now.Day.ToString("00"));

        // Time
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.Hours, DateTime.Now.Hour.ToString("00"));
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.Minutes, DateTime.Now.Minute.ToString("00"));
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.Seconds, DateTime.Now.Second.ToString("00"));

        // Weekday
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.Weekday, DateTime.Now.DayOfWeek.ToString());

        // Calendar Week
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.CalendarWeek, GetWeekOfYear(DateTime.Now).ToString("00"));

        // Extension
        pathWithPlaceholders = ReplaceOnePlaceholder(pathWithPlaceholders, PlaceholderEnum.Extension, extension);

        return pathWithPlaceholders;
    }

    private static int GetWeekOfYear(DateTime date)
    {
        var t = System.Globalization.CultureInfo.CurrentCulture;

        // The week number follows the current culture's rules, so the same date can give different
        // weeks on differently configured machines.
        return t.Calendar.GetWeekOfYear(date, t.DateTimeFormat.CalendarWeekRule, t.DateTimeFormat.FirstDayOfWeek);
    }

    private static string ReplaceOnePlaceholder(string pathWithPlaceholders, PlaceholderEnum placeholder, string replacement)
    {
        // Placeholder names match case-insensitively, so "{year}" is replaced like "{Year}"; a
        // null replacement, such as a null extension, removes the placeholder.
        return pathWithPlaceholders.Replace(GetPlaceholderString(placeholder), replacement, StringComparison.InvariantCultureIgnoreCase);
    }
}
