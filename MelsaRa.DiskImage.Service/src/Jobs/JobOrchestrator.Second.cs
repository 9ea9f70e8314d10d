using System.Collections.Concurrent;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// The post-backup second copy - its attempt bookkeeping, per-destination
/// upload order, folder copy line and resume of interrupted uploads - split out of
/// <see cref="JobOrchestrator"/>.
/// </summary>
public sealed partial class JobOrchestrator : IDisposable
{
    /// <summary>
    /// Per-destination upload chains (see <see cref="QueueUpload"/>): the tail task of the last
    /// upload queued for a destination - a new second-copy write waits for it before it may start.
    /// Entries remove themselves once their own chain settles.
    /// </summary>
    private readonly Dictionary<string, Task> _uploadQueues =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A plain Dictionary guarded by a lock: reading the tail and replacing it must happen as one
    /// step.
    /// </summary>
    private readonly object _uploadQueuesLock = new();

    /// <summary>
    /// One line per folder destination, so folder second copies to the same folder run one after
    /// the other.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _folderCopyLines =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mirrors versions that local retention removed to a secondary destination's own folder,
    /// queued behind every other write to the same destination. Null without a mirror.
    /// </summary>
    public Task? QueueCopyRemovals(
        RemoteDestinationDto remote,
        IReadOnlyList<string> fileNames,
        string requestedFor)
    {
        if (_secondCopyMirror is null)
        {
            return null;
        }

        // The display location is the queue key, so work for the same place runs in order whatever
        // its caller.
        var target = remote.ToDisplayLocation();
        return QueueUpload(remote, requestedFor, async () =>
        {
            var (removed, waiting) = await Task.Run(() =>
                    _secondCopyMirror.DeleteFromCopy(target, fileNames, remote))
                .ConfigureAwait(false);
            if (removed.Count > 0)
            {
                _logger.LogInformation(
                    "Second copy of {RequestedFor}: removed {Count} version(s) the app's retention removed from '{Target}': {Names}",
                    requestedFor, removed.Count, target, string.Join(", ", removed));
            }

            if (waiting.Count > 0)
            {
                _logger.LogWarning(
                    "Second copy of {RequestedFor}: {Count} version(s) could not be removed from '{Target}' yet; the app asks again after its next retention pass: {Names}",
                    requestedFor, waiting.Count, target, string.Join(", ", waiting));
            }
        });
    }

    /// <summary>
    /// Queues background work onto the per-destination FIFO chain: it starts only after whatever
    /// was queued last for the same destination. A failure of the work is logged and does not stop
    /// the chain. Returns this item's task.
    /// </summary>
    private Task QueueUpload(RemoteDestinationDto remote, string workFor, Func<Task> upload)
    {
        var target = remote.ToDisplayLocation();
        lock (_uploadQueuesLock)
        {
            _uploadQueues.TryGetValue(target, out var previous);
            previous ??= Task.CompletedTask;
            var next = Task.Run(async () =>
            {
                // The previous task never faults, because failures are caught inside, so the chain
                // never breaks.
                await previous.ConfigureAwait(false); // runs after all earlier uploads for the same destination
                using var sleepBlocker = AcquireSleepBlocker("ALRITRA DiskImage: second copy of " + workFor, _logger);
                try
                {
                    await upload().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Second copy of {WorkFor}: the work in the background did not complete", workFor);
                }
            });
            _uploadQueues[target] = next;
            _ = next.ContinueWith(
                _ =>
                {
                    lock (_uploadQueuesLock)
                    {
                        // Removed only when no newer item has been queued; otherwise the newer
                        // tail stays the key.
                        if (_uploadQueues.TryGetValue(target, out var current) && ReferenceEquals(current, next))
                        {
                            _uploadQueues.Remove(target);
                        }
                    }
                },
                TaskScheduler.Default);
            return next;
        }
    }

