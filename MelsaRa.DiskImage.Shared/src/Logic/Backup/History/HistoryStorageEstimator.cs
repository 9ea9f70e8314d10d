using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskImage.Contracts.Retention;

namespace MelsaRa.DiskImage.Shared.Logic.Backup.History;

/// <summary>
/// The outcome of estimating what a history would cost on disk.
/// </summary>
/// <param name="PeakBytes">The most the history needs at once over the coming weeks.</param>
/// <param name="Today">The retention plan for the history as it stands today.</param>
/// <param name="Series">The simulated runs up to and including today.</param>
public sealed record HistoryEstimate(
    ulong PeakBytes,
    HistoryRetentionResult Today,
    IReadOnlyList<RetentionCandidate> Series);

/// <summary>
/// How plainly the wizard should speak about the room the history will need.
/// </summary>
public enum HistoryFit
{
    /// <summary>Comfortably within the room available.</summary>
    Fits,

    /// <summary>Fits, but only just.</summary>
    Tight,

    /// <summary>More than the volume holds right now.</summary>
    DoesNotFit,

    /// <summary>No room figure is known, so the page says nothing.</summary>
    Unknown,
}

/// <summary>
/// Estimates the storage footprint of a proposed set of backup rules
/// from the size of a full backup and the change a day brings.
///
/// <para>
/// One run per day is simulated, from far enough back for the rules to
/// reach their oldest tier up to a few weeks ahead, and each day from today
/// onward is planned with the retention planner. The largest footprint seen
/// is the peak.
/// </para>
/// </summary>
public static class HistoryStorageEstimator
{
    /// <summary>
    /// How much of a full backup a day’s change costs (2%), used only
    /// where nothing better is known about the source.
    /// </summary>
    public const double DefaultDailyChangeShare = 0.02;

    /// <summary>The top share of the volume in which a fit counts as tight.</summary>
    public const double TightShare = 0.15;

    /// <summary>The most a differential can cost, as a share of a full backup.</summary>
    private const double MaxDifferentialShare = 0.6;

    /// <summary>How many days past today are simulated when looking for the peak.</summary>
    private const int PeakWindowDays = 35;

    /// <summary>The longest span the wizard words in months.</summary>
    public const int MaxMonthsUntilFull = 120;

    /// <summary>The daily change assumed for a full backup of the given size.</summary>
    public static ulong DefaultChangeBytes (ulong fullBytes) => (ulong) (fullBytes * DefaultDailyChangeShare);

    /// <summary>
    /// Historical depth in days: enough for every tier the rules keep plus a
    /// two-month margin, bounded by the cadence.
    /// </summary>
    private static int HistoryDays (HistoryRetentionRules rules, FullBackupCadence cadence)
    {
        // Each tier is turned into days (a week as 7, a month as 31, a year as 366) plus 62 days
        // of margin; 7 daily, 4 weekly and 12 monthly give 7 + 28 + 372 + 62 = 469 days.
        var daily = rules.KeepDaily + 7 * rules.KeepWeekly + 31 * rules.KeepMonthly + 366 * rules.KeepYearly + 62;
        var horizon = cadence == FullBackupCadence.Daily ? 400 : 3700;
        // Never less than 90 days, and at most 400 with a daily full or 3700 otherwise, so a long
        // yearly tier cannot make the simulation unbounded.
        return Math.Clamp(daily, 90, horizon);
    }

    /// <summary>One simulated past (or planned future) run, with the days since its base.</summary>
    private sealed record SimulatedRun(RetentionCandidate Candidate, int DaysSinceBase);

    /// <summary>Estimates already computed, keyed by everything they depend on.</summary>
    private static readonly ConcurrentDictionary<(HistoryRetentionRules rules, FullBackupCadence cadence, BackupStrategy strategy, ulong fullBytes, ulong changeBytes, DateTime today, int everyN), HistoryEstimate> Cache = new();

