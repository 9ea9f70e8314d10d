using MelsaRa.DiskImage.Contracts;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Service.Hosting;
using MelsaRa.DiskImage.Service.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Background task that checks for due scheduled backups and starts them by delegating to
/// <see cref="JobOrchestrator"/>. It finds due schedules by polling the
/// <see cref="IScheduleStore"/> on a time interval.
/// </summary>
public sealed class ScheduleEngine : BackgroundService
{
    private readonly IScheduleStore _scheduleStore;
    private readonly JobOrchestrator _orchestrator;
    private readonly IJobManager _jobManager;
    private readonly ServiceState _serviceState;
    private readonly ServiceCredentialManager _credentialManager;
    private readonly ILogger<ScheduleEngine> _logger;

    /// <summary>
    /// Set on the run's own failed job when no password can be resolved for an encrypted
    /// definition. The UI uses it to tell the user to re-enter the password.
    /// </summary>
    internal const string MissingPasswordError =
        "This backup is encrypted but its password is not available to the service, " +
        "so it was not run (no unencrypted backup is made). Re-save the backup plan in " +
        "the app to store the password again.";
    /// <summary>
    /// This is the longest a due schedule waits when nothing signals sooner; the wake timer and
    /// freed slots shorten it.
    /// </summary>
    private static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How late a schedule may be picked up before it counts as "missed" and is only honoured
    /// when <see cref="BackupDefinitionDto.RunIfMissed"/> is set.
    /// </summary>
    private static readonly TimeSpan MissedRunThreshold = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long before a schedule is due the wake timer fires, so the engine has already
    /// re-checked by the due instant.
    /// </summary>
    private static readonly TimeSpan WakeLeadTime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long due backups may keep waiting because another process holds the machine-wide
    /// imaging lock before a warning is logged.
    /// </summary>
    internal static readonly TimeSpan LongInterlockWaitThreshold = TimeSpan.FromHours(6);

    private WakeTimer? _wakeTimer;

    /// <summary>
    /// Signalled by <see cref="OnWakeTimerFired"/> to run a check before the poll interval elapses.
    /// Created at construction rather than in <see cref="ExecuteAsync"/> so the timer callback can
    /// never race the engine starting.
    /// </summary>
    private readonly SemaphoreSlim _pollSignal = new(0, 1);

    /// <summary>
    /// Definition ids with a schedule whose run was deferred because the drive of the
    /// destination folder is disconnected. Reported once per wait rather than on every
    /// poll cycle.
    /// </summary>
    private readonly HashSet<string> _waitingForDestination =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Due schedules whose run was deferred because the machine was busy with imaging work,
    /// keyed by definition id to the <see cref="BackupDefinitionDto.NextRunAtUtc"/> that was
    /// waited on. A recorded occurrence is not skipped as missed when it starts later than
    /// <see cref="MissedRunThreshold"/>.
    /// </summary>
    private readonly Dictionary<string, DateTime> _waitingForMachine =
        new(StringComparer.Ordinal);

    /// <summary>
    /// When the current run of consecutive checks has found the machine-wide imaging lock
    /// held by other processes; cleared whenever a check no longer sees it held.
    /// </summary>
    private DateTime? _interlockWaitSinceUtc;

    /// <summary>
    /// Whether the long-wait warning was already logged for the current wait, so a backup
    /// that waits for hours produces one warning, not one per poll cycle.
    /// </summary>
    private bool _interlockWaitWarned;

    /// <summary>
    /// Observes whether a backup destination folder's drive is disconnected. Injectable so
    /// tests decide presence without touching the disk.
    /// </summary>
    internal System.Func<string, bool> IsDestinationOffline { get; set; } =
        LocalDestinationProbe.IsOffline;

    /// <summary>
    /// The current UTC time; injectable so tests can pin the clock.
    /// </summary>
    internal System.Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public ScheduleEngine(
        IScheduleStore scheduleStore,
        JobOrchestrator orchestrator,
        IJobManager jobManager,
        ServiceState serviceState,
        ServiceCredentialManager credentialManager,
        ILogger<ScheduleEngine> logger)
    {
        _scheduleStore = scheduleStore;
        _orchestrator = orchestrator;
        _jobManager = jobManager;
        _serviceState = serviceState;
        _credentialManager = credentialManager;
        _logger = logger;

        // Subscribed in the constructor and removed in Dispose, so the event sources do not keep
        // calling a disposed engine.
        _orchestrator.ImagingSlotFreed += OnImagingSlotFreed;
        _jobManager.JobReachedTerminalState += OnJobReachedTerminalState;
    }

