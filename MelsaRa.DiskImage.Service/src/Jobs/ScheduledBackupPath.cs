using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Naming;
using MelsaRa.DiskImage.Contracts.Retention;
using System.Globalization;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Maps a scheduled run onto a concrete destination path and, when the definition is <c>Incremental</c>
/// or <c>Differential</c>, selects the base among the definition's existing backups in the destination
/// folder: the newest backup for <c>Incremental</c>, the newest full backup for <c>Differential</c>. A
/// destination with a file extension names the file's folder; the file receives a timestamped,
/// self-naming <c>&lt;sanitized Name&gt;_yyyyMMdd_HHmmss</c> name with the backup's extension, or, when
/// a file name template is given, the rendered, collision-checked template name. A <c>Full</c>
/// definition never uses a base.
/// </summary>
public static class ScheduledBackupPath
{
    /// <summary>The default file extension (<c>.omg</c>) of an image backup.</summary>
    private const string ImageExtension = ".omg";

    /// <summary>The file extension (<c>.obk</c>) of a whole-folder (file) backup.</summary>
    private const string FileBackupExtension = ".obk";

    /// <summary>The Microsoft Virtual Hard Disk file extension (Phase-7 task 12).</summary>
    private const string VhdExtension = ".vhd";

    /// <summary>The Microsoft Virtual Hard Disk 2 file extension (Phase-7 task 12).</summary>
    private const string VhdxExtension = ".vhdx";

    /// <summary>
    /// The date-time format (<c>yyyyMMdd_HHmmss</c>) appended to a scheduled image file name, matching
    /// the run record's file-naming convention so the definition can list its own runs later.
    /// </summary>
    private const string RunStampFormat = "yyyyMMdd_HHmmss";

