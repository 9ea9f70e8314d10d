/*
 * Applies history retention to the backups that sit beside a newly written scheduled backup. Apply
 * accepts the newest path only if it is named like a scheduled run or appears among the own-run
 * files. CollectCandidates then scans that folder, reads each file's header through the
 * replaceable ReadHeader delegate and builds RetentionCandidate records, which
 * HistoryRetentionPlanner turns into groups of files to delete. Apply deletes each group in order
 * through the replaceable DeleteFile delegate, and after the first failure in a group it skips
 * that group's remaining files. TrySplitRunPath provides the file-name parsing that both steps
 * rely on.
 */
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Retention;
using System.Globalization;

namespace MelsaRa.DiskImage.Service.Jobs;

public static class ServiceRetention
{
  /// <summary>
  /// Each list holds full paths. Plan is the planner result those paths came from.
  /// </summary>
  public sealed record Outcome(
    IReadOnlyList<string> Deleted,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string> Skipped,
    HistoryRetentionResult Plan)
  {
    /// <summary>
    /// Carries a null Plan, so callers must check Plan before using it when a path is rejected
    /// before planning.
    /// </summary>
    public static readonly Outcome Nothing = new Outcome(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), null);
  }

  /// <summary>
  /// Static and settable, so a replacement affects every caller of this class.
  /// </summary>
  public static Func<string, ImageHeaderReader.ImageHeader> ReadHeader { get; set; }
    = ImageHeaderReader.TryReadHeader;

  public static Func<string, bool> DeleteFile { get; set; } = TryDelete;

  public static Outcome Apply(
    string newestBackupPath,
    HistoryRetentionRules rules,
    ILogger logger = null,
    IReadOnlyCollection<string> pinnedFileNames = null,
    IReadOnlyCollection<string> failedRunFileNames = null,
    IReadOnlyCollection<string> chainFileNames = null,
    IReadOnlyCollection<OwnRunFileDto> ownRunFiles = null,
    string runFileStem = null)
  {
    var namedLikeScheduledRun = TrySplitRunPath(newestBackupPath, out _, out var parsedStem, out _);
    var manifested = ownRunFiles?.Any(r => string.Equals(r.FileName, Path.GetFileName(newestBackupPath), StringComparison.OrdinalIgnoreCase)) == true;

    var folder = Path.GetDirectoryName(newestBackupPath) ?? string.Empty;
    var extension = Path.GetExtension(newestBackupPath);
    // An explicit runFileStem wins. When the path is only manifested, the stem is empty, and
    // own-run files are then matched by manifest name alone.
    var stem = runFileStem ?? (namedLikeScheduledRun ? parsedStem : string.Empty);

    // Because && binds tighter than ||, this skips when the path is neither named like a run nor
    // manifested, or when folder or extension is empty.
    if (!namedLikeScheduledRun && !manifested || folder.Length == 0 || extension.Length == 0)
    {
      if (logger != null) logger.LogWarning("History retention skipped: '{Path}' is not named like a scheduled run", newestBackupPath);
      return Outcome.Nothing;
    }

    var plan = HistoryRetentionPlanner.Plan(CollectCandidates(folder, stem, extension, pinnedFileNames, failedRunFileNames, chainFileNames, ownRunFiles), rules);

    if (logger != null) logger.LogInformation(
      "History retention for '{Stem}': {Restorable} restorable version(s), {Delete} to delete, {Unrestorable} unrestorable left alone",
      stem, plan.RestorableCount, plan.DeleteCount, plan.Unrestorable.Count);

    var deleted = new List<string>();
    var failed = new List<string>();
    var skipped = new List<string>();

    foreach (var group in plan.DeleteGroups)
    {
      // Per-group flag: after one failed delete, later files in the same group are reported as
      // skipped and never attempted.
      var stranded = false;

      foreach (var candidate in group)
      {
        if (stranded)
        {
          skipped.Add(candidate.Id);
        }
        else if (DeleteFile(candidate.Id))
        {
          deleted.Add(candidate.Id);
          if (logger != null) logger.LogInformation("History retention deleted '{Path}'", candidate.Id);
        }
        else
        {
          failed.Add(candidate.Id);
          stranded = true;
          if (logger != null) logger.LogWarning("History retention could not delete '{Path}'; the rest of its chain is kept for the next run", candidate.Id);
        }
      }
    }

    return new Outcome(deleted, failed, skipped, plan);
  }

  public static List<RetentionCandidate> CollectCandidates(
    string folder,
    string stem,
    string extension,
    IReadOnlyCollection<string> pinnedFileNames = null,
    IReadOnlyCollection<string> failedRunFileNames = null,
    IReadOnlyCollection<string> chainFileNames = null,
    IReadOnlyCollection<OwnRunFileDto> ownRunFiles = null)
  {
    // All name lookups ignore case to match the OrdinalIgnoreCase comparisons used for paths.
    var pinned = new HashSet<string>(pinnedFileNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    var failed = new HashSet<string>(failedRunFileNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    var manifestedChain = new HashSet<string>(chainFileNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

    // If a file name appears twice in ownRunFiles, the later entry's start time overwrites the
    // earlier one.
    var startedByName = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    foreach (var run in ownRunFiles ?? Array.Empty<OwnRunFileDto>())
      if (!string.IsNullOrEmpty(run.FileName))
        startedByName[run.FileName] = run.StartedUtc;

    var candidates = new List<RetentionCandidate>();

    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
      return candidates;

    // A file counts as an own run if its parsed stem equals a non-empty stem, or if its name
    // appears in ownRunFiles.
    static bool IsOwnRunFile(string path, string stem, IReadOnlyDictionary<string, DateTime> startedByName)
      => !string.IsNullOrEmpty(stem) && TrySplitRunPath(path, out _, out var runStem, out _) && string.Equals(runStem, stem, StringComparison.OrdinalIgnoreCase)
         || startedByName.ContainsKey(Path.GetFileName(path));

    List<string> files;

    try
    {
      // The second Where keeps only exact extension matches rather than relying on the search
      // pattern. Files named as failed runs are excluded before any other check.
      files = Directory.EnumerateFiles(folder, "*" + extension)
        .Where(p => string.Equals(Path.GetExtension(p), extension, StringComparison.OrdinalIgnoreCase))
        .Where(p => !failed.Contains(Path.GetFileName(p)))
        .ToList();
    }
    catch
    {
      // Any enumeration error yields no candidates, so nothing is deleted.
      return candidates;
    }

    var scheduledChainFiles = files
      .Where(p => IsOwnRunFile(p, stem, startedByName))
      .ToList();

    if (scheduledChainFiles.Count == 0)
      return candidates;

    // Foreign files that are not listed and were written before the earliest own-run file are
    // ignored by the check below.
    var chainStart = scheduledChainFiles.Min(SafeWriteTimeUtc);

    foreach (var path in files)
    {
      var namedRun = scheduledChainFiles.Contains(path, StringComparer.OrdinalIgnoreCase);
      // A file counts as listed only if it is in the chain list and is not itself an own-run
      // manifest entry.
      var listed = manifestedChain.Contains(Path.GetFileName(path)) && !startedByName.ContainsKey(Path.GetFileName(path));
      if (!namedRun && !listed && SafeWriteTimeUtc(path) < chainStart)
        continue;

      // Virtual disk files are not read. They are treated as full backups with no parents and no
      // recorded creation time.
      var header = ScheduledBackupPath.IsVirtualDiskFile(path)
        ? new ImageHeaderReader.ImageHeader(false, Array.Empty<string>(), null)
        : ReadHeader(path);

      // A null header means the file could not be read, so it is skipped. Unlisted foreign files
      // are kept only when they are incremental.
      if (header == null || !namedRun && !listed && !header.IsIncremental)
        continue;

      var modified = SafeWriteTimeUtc(path);
      // Prefers the creation time in the header. Otherwise the run time is derived from the path,
      // write time, incremental flag and any manifest start time.
      var runStarted = header.CreatedLocal ?? ScheduledBackupPath.RunTimeLocal(new ScheduledBackupPath.ExistingBackup(path, modified, header.IsIncremental, startedByName.TryGetValue(Path.GetFileName(path), out var s) ? s : null));

      // The final flag is set for foreign files, chain-listed files and pinned files.
      candidates.Add(new RetentionCandidate(path, runStarted, !header.IsIncremental, header.Parents, !namedRun || listed || pinned.Contains(Path.GetFileName(path))));
    }

    return candidates;
  }

  public static bool TrySplitRunPath(string path, out string folder, out string stem, out string extension)
  {
    folder = stem = extension = string.Empty;

    if (string.IsNullOrWhiteSpace(path))
      return false;

    var name = Path.GetFileNameWithoutExtension(path);
    // The name must end in '_' followed by 15 characters. A length above 16 guarantees a non-empty
    // stem: for a 21-character name, name[^16] is index 5, and the stem is the first 5 characters.
    if (name.Length <= 16 || name[^16] != '_')
      return false;

    if (!DateTime.TryParseExact(name[^15..], "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
      return false;

    folder = Path.GetDirectoryName(path) ?? string.Empty;
    stem = name[..^16];
    extension = Path.GetExtension(path);

    // The out values stay filled even when this returns false because the folder or extension is
    // empty.
    return folder.Length > 0 && extension.Length > 0;
  }

  private static DateTime SafeWriteTimeUtc(string path)
  {
    try
    {
      return File.GetLastWriteTimeUtc(path);
    }
    catch
    {
      // A MinValue here makes chainStart MinValue as well, so no file is then excluded by age.
      return DateTime.MinValue;
    }
  }

  private static bool TryDelete(string path)
  {
    try
    {
      File.Delete(path);
      // Success is measured by the file being gone, so a path that was already missing counts as
      // deleted.
      return !File.Exists(path);
    }
    catch
    {
      return false;
    }
  }
}
