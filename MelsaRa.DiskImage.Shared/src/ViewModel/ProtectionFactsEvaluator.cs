using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// Derives the protection report's facts from one scan's backup sets, plus facts that are not
/// stored with those sets. The clock can be passed in.
/// </summary>
public static class ProtectionFactsEvaluator
{
    /// <summary>
    /// Days without a backup before protection counts as stale.
    /// </summary>
    public const int StaleThresholdDays = 30;

    /// <summary>
    /// A scheduled run that is this many hours overdue counts as a missed run.
    /// </summary>
    public const int MissedRunGraceHours = 36;

    /// <summary>
    /// How close a backup file's time has to be to the set's last service run for that file to count
    /// as the one that run produced.
    /// </summary>
    internal static readonly System.TimeSpan ServiceRunFileTolerance = System.TimeSpan.FromMinutes(5);

    /// <summary>
    /// Derives protection facts from one scan's sets plus non-store facts.
    /// </summary>
    /// <param name="backupSets">A scan's sets. Sets whose task was deleted are ignored.</param>
    /// <param name="hasFortressMode">Fortress mode is on.</param>
    /// <param name="hasStartupMedia">Startup media has been created.</param>
    /// <param name="destinationUnreachable">The destination could not be scanned this time.</param>
    /// <param name="now">The time to evaluate at. Defaults to <see cref="DateTime.Now"/>.</param>
    /// <param name="rateSystem">Whether the System level's grade is part of the overall grade.</param>
    public static ProtectionFacts Evaluate(BackupSetCollection backupSets,
                                           bool hasFortressMode,
                                           bool hasStartupMedia,
                                           bool destinationUnreachable = false,
                                           System.DateTime? now = null,
                                           bool rateSystem = true)
    {
        DateTime evaluatedAt = now ?? DateTime.Now;
        bool hasRecoveryMedia = hasFortressMode || hasStartupMedia;
        // A null collection is treated as empty, so it falls through to the NoBackups report
        // below.
        List<BackupSet> sets = (backupSets?.Where(bs => !bs.TaskDeleted).ToList()) ?? new List<BackupSet>();
        if (sets.Count == 0)
        {
            // No levels are built on this path, so DataLevel, SystemLevel and Overall keep their
            // defaults, and HasAnyBackupDefinition stays false.
            return new ProtectionFacts()
            {
                HasRecoveryMedia = hasRecoveryMedia,
                HasFortressMode = hasFortressMode,
                HasStartupMedia = hasStartupMedia,
                DestinationUnreachable = destinationUnreachable,
                SystemRated = rateSystem,
                Concerns = new[] { ProtectionConcern.NoBackups }
            };
        }

        // The set with the newest recorded backup heads the report. A set that has never run has no
        // backup date and takes no part.
        BackupSet? headlineSet = sets.Where(bs => bs.LastBackupDate.HasValue)
                                     .OrderByDescending(bs => bs.LastBackupDate).FirstOrDefault();
        DateTime? newestBackupTime = headlineSet?.LastBackupDate;
        // Both conditions are needed. A recorded date with zero counted backups, or backups with
        // no set carrying a date, both count as no backup.
        bool hasAnyBackup = newestBackupTime.HasValue && sets.Sum(bs => bs.BackupFiles?.CountOfBackups ?? 0) > 0;
        bool anyBackupAccessible = sets.Any(bs => bs.BackupFiles?.Any(f => !f.FileDeleted && f.IsPresumedAccessible)
                                                        ?? false);

        // Every set paired with whether it contains the Windows volume. The restorable versions of all
        // sets are counted once per file name.
        List<(BackupSet Set, bool IncludesSystemVolume)> coverage = sets.Select(bs => (bs, bs.ContainsWindowsVolume)).ToList();
        // The order of coverage matters: when two sets yield the same file name, the first set's
        // file is the one kept.
        List<BackupFile> restorableVersions = DistinctRestorableVersions(coverage, sets);
        long totalVersions = restorableVersions.Count;

        // The oldest accessible version is how far back a restore can go.
        DateTime? oldestRestorableTime = restorableVersions.Where(f => f.IsPresumedAccessible)
                                                           .Select(f => f.BackupTime)
                                                           .Where(t => t.HasValue).OrderBy(t => t).FirstOrDefault();
        // The system is covered only when a set with the Windows volume holds a backup that may contain it.
        bool systemCovered = coverage.Any(entry => (entry.Set.BackupFiles?.CountOfBackups ?? 0) > 0
                                                   && entry.IncludesSystemVolume
                                                   && entry.Set.BackupFiles.Any(f => !f.FileDeleted && f.HoldsWindowsVolume != false));

        // Only TaskEnabled is checked here. A schedule that is merely presumed on is left out,
        // although it still counts for hasEnabledSchedule.
        BackupSet? nextRunSet = sets.Where(bs => bs.Schedule?.TaskEnabled == true && bs.Schedule.NextScheduledRunTime.HasValue)
                                    .OrderBy(bs => bs.Schedule.NextScheduledRunTime).FirstOrDefault();
        DateTime? nextScheduledRun = nextRunSet?.Schedule?.NextScheduledRunTime;
        // A schedule counts when it is on or presumed on; see IsEnabledOrPresumed.
        bool hasEnabledSchedule = sets.Any(IsEnabledOrPresumed);

        List<(BackupSet Set, DateTime? FailedAt)> failedSets = FindFailedSets(sets);
        (BackupSet Set, DateTime? FailedAt)? headlineFailure = failedSets.Count > 0 ? failedSets[0] : null;
        // The first set in scan order is reported, even when several sets show the warning.
        BackupSet? secondCopyFailingSet = sets.FirstOrDefault(bs => bs.ShowsSecondCopyWarning);

        // Counts whole elapsed days and drops the fraction. For example, 29 days 23 hours gives
        // 29, which is not yet stale. A backup time in the future clamps to 0. BuildLevel counts
        // calendar days instead.
        int daysSinceLastBackup = newestBackupTime.HasValue
            ? System.Math.Max(0, (int)(evaluatedAt - newestBackupTime.Value).TotalDays)
            : 0;
        // The comparison is strict. With a run due Monday 08:00, it is not missed at Tuesday 20:00
        // (exactly 36 hours late) but is missed one minute later. Only the earliest next run among
        // enabled tasks is checked here.
        bool missedScheduledRun = nextScheduledRun.HasValue && nextScheduledRun.Value < evaluatedAt.AddHours(-MissedRunGraceHours);
        // A definition that has never run at all is not stale.
        bool isStale = hasAnyBackup && (daysSinceLastBackup >= StaleThresholdDays || missedScheduledRun);
        // Backups exist, but none of them can be reached.
        bool backupsUnreachable = hasAnyBackup && !anyBackupAccessible;
        // A failed run caps the System level only when a failing set contains the Windows volume.
        bool failureCoversSystem = failedSets.Any(failure => coverage.Any(entry => ReferenceEquals(entry.Set, failure.Set)
                                                                                   && entry.IncludesSystemVolume));

        ProtectionLevelFacts dataFacts = BuildLevel(ProtectionLevel.Data, coverage, evaluatedAt,
                                                    backupsUnreachable, headlineFailure != null,
                                                    failureCoversSystem);
        ProtectionLevelFacts systemFacts = BuildLevel(ProtectionLevel.System, coverage, evaluatedAt,
                                                      backupsUnreachable, headlineFailure != null,
                                                      failureCoversSystem);

        return new ProtectionFacts()
        {
            DataLevel = dataFacts,
            SystemLevel = systemFacts,
            SystemRated = rateSystem,
            Overall = ProtectionGrader.Overall(dataFacts.Grade, rateSystem ? systemFacts.Grade : null),
            HasAnyBackupDefinition = true,
            HasAnyBackup = hasAnyBackup,
            LastBackupTime = newestBackupTime,
            LastBackupSet = headlineSet,
            LastBackupFolder = headlineSet?.LastBackupFolder,
            OldestBackupTime = oldestRestorableTime,
            TotalVersions = totalVersions,
            NextScheduledRun = nextScheduledRun,
            NextScheduledSet = nextRunSet,
            HasEnabledSchedule = hasEnabledSchedule,
            LastRunFailed = headlineFailure != null,
            FailedSet = headlineFailure?.Set,
            SecondCopyFailing = secondCopyFailingSet != null,
            SecondCopyFailingSet = secondCopyFailingSet,
            LastFailureTime = headlineFailure?.FailedAt,
            AnyBackupAccessible = anyBackupAccessible,
            SystemCovered = systemCovered,
            HasRecoveryMedia = hasRecoveryMedia,
            HasFortressMode = hasFortressMode,
            HasStartupMedia = hasStartupMedia,
            DestinationUnreachable = destinationUnreachable,
            DaysSinceLastBackup = daysSinceLastBackup,
            MissedScheduledRun = missedScheduledRun,
            IsStale = isStale,
            Concerns = DetermineConcerns(hasAnyBackup, headlineFailure != null, anyBackupAccessible,
                                       systemCovered, hasFortressMode, hasStartupMedia, isStale)
        };
    }

