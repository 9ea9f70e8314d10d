/*
 * Checks how ScheduleStrategyMapper turns set configuration into engine values: a
 * weekday-to-strategy map for weekly schedules, the full-backup policy pair, and the pinned file
 * names sent with history retention.
 */
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;

namespace MelsaRa.Tests.Shared;

public class ScheduleStrategyMapperTests
{
    [Fact]
    public void WeekdayStrategies_OnlyNamedStrategiesOfWeeklySchedules()
    {
        var schedule = new Schedule { Recurrence = Schedule.RecurrencePattern.Weekly };
        schedule.ScheduleWeekly.Sunday = ScheduledBackupStrategy.UsePredefined;
        schedule.ScheduleWeekly.Monday = ScheduledBackupStrategy.Full;
        schedule.ScheduleWeekly.Friday = ScheduledBackupStrategy.Differential;

        // Sunday's UsePredefined is left out; the keys are weekday numbers with Monday as 1 and
        // Friday as 5.
        var map = ScheduleStrategyMapper.BuildWeekdayStrategies(schedule);
        Assert.Equal(new Dictionary<int, BackupStrategyKind> { [1] = BackupStrategyKind.Full, [5] = BackupStrategyKind.Differential }, map);

        schedule.Recurrence = Schedule.RecurrencePattern.Daily;
        // A daily schedule gives null, and so does a weekly schedule with no named strategies,
        // rather than an empty map.
        Assert.Null(ScheduleStrategyMapper.BuildWeekdayStrategies(schedule));
        Assert.Null(ScheduleStrategyMapper.BuildWeekdayStrategies(new Schedule { Recurrence = Schedule.RecurrencePattern.Weekly }));
    }

    [Fact]
    public void FullBackupPolicy_FromCadence()
    {
        var settings = new BackupSettings();
        // Fresh settings map to the pair EveryMonth and 6.
        Assert.Equal((FullBackupCadence.EveryMonth, 6), ScheduleStrategyMapper.BuildFullBackupPolicy(settings));

        settings.ExecutionPolicy.FullCadenceAutomatic = false;
        settings.ExecutionPolicy.FullEveryNIncrementalEnabled = true;
        settings.ExecutionPolicy.FullEveryNIncrementalCount = 4;
        // With automatic cadence off and every-N enabled, the cadence becomes null and the count
        // of 4 is passed on.
        Assert.Equal(((FullBackupCadence?)null, (int?)4), ScheduleStrategyMapper.BuildFullBackupPolicy(settings));

        settings.ExecutionPolicy.FullEveryNIncrementalCount = 0;
        // A count of 0 turns the count into null as well.
        Assert.Equal(((FullBackupCadence?)null, (int?)null), ScheduleStrategyMapper.BuildFullBackupPolicy(settings));
    }

    [Fact]
    public void HistoryRetention_SendsLivePinnedFilesByName_AndNothingOutsideHistory()
    {
        var set = new BackupSet();
        set.BackupFiles.Add(new BackupFile { Filename = "/t/a/P.dia", IsPinned = true });
        set.BackupFiles.Add(new BackupFile { Filename = "/t/b/p.DIA", IsPinned = true });
        set.BackupFiles.Add(new BackupFile { Filename = "/t/Q.dia", IsPinned = true, DeletionReason = BackupFile.DeletionReasonType.Retention });
        set.BackupFiles.Add(new BackupFile { Filename = "/t/R.dia" });

        // Outside History mode no retention object is built at all.
        Assert.Null(ScheduleStrategyMapper.BuildHistoryRetention(set));

        set.BackupSettings.RetentionPolicy.Mode = RetentionMode.History;
        var dto = ScheduleStrategyMapper.BuildHistoryRetention(set);
        // Only P.dia is left. Q.dia was already deleted by retention and R.dia is not pinned.
        // p.DIA reduces to the same file name as P.dia once its folder is dropped and case is
        // ignored, and the first spelling is kept.
        Assert.Equal(new[] { "P.dia" }, dto.PinnedFiles);
    }
}
