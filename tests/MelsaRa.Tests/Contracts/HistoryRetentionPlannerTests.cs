/*
 * Checks HistoryRetentionPlanner.Plan. Plan takes backup points, each with a time, a full flag,
 * parent references and a pin flag. It returns the kept points with their reasons, the groups to
 * delete, the unrestorable points and counts. In these tests the first count of
 * HistoryRetentionRules produces Daily keeps and the second produces Weekly keeps.
 */
using MelsaRa.DiskImage.Contracts.Retention;

namespace MelsaRa.Tests.Contracts;

public class HistoryRetentionPlannerTests
{
    private static readonly DateTime Day1 = new(2024, 1, 1, 20, 0, 0);

    // Two chains: F1 <- I2 <- I3 and F4 <- I5 <- I6, one run a day.
    private static List<RetentionCandidate> TwoChains(string pinned = null) =>
    [
        new("F1", Day1, true, [], pinned == "F1"),
        new("I2", Day1.AddDays(1), false, ["F1"], pinned == "I2"),
        new("I3", Day1.AddDays(2), false, ["F1", "I2"], pinned == "I3"),
        new("F4", Day1.AddDays(3), true, [], pinned == "F4"),
        new("I5", Day1.AddDays(4), false, ["/backups/F4"], pinned == "I5"),
        new("I6", Day1.AddDays(5), false, ["F4", "I5"], pinned == "I6"),
    ];

    [Fact]
    public void KeepsTheNewestDaysWithTheirBaseAndDeletesTheOldChainDependentsFirst()
    {
        // Keeping two days keeps I6 and I5, and both depend on F4, so F4 is kept as required. I5
        // names F4 through a path, which still resolves. Nothing in the first chain is kept, so
        // I3, I2 and F1 form one group, ordered dependents before their base.
        var result = HistoryRetentionPlanner.Plan(TwoChains(), new HistoryRetentionRules(2, 0, 0, 0));

        var group = Assert.Single(result.DeleteGroups);
        Assert.Equal(["I3", "I2", "F1"], group.Select(c => c.Id));
        // The lookup by "i6" succeeds, so Kept ignores case; RestorableCount is six because it
        // counts points before deletion.
        Assert.Equal(RetentionReason.Daily | RetentionReason.Newest, result.Kept["i6"]);
        Assert.Equal(RetentionReason.Daily, result.Kept["I5"]);
        Assert.Equal(RetentionReason.RequiredByLaterVersion, result.Kept["F4"]);
        Assert.Equal(6, result.RestorableCount);
    }

    [Fact]
    public void PinnedPointIsKeptWithoutTakingASlot()
    {
        // The pinned I6 uses neither daily slot, so I5 and F4 take both, and I5 is also marked as
        // the newest unpinned point; the three points of the first chain are deleted.
        var result = HistoryRetentionPlanner.Plan(TwoChains(pinned: "I6"), new HistoryRetentionRules(2, 0, 0, 0));

        Assert.Equal(RetentionReason.Pinned, result.Kept["I6"]);
        Assert.Equal(RetentionReason.Daily | RetentionReason.Newest, result.Kept["I5"]);
        Assert.Equal(RetentionReason.Daily, result.Kept["F4"]);
        Assert.Equal(3, result.DeleteCount);
    }

    [Fact]
    public void UnresolvableChainsAreNeitherKeptByRulesNorDeleted()
    {
        List<RetentionCandidate> candidates =
        [
            new("/a/F1", Day1, true, []),
            new("/b/F1", Day1.AddDays(1), true, []),
            new("I3", Day1.AddDays(2), false, ["F1"]),          // name matches two points
            new("I4", Day1.AddDays(3), false, ["missing.omg"]),
            new("I5", Day1.AddDays(4), false, []),
        ];

        // All counts are zero. I3's parent name F1 matches two points, I4's parent is absent and
        // I5 is incremental with no parent, so all three are unrestorable and are neither kept nor
        // deleted. Of the two fulls only /a/F1 is deleted.
        var result = HistoryRetentionPlanner.Plan(candidates, new HistoryRetentionRules(0, 0, 0, 0));

        Assert.Equal(["I3", "I4", "I5"], result.Unrestorable.Select(c => c.Id));
        Assert.Equal(2, result.RestorableCount);
        Assert.Equal(["/a/F1"], result.DeleteGroups.SelectMany(g => g).Select(c => c.Id));
    }

    [Fact]
    public void WeeklyKeepsTheFirstPointOfTheNewestMondayWeek()
    {
        var monday = new DateTime(2024, 1, 8, 20, 0, 0);
        List<RetentionCandidate> fulls =
        [
            new("sun", monday.AddDays(-1), true, []),
            new("mon", monday, true, []),
            new("fri", monday.AddDays(4), true, []),
        ];

        // Weeks start on Monday. The newest week holds mon and fri, and its first point, mon,
        // fills the one weekly slot. fri is kept as the newest point, and sun, in the week before,
        // is deleted.
        var result = HistoryRetentionPlanner.Plan(fulls, new HistoryRetentionRules(0, 1, 0, 0));

        Assert.Equal(RetentionReason.Weekly, result.Kept["mon"]);
        Assert.Equal(RetentionReason.Newest, result.Kept["fri"]);
        Assert.Equal(["sun"], result.DeleteGroups.SelectMany(g => g).Select(c => c.Id));
    }
}