    /// <summary>
    /// Restorable versions drawn from every set, deduplicated by file name. Files without a name are
    /// always kept.
    /// </summary>
    /// <param name="coverage">Every set, with whether each contains the Windows volume.</param>
    /// <param name="sets">The non-deleted sets the coverage was computed over.</param>
    private static List<BackupFile> DistinctRestorableVersions(List<(BackupSet Set, bool IncludesSystemVolume)> coverage,
                                                              List<BackupSet> sets)
    {
        // File names match without regard to case, so "A.img" and "a.img" count as one version.
        HashSet<string> seenFilenames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        List<BackupFile> versions = new List<BackupFile>();
        foreach ((BackupSet set, bool includesSystemVolume) in coverage)
        {
            foreach (BackupFile file in set.GetRestorableVersions(sets, includesSystemVolume))
            {
                // Null or empty names skip the set entirely, so every such file is kept and
                // counted, even repeats.
                if (string.IsNullOrEmpty(file.Filename) || seenFilenames.Add(file.Filename))
                {
                    versions.Add(file);
                }
            }
        }
        return versions;
    }

    /// <summary>Computes one level's protection facts from the scan's sets.</summary>
    /// <param name="level">The level to measure the sets against.</param>
    /// <param name="coverage">Every set in the scan with whether each contains the Windows volume; for
    /// levels other than Data only the sets containing it are considered.</param>
    /// <param name="evaluatedAt">The clock to compare against.</param>
    /// <param name="unreachable">Backups exist but none is accessible: files are then counted whether or
    /// not they are accessible, and the grade is capped on Poor.</param>
    /// <param name="anyRunFailed">Whether a run has failed.</param>
    /// <param name="failureCoversSystem">A failing set contains the Windows volume, so the failure caps
    /// the System level as well.</param>
    private static ProtectionLevelFacts BuildLevel(ProtectionLevel level,
                                                   List<(BackupSet Set, bool IncludesSystemVolume)> coverage,
                                                   System.DateTime evaluatedAt,
                                                   bool unreachable,
                                                   bool anyRunFailed,
                                                   bool failureCoversSystem)
    {
        BackupSet? newestSet = null;
        DateTime? newestBackupTime = null;
        foreach ((BackupSet set, bool includesSystemVolume) in coverage)
        {
            if (level != ProtectionLevel.Data && !includesSystemVolume)
            {
                continue;
            }

            if (set.BackupFiles != null)
            {
                foreach (BackupFile file in set.BackupFiles)
                {
                    // When every backup is unreachable, inaccessible files still count. This keeps
                    // the newest time known, so the grade can still be capped on Poor and
                    // Unreachable can be reported.
                    if (file.FileDeleted || (!unreachable && !file.IsPresumedAccessible))
                    {
                        continue;
                    }

                    // A file with an error status never counts as the newest backup, though it can
                    // still make the set count as failed.
                    if (file.FileStatus == StatusEnum.Error)
                    {
                        continue;
                    }

                    // Only an explicit false excludes a file. An unknown value (null) is assumed
                    // to hold the Windows volume.
                    if (level == ProtectionLevel.System && file.HoldsWindowsVolume == false)
                    {
                        continue;
                    }

                    if (file.BackupTime is DateTime filetime
                        && (newestBackupTime == null || filetime > newestBackupTime))
                    {
                        newestBackupTime = filetime;
                        newestSet = set;
                    }
                }
                // A service run that left no file of its own still counts as the set's newest backup.
                if (RunNotTakenInYet(set) is DateTime runSettled
                    && (newestBackupTime == null || runSettled > newestBackupTime))
                {
                    newestBackupTime = runSettled;
                    newestSet = set;
                }
            }
        }

        // For System, only sets containing the Windows volume can make the level automatic.
        bool scheduleIsOn = coverage.Any(entry => (level == ProtectionLevel.Data || entry.IncludesSystemVolume)
                                                  && ScheduleIsFiring(entry.Set, evaluatedAt));
        bool missedScheduledRun = coverage.Any(entry => (level == ProtectionLevel.Data || entry.IncludesSystemVolume)
                                                        && ScheduleHasMissedItsRun(entry.Set, evaluatedAt));

        // Counts calendar days, not elapsed time. For example, a backup at 23:00 yesterday and
        // evaluation at 01:00 today gives 1. When no backup counted, this stays null, and the
        // grader gets null rather than 0.
        int? daysSinceNewest = newestBackupTime is DateTime newest
            ? System.Math.Max(0, (int)(evaluatedAt.Date - newest.Date).TotalDays)
            : null;

        ProtectionGrade grade = ProtectionGrader.GradeFor(level, daysSinceNewest, scheduleIsOn);
        // The grade is kept before any cap, so the facts can show what the cap removed.
        ProtectionGrade uncapped = grade;

        // A failed run caps the grade on Fair; unreachable backups cap it on Poor.
        bool cappedByFailure = anyRunFailed && (level == ProtectionLevel.Data || failureCoversSystem);
        if (cappedByFailure)
        {
            grade = ProtectionGrader.Cap(grade, ProtectionGrade.Fair);
        }

        // The unreachable cap is applied after the failure cap, so both can lower the same grade.
        if (unreachable)
        {
            grade = ProtectionGrader.Cap(grade, ProtectionGrade.Poor);
        }

        return new ProtectionLevelFacts()
        {
            Level = level,
            Grade = grade,
            UncappedGrade = uncapped,
            NewestBackupTime = newestBackupTime,
            NewestSet = newestSet,
            DaysSinceNewest = daysSinceNewest.GetValueOrDefault(),
            IsAutomatic = scheduleIsOn,
            MissedScheduledRun = missedScheduledRun,
            CappedByFailure = cappedByFailure && grade < uncapped,
            Unreachable = unreachable && newestBackupTime != null
        };
    }

