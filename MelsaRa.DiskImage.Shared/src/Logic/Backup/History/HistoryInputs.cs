namespace MelsaRa.DiskImage.Shared.Logic.Backup.History;

using MelsaRa.DiskImage.Contracts.Retention;

/// <summary>
/// The numbers behind the history sizing, gathered in one place.
/// </summary>
/// <param name="FullBytes">The size of a full backup.</param>
/// <param name="ChangeBytes">The size of a typical incremental.</param>
/// <param name="AvailableBytes">The total free space on the destination, or null when unknown.</param>
/// <param name="DestinationName">What to call the destination in messages.</param>
public sealed record HistoryInputs(ulong FullBytes, ulong ChangeBytes, ulong? AvailableBytes, string DestinationName)
{
    /// <summary>
    /// Builds the inputs from an existing backup set and the destination's free space.
    /// </summary>
    /// <param name="backupSet">The backup set.</param>
    /// <param name="freeBytes">The destination's free space, or null when unknown.</param>
    /// <param name="destinationName">What to call the destination.</param>
    /// <returns>The gathered inputs.</returns>
    public static HistoryInputs For(BackupSet backupSet, ulong? freeBytes, string destinationName)
    {
        // 0 means the planned size was never recorded (legacy plans).
        ulong current = backupSet.PlanFullBackupSize ?? 0;

        // Only surviving files with a known size count; deleted or zero-size entries would distort
        // both the average and the reclaimable space.
        List<BackupFile> files = backupSet.BackupFiles?
            .Where(f => f.DeletionReason == BackupFile.DeletionReasonType.None && f.Size > 0)
            .ToList() ?? [];
        List<BackupFile> incrementals = files.Where(f => f.IsIncremental).ToList();

        // Average wants three data points; one file's sizes are noise. Without them,
        // the default estimate for the current full is used.
        ulong change = incrementals.Count >= 3
            ? (ulong)incrementals.Average(f => (double)f.Size)
            : HistoryStorageEstimator.DefaultChangeBytes(current);
        // Existing backups are added to the free space, since the history would reuse their room.
        // For example, 100 GB free plus 40 GB of kept files gives 140 GB. The sum goes through
        // double, so very large totals lose precision.
        ulong? available = freeBytes.HasValue
            ? freeBytes.Value + (ulong)files.Sum(f => (double)f.Size)
            : null;

        return new HistoryInputs(current, change, available, destinationName);
    }
}
