/*
 * Builds a history of three chains, an orphaned incremental and a row that retention already
 * deleted. It then checks the keep-N plan from RetentionPlanner and the deletion pass of
 * RetentionExecutor over that history.
 */
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.Tests.Shared;

public class RetentionTests
{
    /// <summary>
    /// The day number sets creation order; all fixtures share the month and the time of day.
    /// </summary>
    private static BackupFile Full(string path, int day) =>
        new() { Filename = path, BackupCreationTime = new DateTime(2024, 3, day, 10, 0, 0) };

    private static BackupFile Inc(string path, int day, string basePath) =>
        new() { Filename = path, IsIncremental = true, BaseFilename = basePath, BackupCreationTime = new DateTime(2024, 3, day, 10, 0, 0) };

    // Chains A (full + 2 incrementals, one recorded under a moved folder), B (full + 1), C (full),
    // an orphan incremental and an already-deleted row.
    private static BackupFileCollection Files() => new()
    {
        Full("/t/A.dia", 1), Inc("/t/A1.dia", 2, "/t/A.dia"), Inc("/t/A2.dia", 3, "/moved/A.dia"),
        Full("/t/B.dia", 4), Inc("/t/B1.dia", 5, "/t/B.dia"),
        Full("/t/C.dia", 6),
        Inc("/t/X1.dia", 7, "/t/gone.dia"),
        new BackupFile { Filename = "/t/Old.dia", BackupCreationTime = new DateTime(2024, 2, 1), DeletionReason = BackupFile.DeletionReasonType.Retention },
    };

    [Fact]
    public void KeepN_DeletesOldestWholeChains_NewestIncrementalFirst_OrphansNotCounted()
    {
        // There are six live files (A, A1, A2, B, B1, C). X1 is counted as the one orphan, and Old
        // is excluded because it is already deleted. Keeping three removes the oldest chain A,
        // newest incremental first. A2 is treated as part of A even though its base path names
        // another folder.
        RetentionPlan plan = RetentionPlanner.Plan(Files(), 3, useLiveCheck: false);

        Assert.Equal(RetentionOutcome.LimitReached, plan.Outcome);
        Assert.Equal(new[] { "/t/A2.dia", "/t/A1.dia", "/t/A.dia" }, plan.FilesToDelete.Select(f => f.Filename));
        Assert.Equal((6, 3, 1), (plan.LiveCountBefore, plan.LiveCountAfter, plan.OrphanedCount));

        // The last chain with a base backup survives even a limit of one.
        RetentionPlan tight = RetentionPlanner.Plan(Files(), 1, useLiveCheck: false);
        Assert.DoesNotContain(tight.FilesToDelete, f => f.Filename == "/t/C.dia");
        Assert.Equal(5, tight.FilesToDelete.Count);

        // A limit equal to the six live files deletes nothing.
        Assert.Equal(RetentionOutcome.WithinLimit, RetentionPlanner.Plan(Files(), 6, useLiveCheck: false).Outcome);
    }

    [Fact]
    public void Executor_AbandonsChainAfterFailure_ButContinuesWithNextChain()
    {
        RetentionPlan plan = RetentionPlanner.Plan(Files(), 1, useLiveCheck: false);
        var attempted = new List<string>();

        // The plan order is A2, A1, A, B1, B. A1 throws, so A, its base, is skipped and not
        // attempted, and chain B is still deleted. That gives three deleted (A2, B1, B), one
        // failed and one skipped.
        RetentionExecutor.Result result = RetentionExecutor.Execute(plan, f =>
        {
            attempted.Add(f.Filename);
            if (f.Filename == "/t/A1.dia") throw new IOException("locked");
            return true;
        });

        Assert.Equal(new RetentionExecutor.Result(Deleted: 3, Failed: 1, Skipped: 1), result);
        Assert.DoesNotContain("/t/A.dia", attempted);
        Assert.Contains("/t/B.dia", attempted);
    }
}
