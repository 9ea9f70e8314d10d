/*
 * Runs each kind of job (backup, restore, clone, validation and transfer) as the body of its
 * background task, moving it to Running, then to a terminal state, and writing job-log lines on
 * the way. Every runner's finally removes its entries from _runningTasks and _runningJobs. The
 * backup runner does the most: after the image is written it may begin a second copy, prune the
 * plan's history, mirror those removals to the copy and decide a post-backup power action. A
 * remote copy uploads in the background while the job completes, and a TaskCompletionSource hands
 * the retention's removed file names to it. A folder copy is awaited instead and runs the tail
 * itself before it settles. Transfers wait for an unavailable destination and retry passing upload
 * failures, all from one shared retry budget.
 */
using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Service.Hosting;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// The execution body of each job type plus its log/power/history tail, split out of
/// <see cref="JobOrchestrator"/>.
/// </summary>
public sealed partial class JobOrchestrator : IDisposable
{
    /// <summary>
    /// Executes a backup job, settles its state (and that of its second copy) and carries out the
    /// post-backup power action when one follows.
    /// </summary>
    private async Task ExecuteBackupAsync(string jobId, StartBackupRequestDto request, CancellationToken cancellationToken)
    {
        // Keep the machine and its disks awake for the whole run.
        using var sleepBlocker = AcquireSleepBlocker("ALRITRA DiskImage backup job " + jobId, _logger);
        // Becomes true only after the job reached Completed or CompletedWithWarnings. After the
        // finally it gates the second copy, the slot notification and the power action.
        var succeeded = false;
        var cancelledAfterCompletion = false; // user cancel landed after the image was written - a completed backup then
        TransferAfterBackupDto? transferConfig = null;
        // Non-null only when BeginSecondCopyAsync registered an attempt for this backup. The code
        // that runs or settles the copy releases it through EndSecondCopy.
        CancellationTokenSource? copyAttempt = null; // the second copy as an in-process attempt
        // Assigned only by FinishRunTailAsync, either directly below (no copy, or a remote copy)
        // or through the folder copy's callback.
        var performPowerAction = false; // decided once, skipped when another operation is running
        // What the history retention removed (empty without one); a remote second copy waits for it
        // before it mirrors the removals to its own destination.
        var retentionRemovals = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await _jobManager.TransitionStateAsync(jobId, JobState.Running).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Information, "Backup job started").ConfigureAwait(false);
            _logger.LogInformation("Job {JobId} execution started", jobId);