    /// <summary>
    /// Resolves where a scheduled run writes its file and, for an <c>Incremental</c> or
    /// <c>Differential</c> definition, which backup it uses as its base.
    /// </summary>
    /// <param name="destination">
    /// The definition's destination: a folder, a file path (whose folder is used), or an empty string,
    /// which leaves a bare file name.
    /// </param>
    /// <param name="name">The definition name, carried into the file name to identify the chain.</param>
    /// <param name="strategy">The image backup strategy.</param>
    /// <param name="fullEveryN">
    /// The number of incremental backups since the newest full backup that triggers a fresh full backup,
    /// applied unless a weekly or monthly cadence is set; <see langword="null"/> leaves the chain running
    /// with no count-based cap.
    /// </param>
    /// <param name="timestampUtc">The run timestamp; the file name's time part is its local conversion.</param>
    /// <param name="listBackups">
    /// Overrides the on-disk listing of a folder's existing backups (used by tests); <see langword="null"/>
    /// reads the folder.
    /// </param>
    /// <param name="fileBackup">
    /// Whether the definition backs up a whole folder; its file gets the <c>.obk</c> extension instead of
    /// the image format's.
    /// </param>
    /// <param name="fullCadence">
    /// The Incremental or Differential definition's full-backup cadence. A weekly or monthly cadence
    /// replaces the count rule, and when it is due at the run the run writes a fresh full backup
    /// (<see cref="FullBackupReason.FullEveryWeekDue"/> or <see cref="FullBackupReason.FullEveryMonthDue"/>).
    /// </param>
    /// <param name="imageFormat">
    /// The definition's image file format, which names the scheduled file's extension. A file backup
    /// ignores it.
    /// </param>
    /// <param name="chainStartUtc">
    /// The start of the definition's catalog chain: a backup whose run started earlier is not used as a
    /// base, and when that leaves none the reason is
    /// <see cref="FullBackupReason.BaseMissingFromCatalog"/>. <see langword="null"/> applies no such limit.
    /// </param>
    /// <param name="chainFileNames">
    /// Additional owned or predecessor file names, for example because the catalog moved the folder:
    /// they are listed even if their file name does not start with the definition name.
    /// </param>
    /// <returns>The resolved destination path and the selected image base (<see langword="null"/> for a
    /// <c>Full</c> strategy or when no base is usable) with the reason for a full backup.</returns>
    public static Resolved Resolve(
        string destination,
        string name,
        BackupStrategyKind strategy,
        int? fullEveryN,
        DateTime timestampUtc,
        BackupLister? listBackups = null,
        bool fileBackup = false,
        FullBackupCadence? fullCadence = null,
        BackupImageFormat imageFormat = BackupImageFormat.Omg,
        DateTime? chainStartUtc = null,
        IReadOnlyCollection<string>? chainFileNames = null,
        IReadOnlyCollection<string>? failedRunFileNames = null,
        string? fileNameTemplate = null,
        string? templateCulture = null,
        // The definition's own run files, read from its run records, with the UTC instant each run started.
        IReadOnlyCollection<OwnRunFileDto>? ownRunFiles = null,
        // Reports folders and files the base search could not use.
        ILogger? logger = null)
    {
        // A file backup gets the file backup extension; an image follows the definition's image format.
        var imageExtension = fileBackup ? FileBackupExtension : ImageExtensionFor(imageFormat);
        var folder = GetFolder(destination);
        var stem = StemFor(name);

        // The definition's own run files by name, with the instant each run started.
        var startedByName = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // If two run records carry the same file name, the later record's start instant wins.
        foreach (var runFile in ownRunFiles ?? [])
        {
            // A run record without a file name cannot be matched to a file, so it is skipped.
            if (!string.IsNullOrEmpty(runFile.FileName))
                startedByName[runFile.FileName] = runFile.StartedUtc;
        }
        // Without a file name template the file is named after the definition and the run's local time;
        // a template gives the rendered name instead, with a counter added while that name is taken.
        var fileName = string.IsNullOrWhiteSpace(fileNameTemplate)
            ? $"{stem}_{timestampUtc.ToLocalTime().ToString(RunStampFormat)}{imageExtension}"
            : UnusedFileName(
                folder,
                BackupFileTemplate.Render(fileNameTemplate, timestampUtc.ToLocalTime(), imageExtension, templateCulture),
                startedByName.Keys,
                failedRunFileNames);
        // An empty folder leaves a bare file name, which resolves against the process working
        // directory.
        var destinationPath = string.IsNullOrEmpty(folder) ? fileName : Path.Combine(folder, fileName);

        if (strategy == BackupStrategyKind.Full)
        {
            // A Full definition never derives from a base.
            return new Resolved(destinationPath, null, FullBackupReason.Full);
        }

        // The facts that distinguish "no previous backup" from "a previous backup vanished / became
        // unreadable" are established while the existing backups are listed.
        var facts = new ListingFacts();
        // Chain file names and the definition's own run file names are listed even when they do not
        // start with the definition's stem.
        var listedByName = (chainFileNames ?? []).Concat(startedByName.Keys).ToList();
        // The base search and the default listing use the same stem and extension. The default
        // listing is passed a ListingFacts, but a test lister is not, so with a test lister the
        // folder always counts as reachable and no file counts as unreadable.
        var existing = (listBackups ?? ((f, s, e) => ListBackupsOnDisk(f, s, e, listedByName, facts, logger)))(folder, stem, imageExtension)
            .Select(backup => startedByName.TryGetValue(Path.GetFileName(backup.Path), out var startedUtc)
                ? backup with { StartedUtc = startedUtc }
                : backup)
            .ToList();

        // The file of a dismissed failed run is never a base.
        if (failedRunFileNames is { Count: > 0 })
        {
            var failed = new HashSet<string>(failedRunFileNames, StringComparer.OrdinalIgnoreCase);
            // Dismissed failed runs are matched by file name only, ignoring case, wherever they
            // were written.
            existing = existing.Where(backup => !failed.Contains(Path.GetFileName(backup.Path))).ToList();
        }

        var trusted = existing;
        if (chainStartUtc is { } chainStart)
        {
            // A chain start of Local or Unspecified kind is converted to UTC before it is
            // compared. ToUniversalTime treats Unspecified as local time.
            var chainStartUtcValue = chainStart.Kind == DateTimeKind.Utc ? chainStart : chainStart.ToUniversalTime();
            // A backup's run time is compared in UTC, whether it comes from the run record, from
            // the local-time stamp in its file name or from its last write time. A backup that
            // started exactly at the chain start is kept, because the comparison is inclusive.
            trusted = trusted.Where(backup => RunTimeLocal(backup).ToUniversalTime() >= chainStartUtcValue).ToList();
        }

        var basePath = SelectBase(trusted, strategy, fullEveryN, fullCadence, timestampUtc, out var reason);

        // These checks refine only the "no base" reasons; a count or cadence reason stays as it
        // is. The order of the checks matters: an unreachable folder takes precedence over backups
        // left out by the chain start, and both take precedence over unreadable headers.
        if (reason is FullBackupReason.NoPreviousBackup or FullBackupReason.NoBaseAvailableFallbackToFull)
        {
                // A healthy folder without backups needs no diagnosis: it is the normal first run.
                if (!facts.FolderReachable)
                    reason = FullBackupReason.DestinationUnreachable;
                else if (trusted.Count < existing.Count
                    && (trusted.Count == 0 || existing.Any(backup => !backup.IsIncremental)))
                    // Backups were left out because they predate the catalog chain.
                    reason = FullBackupReason.BaseMissingFromCatalog;
                else if (facts.Unreadable > 0)
                    reason = FullBackupReason.EarlierVersionsUnreadable;
        }

        return new Resolved(destinationPath, basePath, reason);
    }