    /// <summary>
    /// Re-runs the second copy of a backup whose own copy ended failed or cancelled, from the
    /// backup file as it is now. Only ever one copy per backup in flight.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="backupJobId" /> is not an owned backup.</exception>
    /// <exception cref="ObjectDisposedException">The service is shutting down.</exception>
    public async Task<bool> RetrySecondCopyAsync(string backupJobId, CancellationToken cancellationToken = default)
    {
        var job = await _jobManager.GetJobAsync(backupJobId, cancellationToken).ConfigureAwait(false);
        // Only a completed backup whose copy failed or was cancelled qualifies; a running or
        // completed copy is left alone.
        if (job is not { Type: JobType.Backup, State: JobState.Completed or JobState.CompletedWithWarnings } ||
            job.SecondCopy is not { State: SecondCopyState.Failed or SecondCopyState.Cancelled } previous ||
            string.IsNullOrWhiteSpace(job.DestinationPath) || string.IsNullOrWhiteSpace(previous.DestinationPath))
        {
            return false;
        }

        if (!File.Exists(job.DestinationPath))
        {
            await LogEntryAsync(backupJobId, JobLogLevel.Warning,
                    "The second copy cannot be made again: the backup file is no longer in its folder.", job.DestinationPath)
                .ConfigureAwait(false);
            return false;
        }

        var config = new TransferAfterBackupDto
        {
            DestinationPath = previous.DestinationPath,
            VerifyAfterTransfer = previous.Verify,
            Remote = previous.Remote?.Clone()
        };
        // Null when a copy of this backup is already in flight, which keeps to one copy per
        // backup.
        var attempt = await BeginSecondCopyAsync(backupJobId, config).ConfigureAwait(false);
        if (attempt is null)
        {
            return false;
        }

        await LogEntryAsync(backupJobId, JobLogLevel.Information, "Making the second copy again (requested by the user).")
            .ConfigureAwait(false);
        if (config.Remote is { } remoteConfig)
        {
            QueueUpload(remoteConfig, "job " + backupJobId,
                () => RunSecondCopyAsync(backupJobId, job.DestinationPath, null, null, config, attempt));
        }
        else
        {
            _ = Task.Run(async () =>
            {
                using var sleepBlocker = AcquireSleepBlocker("ALRITRA DiskImage: second copy of job " + backupJobId, _logger);
                await RunFolderSecondCopyAsync(backupJobId, job.DestinationPath, null, null, config, attempt)
                    .ConfigureAwait(false);
            }, CancellationToken.None);
        }

        return true;
    }

    /// <summary>
    /// Queues the remote second copies again that the service stopped in the middle of. Called by
    /// the host once the service is up. Returns how many were queued.
    /// </summary>
    public async Task<int> ResumeInterruptedUploadsAsync(CancellationToken cancellationToken = default)
    {
        var queued = 0;
        foreach (var job in await _jobManager.GetJobsAsync(cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            if (job.Type != JobType.Backup || job.SecondCopy is not { State: SecondCopyState.Running } copy)
            {
                continue;
            }

            var remote = copy.Remote;
            // A copy already in flight in this process is not queued again.
            if (remote is null || _secondCopies.ContainsKey(job.Id))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(job.DestinationPath) || !File.Exists(job.DestinationPath))
            {
                await SettleSecondCopyAsync(job.Id, SecondCopyState.Cancelled,
                    "The upload was interrupted, and the backup file is no longer in its folder.").ConfigureAwait(false);
                continue;
            }

            var config = new TransferAfterBackupDto
            {
                DestinationPath = copy.DestinationPath,
                VerifyAfterTransfer = copy.Verify,
                Remote = remote.Clone()
            };
            var attempt = await BeginSecondCopyAsync(job.Id, config).ConfigureAwait(false);
            if (attempt is null)
            {
                continue;
            }

            await LogEntryAsync(job.Id, JobLogLevel.Information,
                    "The upload of the second copy was interrupted when the service stopped; it goes on.")
                .ConfigureAwait(false);
            var sourcePath = job.DestinationPath;
            QueueUpload(remote, "job " + job.Id, () => RunSecondCopyAsync(job.Id, sourcePath, null, null, config, attempt));
            queued++;
        }

        if (queued > 0)
        {
            _logger.LogInformation("Queued {Count} interrupted upload(s) of second copies again", queued);
        }

        return queued;
    }

