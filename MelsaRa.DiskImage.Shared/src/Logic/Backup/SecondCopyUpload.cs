using System.Globalization;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using ResWizard = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// What the second copy is uploading right now: percentage, bytes done, total and speed as reported by the worker.
/// </summary>
/// <remarks>
/// A snapshot of one poll, with no smoothing.
/// </remarks>
public sealed record SecondCopyUpload(
    double Percent,
    long BytesDone,
    long? TotalBytes,
    long? SpeedBytesPerSecond)
{
    /// <summary>
    /// The upload of a worker that is uploading in the background, or null.
    /// </summary>
    public static SecondCopyUpload? From(SecondCopyOutcomeDto? outcome)
    {
        if (outcome == null || !outcome.IsUploadingInBackground)
        {
            return null;
        }
        OperationProgressDto? progress = outcome.Progress;
        // Percent is clamped to 0 to 100 so an overshooting report cannot show over 100.
        return new SecondCopyUpload(
            Math.Clamp(progress?.PercentComplete ?? 0d, 0d, 100d),
            progress?.BytesProcessed ?? 0,
            progress?.TotalBytes,
            progress?.SpeedBytesPerSecond);
    }

    /// <summary>
    /// Each set's upload at this moment, keyed by the backup job's <c>DefinitionId</c>, or by its
    /// <c>BackupSetId</c> metadata entry when the job has none.
    /// </summary>
    public static IReadOnlyDictionary<Guid, SecondCopyUpload> ByBackupSet(IEnumerable<JobDto> jobs)
    {
        var uploads = new Dictionary<Guid, SecondCopyUpload>();
        // Oldest first, so a later upload for the same set replaces an earlier one.
        foreach (JobDto job in jobs
            .Where(j => j.Type == JobType.Backup)
            .OrderBy(j => j.CreatedAtUtc))
        {
            // DefinitionId wins; the metadata entry is only read when it is null or empty. Ids
            // that do not parse as a Guid are skipped.
            string? id = string.IsNullOrEmpty(job.DefinitionId)
                ? job.ContextMetadata?.GetValueOrDefault("BackupSetId")
                : job.DefinitionId;
            if (Guid.TryParse(id, out Guid backupSetId) && From(job.SecondCopy) is { } upload)
            {
                uploads[backupSetId] = upload;
            }
        }
        return uploads;
    }

    /// <summary>The remaining time, once a speed is known.</summary>
    public TimeSpan? Remaining =>
        SpeedBytesPerSecond is > 0 && TotalBytes is { } total && total > BytesDone
            ? TimeSpan.FromSeconds((total - BytesDone) / (double)SpeedBytesPerSecond.Value)
            : null;

    /// <summary>
    /// The label: the percentage and, when known, the remaining time.
    /// </summary>
    public string ProgressText
    {
        get
        {
            // Truncated, so 99.9 shows as 99 until the worker reports 100.
            string percent = ((int)Percent).ToString(CultureInfo.CurrentCulture);

            if (Remaining is not { } remaining)
            {
                return string.Format(CultureInfo.CurrentCulture, ResWizard.SecondCopy_Upload_PercentOnly, percent);
            }
            if (remaining < TimeSpan.FromMinutes(1))
            {
                return string.Format(CultureInfo.CurrentCulture, ResWizard.SecondCopy_Upload_AlmostDone, percent);
            }

            // Hours are rounded, minutes rounded up: 90.2 minutes shows as 2 hours, 4.1 minutes as
            // 5 minutes.
            string duration = remaining >= TimeSpan.FromHours(1)
                ? string.Format(CultureInfo.CurrentCulture, ResWizard.SecondCopy_Upload_Hours, (int)Math.Round(remaining.TotalHours))
                : string.Format(CultureInfo.CurrentCulture, ResWizard.SecondCopy_Upload_Minutes, (int)Math.Ceiling(remaining.TotalMinutes));

            return string.Format(CultureInfo.CurrentCulture, ResWizard.SecondCopy_Upload_Progress, percent, duration);
        }
    }

    /// <summary>
    /// Whether what is shown changed between two snapshots, so labels repaint only when needed.
    /// </summary>
    public static bool ChangedVisibly(SecondCopyUpload? shown, SecondCopyUpload? now)
    {
        if (shown == null || now == null)
        {
            // True when exactly one side is null.
            return shown == null != (now == null);
        }
        // Compares the label only, so speed or byte changes that do not alter the text cause no
        // repaint.
        return shown.ProgressText != now.ProgressText;
    }
}