    /// <summary>
    /// Results are cached per normalized rule set and calendar day, so a wizard asking again with
    /// the same inputs gets the same object back.
    /// </summary>
    public static HistoryEstimate Estimate (HistoryRetentionRules rules, FullBackupCadence cadence, BackupStrategy strategy, ulong fullBytes, ulong changeBytes, DateTime today, int everyN = 5)
    {
        // Normalizing before building the key lets rule sets that differ only in form share one
        // cache entry.
        rules = rules.Normalized();
        // Only the date is part of the key, so two calls on the same day with different times hit
        // the same entry.
        var key = (rules, cadence, strategy, fullBytes, changeBytes, today.Date, everyN);
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var value = Compute(rules, cadence, strategy, fullBytes, changeBytes, today, everyN);
        // Once more than 64 entries exist the whole cache is dropped rather than trimmed, so
        // memory stays bounded.
        if (Cache.Count > 64)
        {
            Cache.Clear();
        }
        Cache[key] = value;
        return value;
    }

    private static HistoryEstimate Compute(HistoryRetentionRules rules, FullBackupCadence cadence, BackupStrategy strategy, ulong fullBytes, ulong changeBytes, DateTime today, int everyN)
    {
        var historyDepth = HistoryDays(rules, cadence);

        var history = Simulate(today.Date, historyDepth, PeakWindowDays, cadence, strategy, everyN);
        // The simulated list starts historyDepth days back, so today sits at exactly that index.
        var todayIndex = historyDepth;
        var peak = 0UL;
        HistoryRetentionResult? todayResult = null;

        // Plan every day from today through the peak window and keep the largest footprint.
        for (var i = todayIndex; i < history.Count; i++)
        {
            // The planner only sees runs up to day i, as it would on that day; this makes the loop
            // quadratic in the number of days.
            var prefix = history.Take(i + 1).Select(r => r.Candidate).ToList();
            var plan = HistoryRetentionPlanner.Plan(prefix, rules);
            // Cost is summed over the whole history, but only the ids the plan kept count.
            var kept = KeptBytes(plan, history, fullBytes, changeBytes);
            peak = Math.Max(peak, kept);
            // The first pass is today, so only today's plan is kept as the result.
            todayResult ??= plan;
        }

        // The series stops at today; days in the peak window are used only for the peak.
        return new HistoryEstimate(PeakBytes: peak, Today: todayResult!, Series: [.. history.Take(todayIndex + 1).Select(r => r.Candidate)]);
    }

    /// <summary>
    /// How much the history grows in a month: one full backup plus 29 days
    /// of change, the wizard's "grows about X GB a month".
    /// </summary>
    public static ulong MonthlyGrowthBytes (ulong fullBytes, ulong changeBytes) => fullBytes + 29UL * changeBytes;

    /// <summary>
    /// How many months of growth fit in <paramref name="availableBytes"/>, the
    /// wizard's "about X months". Null when nothing grows or when the answer is
    /// more than <see cref="MaxMonthsUntilFull"/>, in which case the page speaks
    /// of years.
    /// </summary>
    public static int? MonthsUntilFull (ulong availableBytes, ulong fullBytes, ulong changeBytes)
    {
        var growth = MonthlyGrowthBytes(fullBytes, changeBytes);
        if (growth == 0UL)
        {
            return null;
        }
        // Rounded to whole months with halves going up, so 2.5 months reads as 3.
        var months = Math.Round((double) availableBytes / growth, MidpointRounding.AwayFromZero);
        // Anything past the cap gives null, which the page words in years.
        return months <= MaxMonthsUntilFull ? (int) months : null;
    }

    /// <summary>
    /// How the estimate reads against the room available: comfortable, tight,
    /// over, or nothing to read a volume against.
    /// </summary>
    public static HistoryFit Judge (ulong neededBytes, ulong? availableBytes)
    {
        // Both a missing figure and zero room count as unknown, so nothing is judged against an
        // empty volume.
        if (availableBytes is not ({ } available and not 0UL))
        {
            return HistoryFit.Unknown;
        }

        if (neededBytes > available)
        {
            return HistoryFit.DoesNotFit;
        }

        // With TightShare at 0.15, a need up to 85% of the room fits; from there up to 100% is
        // tight.
        if (neededBytes <= available * (1 - TightShare))
        {
            return HistoryFit.Fits;
        }

        return HistoryFit.Tight;
    }