    /// <summary>
    /// The set's last service run time when no recorded backup file lies within
    /// <see cref="ServiceRunFileTolerance"/> of it; otherwise, or when there was no service run, null.
    /// </summary>
    private static System.DateTime? RunNotTakenInYet(BackupSet set)
    {
        if (set.LastServiceBackupDate is not System.DateTime run)
        {
            return null;
        }
        // Duration makes the tolerance apply both ways: a file up to 5 minutes before or after the
        // run matches. When BackupFiles is null, the comparison with true gives false, so the run
        // time is returned.
        bool backedUpSinceThen = set.BackupFiles?.Any(f => f.BackupTime is System.DateTime t
                                                           && (t - run).Duration() <= ServiceRunFileTolerance) == true;
        return backedUpSinceThen ? null : run;
    }

    /// <summary>A set's schedule is on and its next run, if known, is not overdue by more than
    /// <see cref="MissedRunGraceHours"/>.</summary>
    private static bool ScheduleIsFiring(BackupSet set, System.DateTime evaluatedAt)
    {
        if (!IsEnabledOrPresumed(set))
        {
            return false;
        }
        System.DateTime? next = set.Schedule.NextScheduledRunTime;
        // An unknown next run time counts as firing. Being exactly 36 hours overdue still counts
        // as firing, matching the strict test in ScheduleHasMissedItsRun.
        return next == null || next.Value >= evaluatedAt.AddHours(-MissedRunGraceHours);
    }

