/*
 * Turns an in-process backup set, its schedule and its settings into the values a schedule create
 * request carries: a strategy kind, a weekday-to-strategy map, history retention with its pinned
 * files, and the full-backup cadence with its count. Each method is a standalone static conversion
 * with no shared state. The two-argument BuildWeekdayStrategies checks the set's execution policy
 * first and hands off to the schedule-only overload. Where there is nothing to send, the methods
 * return null rather than an empty value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Configuration.Settings;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling
{
    /// <summary>
    ///     Helpers for building a <see cref="BackupScheduleCreateRequest"/> from the in-proc schedule.
    /// </summary>
    public static class ScheduleStrategyMapper
    {
        public static BackupStrategyKind ToKind(BackupStrategy strategy)
        {
            // Full and Differential map one to one; every other value, including any member this
            // switch does not list, becomes Incremental.
            return strategy switch
            {
                BackupStrategy.Full => BackupStrategyKind.Full,
                BackupStrategy.Differential => BackupStrategyKind.Differential,
                _ => BackupStrategyKind.Incremental,
            };
        }

        public static Dictionary<int, BackupStrategyKind>? BuildWeekdayStrategies(Schedule? schedule)
        {
            // Only a weekly recurrence that has weekly data carries per-day strategies; a null
            // schedule or any other recurrence yields null.
            if (schedule is not { Recurrence: Schedule.RecurrencePattern.Weekly, ScheduleWeekly: { } weekly })
            {
                return null;
            }

            var map = new Dictionary<int, BackupStrategyKind>();
            // Days 0 to 6 are passed as they are to GetStrategyForDay, and the same number becomes
            // the map key; days with no strategy get no entry.
            for (int day = 0; day < 7; day++)
            {
                ScheduledBackupStrategy? strategy = weekly.GetStrategyForDay(day);
                if (strategy == null)
                {
                    continue;
                }

                switch (strategy.Value)
                {
                    case ScheduledBackupStrategy.Full:
                        map[day] = BackupStrategyKind.Full;
                        break;
                    case ScheduledBackupStrategy.Incremental:
                        map[day] = BackupStrategyKind.Incremental;
                        break;
                    case ScheduledBackupStrategy.Differential:
                        map[day] = BackupStrategyKind.Differential;
                        break;
                }
            }

            // An empty map is sent as null, so a weekly schedule with no day strategies looks the
            // same on the wire as a non-weekly one.
            return map.Count > 0 ? map : null;
        }

        /// <summary>
        /// Wire weekday strategies for a set; when its execution policy is derived from retention,
        /// automatic runs follow <see cref="RetentionPolicy"/> instead
        /// of stored schedule weekday (see <see cref="ExecutionPolicy"/>).
        /// </summary>
        public static Dictionary<int, BackupStrategyKind>? BuildWeekdayStrategies(
            BackupSet backupSet, Schedule? schedule)
        {
            // When the execution policy is derived from retention, the weekday map is dropped
            // entirely, whatever the schedule stores.
            if (backupSet.BackupSettings.ExecutionPolicy.IsDerivedFrom(
                    backupSet.BackupSettings.RetentionPolicy))
            {
                return null;
            }

            return BuildWeekdayStrategies(schedule);
        }

        public static HistoryRetentionDto? BuildHistoryRetention(BackupSet backupSet)
        {
            RetentionPolicy retention = backupSet.BackupSettings.RetentionPolicy;
            // Only the History effective mode produces a DTO; every other mode sends no history
            // retention.
            if (retention.EffectiveMode != RetentionMode.History)
            {
                return null;
            }

            HistoryRetentionDto dto = HistoryRetentionDto.From(retention.GetHistoryRules());

            HashSet<string> shared = backupSet.GetVersionsSharedWithOtherPlans();

            // Keeps files that are pinned or shared with other plans, not deleted, and with a
            // non-empty name. It cuts each to its bare file name and removes duplicates ignoring
            // case, so "D:\a\X.img" and "E:\b\x.IMG" give one entry. A null BackupFiles gives an
            // empty list.
            List<string> pinned = backupSet.BackupFiles?
                .Where(f => (f.IsPinned || shared.Contains(f.Filename))
                    && f.DeletionReason == BackupFile.DeletionReasonType.None
                    && !string.IsNullOrEmpty(f.Filename))
                .Select(f => Path.GetFileName(f.Filename))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? [];

            // An empty pinned list is sent as null rather than as an empty list.
            dto.PinnedFiles = pinned.Count > 0 ? pinned : null;
            return dto;
        }

        /// <summary>
        /// Map settings to the wire full-backup policy: a cadence with its count, or
        /// 'full every N backups'.
        /// </summary>
        public static (FullBackupCadence? Cadence, int? Count) BuildFullBackupPolicy(BackupSettings settings)
        {
            // For EveryNIncrementals the cadence slot is null and the count alone carries N, so N
            // = 4 gives (null, 4).
            ExecutionPolicy policy = settings.ExecutionPolicy;
            // EveryMonth and Yearly carry fixed counts of 6 and 30; EveryNIncrementals is sent only for N of 1 or
            // more, otherwise nothing is sent.
            return policy.GetEffectiveCadence(settings.RetentionPolicy) switch
            {
                FullBackupCadence.EveryMonth => (FullBackupCadence.EveryMonth, 6),
                FullBackupCadence.Yearly => (FullBackupCadence.Yearly, 30),
                FullBackupCadence.EveryNIncrementals
                    when policy.FullEveryNIncrementalCount >= 1
                    => (null, policy.FullEveryNIncrementalCount),
                _ => (null, null),
            };
        }
    }
}