            // The executor reports how the imaging ended. The token is checked again afterwards
            // because a cancel may arrive after the image was committed.
            var outcome = await _backupExecutor.ExecuteAsync(jobId, request, cancellationToken).ConfigureAwait(false);
            // Example: a cancel with outcome CompletedWithWarningsUnlessCancelled settles here as
            // cancelled. A cancel with outcome Completed goes to the else branch, so
            // cancelledAfterCompletion can only be true when the outcome was Completed.
            if (cancellationToken.IsCancellationRequested && outcome != BackupExecutionOutcome.Completed)
            {
                await SettleCancelledAsync(jobId, "Backup cancelled").ConfigureAwait(false);
            }
            else
            {
                // A user cancel that lands after the image was written cannot stop the committed
                // file, so the backup still completes; remember that it happened.
                cancelledAfterCompletion = cancellationToken.IsCancellationRequested;
                if (cancelledAfterCompletion)
                {
                    _logger.LogInformation(
                        "Job {JobId} was cancelled after its backup had been written; it completes", jobId);
                }

                if (request.TransferAfterBackup is { DestinationPath.Length: > 0 })
                {
                    // The attempt is begun before the job completes, so the copy is marked Running
                    // by then. The result is null when another copy of this backup is still in
                    // flight.
                    copyAttempt = await BeginSecondCopyAsync(jobId, request.TransferAfterBackup)
                        .ConfigureAwait(false);
                    if (cancelledAfterCompletion && copyAttempt is not null)
                    {
                        // The attempt is cancelled rather than never begun, so the copy still runs
                        // through the copy runner and settles as Cancelled with its usual
                        // bookkeeping.
                        await copyAttempt.CancelAsync().ConfigureAwait(false);
                        await LogEntryAsync(jobId, JobLogLevel.Information,
                            "The backup was cancelled after its image had been written; the second copy is not made.")
                            .ConfigureAwait(false);
                    }
                }

                // Decided now that the run's image is on the disk; cleared again when the run ends.
                if (PowerActionFollows(true, cancelledAfterCompletion, request.PostBackupAction))
                {
                    // While this entry exists, GetImagingBusyAsync reports PowerActionPending. The
                    // launcher's finally removes it after this method returns, so no unattended
                    // backup starts in between.
                    _powerActionPending[jobId] = 0;
                }

                // Per-exclude warnings keep the backup usable but complete the job with warnings.
                var completedWithWarnings = outcome == BackupExecutionOutcome.CompletedWithWarningsUnlessCancelled;
                // Example: CompletedWithWarningsUnlessCancelled without a cancel ends the job as
                // CompletedWithWarnings with a Warning line. Completed ends it as Completed with
                // an Information line.
                if (completedWithWarnings)
                {
                    await LogEntryAsync(jobId, JobLogLevel.Warning,
                        "Backup completed, but not every selected file or folder could be backed up").ConfigureAwait(false);
                }
                else
                {
                    await LogEntryAsync(jobId, JobLogLevel.Information, "Backup completed successfully").ConfigureAwait(false);
                }

                // The tail runs here when there is no copy attempt or the copy is remote. A folder
                // copy instead runs the tail from inside the copy after the finally, so retention
                // and the power decision follow that copy.
                if (copyAttempt is null || request.TransferAfterBackup?.Remote is not null)
                {
                    // Remote secondary destination: uploaded in the background; the backup job
                    // completes here without waiting for the upload.
                    if (request.TransferAfterBackup is not null && copyAttempt is null)
                    {
                        // Reached when a transfer is configured but no attempt exists, for example
                        // because its destination path is empty.
                        await LogEntryAsync(jobId, JobLogLevel.Warning,
                            "Transfer after backup is configured without a destination; nothing was copied.")
                            .ConfigureAwait(false);
                    }
                    else if (request.TransferAfterBackup is { Remote: not null } remoteConfig)
                    {
                        await LogEntryAsync(jobId, JobLogLevel.Information,
                            $"The upload of the second copy to '{remoteConfig.DestinationPath}' continues in the background.").ConfigureAwait(false);
                    }

                    // History retention and the power action do not wait for the upload either.
                    performPowerAction = await FinishRunTailAsync(jobId, request, cancelledAfterCompletion,
                        cancellationToken, retentionRemovals).ConfigureAwait(false);
                }

                await _jobManager.TransitionStateAsync(jobId, completedWithWarnings ? JobState.CompletedWithWarnings : JobState.Completed).ConfigureAwait(false);
                succeeded = true;
            }
        }
        catch (OperationCanceledException)
        {
            // This can come from the executor or from a later awaited step. SettleCancelledAsync
            // turns a service stop recorded as a failure into Failed instead of Cancelled.
            await SettleCancelledAsync(jobId, "Backup cancelled").ConfigureAwait(false);
            _logger.LogInformation("Job {JobId} was cancelled", jobId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Job {JobId} failed with error", jobId);
            // The exception message becomes the job's error, and the full exception goes only to
            // the service log.
            await _jobManager.TransitionStateAsync(jobId, JobState.Failed, ex.Message).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Error, "Backup failed", ex.Message).ConfigureAwait(false);
        }
        finally
        {
            // From here on, CancelJobAsync no longer finds the run itself, only a second copy
            // still registered in _secondCopies.
            _runningTasks.TryRemove(jobId, out _);
            if (_runningJobs.TryRemove(jobId, out var completedCts))
            {
                completedCts.Dispose();
            }
        }

        // This runs after the terminal state was stored, so the plan's definition sees how the run
        // ended. A settled second copy records again later.
        await RecordPlanRunAsync(jobId).ConfigureAwait(false);

        // The imaging slot is free when this run settled with no power action to follow.
        if (!PowerActionFollows(succeeded, cancelledAfterCompletion, request.PostBackupAction))
        {
            RaiseImagingSlotFreed();
        }

        if (succeeded)
        {
            transferConfig = request.TransferAfterBackup;
            // A null copyAttempt means there is nothing to copy: none configured, an empty
            // destination, or a copy already in flight.
            if (transferConfig is not null && copyAttempt is not null)
            {
                if (transferConfig.Remote is not null)
                {
                    // The remote second copy uploads in the background; only the removals written
                    // into the secondary destination wait for it.
                    QueueUpload(transferConfig.Remote, "job " + jobId, async () =>
                    {
                        await RunSecondCopyAsync(jobId, request.DestinationPath, request.Incremental,
                            request.BaseImagePath, transferConfig, copyAttempt).ConfigureAwait(false);
                        // The remote branch's tail already set this before the job completed, so
                        // the wait only orders the mirroring after the upload.
                        var removals = await retentionRemovals.Task.ConfigureAwait(false);
                        // These are the same conditions under which the tail ran the retention at
                        // all, so nothing is mirrored when no retention ran.
                        if (request.HistoryRetention is not null && !string.IsNullOrEmpty(request.DefinitionId))
                        {
                            await MirrorRemovalsToCopyAsync(jobId, request, removals).ConfigureAwait(false);
                        }
                    });
                }
                else
                {
                    // The folder second copy is made here, before the history retention and the
                    // power action, which run once the copy has finished and before it is settled.
                    await RunFolderSecondCopyAsync(jobId, request.DestinationPath, request.Incremental,
                        request.BaseImagePath, transferConfig, copyAttempt,
                        async () => performPowerAction = await FinishRunTailAsync(jobId, request,
                            cancelledAfterCompletion, cancellationToken, retentionRemovals).ConfigureAwait(false)).ConfigureAwait(false);
                }
            }
        }
        else if (copyAttempt is not null)
        {
            // A backup that did not complete has no file to copy, so the attempt begun earlier is
            // settled as Cancelled and released.
            await SettleSecondCopyAsync(jobId, SecondCopyState.Cancelled, "The backup did not complete.").ConfigureAwait(false);
            EndSecondCopy(jobId, copyAttempt);
        }

        // This completes the remote copy's wait whenever the tail never set it. TrySetResult
        // leaves a result already set by the tail unchanged.
        retentionRemovals.TrySetResult([]); // nothing removed unless the run tail did it

        // Both flags must hold; performPowerAction is true only when the tail decided so.
        if (succeeded & performPowerAction)
        {
            // CancelJobAsync adds the id when the user cancels the second copy while this run's
            // power action is pending. The folder copy can end after the tail's own check, so this
            // flag is read once more here.
            if (_cancelledByUser.ContainsKey(jobId))
            {
                // The cancel landed during the run's second copy, while the committed image
                // already exists - the run completes without the power action.
                await LogEntryAsync(jobId, JobLogLevel.Information,
                    $"The post-backup power action ({request.PostBackupAction}) is not performed after all - the run was cancelled by the user during its second copy.")
                    .ConfigureAwait(false);
                return;
            }

            // A power action would cut off any other active backup, restore, clone or validation,
            // so the action is dropped with a warning rather than deferred.
            var otherJob = await OtherActiveImagingJobAsync(jobId).ConfigureAwait(false);
            if (otherJob is not null)
            {
                _logger.LogWarning(
                    "Post-backup power action {Action} of job {JobId} skipped: {Type} job {OtherId} is still running",
                    request.PostBackupAction, jobId, otherJob.Type, otherJob.Id);
                await LogEntryAsync(jobId, JobLogLevel.Warning,
                    $"The post-backup power action ({request.PostBackupAction}) is not performed - another operation ({otherJob.Type}) is still running and would be cut off.")
                    .ConfigureAwait(false);
                return;
            }

            sleepBlocker?.Dispose(); // let the machine actually go to sleep from here on
            // The action goes through the replaceable PerformPowerAction, and nothing in this
            // method follows it.
            PerformPowerAction(request.PostBackupAction, _logger);
        }
    }

    /// <summary>
    /// A job other than <paramref name="jobId"/> that the power action the service is about to
    /// carry out would cut off, or <c>null</c>.
    /// </summary>
    private async Task<JobDto?> OtherActiveImagingJobAsync(string jobId)
    {
        var active = await _jobManager.GetActiveJobsAsync().ConfigureAwait(false);

        // Only these four types count; an active transfer job, such as a background upload, does
        // not prevent the power action.
        static bool UsesImagingInterlock(JobDto job) => job.Type is
            JobType.Backup or JobType.Restore or JobType.Clone or JobType.Validate;

        // The run itself is excluded by id, and the first match in the order GetActiveJobsAsync
        // returns is reported.
        return active.FirstOrDefault(job => job.Id != jobId && UsesImagingInterlock(job));
    }

    /// <summary>
    /// What follows the run's imaging once it has settled: pruning the configured history and
    /// deciding the post-backup power action. A removal failure never turns the finished backup
    /// into a failure - it only gets logged. Returns whether the run's own power action should be
    /// performed; the caller carries it out.
    /// </summary>
    private async Task<bool> FinishRunTailAsync(
        string jobId,
        StartBackupRequestDto request,
        bool cancelledAfterCompletion,
        CancellationToken runToken,
        TaskCompletionSource<IReadOnlyList<string>> retentionRemovals)
    {
        // Stays empty when no retention is configured or the run has no plan id; that empty list
        // is still published below.
        var removedNames = (IReadOnlyList<string>)[];
        if (request.HistoryRetention is { } history && !string.IsNullOrEmpty(request.DefinitionId))
        {
            removedNames = await RunHistoryRetentionAsync(jobId, request, history).ConfigureAwait(false);
        }

        // A remote second copy waits for these before mirroring removals to its destination.
        retentionRemovals.TrySetResult(removedNames);

        // No power action follows a backup the user cancelled after its image had been written,
        // nor one whose second copy the user cancelled.
        var userCancelled = cancelledAfterCompletion || runToken.IsCancellationRequested;
        // CancelJobAsync sets this when it cancels the second copy while the power action is
        // pending.
        var cancelledDuringCopy = _cancelledByUser.ContainsKey(jobId);
        // Each refusal writes a log line only when an action was configured. With None the method
        // reaches the PowerActionFollows check and returns false without logging.
        if (userCancelled && request.PostBackupAction != SchedulePowerAction.None)
        {
            await LogEntryAsync(jobId, JobLogLevel.Information,
                    $"The backup was cancelled after its image had been written; the post-backup power action ({request.PostBackupAction}) is not performed.")
                .ConfigureAwait(false);

            return false;
        }

        if (cancelledDuringCopy && request.PostBackupAction != SchedulePowerAction.None)
        {
            await LogEntryAsync(jobId, JobLogLevel.Information,
                    $"The post-backup power action ({request.PostBackupAction}) is not performed - the run was cancelled by the user during its second copy.")
                .ConfigureAwait(false);

            return false;
        }

        // With succeeded fixed to true and no cancel, this reduces to the configured action not
        // being None.
        if (!PowerActionFollows(succeeded: true, cancelledAfterCompletion: false, request.PostBackupAction))
        {
            return false;
        }

        await LogEntryAsync(jobId, JobLogLevel.Information, $"Performing post-backup power action: {request.PostBackupAction}")
            .ConfigureAwait(false);

        // The caller carries out the action; this method only logs and answers.
        return true;
    }

    /// <summary>
    /// Prunes the plan's history folder down to the configured policy, keeping pinned versions,
    /// the files of failed runs, the chain the most recent run builds on and the plan's own runs -
    /// see <see cref="HistoryRetentionDto"/> / <see
    /// cref="ScheduledBackupRequestFactory.FailedRunFileNames"/>.
    /// </summary>
    private async Task<IReadOnlyList<string>> RunHistoryRetentionAsync(
        string jobId,
        StartBackupRequestDto request,
        HistoryRetentionDto history)
    {
        // Starts empty, so a failure before any deletion returns nothing to mirror.
        var removedNames = new List<string>();
        try
        {
            var jobs = await _jobManager.GetJobsAsync().ConfigureAwait(false);
            // Built from every known job, so the files of failed runs are excluded from pruning.
            var failedRunFileNames = ScheduledBackupRequestFactory.FailedRunFileNames(jobs);

            // The chain the most recent run builds on stays whole, even past every policy.
            IReadOnlyCollection<string> chainFileNames =
                !string.IsNullOrEmpty(request.DefinitionId) && _retentionJournal is not null
                    ? _retentionJournal.ChainFileNames(request.DefinitionId)
                    : [];

            // This plan's own runs are known to the retention too.
            var ownRunFiles = !string.IsNullOrEmpty(request.DefinitionId) && _retentionJournal is not null
                ? _retentionJournal.OwnRunFiles(request.DefinitionId)
                : [];
            // Null when there is no plan id or no journal, and passed to the retention as it is.
            var runFileStem = !string.IsNullOrEmpty(request.DefinitionId) ? _retentionJournal?.RunFileStem(request.DefinitionId) : null;

            // Apply runs through Task.Run, off the caller's context, with the pinned files,
            // failed-run files, chain files and own runs all held back from deletion.
            var outcome = await Task.Run(() => ServiceRetention.Apply(request.DestinationPath,
                history.ToRules(), _logger, history.PinnedFiles, failedRunFileNames, chainFileNames, ownRunFiles, runFileStem))
                .ConfigureAwait(false);

            // Deleted holds full paths and the journal and mirror get bare names. Example: a
            // deleted path ending in "\Plan\v3.img" becomes "v3.img", and null names are dropped
            // by OfType.
            removedNames = outcome.Deleted.Select(Path.GetFileName).OfType<string>().ToList();
            if (outcome.Deleted.Count > 0)
            {
                await LogEntryAsync(jobId, JobLogLevel.Information,
                        $"Removed {outcome.Deleted.Count} version(s) no longer needed for the plan's history.",
                        string.Join(Environment.NewLine, outcome.Deleted)).ConfigureAwait(false);

                // DefinitionId is non-empty here because this method is only called when the
                // request has a plan id.
                if (_retentionJournal is not null)
                {
                    // Recorded for later runs: the second copy's destination may be unreachable
                    // now but must end up holding the same versions as the backup folder.
                    await _retentionJournal.RecordRemovalsAsync(request.DefinitionId!, removedNames,
                        DateTime.UtcNow).ConfigureAwait(false);
                }
            }

            // Without a remote second copy the removals are mirrored right here; a remote copy
            // mirrors them after its upload.
            if (request.TransferAfterBackup?.Remote is null)
            {
                // A remote copy mirrors after its upload instead, from the job's queued work.
                await MirrorRemovalsToCopyAsync(jobId, request, removedNames).ConfigureAwait(false);
            }

            // The count is of failures only, while the details list both the failed and the
            // skipped entries.
            if (outcome.Failed.Count > 0)
            {
                await LogEntryAsync(jobId, JobLogLevel.Warning,
                        $"{outcome.Failed.Count} version(s) outside the plan's history could not be removed and are kept until the next run.",
                        string.Join(Environment.NewLine, outcome.Failed.Concat(outcome.Skipped))).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Every exception here leaves the backup successful. Names deleted before the failure
            // are still returned, so the copy mirrors them.
            _logger.LogError(ex, "Backup job {JobId}: history retention failed", jobId);
            await LogEntryAsync(jobId, JobLogLevel.Warning,
                    "The backup succeeded, but old versions could not be cleaned up this time.", ex.Message)
                .ConfigureAwait(false);
        }

        return removedNames;
    }

    /// <summary>
    /// Deletes what the plan's history just removed from its own backup folder also from the
    /// second copy. Removals the copy could not take earlier (<see cref="IRetentionJournal"/>)
    /// are tried again with them.
    /// </summary>
    private async Task MirrorRemovalsToCopyAsync(
        string jobId,
        StartBackupRequestDto request,
        IReadOnlyList<string> removedNames)
    {
        // Nothing is done without a mirror or without a non-empty copy destination.
        if (_secondCopyMirror is null || request.TransferAfterBackup is not { DestinationPath.Length: > 0 } transfer)
        {
            return;
        }

        try
        {
            // Earlier removals the journal still holds are included, so a copy destination that
            // could not take them before catches up. The current names were just recorded too,
            // which is why the union removes duplicates.
            var notMirroredBefore = _retentionJournal?.RecordedRemovals(request.DefinitionId);
            // The union is case-insensitive and keeps first occurrences. Example: recorded {a.img}
            // and removed {A.IMG, b.img} give {a.img, b.img}.
            IReadOnlyList<string> toMirror = notMirroredBefore is { Count: > 0 }
                ? [.. notMirroredBefore.Union(removedNames, StringComparer.OrdinalIgnoreCase)]
                : removedNames;
            // An empty list skips the call to the mirror entirely.
            if (toMirror.Count == 0)
            {
                return;
            }

            // transfer.Remote is passed through, and it is null for a folder copy.
            var (mirrored, notMirrored) = await Task.Run(() =>
                    _secondCopyMirror.DeleteFromCopy(transfer.DestinationPath, toMirror, transfer.Remote))
                .ConfigureAwait(false);
            if (mirrored.Count > 0)
            {
                await LogEntryAsync(jobId, JobLogLevel.Information,
                        $"Removed the same {mirrored.Count} version(s) from the second copy.",
                        string.Join(Environment.NewLine, mirrored)).ConfigureAwait(false);
            }

            // Only this run's names count toward the warning. Example: removed {b.img},
            // notMirrored {a.img, b.img} warns about b.img alone.
            var waited = notMirrored.Intersect(removedNames, StringComparer.OrdinalIgnoreCase).ToList();
            if (waited.Count > 0)
            {
                await LogEntryAsync(jobId, JobLogLevel.Warning,
                        $"{waited.Count} version(s) could not be removed from the second copy yet; the next run tries again.",
                        string.Join(Environment.NewLine, waited)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Any failure goes to the service log only; the job log and the job's state are left
            // unchanged.
            _logger.LogWarning(ex, "Backup job {JobId}: could not mirror the history's removals to the second copy", jobId);
        }
    }

    private async Task ExecuteRestoreAsync(string jobId, StartRestoreRequestDto request, CancellationToken cancellationToken)
    {
        // The blocker is held until the method returns, including the terminal state and the
        // cleanup.
        using var sleepBlocker = AcquireSleepBlocker("ALRITRA DiskImage restore job " + jobId, _logger);

        try
        {
            await _jobManager.TransitionStateAsync(jobId, JobState.Running).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Information, "Restore job started").ConfigureAwait(false);
            _logger.LogInformation("Restore job {JobId} execution started", jobId);

            await _restoreExecutor.ExecuteAsync(jobId, request, cancellationToken).ConfigureAwait(false);

            // The executor may return normally after a cancel, so the token is checked as well as
            // OperationCanceledException.
            if (cancellationToken.IsCancellationRequested)
            {
                await SettleCancelledAsync(jobId, "Restore cancelled").ConfigureAwait(false);
                return;
            }

            await _jobManager.TransitionStateAsync(jobId, JobState.Completed).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Information, "Restore completed successfully").ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await SettleCancelledAsync(jobId, "Restore cancelled").ConfigureAwait(false);
            _logger.LogInformation("Restore job {JobId} was cancelled", jobId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restore job {JobId} failed with error", jobId);
            await _jobManager.TransitionStateAsync(jobId, JobState.Failed, ex.Message).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Error, "Restore failed", ex.Message).ConfigureAwait(false);
        }
        finally
        {
            // Removing the run's entries makes it invisible to CancelJobAsync and Dispose; the
            // linked token source is disposed only if it was still registered.
            _runningTasks.TryRemove(jobId, out _);
            if (_runningJobs.TryRemove(jobId, out var completedCts))
            {
                completedCts.Dispose();
            }
        }
    }

    private async Task ExecuteCloneAsync(string jobId, StartCloneRequestDto request, CancellationToken cancellationToken)
    {
        using var sleepBlocker = AcquireSleepBlocker("ALRITRA DiskImage clone job " + jobId, _logger);

        try
        {
            await _jobManager.TransitionStateAsync(jobId, JobState.Running).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Information, "Clone job started").ConfigureAwait(false);
            _logger.LogInformation("Clone job {JobId} execution started", jobId);

            await _cloneExecutor.ExecuteAsync(jobId, request, cancellationToken).ConfigureAwait(false);

            // Same settlement as a restore: a normal return after a cancel still ends as
            // cancelled, possibly Failed through a recorded service stop.
            if (cancellationToken.IsCancellationRequested)
            {
                await SettleCancelledAsync(jobId, "Clone cancelled").ConfigureAwait(false);
                return;
            }

            await _jobManager.TransitionStateAsync(jobId, JobState.Completed).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Information, "Clone completed successfully").ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await SettleCancelledAsync(jobId, "Clone cancelled").ConfigureAwait(false);
            _logger.LogInformation("Clone job {JobId} was cancelled", jobId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Clone job {JobId} failed with error", jobId);
            await _jobManager.TransitionStateAsync(jobId, JobState.Failed, ex.Message).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Error, "Clone failed", ex.Message).ConfigureAwait(false);
        }
        finally
        {
            _runningTasks.TryRemove(jobId, out _);
            if (_runningJobs.TryRemove(jobId, out var completedCts))
            {
                completedCts.Dispose();
            }
        }
    }

    private async Task ExecuteValidateAsync(string jobId, ValidateImageRequestDto request, CancellationToken cancellationToken)
    {
        // The validation is kept awake like the imaging jobs.
        using var sleepBlocker = AcquireSleepBlocker("ALRITRA DiskImage validation job " + jobId, _logger);

        try
        {
            await _jobManager.TransitionStateAsync(jobId, JobState.Running).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Information, "Validation job started").ConfigureAwait(false);
            _logger.LogInformation("Validation job {JobId} execution started", jobId);

            var result = await _validateExecutor.ExecuteAsync(jobId, request, cancellationToken).ConfigureAwait(false);

            if (cancellationToken.IsCancellationRequested)
            {
                // A validation cancel goes straight to Cancelled, without SettleCancelledAsync, so
                // a stop reason recorded for this job is not applied.
                await _jobManager.TransitionStateAsync(jobId, JobState.Cancelled).ConfigureAwait(false);
                await LogEntryAsync(jobId, JobLogLevel.Information, "Validation cancelled").ConfigureAwait(false);
                return;
            }

            if (result.IsValid)
            {
                // Condition problems keep the image valid and complete the job with warnings.
                var successState = result.Warnings.Count > 0 ? JobState.CompletedWithWarnings : JobState.Completed;
                await _jobManager.TransitionStateAsync(jobId, successState).ConfigureAwait(false);
                await LogEntryAsync(jobId, JobLogLevel.Information, "Validation completed: image is valid").ConfigureAwait(false);
                foreach (var warning in result.Warnings) await LogEntryAsync(jobId, JobLogLevel.Warning, warning).ConfigureAwait(false);
            }
            else
            {
                // An invalid image is a Failed job with a fixed error, and each validation error
                // follows as its own Error line.
                await _jobManager.TransitionStateAsync(jobId, JobState.Failed, "Image validation failed").ConfigureAwait(false);
                await LogEntryAsync(jobId, JobLogLevel.Error, "Validation failed: image is not valid").ConfigureAwait(false);
                foreach (var error in result.Errors) await LogEntryAsync(jobId, JobLogLevel.Error, error).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            await _jobManager.TransitionStateAsync(jobId, JobState.Cancelled).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Information, "Validation cancelled").ConfigureAwait(false);
            _logger.LogInformation("Validation job {JobId} was cancelled", jobId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Validation job {JobId} failed with error", jobId);
            await _jobManager.TransitionStateAsync(jobId, JobState.Failed, ex.Message).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Error, "Validation failed", ex.Message).ConfigureAwait(false);
        }
        finally
        {
            _runningTasks.TryRemove(jobId, out _);
            if (_runningJobs.TryRemove(jobId, out var completedCts))
            {
                completedCts.Dispose();
            }
        }
    }

    private async Task ExecuteTransferAsync(
        string jobId, StartTransferRequestDto request, CancellationToken cancellationToken)
    {
        // A request without a policy uses RetryPolicyDto's defaults.
        var retryPolicy = request.RetryPolicy ?? new RetryPolicyDto();
        // One counter for the whole job: both the local helpers and the exception filter read it.
        // Example: with MaxRetries 3, two retries spent waiting for the destination leave one for
        // interrupted uploads.
        var retryCount = 0;

        try
        {
            // The destination is checked before the first attempt, and the job shows Waiting while
            // it is unavailable.
            if (!await _destinationMonitor.IsAvailableAsync(request, cancellationToken).ConfigureAwait(false))
            {
                await _jobManager.TransitionStateAsync(jobId, JobState.Waiting).ConfigureAwait(false);
                await LogEntryAsync(jobId, JobLogLevel.Warning, "Destination unavailable, waiting for availability", request.DestinationPath).ConfigureAwait(false);
                _logger.LogInformation("Transfer job {JobId} waiting for destination {Destination}", jobId, request.DestinationPath);

                if (!await WaitForDestinationAsync().ConfigureAwait(false))
                {
                    await SettleUnavailableAsync().ConfigureAwait(false);
                    return;
                }
            }

            // Each pass sets Running again. The loop ends on success, on a failure the filter
            // rejects, or when waiting gives up.
            while (true)
            {
                await _jobManager.TransitionStateAsync(jobId, JobState.Running).ConfigureAwait(false);
                await LogEntryAsync(jobId, JobLogLevel.Information, "Transfer started").ConfigureAwait(false);
                _logger.LogInformation("Transfer job {JobId} execution started", jobId);

                try
                {
                    await _transferExecutor.ExecuteAsync(jobId, request, cancellationToken).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (request.Remote is not null &&
                                           retryCount < retryPolicy.MaxRetries &&
                                           !cancellationToken.IsCancellationRequested &&
                                           DestinationMonitor.IsPassingUploadFailure(ex))
                {
                    _logger.LogWarning(ex,
                        "Transfer job {JobId}: the upload was interrupted; waiting to try again", jobId);
                    await _jobManager.TransitionStateAsync(jobId, JobState.Waiting).ConfigureAwait(false);
                    await LogEntryAsync(jobId, JobLogLevel.Warning,
                        "The upload was interrupted; it is tried again and goes on from where it stopped",
                        ex.Message).ConfigureAwait(false);

                    // The same wait as before the first attempt, drawing on the same retry budget.
                    if (!await WaitForDestinationAsync().ConfigureAwait(false))
                    {
                        await SettleUnavailableAsync().ConfigureAwait(false);
                        return;
                    }
                }
            }

            // The executor may return normally after a cancel, so it is settled as Cancelled here.
            if (cancellationToken.IsCancellationRequested)
            {
                await _jobManager.TransitionStateAsync(jobId, JobState.Cancelled).ConfigureAwait(false);
                await LogEntryAsync(jobId, JobLogLevel.Information, "Transfer cancelled").ConfigureAwait(false);
                return;
            }

            await _jobManager.TransitionStateAsync(jobId, JobState.Completed).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Information, "Transfer completed successfully").ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await _jobManager.TransitionStateAsync(jobId, JobState.Cancelled).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Information, "Transfer cancelled").ConfigureAwait(false);
            _logger.LogInformation("Transfer job {JobId} was cancelled", jobId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer job {JobId} failed with error", jobId);
            await _jobManager.TransitionStateAsync(jobId, JobState.Failed, ex.Message).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Error, "Transfer failed", ex.Message).ConfigureAwait(false);
        }
        finally
        {
            // The same per-runner cleanup as the other job types. A transfer started by a second
            // copy is also removed by its caller afterwards.
            _runningTasks.TryRemove(jobId, out _);
            if (_runningJobs.TryRemove(jobId, out var completedCts))
            {
                completedCts.Dispose();
            }
        }

        // Waits with the policy's backoff until the destination is available again; false when the
        // retries ran out or the transfer was cancelled.
        async Task<bool> WaitForDestinationAsync()
        {
            // The loop is bounded by the shared retryCount; with MaxRetries 0 it never runs and
            // the answer is false at once.
            while (retryCount < retryPolicy.MaxRetries && !cancellationToken.IsCancellationRequested)
            {
                // The wait comes from TransferBackoff for this policy and retry number. Example:
                // retryCount 0 with MaxRetries 3 logs "Retry 1/3".
                var waitSeconds = TransferBackoff.WaitSeconds(retryPolicy, retryCount);
                await LogEntryAsync(jobId, JobLogLevel.Information,
                    $"Retry {retryCount + 1}/{retryPolicy.MaxRetries} in {waitSeconds}s").ConfigureAwait(false);
                try
                {
                    // A cancel during the delay ends the wait with false, and
                    // SettleUnavailableAsync then sees the token and settles as Cancelled.
                    await Task.Delay(TimeSpan.FromSeconds(waitSeconds), cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }

                // The count is increased before the check, so a wait that finds the destination
                // available still uses up a retry.
                retryCount++;
                // An OperationCanceledException from this check is not caught here and settles the
                // job through the outer catch.
                if (await _destinationMonitor.IsAvailableAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    await LogEntryAsync(jobId, JobLogLevel.Information, "Destination became available").ConfigureAwait(false);
                    return true;
                }
            }

            return false;
        }

        // Settles a transfer whose destination never became available: cancelled when it was
        // cancelled while waiting, failed otherwise.
        async Task SettleUnavailableAsync()
        {
            // The token decides the outcome, so a cancel that landed while waiting is never
            // recorded as a failure.
            if (cancellationToken.IsCancellationRequested)
            {
                await _jobManager.TransitionStateAsync(jobId, JobState.Cancelled).ConfigureAwait(false);
                await LogEntryAsync(jobId, JobLogLevel.Information,
                    "Transfer cancelled while waiting for the destination").ConfigureAwait(false);
                return;
            }

            // Example: five retries spent give "Destination unavailable after 5 retries"; a policy
            // of 0 retries gives "after 0 retries".
            await _jobManager.TransitionStateAsync(jobId, JobState.Failed,
                $"Destination unavailable after {retryCount} retries").ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Error,
                "Transfer failed: destination unavailable after all retries", request.DestinationPath).ConfigureAwait(false);
        }
    }
}