    /// <summary>
    /// The set's schedule is on or presumed on, and either the schedule status is known or the set has
    /// a backup plan.
    /// </summary>
    private static bool IsEnabledOrPresumed(BackupSet set)
    {
        // Schedule.IsStatusKnown is read from the type, not from this set, so it applies to every
        // set alike.
        return (set.Schedule?.IsEnabledOrPresumed ?? false) && (Schedule.IsStatusKnown || set.HasBackupPlan);
    }

    /// <summary>
    /// True when the set's task is enabled but its next run has passed by more than
    /// <see cref="MissedRunGraceHours"/>.
    /// </summary>
    private static bool ScheduleHasMissedItsRun(BackupSet set, System.DateTime evaluatedAt)
    {
        return set.Schedule?.TaskEnabled == true
               && set.Schedule.NextScheduledRunTime is System.DateTime next
               && next < evaluatedAt.AddHours(-MissedRunGraceHours);
    }

    /// <summary>
    /// The report's concerns. No backup, a failed run or no accessible backup is reported alone;
    /// otherwise every remaining gap is listed.
    /// </summary>
    private static IReadOnlyList<ProtectionConcern> DetermineConcerns(bool hasAnyBackup, bool lastRunFailed, bool anyBackupAccessible,
                                               bool systemCovered, bool hasFortressMode, bool hasStartupMedia, bool isStale)
    {
        // The order sets priority: no backup comes before a failed run, which comes before
        // unreachable backups. Each of these hides every other concern.
        if (!hasAnyBackup)
        {
            return new[] { ProtectionConcern.NoBackups };
        }
        if (lastRunFailed)
        {
            return new[] { ProtectionConcern.LastRunFailed };
        }
        if (!anyBackupAccessible)
        {
            return new[] { ProtectionConcern.BackupsUnavailable };
        }
        // At most the four gaps below can be added, hence the capacity.
        List<ProtectionConcern> concerns = new List<ProtectionConcern>(4);
        if (!systemCovered)
        {
            concerns.Add(ProtectionConcern.SystemNotCovered);
        }
        if (!hasFortressMode)
        {
            concerns.Add(ProtectionConcern.NoFortressMode);
        }
        if (!hasStartupMedia)
        {
            concerns.Add(ProtectionConcern.NoStartupMedia);
        }
        if (isStale)
        {
            concerns.Add(ProtectionConcern.Stale);
        }
        return concerns;
    }

