using System.Collections.Concurrent;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.EngineAdapter;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Per-job-type run-start methods and public queries, split out of
/// <see cref="JobOrchestrator"/>.
/// </summary>
public sealed partial class JobOrchestrator : IDisposable
{
    /// <summary>
    /// Creates a backup job and starts it in the background; returns the job while it runs.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="request" /> is missing required fields.</exception>
    /// <exception cref="ObjectDisposedException">The service is shutting down.</exception>
    public async Task<JobDto> StartBackupAsync(
        StartBackupRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var job = await CreateImagingJobAsync(
            () => _jobManager.CreateBackupJobAsync(request, cancellationToken), cancellationToken).ConfigureAwait(false);

        return await LaunchBackupAsync(job, request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<JobDto> LaunchBackupAsync(
        JobDto job, StartBackupRequestDto request, CancellationToken cancellationToken)
    {
        // For requests decided after connecting the reason is not logged here, presumably
        // elsewhere; otherwise the log names the destination folder.
        if (!ScheduledBackupRequestFactory.IsDecidedAfterConnecting(request) &&
            DescribeFullBackupReason(request.FullBackupReason) is { } fullBackupReason)
        {
            await LogEntryAsync(job.Id, JobLogLevel.Information, fullBackupReason,
                    ScheduledBackupPath.GetFolder(request.DestinationPath))
                .ConfigureAwait(false);
        }

        // Linked to the caller's token, so cancelling the start request also cancels the run.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runningJobs[job.Id] = cts;
        // CancellationToken.None ensures the runner always starts, so the finally below always
        // runs.
        _runningTasks[job.Id] = Task.Run(async () =>
        {
            try
            {
                await ExecuteBackupAsync(job.Id, request, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                // Always removed when the run ends, even on a crash, so a pending power action
                // never blocks the slot forever.
                _powerActionPending.TryRemove(job.Id, out _);
                _cancelledByUser.TryRemove(job.Id, out _);
            }
        }, CancellationToken.None);

        return job;
    }

    /// <summary>
    /// Records a backup that could not start at all as a new Failed job, counted as the plan's
    /// last run exactly like a run that started and failed.
    /// </summary>
    public async Task<JobDto> RecordFailedBackupAsync(
        StartBackupRequestDto request,
        string errorMessage,
        CancellationToken cancellationToken = default)
    {
        // Goes through CreateBackupJobAsync without the start gate: the job never runs, so it does
        // not take the slot.
        var job = await _jobManager.CreateBackupJobAsync(request, cancellationToken).ConfigureAwait(false);
        await LogEntryAsync(job.Id, JobLogLevel.Error, "Backup failed", errorMessage).ConfigureAwait(false);
        await _jobManager.TransitionStateAsync(job.Id, JobState.Failed, errorMessage, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Job {JobId} recorded as failed without running: {Error}", job.Id, errorMessage);

        return job;
    }

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="request" /> is missing required fields.</exception>
    /// <exception cref="ObjectDisposedException">The service is shutting down.</exception>
    public async Task<JobDto> StartRestoreAsync(
        StartRestoreRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var job = await CreateImagingJobAsync(
            () => _jobManager.CreateRestoreJobAsync(request, cancellationToken), cancellationToken).ConfigureAwait(false);

        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runningJobs[job.Id] = cts;
        _runningTasks[job.Id] = Task.Run(
            () => ExecuteRestoreAsync(job.Id, request, cts.Token),
            CancellationToken.None);
        return job;
    }

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="request" /> is missing required fields.</exception>
    /// <exception cref="ObjectDisposedException">The service is shutting down.</exception>
    public async Task<JobDto> StartCloneAsync(
        StartCloneRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var job = await CreateImagingJobAsync(
            () => _jobManager.CreateCloneJobAsync(request, cancellationToken), cancellationToken).ConfigureAwait(false);

        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runningJobs[job.Id] = cts;
        _runningTasks[job.Id] = Task.Run(
            () => ExecuteCloneAsync(job.Id, request, cts.Token),
            CancellationToken.None);
        return job;
    }

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="request" /> is missing required fields.</exception>
    /// <exception cref="ObjectDisposedException">The service is shutting down.</exception>
    public async Task<JobDto> StartValidateAsync(
        ValidateImageRequestDto request,
        CancellationToken cancellationToken = default)
    {
        // Validation and transfer jobs skip the imaging start gate.
        var job = await _jobManager.CreateValidateJobAsync(request, cancellationToken).ConfigureAwait(false);

        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runningJobs[job.Id] = cts;
        _runningTasks[job.Id] = Task.Run(
            () => ExecuteValidateAsync(job.Id, request, cts.Token),
            CancellationToken.None);
        return job;
    }

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="request" /> is missing required fields.</exception>
    /// <exception cref="ObjectDisposedException">The service is shutting down.</exception>
    public async Task<JobDto> StartTransferAsync(
        StartTransferRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var job = await _jobManager.CreateTransferJobAsync(request, cancellationToken).ConfigureAwait(false);
        // Kept in memory only, so a retry can only rerun transfers created since this service
        // start.
        _transferRequests[job.Id] = request;

        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runningJobs[job.Id] = cts;
        _runningTasks[job.Id] = Task.Run(
            () => ExecuteTransferAsync(job.Id, request, cts.Token),
            CancellationToken.None);
        return job;
    }

    /// <summary>
    /// Re-opens a failed or waiting transfer job: the request stored at creation is executed
    /// again in place, same job. False when the job is unknown to this service run (its request
    /// is not stored after a service restart), already ended otherwise, or could not be reopened.
    /// </summary>
    public async Task<bool> RetryTransferAsync(string jobId, CancellationToken cancellationToken = default)
    {
        var job = await _jobManager.GetJobAsync(jobId, cancellationToken).ConfigureAwait(false);
        if (job is null || job.Type != JobType.Transfer)
        {
            return false;
        }

        // The runner is already retrying, so starting another would run two transfers for one job.
        if (job.State == JobState.Waiting && _runningTasks.ContainsKey(jobId))
        {
            await LogEntryAsync(jobId, JobLogLevel.Information,
                "Transfer retry requested; the transfer is already waiting for its destination").ConfigureAwait(false);

            return true;
        }

        if (job.State is not JobState.Failed and not JobState.Waiting ||
            !_transferRequests.TryGetValue(jobId, out var request))
        {
            if (job.State is JobState.Failed or JobState.Waiting)
            {
                await LogEntryAsync(jobId, JobLogLevel.Warning,
                    "Transfer retry requested, but the original request is no longer known (service restarted). Start a new transfer.")
                    .ConfigureAwait(false);
            }

            return false;
        }

        if (!await _jobManager.ReopenForRetryAsync(jobId, cancellationToken).ConfigureAwait(false))
        {
            return false; // ended in the meantime
        }

        await LogEntryAsync(jobId, JobLogLevel.Information, "Transfer retry requested; re-executing").ConfigureAwait(false);

        // Not linked to any caller token, so the retry lives on after the request that started it.
        var cts = new CancellationTokenSource();
        _runningJobs[jobId] = cts;
        _runningTasks[jobId] = Task.Run(
            () => ExecuteTransferAsync(jobId, request, cts.Token),
            CancellationToken.None);

        return true;
    }

    /// <summary>
    /// The status of the transfer of <paramref name="jobId"/> as the transfer executor reports
    /// it. Null for a job without one.
    /// </summary>
    public Task<TransferStatusDto?> GetTransferStatusAsync(string jobId, CancellationToken cancellationToken = default) =>
        _transferExecutor.GetTransferStatusAsync(jobId, cancellationToken);

    /// <summary>
    /// Requests cancellation of an active job (and of its second copy) and - when its token is
    /// being watched - gives the runner a short grace period to settle it, so callers reading the
    /// job afterwards see the terminal state. Jobs not owned by this process still flip state
    /// through JobManager.
    /// </summary>
    /// <param name="jobId">Job correlation ID.</param>
    /// <param name="cancellationToken">Cancellation token for the grace-period wait.</param>
    /// <param name="stopReason">The caller's own wording of why, written to the job's log instead
    /// of the generic "Job cancelled by user".</param>
    public async Task<bool> CancelJobAsync(
        string jobId, CancellationToken cancellationToken = default, string? stopReason = null)
    {
        var copyCancelled = false;
        if (_secondCopies.TryGetValue(jobId, out var copyAttempt))
        {
            // A cancel during the second copy also stops the run's pending power action.
            if (_powerActionPending.ContainsKey(jobId))
            {
                _cancelledByUser[jobId] = 0;
            }

            try
            {
                await copyAttempt.CancelAsync().ConfigureAwait(false);
                await LogEntryAsync(jobId, JobLogLevel.Information, "Second copy cancelled by user")
                    .ConfigureAwait(false);
                copyCancelled = true;
            }
            catch (ObjectDisposedException)
            {
                // the copy settled on its own between the lookup and the cancel
            }
        }

        // The backup itself had already ended; only its copy was running.
        if (copyCancelled && !_runningJobs.ContainsKey(jobId))
        {
            // Only the copy was running: there is nothing else to wait for.
            return true;
        }

        if (_runningJobs.TryGetValue(jobId, out var cts))
        {
            try
            {
                await cts.CancelAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // The runner already ended and disposed its source; the job counts as cancelled
                // only if its copy was.
                return copyCancelled;
            }

            await LogEntryAsync(
                    jobId, stopReason is null ? JobLogLevel.Information : JobLogLevel.Warning,
                    stopReason ?? "Job cancelled by user")
                .ConfigureAwait(false);

            if (_runningTasks.TryGetValue(jobId, out var task))
            {
                try
                {
                    // A grace period of at most one second; a slower runner settles later on its
                    // own.
                    await Task.WhenAny(task, Task.Delay(CancelGracePeriod, cancellationToken)).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // caller's token expired - cancellation still requested, settlement happens in the runner
                }
            }

            return true;
        }

        // A job not run by this process is cancelled through the job manager.
        var managerResult = await _jobManager.CancelJobAsync(jobId, cancellationToken).ConfigureAwait(false);
        if (managerResult)
        {
            await LogEntryAsync(
                    jobId, stopReason is null ? JobLogLevel.Information : JobLogLevel.Warning,
                    stopReason ?? "Job cancelled by user")
                .ConfigureAwait(false);
        }

        return managerResult;
    }

    /// <summary>
    /// Returns persisted execution logs for a job.
    /// </summary>
    /// <param name="jobId">Job correlation ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task<IReadOnlyList<JobLogEntryDto>> GetJobLogsAsync(
        string jobId,
        CancellationToken cancellationToken = default)
    {
        return _logStore.GetLogsAsync(jobId, cancellationToken);
    }
}