    /// <summary>
    /// Convenience overload for definitions without catalog chain facts: the plain newest-backup rule.
    /// </summary>
    /// <param name="incremental">Whether the definition's strategy is <c>Incremental</c>.</param>
    public static Resolved Resolve(
        string destination,
        string name,
        bool incremental,
        DateTime timestampUtc,
        BackupLister? listBackups = null,
        bool fileBackup = false) =>
        Resolve(destination, name, incremental ? BackupStrategyKind.Incremental : BackupStrategyKind.Full, null, timestampUtc, listBackups, fileBackup);

    /// <summary>
    /// The file-naming stem of a definition name: the sanitized name, or <c>Backup</c> when the name is
    /// empty. Delegates to the <see cref="BackupFileNaming"/> service so the sanitizer has a single home.
    /// </summary>
    public static string StemFor(string name) => Sanitize(string.IsNullOrWhiteSpace(name) ? "Backup" : name);

    /// <summary>
    /// A file name that is free both on disk and among the definition's own and failed run file names;
    /// a counter is added to the name while it is taken.
    /// </summary>
    private static string UnusedFileName(string folder, string fileName, IEnumerable<string> ownRunFileNames, IReadOnlyCollection<string>? failedRunFileNames)
    {
        // Own run file names stay taken even when their files are gone, so a new run never reuses
        // the name of an earlier run record.
        var taken = new HashSet<string>(ownRunFileNames, StringComparer.OrdinalIgnoreCase);

        // A target that cannot be probed counts as free.
        bool IsTaken(string candidate)
        {
            // Known names are checked first, so the file system is only probed for names that are
            // not known.
            if (taken.Contains(candidate))
                return true;
            try
            {
                return FileExists(string.IsNullOrEmpty(folder) ? candidate : Path.Combine(folder, candidate));
            }
            catch
            {
                // An exception while probing the file system counts as free, so the rendered name
                // may be reused rather than the run failing here.
                return false;
            }
        }

        // The names of dismissed failed runs stay taken.
        taken.UnionWith(failedRunFileNames ?? []);

        var candidate_ = fileName;
        // The loop tries the rendered name first, then counter 2, 3 and so on, each variant built
        // from the original rendered name rather than the previous candidate. It stops at counter
        // 10 000 even when that name is still taken, so after that many collisions the last
        // candidate is returned as it is.
        for (var counter = 2; IsTaken(candidate_) && counter < 10_000; candidate_ = BackupFileTemplate.WithCounter(fileName, counter), counter++)
        {
        }

        return candidate_;
    }

