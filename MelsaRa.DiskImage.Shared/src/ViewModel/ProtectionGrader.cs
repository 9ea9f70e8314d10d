using System;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    /// <summary>
    /// One rated unit of protection. The Home card shows a row per level: the copy you work on day to
    /// day, and the copy that puts the computer back together when the disk is gone.
    /// </summary>
    public sealed class ProtectionLevelFacts
    {
        public ProtectionLevel Level { get; init; }

        public ProtectionGrade Grade { get; init; }

        /// <summary>The grade before any cap, kept so the Data Protection window can show the rating
        /// the age alone earns next to the one in force.</summary>
        public ProtectionGrade UncappedGrade { get; init; }

        public DateTime? NewestBackupTime { get; init; }
        public BackupSet? NewestSet { get; init; }
        public int DaysSinceNewest { get; init; }

        /// <summary>Whether the destination keeps arriving on its own, which is what takes a copy up
        /// to Excellent instead of stopping at Very Good.</summary>
        public bool IsAutomatic { get; init; }

        /// <summary>The schedule's next run is already overdue, so the age still being inside its band
        /// is no proof the copy is current.</summary>
        public bool MissedScheduledRun { get; init; }

        /// <summary>The newest attempt at this level failed, so the grade is held at Fair.</summary>
        public bool CappedByFailure { get; init; }

        public bool Unreachable { get; init; }

        public bool HasBackup => NewestBackupTime.HasValue;
    }

    public static class ProtectionGrader
    {
        public const int DataFreshDays = 1;
        public const int DataWeekDays = 7;
        public const int DataMonthDays = 30;
        public const int SystemFreshDays = 7;
        public const int SystemWeekDays = 30;
        public const int SystemQuarterDays = 90;

        public const ProtectionGrade FailureCap = ProtectionGrade.Fair;
        public const ProtectionGrade UnreachableCap = ProtectionGrade.Poor;

        /// <summary>Where one destination's newest copy puts a level. Age of null means there is no
        /// copy from that destination at all.</summary>
        public static ProtectionGrade GradeFor(ProtectionLevel level, int? ageDays, bool automatic)
        {
            if (!ageDays.HasValue)
                return ProtectionGrade.None;

            // Negative ages, such as from a copy dated in the future, are treated as 0 days old.
            int age = Math.Max(0, ageDays.Value);

            // Data: super current up to 1 day, current up to 7, old up to a month, ancient after that.
            // System: super current up to 7, current up to 30, up to three months, after that only Poor.
            int fresh = level == ProtectionLevel.Data ? DataFreshDays : SystemFreshDays;
            int week = level == ProtectionLevel.Data ? DataWeekDays : SystemWeekDays;
            int quarter = level == ProtectionLevel.Data ? DataMonthDays : SystemQuarterDays;

            // Only an automatic destination reaches Excellent; the same age by hand stops at
            // VeryGood. For example, Data at 5 days gives VeryGood automatic, Good manual.
            if (age <= fresh)
                return automatic ? ProtectionGrade.Excellent : ProtectionGrade.VeryGood;
            if (age <= week)
                return automatic ? ProtectionGrade.VeryGood : ProtectionGrade.Good;
            // Past the second band the automatic flag no longer helps: Data at 20 days is Fair
            // either way.
            if (age <= quarter)
                return ProtectionGrade.Fair;
            return ProtectionGrade.Poor;
        }

        public static ProtectionGrade Cap(ProtectionGrade grade, ProtectionGrade cap)
        {
            // A grade above the cap drops to it, a lower grade and None stay as they are. For
            // example, Excellent capped at Fair gives Fair, Poor stays Poor.
            return grade != ProtectionGrade.None && grade >= cap ? cap : grade;
        }

        /// <summary>
        /// The headline from the two levels that each have their own minimum: your data has to be at
        /// least Good, and so does your system copy. A system copy weaker than Good costs the data
        /// grade one step. A first run that has not reached the system copy yet does not count against
        /// the machine.
        /// </summary>
        public static ProtectionGrade Overall(ProtectionGrade data, ProtectionGrade? system)
        {
            if (data == ProtectionGrade.None)
                return ProtectionGrade.None;
            // A missing system grade, or one of Good or better, leaves the data grade alone.
            if (!system.HasValue || system.Value > ProtectionGrade.Fair)
                return data;
            // Relies on the enum values running in order with Poor right above None, so data minus
            // 1 is the next grade down and never falls to None.
            return data > ProtectionGrade.Poor ? data - 1 : ProtectionGrade.Poor;
        }
    }
}