    /// <summary>
    /// The most months of monthly detail that fit within
    /// <paramref name="availableBytes"/>, found by bisection up to the rules'
    /// own monthly count, with the yearly tier left out.
    /// </summary>
    public static int MonthsThatFit (HistoryRetentionRules rules, ulong fullBytes, ulong changeBytes, ulong availableBytes, DateTime today)
    {
        bool Fits (int months)
        {
            // Every probe simulates a changing cadence with incrementals and no yearly tier,
            // whatever cadence and strategy the caller uses.
            var estimate = Estimate(rules with { KeepMonthly = months, KeepYearly = 0 }, FullBackupCadence.Changing, BackupStrategy.Incremental, fullBytes, changeBytes, today);
            return estimate.PeakBytes <= availableBytes;
        }

        var lo = 0;
        // The search never goes above the rules' own monthly count; a negative count returns 0 at
        // once.
        var hi = rules.KeepMonthly;
        while (lo < hi)
        {
            // Rounding mid up keeps lo moving when lo + 1 equals hi, so the loop ends; it relies
            // on the peak growing with more months.
            var mid = (lo + hi + 1) / 2;
            if (Fits(mid))
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return lo;
    }

    private static List<SimulatedRun> Simulate(DateTime today, int historyDays, int futureDays, FullBackupCadence cadence, BackupStrategy strategy, int everyN)
    {
        var runs = new List<SimulatedRun>(historyDays + futureDays + 1);
        var chain = new List<string>();
        DateTime? lastFull = null;
        var sinceFull = 0;
        for (var offset = -historyDays; offset <= futureDays; offset++)
        {
            // Every run is placed at 20:00 so each day has one run at a fixed time.
            var when = today.AddDays(offset).AddHours(20);
            // Ids count up from zero with five digits, so they sort in order.
            var id = "run" + (offset + historyDays).ToString("D5");
            var mustBeFull = strategy == BackupStrategy.Full ||
                RetentionCalendar.RequiresFullBackup(cadence, when, lastFull, sinceFull, everyN);
            if (mustBeFull)
            {
                // A full run starts a new chain; later runs refer only to ids from this chain.
                chain.Clear();
                chain.Add(id);
                lastFull = when;
                sinceFull = 0;
                runs.Add(new SimulatedRun(new RetentionCandidate(Id: id, BackupTime: when, IsBase: true, Ancestors: [], IsPinned: false), DaysSinceBase: 0));
            }
            else
            {
                sinceFull++;
                // A differential grows from its base, an incremental from the one before it.
                var ancestors = strategy == BackupStrategy.Differential ? new[] { chain[0] } : chain.ToArray();
                runs.Add(new SimulatedRun(new RetentionCandidate(Id: id, BackupTime: when, IsBase: false, Ancestors: ancestors, IsPinned: false), DaysSinceBase: sinceFull));
                // Differentials are not added to the chain, so chain[0] stays the base for all of
                // them.
                if (strategy != BackupStrategy.Differential)
                {
                    chain.Add(id);
                }
            }
        }

        return runs;
    }

    /// <summary>
    /// What the planner's keeps cost: a full backup its whole size, a
    /// differential the change since its base (capped at a share of a full
    /// backup), and any other run one day's change.
    /// </summary>
    private static ulong KeptBytes(HistoryRetentionResult plan, List<SimulatedRun> runs, ulong fullBytes, ulong changeBytes)
    {
        var total = 0UL;
        foreach (var run in runs)
        {
            if (!plan.Kept.ContainsKey(run.Candidate.Id))
            {
                continue;
            }

            if (run.Candidate.IsBase)
            {
                total += fullBytes;
            }
            else if (run.Candidate.Ancestors.Count == 1 && run.DaysSinceBase > 1)
            {
                // One ancestor and more than a day since it: a differential,
                // grown from that base.
                total += (ulong) Math.Min(fullBytes * MaxDifferentialShare, (double) changeBytes * run.DaysSinceBase);
            }
            else
            {
                total += changeBytes;
            }
        }

        return total;
    }
}