    /// <summary>
    /// When a backup job of a definition reaches a terminal state, lets the store reschedule
    /// the definition after the finished run. Fire-and-forget: the store write happens off
    /// the caller's event thread.
    /// </summary>
    private void OnJobReachedTerminalState(JobDto job)
    {
        // Only finished backup jobs of a definition that have a completion time trigger
        // rescheduling. Other job types and ad-hoc backups are ignored.
        if (job.Type != JobType.Backup ||
            string.IsNullOrEmpty(job.DefinitionId) ||
            job.CompletedAtUtc is not { } completedAtUtc)
        {
            return;
        }

        // The returned task is discarded, so a failure inside the store call is not observed or
        // logged here.
        _ = _scheduleStore.RescheduleAfterRunEndedAsync(
            job.DefinitionId, job.Id, completedAtUtc);
    }

    private void OnImagingSlotFreed()
    {
        // A backup just ended, so a slot is free and the next due schedule can start now
        // rather than at the next poll cycle. A spurious or early signal is harmless because
        // the check re-evaluates every definition against the current time.
        OnWakeTimerFired();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Schedule engine started");
        _wakeTimer = new WakeTimer(_logger, OnWakeTimerFired);

        // Check immediately on startup (for schedules that may have been missed), then on the
        // polling interval, and sooner when the wake timer or a finished backup signals.
        await RunDueCheckSafelyAsync(stoppingToken).ConfigureAwait(false);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A Release from the wake timer or a freed slot ends the wait early. The
                // semaphore's maximum of 1 folds many signals into one extra check.
                await _pollSignal.WaitAsync(PollingInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await RunDueCheckSafelyAsync(stoppingToken).ConfigureAwait(false);
        }

        _logger.LogInformation("Schedule engine stopped");
    }

    /// <summary>
    /// Wakes the polling loop out of its wait so it re-checks due schedules. Safe to call at
    /// any time, including before the engine has started or after it has stopped.
    /// </summary>
    private void OnWakeTimerFired()
    {
        try
        {
            _pollSignal.Release();
        }
        catch (SemaphoreFullException)
        {
            // A check is already pending; the next pass sees everything this one would.
        }
        catch (ObjectDisposedException)
        {
            // The service is shutting down.
        }
    }