    /// <summary>
    /// The file extension for an image format (Phase-7 task 12): <c>.omg</c> for
    /// <see cref="BackupImageFormat.Omg"/>, <c>.vhd</c> for <see cref="BackupImageFormat.Vhd"/> and
    /// <c>.vhdx</c> for <see cref="BackupImageFormat.Vhdx"/>.
    /// </summary>
    public static string ImageExtensionFor(BackupImageFormat imageFormat) => imageFormat switch
    {
        BackupImageFormat.Vhd => VhdExtension,
        BackupImageFormat.Vhdx => VhdxExtension,
        _ => ImageExtension,
    };

    /// <summary>
    /// Lists the <c>.vhd</c> and <c>.vhdx</c> files of the image definitions that write a virtual disk
    /// format: the files in a definition's folder that start with its stem or carry one of its own run
    /// file names. Only folders with a drive-letter path are searched; a folder that is missing or cannot
    /// be read is skipped.
    /// </summary>
    public static List<string> ListOwnVirtualDiskBackups(IEnumerable<Contracts.DTOs.BackupDefinitionDto> definitions)
    {
        var found = new List<string>();
        foreach (var definition in definitions)
        {
            if (definition.IsFileBackup || definition.ImageFormat is not (BackupImageFormat.Vhd or BackupImageFormat.Vhdx))
                continue;
            var scheduledFolder = GetFolder(definition.DestinationPath);
            // Only an absolute drive path such as "D:\..." is searched. Relative paths, UNC shares
            // and empty destinations are skipped, so a relative path is never resolved against the
            // working directory.
            if (scheduledFolder.Length < 3 || !char.IsLetter(scheduledFolder[0]) || scheduledFolder[1] != ':' || scheduledFolder[2] != '\\')
                continue;

            var extension = ImageExtensionFor(definition.ImageFormat);
            // The underscore keeps definition "Nightly" from claiming the files of "Nightly_2"
            // only when the other name's next character is not an underscore; "Nightly_2_..."
            // still starts with "Nightly_".
            var stem = StemFor(definition.Name) + "_";
            var assignedNames = new HashSet<string>(definition.OwnRunFiles?.Select(record => record.FileName) ?? [], StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!Directory.Exists(scheduledFolder))
                    continue;
                // A file is the definition's own when it starts with its stem or carries a name its run
                // records assigned.
                foreach (var file in Directory.EnumerateFiles(scheduledFolder, "*" + extension))
                {
                    var fileName = Path.GetFileName(file);
                    // The extension is checked again because the "*.vhd" search pattern on Windows
                    // can also match longer extensions, such as ".vhdx".
                    if ((fileName.StartsWith(stem, StringComparison.OrdinalIgnoreCase) || assignedNames.Contains(fileName))
                        && string.Equals(Path.GetExtension(file), extension, StringComparison.OrdinalIgnoreCase))
                        found.Add(file);
                }
            }
            catch (Exception)
            {
                // A vanished or unreachable definition folder only loses its own files.
            }
        }

