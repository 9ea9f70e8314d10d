using System;

namespace MelsaRa.DiskImage.Contracts.Retention;

/// <summary>When a chained backup plan writes a fresh full backup.</summary>
public enum FullBackupCadence
{
    EveryMonth,
    EveryWeek,
    EveryNIncrementals,
    Never,
    Daily,
    Yearly,
    Changing
}

public enum RetentionMode
{
    KeepAllBackups,
    FixedNumber,
    History,
    FullOnly
}

public enum RetentionOutcome
{
    Disabled,
    WithinLimit,
    LimitReached,
    WithinHistory,
    OutsideHistory
}

/// <summary>Why the planner keeps a restore point; one point can be kept for several reasons.</summary>
[Flags]
public enum RetentionReason
{
    Pinned = 1,
    Newest = 2,
    Daily = 4,
    Weekly = 8,
    Monthly = 16,
    Yearly = 32,
    RequiredByLaterVersion = 64
}

public enum HistoryPreset
{
    Week,
    Month,
    Quarter,
    Year,
    Custom
}

/// <summary>
/// How much history a plan keeps: one restore point for each of the newest days, weeks, months and years
/// counted, and never fewer than the newest <see cref="KeepNewestAtLeast"/>.
/// </summary>
public sealed record HistoryRetentionRules(int KeepDaily, int KeepWeekly, int KeepMonthly, int KeepYearly, int KeepNewestAtLeast = 1)
{
    /// <summary>No negative counts, and at least the newest restore point.</summary>
    public HistoryRetentionRules Normalized() => new(
        Math.Max(0, KeepDaily), Math.Max(0, KeepWeekly), Math.Max(0, KeepMonthly), Math.Max(0, KeepYearly),
        Math.Max(1, KeepNewestAtLeast));

    /// <summary>The rules each preset stands for; Custom starts from Month.</summary>
    public static HistoryRetentionRules ForPreset(HistoryPreset preset) => preset switch
    {
        HistoryPreset.Week => new(7, 0, 0, 0, 3),
        HistoryPreset.Quarter => new(7, 4, 3, 0, 3),
        HistoryPreset.Year => new(7, 4, 12, 0, 3),
        _ => new(7, 4, 1, 0, 3),
    };

    /// <summary>
    /// The full-backup cadence that lets these rules delete old chains: a full backup each month when a month
    /// or year is kept, otherwise each week.
    /// </summary>
    public FullBackupCadence DerivedFullBackupCadence
        => KeepMonthly > 0 || KeepYearly > 0 ? FullBackupCadence.EveryMonth : FullBackupCadence.EveryWeek;
}

/// <summary>The calendar periods the retention rules count in; weeks start on Monday.</summary>
public static class RetentionCalendar
{
    public static DateTime DayKey(DateTime time) => time.Date;

    public static DateTime WeekKey(DateTime time) => time.Date.AddDays(-(((int)time.DayOfWeek + 6) % 7));

    public static DateTime MonthKey(DateTime time) => new(time.Year, time.Month, 1);

    public static DateTime YearKey(DateTime time) => new(time.Year, 1, 1);

    /// <summary>
    /// Whether a run at <paramref name="when"/> must write a full backup under <paramref name="cadence"/>: always
    /// without an earlier full, in a new week or month than <paramref name="lastFull"/>, or once
    /// <paramref name="sinceFull"/> change backups reached <paramref name="everyN"/>.
    /// </summary>
    public static bool RequiresFullBackup(FullBackupCadence cadence, DateTime when, DateTime? lastFull, int sinceFull = 0, int everyN = 0)
    {
        if (lastFull is not { } full) return true;
        return cadence switch
        {
            FullBackupCadence.EveryWeek => WeekKey(when) > WeekKey(full),
            FullBackupCadence.EveryMonth => MonthKey(when) > MonthKey(full),
            FullBackupCadence.EveryNIncrementals => everyN >= 1 && sinceFull >= everyN,
            _ => false,
        };
    }
}
