using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Which files a backup run may still be writing, and when a retention pass
/// may follow a finished run.
/// </summary>
public static class ServiceRunFiles
{
    // HRESULTs of IOException:
    //   ERROR_SHARING_VIOLATION — someone still holds the file open for write
    //   ERROR_LOCK_VIOLATION    — someone holds a byte-range lock
    // Both mean "being written".
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    /// <summary>
    /// True once <paramref name="state"/> is final: <c>Succeeded</c>,
    /// <c>CompletedWithWarnings</c>, <c>Failed</c> or <c>Cancelled</c>.
    /// </summary>
    public static bool HasEnded(JobState state) => state is JobState.Completed
                                                         or JobState.CompletedWithWarnings
                                                         or JobState.Failed
                                                         or JobState.Cancelled;

    /// <summary>The subset of <see cref="HasEnded"/> that counts as a good copy —
    /// <c>CompletedWithWarnings</c> counts, <c>Failed</c> and <c>Cancelled</c> never do.</summary>
    public static bool Succeeded(JobState state) => state is JobState.Completed or JobState.CompletedWithWarnings;

    /// <summary>
    /// True while something still holds <paramref name="path"/> open for writing.
    /// A <c>FileShare.Read</c> open fails exactly then.
    /// </summary>
    public static bool IsBeingWritten(string path)
    {
        try
        {
            // Opening for read while allowing only other readers fails if any other handle has
            // write access. That failure is the "being written" signal.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return false;
        }
        catch (IOException e) when (e.HResult is SharingViolation or LockViolation)
        {
            return true;
        }
        catch (Exception)
        {
            // Physically unreadable — gone, deleted under us, access lost. Not
            // "still being written".
            return false;
        }
    }

    /// <summary>
    /// Probe for files that unfinished backup runs are still writing, matched by
    /// file name. While an unfinished run of <paramref name="backupSetId"/> names no
    /// destination yet, every path answers "yes".
    /// </summary>
    public static Func<string, bool> StillBeingWritten(Guid backupSetId, IEnumerable<JobDto> jobs)
    {
        var unfinished = jobs
            .Where(j => j.Type == JobType.Backup && !HasEnded(j.State))
            .ToList();

        // A run of this profile without a destination could be writing any of its files.
        var unresolvableLinkage = unfinished.Exists(j => BelongsTo(j, backupSetId) && string.IsNullOrEmpty(j.DestinationPath));
        // Without a destination there is no file name to match on, so every path counts as busy
        // until the run names one.
        if (unresolvableLinkage) return _ => true;

        // Matching uses the file name only, case-insensitively. A file with the same name in
        // another folder also counts as busy. Runs of every profile contribute names, not just
        // this one.
        var names = new HashSet<string>(unfinished
            .Select(j => Path.GetFileName(j.DestinationPath))
            .Where(name => !string.IsNullOrEmpty(name)),
            StringComparer.OrdinalIgnoreCase);

        return path => names.Contains(Path.GetFileName(path));
    }

    /// <summary>
    /// True when <paramref name="backupSetId"/> has a backup run that has not
    /// ended, or an ended run whose second copy still holds it open.
    /// </summary>
    public static bool HasUnfinishedRun(Guid backupSetId, IEnumerable<JobDto> jobs)
        => jobs.Any(j => j.Type == JobType.Backup
                      && BelongsTo(j, backupSetId)
                      && (!HasEnded(j.State)
                          || j.SecondCopy?.HoldsRunOpen == true));

    /// <summary>
    /// The backup job whose completion may trigger the retention sweep, or null
    /// while none should run (<paramref name="backupSetId"/>: this profile).
    /// </summary>
    /// <remarks>
    /// Only the newest ended service run counts, and only once it is handled,
    /// succeeded and its destination lies in the plan. Nothing while a run of the
    /// profile is unfinished.
    /// </remarks>
    public static JobDto? RetentionTrigger(
        Guid backupSetId,
        IEnumerable<JobDto> jobs,
        ICollection<string> handledJobIds,
        Func<string, bool> isInPlan)
    {
        var list = jobs.ToList();
        // The list is materialized so the jobs are enumerated only once across both passes.
        if (HasUnfinishedRun(backupSetId, list)) return null;

        // Only DefinitionId links count here, while HasUnfinishedRun also accepts ContextMetadata.
        // A run without CompletedAtUtc is ordered by CreatedAtUtc.
        var last = list
            .Where(j => j.Type == JobType.Backup && IsServiceRunOf(j, backupSetId) && HasEnded(j.State))
            .OrderByDescending(j => j.CompletedAtUtc ?? j.CreatedAtUtc)
            .FirstOrDefault();

        // Only the newest ended run is considered. If it is unhandled or failed, the result is
        // null even when an older run succeeded.
        if (last is null || !handledJobIds.Contains(last.Id) || !Succeeded(last.State)) return null;
        // An empty destination never reaches isInPlan.
        return !string.IsNullOrEmpty(last.DestinationPath) && isInPlan(last.DestinationPath) ? last : null;
    }

    /// <summary>
    /// True for the backup run whose <c>DefinitionId</c> is the profile.
    /// </summary>
    private static bool IsServiceRunOf(JobDto job, Guid backupSetId)
        => Guid.TryParse(job.DefinitionId, out var definitionId) && definitionId == backupSetId;

    /// <summary>
    /// True for a run of the profile, by <c>DefinitionId</c> or by
    /// <c>ContextMetadata["BackupSetId"]</c>.
    /// </summary>
    private static bool BelongsTo(JobDto job, Guid backupSetId)
        => IsServiceRunOf(job, backupSetId)
           || (Guid.TryParse(job.ContextMetadata?.GetValueOrDefault("BackupSetId"), out var id) && id == backupSetId);
}