        // Two definitions that share a folder and a stem would report the same file twice, so
        // duplicates are removed, ignoring case.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Whether the path targets a Microsoft Virtual Hard Disk file (<c>.vhd</c> or <c>.vhdx</c>).</summary>
    public static bool IsVirtualDiskFile(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, VhdExtension, StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, VhdxExtension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Selects the base backup for a run: for <c>Full</c>, none; for <c>Incremental</c>, the most
    /// recent backup; for <c>Differential</c>, the most recent full (non-incremental) backup. Without a
    /// full backup there is no base. A <paramref name="fullCadence"/> weekly or monthly cadence that is
    /// due forces a full backup; otherwise, when at least <paramref name="fullEveryN"/> incremental
    /// backups follow the newest full backup, the run starts a fresh chain with a full backup.
    /// </summary>
    public static string? SelectBase(
        IReadOnlyList<ExistingBackup> existing,
        BackupStrategyKind strategy,
        int? fullEveryN,
        FullBackupCadence? fullCadence = null,
        DateTime? runUtc = null) =>
        SelectBase(existing, strategy, fullEveryN, fullCadence, runUtc, out _);

    /// <summary>
    /// Selects the base backup and reports why the run writes a full backup instead of deriving from a
    /// base (<see cref="FullBackupReason.NoPreviousBackup"/>: no backup; <see cref="FullBackupReason.NoBaseAvailableFallbackToFull"/>:
    /// no full backup; <see cref="FullBackupReason.FullEveryWeekDue"/> or <see cref="FullBackupReason.FullEveryMonthDue"/>:
    /// a due cadence; <see cref="FullBackupReason.IncrementalCountReached"/>: the incremental count was
    /// reached); <see cref="FullBackupReason.Full"/> when a definition's strategy is <c>Full</c> and
    /// <see cref="FullBackupReason.None"/> when a base is selected.
    /// </summary>
    public static string? SelectBase(
        IReadOnlyList<ExistingBackup> existing,
        BackupStrategyKind strategy,
        int? fullEveryN,
        FullBackupCadence? fullCadence,
        DateTime? runUtc,
        out FullBackupReason reason)
    {
        reason = FullBackupReason.None;
        if (strategy == BackupStrategyKind.Full)
        {
            // The definition's own answer, not a fallback to a full for lack of a base.
            reason = FullBackupReason.Full;
            return null;
        }

        if (existing.Count == 0)
        {
            reason = FullBackupReason.NoPreviousBackup;
            return null;
        }

        // Backups are ordered by last write time even though the chain limit and the cadence use
        // run times. Copying or touching a file can therefore change which backup counts as
        // newest.
        var newestFirst = existing.OrderByDescending(b => b.WrittenUtc).ToList();

        // The most recent full backup bounds the chain and is the Differential base.
        var newestFull = newestFirst.FirstOrDefault(b => !b.IsIncremental);
        if (newestFull is null)
        {
            // No full backup: the fresh backup is the first full one.
            reason = FullBackupReason.NoBaseAvailableFallbackToFull;
            return null;
        }

        // A weekly or monthly cadence replaces the count rule and forces a full backup when it is due;
        // without such a cadence (or without a run time) the incremental count decides.
        if (fullCadence is FullBackupCadence.EveryWeek or FullBackupCadence.EveryMonth
            && runUtc is { } cadenceRun)
        {
            // The cadence is checked against the newest full backup's run time, not its write
            // time. That run time comes from the run record, then the file-name stamp, then the
            // last write time.
            if (Contracts.Retention.RetentionCalendar.RequiresFullBackup(
                fullCadence.Value, cadenceRun.ToLocalTime(), RunTimeLocal(newestFull)))
            {
                reason = fullCadence == FullBackupCadence.EveryWeek
                    ? FullBackupReason.FullEveryWeekDue
                    : FullBackupReason.FullEveryMonthDue;
                return null;
            }
        }
        else
        {
            var runCount = newestFirst.TakeWhile(b => b.IsIncremental).Count();
            // A fullEveryN that is null, zero or negative never triggers a full backup, so the
            // chain keeps growing.
            if (fullEveryN is >= 1 && runCount >= fullEveryN.Value)
            {
                reason = FullBackupReason.IncrementalCountReached;
                return null;
            }
        }

        // Incremental builds on the newest backup of any kind. Differential always builds on the
        // newest full backup, so its size grows with every change since that full backup.
        return strategy != BackupStrategyKind.Differential ? newestFirst[0].Path : newestFull.Path;
    }

    /// <summary>
    /// The local time of a run: the run's recorded start when known, otherwise the date and time stamp
    /// at the end of the file name (<c>&lt;name&gt;_yyyyMMdd_HHmmss</c>); the last write time is the
    /// fallback for a file without one.
    /// </summary>
    public static DateTime RunTimeLocal(ExistingBackup backup)
    {
        // The stored start is forced to UTC kind even when it arrives as Unspecified.
        if (backup.StartedUtc is { } started)
            // The run record's start instant, held in UTC.
            return DateTime.SpecifyKind(started, DateTimeKind.Utc).ToLocalTime();
        var stem = Path.GetFileNameWithoutExtension(backup.Path);
        if (stem.Length >= RunStampFormat.Length)
        {
            var stamp = stem[^RunStampFormat.Length..];
            // The stamp is read in the invariant culture as local time, which matches how the file
            // name was written from ToLocalTime. A name without a valid trailing stamp, such as a
            // rendered template name, falls through.
            if (DateTime.TryParseExact(stamp, RunStampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                return parsed;
        }

        // The last write time is the final fallback, so it can differ from when the run started.
        return backup.WrittenUtc.ToLocalTime();
    }

    /// <summary>
    /// The destination folder of a destination path: the folder itself when the destination is one
    /// (with or without a trailing separator, whose file extension comes out empty) or the file's
    /// directory when it names a file. Relative destinations keep their relative form; an empty
    /// destination gives an empty folder.
    /// </summary>
    public static string GetFolder(string destination)
    {
        if (string.IsNullOrWhiteSpace(destination))
            return string.Empty;

        // The destination is a file path only when it has a file extension; an extension-less last
        // component (with or without a trailing separator) is a folder.
        var folder = string.IsNullOrEmpty(Path.GetExtension(destination))
            ? destination.TrimEnd('\\', '/')
            : Path.GetDirectoryName(destination) ?? string.Empty;

        // A bare drive such as "C:" is drive-relative and changes with the working directory, so it
        // becomes the drive root.
        return folder is [_, ':'] ? folder + "\\" : folder;
    }

    /// <summary>
    /// The backups in the folder whose file name ends with the configured <paramref name="extension"/>
    /// and either is <paramref name="stem"/>, an underscore and a run stamp (the definition's run
    /// chain) or is one of <paramref name="chainFileNames"/>. <c>Nightly_20251216_000000.omg</c> is the
    /// run of the definition <c>Nightly</c>; another definition <c>Nightly_2</c> has a run file name
    /// starting with <c>Nightly_2_</c>.
    /// </summary>
    internal static IReadOnlyList<ExistingBackup> ListBackupsOnDisk(
        string folder,
        string stem,
        string extension,
        // File names that belong to the chain even when they do not start with the stem.
        IReadOnlyCollection<string>? chainFileNames = null,
        ListingFacts? facts = null,
        ILogger? logger = null)
    {
        try
        {
            // An empty folder counts as unreachable, so a bare file name destination reports
            // BaseFolderUnreachable rather than a first run.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                // Report a missing or unreachable folder instead of treating it as a first run.
                logger?.LogInformation("Base search: the folder '{Folder}' was not found or could not be reached", folder);
                if (facts is not null)
                    facts.FolderReachable = false;
                return [];
            }

            var fileNamePrefix = stem + "_";
            var chainNames = new HashSet<string>(chainFileNames ?? [], StringComparer.OrdinalIgnoreCase);
            var found = new List<ExistingBackup>();
            foreach (var file in Directory.EnumerateFiles(folder, "*" + extension))
            {
                var fileName = Path.GetFileName(file);
                // A chain or run-record name gives a file membership even without the stem, which
                // lets a renamed or moved run stay in the chain.
                var nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                var isOwnRun = fileName.StartsWith(fileNamePrefix, StringComparison.OrdinalIgnoreCase)
                    && nameWithoutExtension.Length >= fileNamePrefix.Length
                    && DateTime.TryParseExact(nameWithoutExtension[fileNamePrefix.Length..], RunStampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
                // The extension is checked again because the "*.vhd" search pattern on Windows can
                // also match longer extensions, such as ".vhdx".
                if (!isOwnRun && !chainNames.Contains(fileName)
                    || !string.Equals(Path.GetExtension(fileName), extension, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only a file with a readable backup header can be a base; any other chain file is
                // counted as unreadable.
                try
                {
                    var isIncremental = ReadIsIncremental(file);
                    if (isIncremental is null)
                    {
                        if (facts is not null)
                            facts.Unreadable++;
                        continue;
                    }

                    // The last write time is read after the header. If the file vanishes between
                    // the two reads, the exception below counts it as unreadable.
                    found.Add(new ExistingBackup(file, File.GetLastWriteTimeUtc(file), isIncremental.Value));
                }
                catch (Exception exception)
                {
                    // The file is skipped (never become a base), but the skip is reported instead of
                    // falling silently onto a later or full run.
                    logger?.LogWarning(exception, "Base search: skipped '{File}', which could not be read", file);
                    if (facts is not null)
                        facts.Unreadable++;
                }
            }

            return found;
        }
        catch (Exception exception)
        {
            // A folder that cannot be listed counts as unreachable.
            logger?.LogWarning(exception, "Base search: the folder '{Folder}' could not be listed", folder);
            // A failure while enumerating marks the whole folder unreachable, even if some files
            // were already read; those files are dropped because an empty list is returned.
            if (facts is not null)
                facts.FolderReachable = false;
            return [];
        }
    }

    /// <summary>Sanitizes a name for use in a file name through <see cref="BackupFileNaming"/>.</summary>
    private static string Sanitize(string name) => BackupFileNaming.Sanitize(name);

    /// <summary>The facts of a base listing that distinguish "nothing there" from "something there is unusable".</summary>
    internal sealed class ListingFacts
    {
        /// <summary>Files of the definition's chain that could not serve as bases because their header could not be read.</summary>
        public int Unreadable;

        /// <summary>Whether the definition's folder was reachable during the listing at all (vanished mid-run counts as not).</summary>
        public bool FolderReachable = true;
    }

    /// <summary>One existing backup file with its kind and last write time.</summary>
    public sealed record ExistingBackup(string Path, DateTime WrittenUtc, bool IsIncremental, DateTime? StartedUtc = null);

    /// <summary>A resolved destination path with its image base (<see langword="null"/> when the run writes a full backup) and the reason for a full backup (<see cref="FullBackupReason.None"/> when a base is used).</summary>
    public sealed record Resolved(
        string DestinationPath,
        string? BaseImagePath,
        FullBackupReason FullBackupReason = FullBackupReason.None);

    /// <summary>Lists a destination folder's existing backups as <see cref="ExistingBackup"/>s.</summary>
    /// <param name="folder">The destination folder (empty when the destination names no folder).</param>
    /// <param name="stem">The definition's file-name stem; only files named with it, an underscore and a run stamp are run backups.</param>
    /// <param name="extension">The backup file extension for the run; only files with this extension are backups.</param>
    public delegate IReadOnlyList<ExistingBackup> BackupLister(string folder, string stem, string extension);

    /// <summary>
    /// Reads whether a file is an incremental backup; <see langword="null"/> when the file cannot be
    /// read as one. Defaults to the backup engine's <c>ImageHeaderReader</c>; overridable so the
    /// selection can be unit-tested without real backup files.
    /// </summary>
    public static Func<string, bool?> ReadIsIncremental { get; set; } = ImageHeaderReader.TryReadIsIncremental;

    /// <summary>Whether a path names an existing file; overridable so the free-name search can be unit-tested without the file system.</summary>
    public static Func<string, bool> FileExists { get; set; } = File.Exists;
}
