using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling
{
    [Serializable]
    public class Schedule
    {
        public enum RecurrencePattern
        {
            None = -1,
            Once = 0,
            Daily = 1,
            Weekly = 2,
            Monthly = 3,
            Hotplug = 4,
            /// <summary>
            /// RecurEvery of 2 means every two hours; it is sent as a minute interval.
            /// </summary>
            Hourly = 5,   // interval-based recurrence; RecurEvery (hours) gives the interval
            /// <summary>
            /// The rest period is sent in whole minutes, so anything below 120 seconds becomes one
            /// minute.
            /// </summary>
            Continuous = 6, // periodic back-to-back runs; ContinuousInterval gives the rest period, in seconds
        }

        /// <summary>Hours past its start boundary after which a run-once task counts as expired.</summary>
        protected const int DeleteExpiredTaskAfterHours = 24;

        /// <summary>True when this is a run-once (<see cref="RecurrencePattern.Once"/>) task whose
        /// configured start boundary is already older than a day.</summary>
        public bool IsExpiredOnceTask
        {
            get
            {
                // This reads the backing field, not StartBoundary, so an unset boundary never
                // counts as expired. A run-once task set for 09:00 counts as expired from 09:00
                // the next day.
                return Recurrence == RecurrencePattern.Once
                    && _StartBoundary is not null
                    && _StartBoundary.Value.AddHours(DeleteExpiredTaskAfterHours) < DateTime.Now;
            }
        }

        /// <summary>True when the schedule is enabled inside the service but its configured start
        /// boundary lies in the past.</summary>
        public bool IsStartBoundaryInThePast
        {
            // Reading StartBoundary here can fill in the default 18:00 boundary as a side effect.
            get { return TaskEnabled && IsPlanned && StartBoundary < DateTime.Now; }
        }

        /// <summary>Identifier of the backup set this schedule belongs to.</summary>
        public Guid? ID
        {
            get;
            set;
        }

        /// <summary>The write path to the schedule service; null when none is registered.</summary>
        public static IScheduleServiceRouter? ServiceRouter
        {
            get;
            set;
        }

        /// <summary>True when a schedule service router is registered.</summary>
        public static bool IsServiceSchedulingAvailable
        {
            get { return Schedule.ServiceRouter is not null; }
        }

        /// <summary>Service-backed schedule status, overlaid onto this client object.</summary>
        public static IScheduleStatusProvider? StatusProvider
        {
            get;
            set;
        }

        /// <summary>Enabled state of the schedule as known from the service.</summary>
        public bool TaskEnabled
        {
            get
            {
                // False when there is no ID, no provider, or no status entry for this backup set.
                return ID.HasValue && StatusProvider?.GetStatus(ID.Value)?.Enabled == true;
            }
        }

        /// <summary>False while the status provider holds no snapshot yet; true when it has one
        /// or when no status provider is registered.</summary>
        public static bool IsStatusKnown
        {
            // With no provider registered there is nothing to wait for, so the status counts as
            // known and TaskEnabled (then always false) is used as is.
            get { return StatusProvider?.HasSnapshot ?? true; }
        }

        /// <summary>Whether the schedule counts as enabled for display/selection purposes.
        /// While the status is not known this optimistically treats a planned (non-expired)
        /// or hotplug schedule as enabled.</summary>
        public bool IsEnabledOrPresumed
        {
            get
            {
                // Until the status provider holds its first snapshot, TaskEnabled would report
                // false for every schedule. In that window a schedule the service should hold is
                // presumed enabled.
                return IsStatusKnown
                     ? TaskEnabled
                     : (ID.HasValue && !IsExpiredOnceTask && (IsPlanned || IsHotplug));
            }
        }

        /// <summary>Pause length between the end of one back-to-back scheduled run and the
        /// start of the next, in seconds — the Continuous recurrence only.</summary>
        public int ContinuousInterval
        {
            get;
            set;
        }

        /// <summary>Whether a scheduled run may start while the device draws battery power rather
        /// than AC.</summary>
        public bool RunOnBattery
        {
            get;
            set;
        }

        /// <summary>Whether the device should be woken from sleep/hibernate to run a scheduled
        /// run.</summary>
        public bool WakeToRun
        {
            get;
            set;
        }

        /// <summary>What to do once a scheduled backup has finished.</summary>
        public MelsaRa.DiskImage.Contracts.Enums.SchedulePowerAction PostBackupAction
        {
            get;
            set;
        }

        /// <summary>Delay before a hotplug-triggered run starts (hotplug recurrence).</summary>
        public int HotplugStartDelay { get; set; } = 30;

        /// <summary>Minimum delay between hotplug-triggered runs (hotplug recurrence).</summary>
        public int HotplugNextRunDelay { get; set; } = 86400;

        public bool IsHotplug
        {
            get { return Recurrence == RecurrencePattern.Hotplug; }
        }

        public bool IsContinuous
        {
            get { return Recurrence == RecurrencePattern.Continuous; }
        }

        public bool IsPlanned
        {
            get
            {
                return Recurrence == RecurrencePattern.Once
                    || Recurrence == RecurrencePattern.Daily
                    || Recurrence == RecurrencePattern.Weekly
                    || Recurrence == RecurrencePattern.Monthly
                    || Recurrence == RecurrencePattern.Hourly
                    || Recurrence == RecurrencePattern.Continuous;
            }
        }

        public RecurrencePattern Recurrence { get; set; } = RecurrencePattern.None;

        /// <summary>Interval for the Daily, Weekly and Hourly recurrence patterns (1 = every day /
        /// week / hour, 2 = every other day / week / two hours, and so on).</summary>
        public int RecurEvery { get; set; } = 1;

        /// <summary>Whether to run the scheduled backup if its start time was missed.</summary>
        public bool RunIfMissed { get; set; } = true;

        /// <summary>Whether to send a result notification e-mail for this schedule.</summary>
        public bool EmailNotification { get; set; } = true;

        private DateTime? _StartBoundary;
        public DateTime StartBoundary
        {
            get
            {
                if (!_StartBoundary.HasValue)
                {
                    // When no boundary is set, the getter picks today at 18:00 local time, or
                    // tomorrow at 18:00 if that time has passed, and stores the result. Later
                    // reads return the same value instead of moving with the clock, and
                    // IsExpiredOnceTask then sees a value here.
                    _StartBoundary = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 18, 0, 0, DateTimeKind.Local);
                    if (_StartBoundary < DateTime.Now)
                    {
                        _StartBoundary = _StartBoundary.Value.AddDays(1);
                    }
                }
                return _StartBoundary.Value;
            }
            set {_StartBoundary = value; }
        }

        /// <summary>Optional end boundary, after which the schedule stops triggering.</summary>
        public DateTime? EndBoundary
        {
            get;
            set;
        }

        /// <summary>
        /// A weekly schedule's days and per-day backup strategy, read by WeeklyDays and
        /// GetBackupStrategyForToday.
        /// </summary>
        public ScheduleWeekly ScheduleWeekly { get; set; } = new ScheduleWeekly();

        /// <summary>Next run as reported by the schedule service, converted to the local clock.
        /// Null until the service has computed one (or in environments without a service).</summary>
        public DateTime? NextScheduledRunTime
        {
            get
            {
                DateTime? nextRunUtc = ID.HasValue ? StatusProvider?.GetStatus(ID.Value)?.NextRunUtc : null;
                return nextRunUtc?.ToLocalTime();
            }
        }

        /// <summary>Time of the last run as reported by the schedule service, converted to the
        /// local clock. Null until the schedule has run once (as known by the service).</summary>
        public DateTime? LastScheduledRunTime
        {
            get
            {
                DateTime? lastRunUtc = ID.HasValue ? StatusProvider?.GetStatus(ID.Value)?.LastRunUtc : null;
                return lastRunUtc?.ToLocalTime();
            }
        }

        /// <summary>Result of the last run as reported by the schedule service; the default value
        /// when no status is known.</summary>
        public ScheduleRunResult LastScheduledRunResult
        {
            get
            {
                return (ID.HasValue ? StatusProvider?.GetStatus(ID.Value)?.LastResult : null) ?? default;
            }
        }

        /// <summary>True when the schedule service reports a failed last run and no run is
        /// currently in progress.</summary>
        public bool LastScheduledRunFailed
        {
            get
            {
                return LastScheduledRunResult == ScheduleRunResult.Failed
                    && ID.HasValue
                    && StatusProvider?.GetStatus(ID.Value)?.LastRunInProgress != true;
            }
        }

        /// <summary>Status message of the last scheduled run as reported by the schedule service,
        /// or null if none is known.</summary>
        public string? LastScheduledRunError
        {
            get { return ID.HasValue ? StatusProvider?.GetStatus(ID.Value)?.LastError : null; }
        }

        /// <summary>Result of the last scheduled run's automatic second copy, or null when none
        /// is known.</summary>
        public Backup.SecondCopyResult? LastScheduledSecondCopy
        {
            get { return ID.HasValue ? StatusProvider?.GetStatus(ID.Value)?.LastSecondCopy : null; }
        }

        /// <summary>Always null; kept for API compatibility.</summary>
        public int? LastTaskResult
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Enables or disables the backup set's schedule in the schedule service. Returns false
        /// when no router or ID is available or the service did not accept the change.
        /// </summary>
        public bool TrySetTaskEnabled(bool enabled)
        {
            if (Schedule.ServiceRouter == null || ID == null)
            {
                return false;
            }
            if (!Schedule.ServiceRouter.TrySetEnabled((Guid)ID, enabled))
            {
                return false;
            }
            // Refresh the cached status so the next read reflects the new state.
            (Schedule.StatusProvider as Scheduling.ScheduleStatusCache)?.RefreshNow();
            return true;
        }

        /// <summary>
        /// True for a backup set that carries a backup plan and a planned (not expired run-once)
        /// or hotplug schedule — i.e. one the schedule service should hold.
        /// </summary>
        public bool WantsServiceSchedule(BackupSet backupSet)
        {
            return backupSet.HasBackupPlan && !IsExpiredOnceTask && (IsPlanned || IsHotplug);
        }

        /// <summary>
        /// Persists this schedule for the backup set in the schedule service, or removes it there
        /// when the backup set no longer wants one. Returns false when a wanted schedule could not
        /// be persisted so the caller can warn.
        /// </summary>
        public bool WriteTask(BackupSet backupSet)
        {
            Internals.Log?.Info($"WriteTask: Recurrence={Recurrence}, IsPlanned={IsPlanned}, IsHotplug={IsHotplug}");
            if (ID == null)
            {
                Internals.Log?.Warning("WriteTask: schedule has no backup-set ID; cannot persist.");
                // This returns true, so a schedule without an ID does not make the caller show the
                // "could not persist" warning.
                return true;
            }
            bool wantsSchedule = WantsServiceSchedule(backupSet);
            if (Schedule.ServiceRouter == null)
            {
                // Without a service a wanted schedule cannot be persisted.
                Internals.Log?.Info("WriteTask: no schedule service router registered; scheduling requires the backup service.");
                // Succeeds only when nothing had to be stored.
                return !wantsSchedule;
            }
            bool persisted;
            if (wantsSchedule)
            {
                persisted = Schedule.ServiceRouter.TrySync(backupSet);
                if (!persisted)
                {
                    Internals.Log?.Warning($"WriteTask: the service did not accept schedule {ID}; it will not run until the service is available.");
                }
            }
            else
            {
                // No schedule configured any more — remove rather than orphan its spec.
                Schedule.ServiceRouter.TryRemove(ID.Value);
                persisted = true;
            }
            // The refresh runs on both paths, so the next status read shows what the service now
            // holds.
            Schedule.StatusProvider?.RefreshNow();
            return persisted;
        }

        /// <summary>
        /// Re-syncs the backup set's schedule with the service after a backup run made by the app.
        /// Deferred while the backup set's plan is open in the backup wizard.
        /// </summary>
        public void ResyncAfterAppRun(BackupSet backupSet)
        {
            // If the plan is open in the wizard, the same resync is queued to run later through
            // the set's current Schedule, which may not be this object, and this call returns at
            // once.
            if (Logic.Backup.PlanEditSessions.DeferWhileEditing(backupSet.ID, "service-resync", () => backupSet.Schedule?.ResyncAfterAppRun(backupSet)))
            {
                Internals.Log?.Info($"ResyncAfterAppRun: schedule {ID} waits until its plan is no longer open in the backup wizard");
                return;
            }
            // These conditions match WantsServiceSchedule, so a run only re-syncs schedules the
            // service should hold. Failures are logged and not thrown, so the finished backup is
            // never reported as failed because of them.
            if (Schedule.ServiceRouter is null || ID is null
                || !backupSet.HasBackupPlan || IsExpiredOnceTask || (!IsPlanned && !IsHotplug))
            {
                return;
            }
            try
            {
                if (!Schedule.ServiceRouter.TrySync(backupSet))
                {
                    Internals.Log?.Warning($"ResyncAfterAppRun: schedule {ID} was not re-synced; its next scheduled run may not chain onto the backup just made.");
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"ResyncAfterAppRun: re-syncing schedule {ID} failed", ex);
            }
        }

        /// <summary>
        /// Removes this schedule from the service and refreshes the cached status.
        /// <paramref name="stopRunningBackups"/> additionally asks the service to stop backups it
        /// is running for this backup set.
        /// </summary>
        public void DeleteTask(bool stopRunningBackups = false)
        {
            if (Schedule.ServiceRouter != null && ID is not null)
            {
                Schedule.ServiceRouter.TryRemove((Guid)ID, stopRunningBackups);
            }
            Schedule.StatusProvider?.RefreshNow();
        }
        public ScheduledBackupStrategy? GetBackupStrategyForToday()
        {
            Internals.Log?.Debug("GetBackupStrategyForToday");
            // This depends on the service's status: with no provider, or before the first
            // snapshot, even weekly schedules return null.
            if (!TaskEnabled)
            {
                return null;
            }
            if (Recurrence != RecurrencePattern.Weekly)
            {
                // Non-weekly schedules always use their predefined strategy.
                Internals.Log?.Debug("GetBackupStrategyForToday: UsePredefined");
                return ScheduledBackupStrategy.UsePredefined;
            }
            // DayOfWeek numbering, 0 = Sunday, matches the keys ScheduleWeekly uses (see
            // WeeklyDays).
            int dayOfWeek = (int)DateTime.Now.DayOfWeek;
            ScheduledBackupStrategy? scheduledBackupStrategy
                = this.ScheduleWeekly.GetStrategyForDay(dayOfWeek);
            Internals.Log?.Debug($"GetBackupStrategyForToday: dayOfWeek={dayOfWeek}, scheduledBackupStrategy ={scheduledBackupStrategy}");
            return scheduledBackupStrategy;
        }
    }

    /// <summary>
    /// Translates a schedule's planning fields to the service's wire model
    /// (<c>ScheduleDto</c>). Start and end boundaries are sent as local wall-clock times.
    /// A service that cannot honour boundaries gets the legacy shape
    /// (<see cref="ToLegacyScheduleDto"/>).
    /// </summary>
    public static class ScheduleDtoMapper
    {
        /// <summary>
        /// <paramref name="serviceTimesFromCompletion"/> is passed on as the Continuous schedule's
        /// "after completion" flag.
        /// </summary>
        public static MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto? ToScheduleDto(Schedule? schedule, bool serviceHonoursBoundaries = true, bool serviceTimesFromCompletion = true)
        {
            if (schedule is null)
            {
                return null;
            }
            if (!serviceHonoursBoundaries)
            {
                return ToLegacyScheduleDto(schedule, serviceTimesFromCompletion);
            }

            // Stored time → LOCAL wall clock (the service's contract is local time).
            DateTime start = ToLocalWallClock(schedule.StartBoundary);
            switch (schedule.Recurrence)
            {
                case Schedule.RecurrencePattern.Once:
                    // StartDate keeps the full local date and time for a run-once task; the
                    // repeating patterns below send only the date part.
                    return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                    {
                        Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.Once,
                        Hour = start.Hour,
                        Minute = start.Minute,
                        StartDate = start,
                    };
                case Schedule.RecurrencePattern.Daily:
                    {
                        // A RecurEvery of 0 or less is sent as 1, every day.
                        int interval = Math.Max(1, schedule.RecurEvery);
                        return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                        {
                            Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.DailyRecurring,
                            Hour = start.Hour,
                            Minute = start.Minute,
                            RecurEvery = interval,
                            StartDate = start.Date,
                        };
                    }
                case Schedule.RecurrencePattern.Weekly:
                    {
                        int interval = Math.Max(1, schedule.RecurEvery);
                        return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                        {
                            Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.WeeklyRecurring,
                            Hour = start.Hour,
                            Minute = start.Minute,
                            DaysOfWeek = WeeklyDays(schedule),
                            RecurEvery = interval,
                            StartDate = start.Date,
                        };
                    }
                // The day of the month comes from the start boundary, so a boundary on the 31st
                // asks the service for the 31st; what it does in shorter months is up to the
                // service. RecurEvery is ignored, and the interval is always one month.
                case Schedule.RecurrencePattern.Monthly:
                    return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                    {
                        Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.MonthlyRecurring,
                        Hour = start.Hour,
                        Minute = start.Minute,
                        DayOfMonth = start.Day,
                        StartDate = start.Date,
                        RecurEvery = 1,
                    };
                case Schedule.RecurrencePattern.Hourly:
                    return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                    {
                        Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.Sequence,
                        IntervalMinutes = Math.Max(1, schedule.RecurEvery) * 60,
                        StartDate = start,
                        // Same conversion as StartBoundary, null when unset.
                        EndDate = schedule.EndBoundary is { } endBoundary
                            ? ToLocalWallClock(endBoundary)
                            : null,
                    };
                case Schedule.RecurrencePattern.Continuous:
                    {
                        // The interval is stored in seconds but sent in whole minutes, rounded
                        // down with a floor of one: 150 s gives 2 minutes, 59 s gives 1 minute,
                        // and zero or a negative value also gives 1 minute.
                        int minutes = schedule.ContinuousInterval > 0
                            ? Math.Max(1, schedule.ContinuousInterval / 60)
                            : 1;
                        // Back-to-back runs travel as the Sequence type with no start date; the
                        // after-completion flag is what sets them apart from a plain hourly
                        // interval.
                        return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                        {
                            Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.Sequence,
                            IntervalMinutes = minutes,
                            AfterCompletion = serviceTimesFromCompletion,
                        };
                    }
                case Schedule.RecurrencePattern.Hotplug:
                    // Device insertion needs no time fields. The two hotplug delays are not sent
                    // in this message.
                    return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                    {
                        Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.Hotplug,
                    };
                default:
                    // None, and any value outside the enum, maps to no message.
                    return null;
            }
        }

        /// <summary>
        /// The older wire shape, for a service that cannot honour boundaries: the start boundary
        /// is sent as stored, and the hourly pattern carries only its interval.
        /// </summary>
        private static MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto? ToLegacyScheduleDto(Schedule schedule, bool serviceTimesFromCompletion)
        {
            // The boundary is sent as stored, with no conversion to local time and its kind kept.
            DateTime start = schedule.StartBoundary;
            switch (schedule.Recurrence)
            {
                case Schedule.RecurrencePattern.Once:
                    return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                    {
                        Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.Once,
                        Hour = start.Hour,
                        Minute = start.Minute,
                        StartDate = start,
                    };
                case Schedule.RecurrencePattern.Daily:
                case Schedule.RecurrencePattern.Weekly:
                    {
                        int interval = Math.Max(1, schedule.RecurEvery);
                        bool weekly = schedule.Recurrence == Schedule.RecurrencePattern.Weekly;
                        return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                        {
                            Type = weekly ? MelsaRa.DiskImage.Contracts.Enums.ScheduleType.WeeklyRecurring : MelsaRa.DiskImage.Contracts.Enums.ScheduleType.DailyRecurring,
                            Hour = start.Hour,
                            Minute = start.Minute,
                            DaysOfWeek = weekly ? WeeklyDays(schedule) : null,
                            RecurEvery = interval,
                            // Only set when the interval needs an origin to count from.
                            StartDate = interval > 1 ? start.Date : null,
                        };
                    }
                case Schedule.RecurrencePattern.Monthly:
                    return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                    {
                        Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.MonthlyRecurring,
                        Hour = start.Hour,
                        Minute = start.Minute,
                        DayOfMonth = start.Day,
                        StartDate = start.Date,
                        RecurEvery = 1,
                    };
                case Schedule.RecurrencePattern.Hourly:
                    return new MelsaRa.DiskImage.Contracts.DTOs.ScheduleDto
                    {
                        Type = MelsaRa.DiskImage.Contracts.Enums.ScheduleType.Sequence,
                        IntervalMinutes = Math.Max(1, schedule.RecurEvery) * 60,
                    };
                default:
                    // The remaining patterns use the same shape as for a newer service.
                    return ToScheduleDto(schedule, true, serviceTimesFromCompletion);
            }
        }

        private static List<int> WeeklyDays(Schedule schedule)
        {
            // ScheduleWeekly is keyed by DayOfWeek (0 = Sunday … 6 = Saturday).
            var days = new List<int>();
            for (int day = 0; day < 7; day++)
            {
                // The result is in ascending order, Sunday first; with no days ticked the list is
                // empty, not null.
                if (schedule.ScheduleWeekly.IsWeekDayScheduled(day))
                {
                    days.Add(day);
                }
            }
            return days;
        }

        /// <summary>Converts a UTC value to local time and returns the local wall-clock time with
        /// an unspecified kind; other values only lose their kind.</summary>
        internal static DateTime ToLocalWallClock(DateTime value)
        {
            // Only a UTC value is shifted to local time; Local and Unspecified values keep their
            // clock reading and just lose their kind, so a stored 18:00 Local is sent as 18:00.
            // Marking the result Unspecified stops a serializer from adding an offset to the local
            // time the service expects.
            return DateTime.SpecifyKind(value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value, DateTimeKind.Unspecified);
        }
    }
}