    /// <summary>
    /// Runs one due-check and then re-arms the wake timer, swallowing failures so one
    /// database error cannot end the loop.
    /// </summary>
    private async Task RunDueCheckSafelyAsync(CancellationToken stoppingToken)
    {
        // Skips the check until EngineLoaded is set; the loop still polls, so checks begin once it
        // is.
        if (stoppingToken.IsCancellationRequested || !_serviceState.EngineLoaded)
        {
            return;
        }

        try
        {
            await CheckAndExecuteDueSchedulesAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Service is stopping; don't log this as an error.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in schedule engine polling loop");
        }

        // Re-arms the timer even after a failed check, so waking does not depend on the check
        // succeeding.
        await UpdateWakeTimerAsync(stoppingToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Points the wake timer at the earliest future occurrence among the enabled definitions
    /// that should wake the computer, or disarms it when there is none.
    /// </summary>
    private async Task UpdateWakeTimerAsync(CancellationToken cancellationToken)
    {
        if (_wakeTimer is null || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            IReadOnlyList<BackupDefinitionDto> schedules =
                await _scheduleStore.GetAllAsync(cancellationToken).ConfigureAwait(false);

            // This uses the real clock, not the injectable UtcNow, so the wake target follows wall
            // time even when tests pin the clock.
            DateTime now = DateTime.UtcNow;
            // DefaultIfEmpty with MinValue keeps Min from throwing when no definition qualifies.
            // The MinValue sentinel is then treated as "nothing to wake for".
            DateTime? next = schedules
                .Where(d => d.Enabled && d.WakeToRun && d.NextRunAtUtc is { } due && due > now)
                .Select(d => d.NextRunAtUtc!.Value)
                .DefaultIfEmpty(DateTime.MinValue)
                .Min();

            if (next is not { } nextRunAtUtc || nextRunAtUtc == DateTime.MinValue)
            {
                _wakeTimer.Disarm();
                return;
            }

            // Fire a little early so the engine's own re-check has landed by the due instant.
            DateTime wakeAt = nextRunAtUtc - WakeLeadTime;
            // When the due time is within the 30-second lead, the timer is left as it is. The run
            // is near enough for the poll loop to catch it. Example: due at 10:00:20 with now at
            // 10:00:00 gives wakeAt 09:59:50, which is already past.
            if (wakeAt <= now)
            {
                return;
            }

            _wakeTimer.Arm(wakeAt);
        }
        catch (OperationCanceledException)
        {
            // Service is stopping.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not update the wake timer; schedules still run while the computer is awake.");
        }
    }

    public override void Dispose()
    {
        // Unsubscribes before disposing the semaphore, which narrows the window in which a late
        // event can signal it. Any late signal that still arrives is absorbed by the
        // ObjectDisposedException handler.
        _orchestrator.ImagingSlotFreed -= OnImagingSlotFreed;
        _jobManager.JobReachedTerminalState -= OnJobReachedTerminalState;
        _wakeTimer?.Dispose();
        _wakeTimer = null;
        _pollSignal.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Checks for due schedules and executes them in the order the store returns them,
    /// stopping at the first one the machine is too busy to take.
    /// </summary>
    public async Task CheckAndExecuteDueSchedulesAsync(CancellationToken cancellationToken)
    {
        DateTime now = UtcNow();
        IReadOnlyList<BackupDefinitionDto> dueSchedules =
            await _scheduleStore.GetDueSchedulesAsync(now, cancellationToken)
                .ConfigureAwait(false);

        if (dueSchedules.Count == 0)
        {
            return;
        }

        _logger.LogInformation(
            "Found {Count} due schedule(s) to execute",
            dueSchedules.Count);

        for (int dueIndex = 0; dueIndex < dueSchedules.Count; dueIndex++)
        {
            BackupDefinitionDto definition = dueSchedules[dueIndex];
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            JobOrchestrator.ImagingBusy busy = await _orchestrator
                .GetImagingBusyAsync(cancellationToken)
                .ConfigureAwait(false);
            // The busy check runs before each schedule, not once per pass, because starting a
            // backup earlier in the loop can change the verdict.
            TrackInterlockWait(busy, now, definition);
            // Stops the whole pass instead of continuing, so later schedules are not started while
            // the machine is busy. The order the store returns is kept for the next check.
            if (busy != JobOrchestrator.ImagingBusy.None)
            {
                LogMachineBusyDeferral(definition, busy);
                RememberWaitingForMachine(dueSchedules, dueIndex, now);
                break;
            }

            // On battery the backup waits for the power cord when the schedule says so.
            if (!definition.RunOnBattery && SystemPowerStatus.IsOnBattery())
            {
                _logger.LogInformation(
                    "Deferring scheduled backup {Name} ({DefinitionId}): the computer is on battery " +
                    "and the schedule is set to skip battery power.",
                    definition.Name,
                    definition.Id);
                continue;
            }

            // RunIfMissed=false: a schedule picked up more than MissedRunThreshold after its
            // due time is not run but advanced to its next occurrence, unless it was recorded
            // as waiting for the busy machine.
            if (!definition.RunIfMissed &&
                definition.NextRunAtUtc is { } missedDueAtUtc &&
                now - missedDueAtUtc > MissedRunThreshold &&
                !WasWaitingForMachine(definition))
            {
                _logger.LogInformation(
                    "Skipping missed scheduled backup {Name} ({DefinitionId}) (due {DueUtc:o}, now {NowUtc:o}); " +
                    "RunIfMissed is off — advancing to the next occurrence.",
                    definition.Name, definition.Id, missedDueAtUtc, now);
                // Clears both wait records so a skipped occurrence leaves nothing behind to affect
                // the next one.
                _waitingForDestination.Remove(definition.Id);
                _waitingForMachine.Remove(definition.Id);
                try
                {
                    await _scheduleStore.RescheduleAsync(
                        definition.Id, now, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Failed to advance missed definition {DefinitionId}",
                        definition.Id);
                }
                continue;
            }

            // A destination whose drive is disconnected at the due time does not skip the
            // occurrence: the schedule waits and runs at the first check after the drive is
            // back. Presence is observed on every check.
            if (IsDestinationOffline(definition.DestinationPath))
            {
                // HashSet.Add returns false for an id already waiting, so the deferral is logged
                // once per wait and not on every poll.
                if (_waitingForDestination.Add(definition.Id))
                {
                    _logger.LogInformation(
                        "Deferring scheduled backup {Name} ({DefinitionId}): the destination drive of " +
                        "'{Destination}' is not connected. It runs as soon as the drive is available.",
                        definition.Name,
                        definition.Id,
                        definition.DestinationPath);
                }
                continue;
            }

            // The remove succeeds only for a definition that was waiting, so the reconnect message
            // is logged once, just before the deferred run starts.
            if (_waitingForDestination.Remove(definition.Id))
            {
                _logger.LogInformation(
                    "Destination drive of scheduled backup {Name} ({DefinitionId}) is connected again; " +
                    "starting the deferred run.",
                    definition.Name,
                    definition.Id);
            }

            try
            {
                busy = await ExecuteScheduledBackupAsync(definition, cancellationToken)
                    .ConfigureAwait(false);
                TrackInterlockWait(busy, now, definition);
                // The orchestrator can still turn the start away after the earlier check passed,
                // for example when another process took the lock in between. This is handled the
                // same way as the earlier busy verdict.
                if (busy != JobOrchestrator.ImagingBusy.None)
                {
                    LogMachineBusyDeferral(definition, busy);
                    RememberWaitingForMachine(dueSchedules, dueIndex, now);
                    break;
                }
                // A job now exists for this occurrence, so it no longer waits for the machine.
                _waitingForMachine.Remove(definition.Id);
            }
            catch (Exception ex)
            {
                // A failed start drops the machine-wait record, so the rescheduled occurrence is
                // judged on its own.
                _waitingForMachine.Remove(definition.Id);
                _logger.LogError(
                    ex,
                    "Failed to execute scheduled backup for definition {DefinitionId} ({Name})",
                    definition.Id,
                    definition.Name);

                // Reschedule to prevent infinite-retry loops on persistent errors.
                try
                {
                    // Uses the real clock rather than UtcNow, so the store computes the next
                    // occurrence from the actual failure time.
                    await _scheduleStore.RescheduleAsync(
                        definition.Id,
                        DateTime.UtcNow,
                        cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception rescheduleEx)
                {
                    _logger.LogWarning(
                        rescheduleEx,
                        "Failed to reschedule definition {DefinitionId} after a start failure",
                        definition.Id);
                }
            }
        }
    }

    /// <summary>
    /// Records the waits of the due schedules from <paramref name="from"/> onwards, so they
    /// are not skipped as missed once the machine is free again. A schedule overdue by less
    /// than <see cref="MissedRunThreshold"/> is recorded; one overdue for longer only when it
    /// was already waiting for the same occurrence.
    /// </summary>
    private void RememberWaitingForMachine(
        IReadOnlyList<BackupDefinitionDto> dueSchedules,
        int from,
        DateTime nowUtc)
    {
        // Records from the deferred schedule onwards, because the loop breaks and every later due
        // schedule in this list is also left waiting.
        for (int i = from; i < dueSchedules.Count; i++)
        {
            BackupDefinitionDto definition = dueSchedules[i];
            if (definition.NextRunAtUtc is not { } dueAtUtc)
            {
                continue;
            }

            // An occurrence overdue past the threshold is kept only if it was already recorded for
            // the same due time. A schedule that was already missed before the machine got busy
            // still counts as missed.
            if (WasWaitingForMachine(definition) || nowUtc - dueAtUtc <= MissedRunThreshold)
            {
                _waitingForMachine[definition.Id] = dueAtUtc;
            }
        }
    }

    /// <summary>
    /// Whether this definition's current occurrence was recorded as waiting for the busy
    /// machine in <see cref="CheckAndExecuteDueSchedulesAsync"/>.
    /// </summary>
    private bool WasWaitingForMachine(BackupDefinitionDto definition)
    {
        // Compares against the recorded due time, so a record for an earlier occurrence does not
        // shield the definition's next occurrence from the missed-run rule.
        return definition.NextRunAtUtc is { } dueAtUtc &&
               _waitingForMachine.TryGetValue(definition.Id, out DateTime waitedFor) &&
               waitedFor == dueAtUtc;
    }

    /// <summary>
    /// Feeds one check's imaging-lock verdict into the consecutive-wait tracking behind the
    /// long-wait warning.
    /// </summary>
    private void TrackInterlockWait(
        JobOrchestrator.ImagingBusy busy,
        DateTime nowUtc,
        BackupDefinitionDto definition)
    {
        // Any verdict other than InterlockHeld, including a different busy reason, ends the
        // current wait and clears the warning flag, so a later hold starts a fresh six-hour clock.
        if (busy != JobOrchestrator.ImagingBusy.InterlockHeld)
        {
            // Logs the release only when a warning was given for this wait, so short waits end
            // silently.
            if (_interlockWaitWarned && _interlockWaitSinceUtc is { } releasedSinceUtc)
            {
                _logger.LogInformation(
                    "The machine-wide imaging lock is no longer held by another process " +
                    "after {Hours:F1} hours; deferred scheduled backups run again.",
                    (nowUtc - releasedSinceUtc).TotalHours);
            }
            _interlockWaitSinceUtc = null;
            _interlockWaitWarned = false;
            return;
        }

        // Starts the wait clock at the first check that sees the lock held; later checks keep that
        // start, so the 6-hour warning measures consecutive held checks. Example: first seen at
        // 02:00, a check at 08:00 or later logs one warning.
        DateTime waitSinceUtc = _interlockWaitSinceUtc ?? (_interlockWaitSinceUtc = nowUtc).Value;
        if (_interlockWaitWarned || nowUtc - waitSinceUtc < LongInterlockWaitThreshold)
        {
            return;
        }

        _interlockWaitWarned = true;
        _logger.LogWarning(
            "Scheduled backups have been waiting for {Hours:F1} hours (since {SinceUtc:o}) because another " +
            "process holds the machine-wide imaging lock; {Name} ({DefinitionId}) and any other due backups " +
            "are deferred until it is released. If no backup, restore or clone is running in the imaging app, " +
            "restarting the computer releases the lock.",
            (nowUtc - waitSinceUtc).TotalHours,
            waitSinceUtc,
            definition.Name,
            definition.Id);
    }

    private void LogMachineBusyDeferral(
        BackupDefinitionDto definition,
        JobOrchestrator.ImagingBusy busy)
    {
        _logger.LogInformation(
            "Deferring scheduled backup {Name} ({DefinitionId}) and any other due schedules: {Reason}.",
            definition.Name,
            definition.Id,
            JobOrchestrator.DescribeImagingBusy(busy));
    }

    /// <summary>
    /// Whether a job is imaging work that occupies the machine: a backup, restore or clone
    /// job that is running or waiting.
    /// </summary>
    internal static bool IsImagingJob(JobDto job)
    {
        // The "is A or B" patterns bind before &&, so the check reads as (type matches) and (state
        // matches).
        return job.Type is JobType.Backup or JobType.Restore or JobType.Clone
            && job.State is JobState.Running or JobState.Waiting;
    }

    private async Task<JobOrchestrator.ImagingBusy> ExecuteScheduledBackupAsync(
        BackupDefinitionDto definition,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Executing scheduled backup: {Name} (ID: {DefinitionId})",
            definition.Name,
            definition.Id);

        // Resolve the password of an encrypted definition; without one the run is recorded
        // as failed instead of writing an unencrypted backup.
        ScheduledRunEncryption.Outcome encryption = ScheduledRunEncryption.Resolve(
            definition,
            _credentialManager.TryGetBackupPassword,
            out string? backupPassword);

        // Any outcome other than Ok records a failed job and never starts an unencrypted
        // backup. Returning None lets the loop go on to the next due schedule.
        if (encryption != ScheduledRunEncryption.Outcome.Ok)
        {
            if (encryption == ScheduledRunEncryption.Outcome.PasswordReentryNeeded)
            {
                _logger.LogError(
                    "Scheduled backup {Name} ({Id}) has encrypted versions but no password; " +
                    "recording this run as failed instead of writing an unencrypted version " +
                    "into the encrypted set.",
                    definition.Name,
                    definition.Id);
            }
            else
            {
                _logger.LogError(
                    "Scheduled backup {Name} ({Id}) is encrypted but no password is stored; " +
                    "recording this run as failed instead of producing an unencrypted image.",
                    definition.Name,
                    definition.Id);
            }
            StartBackupRequestDto failedRequest = ScheduledBackupRequestFactory.Create(
                definition, null, null);
            // Stamping the occurrence on the failed job ties the failure to this due time.
            failedRequest.ScheduledForUtc = definition.NextRunAtUtc;
            JobDto failedJob = await _orchestrator.RecordFailedBackupAsync(
                failedRequest,
                encryption == ScheduledRunEncryption.Outcome.PasswordReentryNeeded
                    ? "This backup set contains encrypted backups, but the backup plan has no password, " +
                      "so it was not run (no unencrypted backup is made). Open the backup's task page in " +
                      "the app and enter the password."
                    : MissingPasswordError,
                cancellationToken).ConfigureAwait(false);
            // Passing NextRunAtUtc marks this occurrence as handled, so the same occurrence is not
            // picked up again on the next poll.
            await _scheduleStore.UpdateLastRunAsync(
                definition.Id,
                DateTime.UtcNow,
                failedJob.Id,
                cancellationToken,
                definition.NextRunAtUtc).ConfigureAwait(false);
            await _scheduleStore.RecordRunStateAsync(failedJob, cancellationToken).ConfigureAwait(false);
            return JobOrchestrator.ImagingBusy.None;
        }

        // The request is composed from the definition together with the file names of
        // known jobs' failed runs and the backups of all stored definitions.
        IReadOnlyList<JobDto> knownJobs = await _jobManager
            .GetJobsAsync(null, cancellationToken)
            .ConfigureAwait(false);
        // Lists the backups of all stored definitions, not only this one, so the new request's
        // file names are chosen against every definition's backups.
        List<string> ownBackups = ScheduledBackupPath.ListOwnVirtualDiskBackups(
            await _scheduleStore.GetAllAsync(cancellationToken).ConfigureAwait(false));
        var backupRequest = ScheduledBackupRequestFactory.Create(
            definition,
            backupPassword,
            null,
            false,
            ScheduledBackupRequestFactory.FailedRunFileNames(knownJobs),
            ownBackups,
            _logger);
        backupRequest.ScheduledForUtc = definition.NextRunAtUtc;

        (JobDto? job, JobOrchestrator.ImagingBusy busy) =
            await _orchestrator.TryStartUnattendedBackupAsync(
                backupRequest,
                cancellationToken).ConfigureAwait(false);
        // A null job means nothing was started, so the last run is left unchanged and the
        // occurrence stays due for a later check.
        if (job is null)
        {
            return busy; // Door closed; the next poll waits and retries.
        }

        // Track successful last run.
        await _scheduleStore.UpdateLastRunAsync(
            definition.Id,
            DateTime.UtcNow,
            job.Id,
            cancellationToken,
            definition.NextRunAtUtc).ConfigureAwait(false);
        // The run may already have ended before it was recorded as the last one.
        await _scheduleStore.RecordRunStateAsync(job, cancellationToken).ConfigureAwait(false);

        // Record the started run as one of the definition's own runs.
        await _scheduleStore.RecordOwnRunAsync(
            definition.Id,
            Path.GetFileName(backupRequest.DestinationPath),
            DateTime.UtcNow,
            cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Started scheduled backup job {JobId} for definition {DefinitionId}",
            job.Id,
            definition.Id);

        if (definition.TransferAfterBackup is not null)
        {
            _logger.LogInformation(
                "Definition {DefinitionId} will transfer this run to '{Destination}' after the backup completes.",
                definition.Id,
                definition.TransferAfterBackup.DestinationPath);
        }

        return JobOrchestrator.ImagingBusy.None;
    }
}