    /// <summary>
    /// Marks a second copy as in progress before its task starts, so it never shows as having
    /// not been attempted. At most one copy of a backup is ever in flight: <c>null</c> when
    /// another one still is - the caller must not start a second.
    /// </summary>
    /// <exception cref="ObjectDisposedException">The service is shutting down.</exception>
    private async Task<CancellationTokenSource?> BeginSecondCopyAsync(
        string backupJobId, TransferAfterBackupDto config)
    {
        var attempt = new CancellationTokenSource();
        // TryAdd is the exclusivity check; the loser disposes its own source and returns nothing.
        if (!_secondCopies.TryAdd(backupJobId, attempt))
        {
            attempt.Dispose();

            return null;
        }

        // Persisted as Running right away, so a service stop after this point leaves a record that
        // ResumeInterruptedUploadsAsync finds.
        await _jobManager.SetSecondCopyAsync(backupJobId, new SecondCopyOutcomeDto
        {
            State = SecondCopyState.Running,
            DestinationPath = config.DestinationPath,
            Remote = config.Remote?.Clone(),
            Verify = config.VerifyAfterTransfer,
            StartedAtUtc = DateTime.UtcNow
        }).ConfigureAwait(false);

        return attempt;
    }

    /// <summary>
    /// Releases the exclusivity set by <see cref="BeginSecondCopyAsync"/> and disposes the attempt.
    /// </summary>
    private void EndSecondCopy(string backupJobId, CancellationTokenSource attempt)
    {
        // Removes the entry only if it still holds this attempt, so a newer attempt for the same
        // backup stays registered.
        _secondCopies.TryRemove(new KeyValuePair<string, CancellationTokenSource>(backupJobId, attempt));
        _stoppedByShutdown.TryRemove(attempt, out _);
        attempt.Dispose();
    }

