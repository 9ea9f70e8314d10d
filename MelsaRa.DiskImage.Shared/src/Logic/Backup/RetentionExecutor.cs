using MelsaRa.DiskImage.Contracts.Retention;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Executes a sweep plan deletion by deletion, in chain order, with per-file
/// callbacks for the progress display. Deletion of a chain stops at the first
/// file that resists, so no chain loses a middle member.
/// </summary>
public static class RetentionExecutor
{
    public readonly record struct Result(int Deleted, int Failed, int Skipped);

    /// <summary>
    /// Deletes a plan's files chain by chain, stopping a chain at its first
    /// failure and skipping its remainder. <paramref name="delete"/> returning
    /// false, or throwing, counts as a failure.
    /// </summary>
    public static Result Execute(RetentionPlan plan, Func<BackupFile, bool> delete,
        Action<BackupFile>? beforeDelete = null, Action<BackupFile>? onDeleted = null,
        Action<BackupFile>? onFailed = null, Action<BackupFile>? onSkipped = null)
    {
        if (plan == null)
        {
            throw new ArgumentNullException(nameof(plan));
        }
        if (delete == null)
        {
            throw new ArgumentNullException(nameof(delete));
        }
        int deleted = 0;
        int failed = 0;
        int skipped = 0;
        // Chains are independent: a failure in one chain does not stop the next.
        foreach (IReadOnlyList<BackupFile> chain in plan.ChainsToDelete)
        {
            bool abandoned = false;
            foreach (BackupFile file in chain)
            {
                // After a failure the rest of the chain is reported as skipped without calling
                // delete.
                if (abandoned)
                {
                    skipped++;
                    onSkipped?.Invoke(file);
                    continue;
                }
                beforeDelete?.Invoke(file);
                bool ok;
                try
                {
                    // An exception is swallowed and treated as a plain failure, so one bad file
                    // never aborts the sweep.
                    ok = delete(file);
                }
                catch
                {
                    ok = false;
                }
                if (ok)
                {
                    deleted++;
                    onDeleted?.Invoke(file);
                }
                else
                {
                    failed++;
                    // The chain's members after this one are skipped, so no later member is
                    // deleted without it.
                    abandoned = true;
                    onFailed?.Invoke(file);
                }
            }
        }
        // Deleted plus failed plus skipped always equals the total number of files in
        // ChainsToDelete.
        return new Result(deleted, failed, skipped);
    }
}
