using MelsaRa.DiskImage.Contracts.Retention;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// The planned outcome of one retention sweep: the file deletions,
/// chain by chain (deletion stops at a chain's first failure), plus enough
/// counting to tell the user what would happen.
/// </summary>
public sealed class RetentionPlan
{
    /// <summary>
    /// Shared empty plan with outcome Disabled and zero counts.
    /// </summary>
    public static readonly RetentionPlan Empty = new RetentionPlan(Array.Empty<BackupFile>(), RetentionOutcome.Disabled, 0, 0, 0);

    private static readonly IReadOnlyDictionary<BackupFile, RetentionReason> EmptyReasons
        = new Dictionary<BackupFile, RetentionReason>();

    internal RetentionPlan(IReadOnlyList<BackupFile> filesToDelete,
        RetentionOutcome outcome, int liveCountBefore, int liveCountAfter, int chainCount, int orphanedCount = 0,
        IReadOnlyList<IReadOnlyList<BackupFile>>? chainsToDelete = null,
        IReadOnlyDictionary<BackupFile, RetentionReason>? keptReasons = null)
    {
        KeptReasons = keptReasons ?? EmptyReasons;
        FilesToDelete = filesToDelete;
        // When no chain split is given, every file is treated as one chain, so a single failure
        // halts all later deletions.
        ChainsToDelete = chainsToDelete ?? (filesToDelete.Count == 0
            ? Array.Empty<IReadOnlyList<BackupFile>>()
            : new IReadOnlyList<BackupFile>[] { filesToDelete });
        Outcome = outcome;
        LiveCountBefore = liveCountBefore;
        LiveCountAfter = liveCountAfter;
        ChainCount = chainCount;
        OrphanedCount = orphanedCount;
    }

    /// <summary>Every file the sweep would delete, in deletion order.</summary>
    public IReadOnlyList<BackupFile> FilesToDelete { get; }

    /// <summary>The sweep's files split by chain, each in deletion order.</summary>
    public IReadOnlyList<IReadOnlyList<BackupFile>> ChainsToDelete { get; }

    public RetentionOutcome Outcome { get; }

    /// <summary>Why each kept file is kept, for the preview.</summary>
    public IReadOnlyDictionary<BackupFile, RetentionReason> KeptReasons { get; }

    /// <summary>Restore points before the sweep.</summary>
    public int LiveCountBefore { get; }

    /// <summary>Restore points after the sweep.</summary>
    public int LiveCountAfter { get; }

    /// <summary>The number of chains.</summary>
    public int ChainCount { get; }

    /// <summary>
    /// Orphaned files the sweep leaves untouched; the count appears in the summary.
    /// </summary>
    public int OrphanedCount { get; }

    public bool AnythingToDelete
    {
        // Checks FilesToDelete only, not ChainsToDelete, so the two must agree when both are
        // passed.
        get { return FilesToDelete.Count > 0; }
    }

    public string Summary
    {
        get
        {
            // Example: "Applied: 3 file(s) to delete, 10 -> 7 restore point(s) in 2 chain(s)",
            // assuming an outcome named Applied. The orphan clause appears only when OrphanedCount
            // is above zero.
            return $"{Outcome}: {FilesToDelete.Count} file(s) to delete, {LiveCountBefore} -> {LiveCountAfter} restore point(s) in {ChainCount} chain(s)"
                + (OrphanedCount > 0 ? $", {OrphanedCount} orphaned file(s) left untouched" : string.Empty);
        }
    }
}