    /// <summary>
    /// Every failed set among the non-deleted definitions, newest failure first: a set whose last
    /// scheduled run failed with no later successful backup, or whose newest accessible backup file
    /// has an error status.
    /// </summary>
    private static List<(BackupSet Set, DateTime? FailedAt)> FindFailedSets(List<BackupSet> sets)
    {
        List<(BackupSet Set, DateTime? FailedAt)> failed = new List<(BackupSet Set, DateTime? FailedAt)>();
        foreach (BackupSet set in sets)
        {
            if (set.Schedule?.LastScheduledRunFailed == true)
            {
                DateTime? attemptedAt = set.Schedule.LastScheduledRunTime;
                DateTime? lastSuccess = LastSuccessfulBackupTime(set);
                // When a newer backup succeeded, the failed run alone does not count; the set's files
                // below still decide.
                if (attemptedAt == null || lastSuccess == null || attemptedAt >= lastSuccess)
                {
                    failed.Add((set, attemptedAt));
                    // The continue keeps a set from being added twice when its newest file also
                    // has an error status.
                    continue;
                }
            }

            // The newest accessible file of the set is checked for an error status.
            BackupFile? newest = set.BackupFiles?.Where(f => !f.FileDeleted && f.IsPresumedAccessible)
                                          .OrderByDescending(f => f.BackupTime ?? System.DateTime.MinValue).FirstOrDefault();
            // When the newest file has an error, its own time becomes the failure time. The time
            // may be null.
            if (newest?.FileStatus == StatusEnum.Error)
            {
                failed.Add((set, newest.BackupTime));
            }
        }

        // Newest first; failures without a time come last.
        return failed.OrderByDescending(f => f.FailedAt ?? System.DateTime.MinValue).ToList();
    }

    /// <summary>The time of the set's newest backup file that is not deleted, has no error status and
    /// whose task result, if any, succeeded; null when there is none.</summary>
    private static System.DateTime? LastSuccessfulBackupTime(BackupSet set)
    {
        if (set.BackupFiles == null)
        {
            return null;
        }
        // Max over nullable dates ignores nulls and yields null when nothing qualifies. A file
        // with no task result counts as successful.
        DateTime? newest = set.BackupFiles
            .Where(f => !f.FileDeleted
                        && f.FileStatus != MelsaRa.DiskImage.Shared.Logic.Status.StatusEnum.Error
                        && (f.TaskResult?.Success ?? true))
            .Select(f => f.BackupTime)
            .Where(t => t != null)
            .Max();
        return newest;
    }
}