    /// <summary>
    /// Records the final state of a backup's second copy, keeping what was stored about it so far.
    /// </summary>
    private async Task SettleSecondCopyAsync(
        string backupJobId, SecondCopyState state, string? error)
    {
        var copy = (await _jobManager.GetJobAsync(backupJobId).ConfigureAwait(false))?.SecondCopy;
        await _jobManager.SetSecondCopyAsync(backupJobId, new SecondCopyOutcomeDto
        {
            State = state,
            DestinationPath = copy?.DestinationPath ?? string.Empty,
            Remote = copy?.Remote?.Clone(),
            Verify = copy?.Verify ?? false,
            Error = error,
            StartedAtUtc = copy?.StartedAtUtc ?? DateTime.UtcNow,
            FinishedAtUtc = DateTime.UtcNow
        }).ConfigureAwait(false);
        await RecordPlanRunAsync(backupJobId).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the second copy of a backup into a folder. It waits its turn behind every earlier
    /// copy to the same folder (<see cref="_folderCopyLines"/>); a cancel while waiting leaves the
    /// line without copying.
    /// </summary>
    private async Task RunFolderSecondCopyAsync(
        string backupJobId, string sourcePath, bool? incremental, string? baseImagePath,
        TransferAfterBackupDto transferConfig, CancellationTokenSource attempt,
        Func<Task>? beforeSettled = null)
    {
        // Trimmed and with its trailing separator removed, so "D:\Copy\" and "D:\Copy" share one
        // line; the comparison ignores case.
        var line = _folderCopyLines.GetOrAdd(
            Path.TrimEndingDirectorySeparator(transferConfig.DestinationPath.Trim()),
            static _ => new SemaphoreSlim(1, 1));
        var entered = false;
        try
        {
            // Only informs the log; the value can change before WaitAsync is reached.
            if (line.CurrentCount == 0)
            {
                await LogEntryAsync(backupJobId, JobLogLevel.Information,
                        $"The second copy waits until an earlier copy to '{transferConfig.DestinationPath}' has finished.")
                    .ConfigureAwait(false);
            }

            try
            {
                await line.WaitAsync(attempt.Token).ConfigureAwait(false);
                entered = true;
            }
            catch (OperationCanceledException)
            {
                // cancelled while waiting - RunSecondCopyAsync observes the same, without copying
            }

            // Also called after a cancelled wait, so that the cancelled copy is still settled and
            // its tail still runs.
            await RunSecondCopyAsync(backupJobId, sourcePath, incremental, baseImagePath, transferConfig, attempt, beforeSettled)
                .ConfigureAwait(false);
        }
        finally
        {
            if (entered)
            {
                line.Release();
            }
        }
    }

    private async Task RunSecondCopyAsync(
        string backupJobId, string sourcePath, bool? incremental, string? baseImagePath,
        TransferAfterBackupDto transferConfig, CancellationTokenSource attempt,
        Func<Task>? beforeSettled = null)
    {
        var tally = new SecondCopyTally();
        var token = attempt.Token;
        try
        {
            token.ThrowIfCancellationRequested();
            var backupJob = await _jobManager.GetJobAsync(backupJobId).ConfigureAwait(false);

            // The earlier versions the copy is missing go first - otherwise the increment lands
            // first and decodes against nothing - and then the file itself.
            if (incremental != false && _secondCopyMirror is not null)
            {
                var ancestors = await MissingAncestorsAsync(backupJobId, sourcePath, transferConfig, tally, failIfUnreachable: false, token).ConfigureAwait(false);
                if (ancestors is not null)
                {
                    if (ancestors.Count > 0)
                    {
                        await LogEntryAsync(backupJobId, JobLogLevel.Information,
                                $"The second copy is missing {ancestors.Count} earlier version(s) this run builds on; copying them first.",
                                string.Join(Environment.NewLine, ancestors))
                            .ConfigureAwait(false);
                    }

                    // The plan lists ancestors first, matching the transfer order, so the file
                    // numbers in progress line up.
                    tally.Plan(ancestors.Append(sourcePath));
                    foreach (var ancestor in ancestors)
                    {
                        token.ThrowIfCancellationRequested();
                        await TransferOneAsync(backupJob!, backupJobId, ancestor, transferConfig, warnAboutChain: false, tally, token)
                            .ConfigureAwait(false);
                    }

                    token.ThrowIfCancellationRequested();
                    await TransferOneAsync(
                            backupJob!, backupJobId, sourcePath, transferConfig,
                            warnAboutChain: false, tally, token)
                        .ConfigureAwait(false);
                }
                else
                {
                    // The destination did not answer in time: this run's file goes first, and what
                    // it builds on is asked for again once the file has arrived.
                    await LogEntryAsync(backupJobId, JobLogLevel.Information,
                            "The second copy's destination cannot be reached yet; copying this run's file first and then the earlier versions it builds on that the copy is missing.")
                        .ConfigureAwait(false);
                    tally.Plan(new[] { sourcePath });
                    token.ThrowIfCancellationRequested();
                    if (await TransferOneAsync(
                            backupJob!, backupJobId, sourcePath, transferConfig,
                            warnAboutChain: false, tally, token).ConfigureAwait(false))
                    {
                        // This time unreachability fails the copy instead of returning null again.
                        ancestors = await MissingAncestorsAsync(backupJobId, sourcePath, transferConfig, tally, failIfUnreachable: true, token).ConfigureAwait(false);
                        if (ancestors is { Count: > 0 })
                        {
                            await LogEntryAsync(backupJobId, JobLogLevel.Information,
                                    $"The second copy is missing {ancestors.Count} earlier version(s) this run builds on; copying them now.",
                                    string.Join(Environment.NewLine, ancestors))
                                .ConfigureAwait(false);
                            // Replaces the plan, in sent order; bytes already counted for the
                            // first file are kept.
                            tally.Plan(new[] { sourcePath }
                                .Concat(ancestors));
                            foreach (var ancestor in ancestors)
                            {
                                token.ThrowIfCancellationRequested();
                                await TransferOneAsync(backupJob!, backupJobId, ancestor, transferConfig, warnAboutChain: false, tally, token)
                                    .ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
            else
            {
                tally.Plan(new[] { sourcePath });
                await TransferOneAsync(
                        backupJob!, backupJobId, sourcePath, transferConfig,
                        warnAboutChain: incremental == true && !string.IsNullOrWhiteSpace(baseImagePath), tally, token, baseImagePath)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            tally.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Backup job {BackupJobId}: the second copy did not complete", backupJobId);
            tally.Fail(ex.Message);
        }

        try
        {
            var job = await _jobManager.GetJobAsync(backupJobId).ConfigureAwait(false);
            var outcome = tally.ToOutcome(transferConfig, job?.SecondCopy?.StartedAtUtc ?? DateTime.UtcNow);

            // Stopped by <see cref="Dispose"/> (the process is going away), not because the user
            // no longer wants the copy: left unsettled so the remote upload resumes at the next
            // start (<see cref="ResumeInterruptedUploadsAsync"/>).
            if (outcome.State != SecondCopyState.Completed && transferConfig.Remote is not null &&
                _stoppedByShutdown.ContainsKey(attempt))
            {
                _logger.LogInformation(
                    "Backup job {BackupJobId}: the upload of the second copy was stopped with the service; it goes on after the start", backupJobId);
                await LogEntryAsync(backupJobId, JobLogLevel.Information,
                        "The upload of the second copy was stopped because the service is stopping; it goes on when the service starts again.")
                    .ConfigureAwait(false);

                return;
            }

            switch (outcome.State)
            {
                case SecondCopyState.Completed:
                    await LogEntryAsync(backupJobId, JobLogLevel.Information,
                            $"Second copy written to '{transferConfig.DestinationPath}' ({outcome.FilesCopied} file(s)).").ConfigureAwait(false);
                    break;
                case SecondCopyState.Cancelled:
                    await LogEntryAsync(backupJobId, JobLogLevel.Warning,
                            "The backup succeeded, but its second copy was stopped before it finished.", outcome.Error).ConfigureAwait(false);
                    break;
                default:
                    await LogEntryAsync(backupJobId, JobLogLevel.Warning,
                            $"The backup succeeded, but its second copy at '{transferConfig.DestinationPath}' could not be made.", outcome.Error).ConfigureAwait(false);
                    break;
            }

            // The run's own tail (history retention, power action) runs once the copy has
            // finished and before its outcome is stored.
            if (beforeSettled is not null)
            {
                // Runs before the outcome is stored, so the power action is decided while the copy
                // still shows as Running; its failure is only logged.
                try { await beforeSettled().ConfigureAwait(false); }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Backup job {BackupJobId}: the run's tail failed before its second copy was settled", backupJobId);
                }
            }

            await _jobManager.SetSecondCopyAsync(backupJobId, outcome).ConfigureAwait(false);
            await RecordPlanRunAsync(backupJobId).ConfigureAwait(false);
        }
        finally
        {
            // Always released, also on the shutdown return above, so the attempt is disposed
            // either way.
            EndSecondCopy(backupJobId, attempt);
        }
    }

    /// <summary>
    /// Earlier versions of this backup set that the secondary destination does not hold yet.
    /// <see langword="null" /> when the destination could not be reached and
    /// <paramref name="failIfUnreachable"/> is <see langword="false" />: the caller then asks
    /// again after the transfer. Any other failure fails the copy and answers with nothing.
    /// </summary>
    private async Task<IReadOnlyList<string>?> MissingAncestorsAsync(
        string backupJobId, string sourcePath, TransferAfterBackupDto transferConfig,
        SecondCopyTally tally, bool failIfUnreachable, CancellationToken token)
    {
        try
        {
            return await Task.Run(
                    () => _secondCopyMirror!.MissingAncestors(sourcePath, transferConfig.DestinationPath,
                        transferConfig.Remote), token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancels of this copy are rethrown; a timeout inside the listing counts as
            // another failure.
            throw; // cancelled during the listing - let it settle the copy as cancelled
        }
        catch (SecondCopyUnreachableException ex) when (!failIfUnreachable)
        {
            // The destination just did not answer in time; once this run's own file is written
            // it is asked once more.
            _logger.LogInformation(ex,
                "Backup job {BackupJobId}: the second copy's destination cannot be reached yet; checking again after the transfer",
                backupJobId);

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Backup job {BackupJobId}: could not work out what the second copy is missing", backupJobId);
            tally.Fail("Could not check which earlier versions the copy is missing: " + ex.Message);

            // An empty list lets the caller go on sending the run's own file; the copy is already
            // marked as failed by the tally.
            return [];
        }
    }

    /// <summary>
    /// Remote sessions for a secondary destination fail more often than a local disk or share,
    /// so a remote copy gets more and longer retries. A user-picked policy wins.
    /// </summary>
    private static RetryPolicyDto CloudRetryPolicy() =>
        new() { MaxRetries = 8, RetryIntervalSeconds = 60, ExponentialBackoff = true, MaxWaitSeconds = 3600 };

    /// <summary>
    /// Transfers one file to the second copy of a backup as its own transfer job, so the history
    /// shows each one on its own. Returns whether the file arrived.
    /// </summary>
    private async Task<bool> TransferOneAsync(
        JobDto backupJob, string backupJobId, string sourcePath, TransferAfterBackupDto transferConfig,
        bool warnAboutChain, SecondCopyTally tally, CancellationToken attemptToken, string? baseImagePath = null)
    {
        var transferRequest = new StartTransferRequestDto
        {
            SourceImagePath = sourcePath,
            DestinationPath = transferConfig.DestinationPath,
            Remote = transferConfig.Remote?.Clone(),
            SourceJobId = backupJobId,
            VerifyAfterTransfer = transferConfig.VerifyAfterTransfer,
            RetryPolicy = transferConfig.RetryPolicy
                          ?? (transferConfig.Remote is not null ? CloudRetryPolicy() : null),
            OverwriteExisting = true,
            Description = "Transfer after backup (" + sourcePath + ")"
        };

        JobDto transferJob;
        try
        {
            transferJob = await _jobManager.CreateTransferJobAsync(transferRequest, backupJob).ConfigureAwait(false);
            _transferRequests[transferJob.Id] = transferRequest;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Backup job {BackupJobId}: could not create the follow-up transfer job", backupJobId);
            await LogEntryAsync(backupJobId, JobLogLevel.Error, "The backup succeeded but the follow-up transfer could not be started.", ex.Message)
                .ConfigureAwait(false);
            tally.Fail(ex.Message);

            return false;
        }

        tally.TransferJobIds.Add(transferJob.Id);
        tally.Begin(sourcePath);
        var currentCopy = (await _jobManager.GetJobAsync(backupJobId).ConfigureAwait(false))?.SecondCopy;
        await _jobManager.SetSecondCopyAsync(
                backupJobId, tally.ToProgress(transferConfig, currentCopy?.StartedAtUtc ?? DateTime.UtcNow))
            .ConfigureAwait(false);
        await LogEntryAsync(backupJobId, JobLogLevel.Information,
            $"Transferring '{Path.GetFileName(sourcePath)}' to '{transferConfig.DestinationPath}' (job {transferJob.Id}).").ConfigureAwait(false);

        if (warnAboutChain) await LogEntryAsync(transferJob.Id, JobLogLevel.Warning,
            "This run was incremental, so only its delta is being copied. Restoring from the secondary destination also needs the base backup and every delta before this one to have been transferred.",
            baseImagePath).ConfigureAwait(false);

        // Linked to the attempt, so cancelling the copy or shutting down also stops this transfer.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(attemptToken);
        _runningJobs[transferJob.Id] = cts;
        try
        {
            // Called directly rather than through Task.Run, so this copy does not end before the
            // transfer does.
            var transferTask = ExecuteTransferAsync(transferJob.Id, transferRequest, cts.Token);
            _runningTasks[transferJob.Id] = transferTask;
            await transferTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Transfer after backup job {TransferJobId} did not complete", transferJob.Id);
        }
        finally
        {
            _runningTasks.TryRemove(transferJob.Id, out _);
            _runningJobs.TryRemove(transferJob.Id, out _);
            cts.Dispose();
        }

        var settled = await _jobManager.GetJobAsync(transferJob.Id).ConfigureAwait(false);
        switch (settled?.State)
        {
            case JobState.Completed or JobState.CompletedWithWarnings:
                tally.Copied();

                return true;
            case JobState.Cancelled:
                // A user or shutdown cancel is resolved as cancelled without the worker
                // reporting OperationCanceledException.
                if (attemptToken.IsCancellationRequested)
                {
                    // Turns the settled state into an exception, so the caller's handler marks the
                    // copy cancelled instead of failed.
                    attemptToken.ThrowIfCancellationRequested();

                    return false;
                }

                tally.Fail("The transfer was cancelled.");

                return false;
            default:
                tally.Fail(settled?.ErrorMessage ?? "The transfer did not complete.");

                return false;
        }
    }

    /// <summary>
    /// Counts what a second copy transferred, for its progress and its final outcome.
    /// </summary>
    private sealed class SecondCopyTally
    {
        private int _copied;
        private int _failed;
        private bool _cancelled;
        private string? _firstError;
        private int _fileNumber;
        private long _completedBytes;
        private long _currentSize;
        private string? _currentFileName;
        private List<(string Path, long Size)> _plan = [];
        private readonly List<string> _copiedFileNames = [];

        public List<string> TransferJobIds { get; } = [];

        public void Plan(IEnumerable<string> files) =>
            _plan = files.Select(f => (Path: f, Size: SizeOf(f))).ToList();

        public void Begin(string path)
        {
            // Adds the previous file's size when the next one begins, so CompletedBytes never
            // counts the file in progress.
            _completedBytes += _currentSize;
            _fileNumber++;
            _currentFileName = Path.GetFileName(path);
            // A file not in the plan gets size 0 from the default tuple.
            _currentSize = _plan.FirstOrDefault(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase)).Size;
        }

        private static long SizeOf(string path)
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch
            {
                // An unreadable file counts as 0 bytes, so planned bytes can be lower than what is
                // actually sent.
                return 0;
            }
        }

        public void Copied()
        {
            _copied++;
            if (_currentFileName is not null)
            {
                _copiedFileNames.Add(_currentFileName);
            }
        }

        public void Fail(string error)
        {
            _failed++;
            _firstError ??= error;
        }

        public void Cancel() => _cancelled = true;

        public SecondCopyOutcomeDto ToProgress(TransferAfterBackupDto config, DateTime startedAtUtc) => new()
        {
            State = SecondCopyState.Running,
            DestinationPath = config.DestinationPath,
            Remote = config.Remote?.Clone(),
            Verify = config.VerifyAfterTransfer,
            FilesCopied = _copied,
            FilesFailed = _failed,
            TransferJobIds = TransferJobIds.ToList(),
            FileNumber = _fileNumber > 0 ? _fileNumber : null,
            FileCount = _plan.Count > 0 ? _plan.Count : null,
            CurrentFileName = _currentFileName,
            PlannedBytes = _plan.Count > 0 ? _plan.Sum(p => p.Size) : null,
            CompletedBytes = _completedBytes,
            StartedAtUtc = startedAtUtc
        };

        public SecondCopyOutcomeDto ToOutcome(TransferAfterBackupDto config, DateTime startedAtUtc) => new()
        {
            State = _failed > 0 ? SecondCopyState.Failed
                : _cancelled ? SecondCopyState.Cancelled
                : _copied > 0 ? SecondCopyState.Completed
                : SecondCopyState.Failed,
            DestinationPath = config.DestinationPath,
            Remote = config.Remote?.Clone(),
            Verify = config.VerifyAfterTransfer,
            FilesCopied = _copied,
            FilesFailed = _failed,
            CopiedFileNames = _copiedFileNames.Count > 0 ? _copiedFileNames.ToList() : null,
            Error = _failed > 0 ? _firstError
                : _cancelled ? "The copy was cancelled."
                : _copied > 0 ? null
                : "Nothing was copied.",
            TransferJobIds = TransferJobIds.Count > 0 ? TransferJobIds.ToList() : null,
            StartedAtUtc = startedAtUtc,
            FinishedAtUtc = DateTime.UtcNow
        };
    }
}
