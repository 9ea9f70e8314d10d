
namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Estimates the size of the next incremental backup from a set's own history. Pure
/// on its inputs so it is testable without a file system: the caller reads the versions and
/// the volume's capacity, the engine reads the verdict.
/// </summary>
public static class IncrementalSizeEstimator
{
    public const int DefaultSampleCount = 3;


    /// <summary>
    /// The mean size of the incremental versions a chain wrote lately, or
    /// <see langword="null"/> where the history says nothing and the engine has to keep its
    /// estimate of a full.
    /// </summary>
    /// <remarks>
    /// The newest versions only, and incrementals only: a version that wrote a full copy cost
    /// what a full costs. An estimate that came out at or above the volume's capacity — and a
    /// volume whose capacity is not known at all, which is why 0 has to be
    /// <see cref="IBackupManager"/>'s "send me any size" value rather than the absence of a
    /// judgement — is no estimate either, and nothing is subtracted for it.
    /// </remarks>
    public static ulong? Estimate(IEnumerable<BackupFile>? backupFiles, ulong ceiling, int sampleCount = DefaultSampleCount)
    {
        // A null history or a sample count of zero or less gives no estimate.
        if (backupFiles is null || sampleCount <= 0)
        {
            return null;
        }

        // Versions with no BackupTime sort as oldest, so they are sampled only when too few dated
        // ones exist.
        var sizes = backupFiles
            .Where(IsUsableSample)
            .OrderByDescending(backupFile => backupFile.BackupTime ?? DateTime.MinValue)
            .Take(sampleCount)
            .Select(backupFile => backupFile.Size)
            .ToList();
        if (sizes.Count == 0)
        {
            return null;
        }

        // Summing in ulong can wrap with very large sizes; for 100, 200 and 300 the mean is 200.
        ulong mean = sizes.Aggregate(0ul, (sum, size) => sum + size) / (ulong)sizes.Count;
        // A ceiling of 0 means the capacity is unknown and no upper bound applies; a mean of 0 is
        // no estimate.
        if (mean == 0 || (ceiling > 0 && mean >= ceiling))
        {
            return null;
        }

        return mean;
    }


    /// <summary>
    /// Only incrementals with a nonzero size count, and only those kept, or deleted for retention
    /// or for being empty.
    /// </summary>
    private static bool IsUsableSample(BackupFile backupFile)
        => backupFile.IsIncremental
        && backupFile.Size != 0
        && backupFile.DeletionReason is BackupFile.DeletionReasonType.NotDeleted
            or BackupFile.DeletionReasonType.Retention
            or BackupFile.DeletionReasonType.EmptyBackupFile;
}
