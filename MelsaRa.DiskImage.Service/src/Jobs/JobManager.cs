using System.Collections.Concurrent;
using System.Text.Json;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Thread-safe, in-memory job manager with file-based persistence.
/// </summary>
public sealed class JobManager : IJobManager, IDisposable
{
    /// <summary>Limits the frequency of persistence to reduce disk I/O.</summary>
    private static readonly TimeSpan ProgressPersistInterval = TimeSpan.FromSeconds(5);

    private readonly ILogger<JobManager> _logger;
    private readonly ConcurrentDictionary<string, JobDto> _jobs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _verifyOverrides = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (string Signature, DateTime At)> _progressSignals =
        new(StringComparer.OrdinalIgnoreCase);
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    private readonly SemaphoreSlim _persistLock = new(1, 1);
    private readonly string _persistencePath;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static readonly HashSet<JobState> TerminalStates =
    [
        JobState.Completed,
        JobState.CompletedWithWarnings,
        JobState.Failed,
        JobState.Cancelled
    ];

    private static readonly HashSet<JobState> ActiveStates =
    [
        JobState.Queued,
        JobState.Running,
        JobState.Paused
    ];

    private DateTime _lastProgressPersistUtc = DateTime.MinValue;
    private volatile bool _disposed;
    private int _persistScheduled;
    private const int MaxAcknowledgedTerminalJobs = 50;
    private const int MaxServiceInitiatedTerminalJobs = 200;

    /// <summary>
    /// Raised once when a job enters a terminal state. The value is the job that
    /// just completed; the event is NOT raised again for a repeated state
    /// transition on a job that is already terminal.
    /// </summary>
    public event Action<JobDto>? JobReachedTerminalState;

    /// <summary>
    /// Raised when terminal jobs are pruned from memory.
    /// </summary>
    public event Action<string>? JobPruned;

    public JobManager(ILogger<JobManager> logger, string? persistencePath = null)
    {
        _logger = logger;
        _persistencePath = persistencePath
            ?? Path.Combine(ServiceIdentity.DataDirectory, "jobs.json");

        // Order matters: reconciliation needs the loaded jobs, and pruning runs after it so that
        // jobs just reconciled to terminal states count.
        LoadFromDisk();
        ReconcileInterruptedJobs();
        if (PruneTerminalJobs() > 0)
        {
            PersistNow();
        }
    }

    /// <summary>Limits how many finished transfer jobs are kept (newest first).</summary>
    private const int MaxTransferTerminalJobs = 200;

    /// <summary>Shown on a job the service found unfinished at its own start.</summary>
    internal const string ImageKeptAfterRestartWarning =
        "The service stopped before this run had finished. Its image had been written completely " +
        "and is kept; whether it was validated and its second copy and history pass ran is not known.";

    /// <inheritdoc />
    public Task<JobDto> CreateBackupJobAsync(StartBackupRequestDto request, CancellationToken cancellationToken = default)
    {
        JobDto job = new()
        {
            Id = Guid.NewGuid().ToString(),
            Type = JobType.Backup,
            State = JobState.Queued,
            CreatedAtUtc = DateTime.UtcNow,
            ContextMetadata = request.ContextMetadata,
            DefinitionId = request.DefinitionId,
            ScheduledForUtc = request.ScheduledForUtc,
            // A backup whose kind is only decided after connecting gets its reason later.
            FullBackupReason = ScheduledBackupRequestFactory.IsDecidedAfterConnecting(request)
                ? null
                : request.FullBackupReason,
            DestinationPath = request.DestinationPath
        };
        _jobs[job.Id] = job;
        _logger.LogInformation("Created backup job {JobId} for destination {Destination}", job.Id, request.DestinationPath);
        _ = PersistAsync();
        return Task.FromResult(job);
    }

    /// <inheritdoc />
    public Task<JobDto> CreateRestoreJobAsync(StartRestoreRequestDto request, CancellationToken cancellationToken = default)
    {
        JobDto job = new()
        {
            Id = Guid.NewGuid().ToString(),
            Type = JobType.Restore,
            State = JobState.Queued,
            CreatedAtUtc = DateTime.UtcNow,
            ContextMetadata = request.ContextMetadata
        };
        _jobs[job.Id] = job;
        _logger.LogInformation("Created restore job {JobId} from image {ImagePath}", job.Id, request.ImagePath);
        _ = PersistAsync();
        return Task.FromResult(job);
    }

    /// <inheritdoc />
    public Task<JobDto> CreateCloneJobAsync(StartCloneRequestDto request, CancellationToken cancellationToken = default)
    {
        JobDto job = new()
        {
            Id = Guid.NewGuid().ToString(),
            Type = JobType.Clone,
            State = JobState.Queued,
            CreatedAtUtc = DateTime.UtcNow,
            ContextMetadata = request.ContextMetadata
        };
        _jobs[job.Id] = job;
        _logger.LogInformation("Created clone job {JobId} with {MappingCount} mapping(s)", job.Id, request.Mappings.Count);
        _ = PersistAsync();
        return Task.FromResult(job);
    }

    /// <inheritdoc />
    public Task<JobDto> CreateValidateJobAsync(ValidateImageRequestDto request, CancellationToken cancellationToken = default)
    {
        JobDto job = new()
        {
            Id = Guid.NewGuid().ToString(),
            Type = JobType.Validate,
            State = JobState.Queued,
            CreatedAtUtc = DateTime.UtcNow
        };
        _jobs[job.Id] = job;
        _logger.LogInformation("Created validation job {JobId} for image {ImagePath}", job.Id, request.ImagePath);
        _ = PersistAsync();
        return Task.FromResult(job);
    }

    /// <inheritdoc />
    public Task<JobDto> CreateTransferJobAsync(StartTransferRequestDto request, CancellationToken cancellationToken = default)
    {
        return CreateTransferJobAsync(request, null, cancellationToken);
    }

    /// <summary>
    /// Creates a transfer job; one made for a backup carries that backup's
    /// definition and the name of its backup set.
    /// </summary>
    public Task<JobDto> CreateTransferJobAsync(StartTransferRequestDto request, JobDto? forBackup, CancellationToken cancellationToken = default)
    {
        JobDto job = new()
        {
            Id = Guid.NewGuid().ToString(),
            Type = JobType.Transfer,
            State = JobState.Queued,
            CreatedAtUtc = DateTime.UtcNow,
            DefinitionId = forBackup?.DefinitionId,
            ContextMetadata = forBackup?.ContextMetadata is { } metadata
                && metadata.TryGetValue("BackupSetName", out string? setName)
                ? new Dictionary<string, string> { ["BackupSetName"] = setName }
                : null
        };
        _jobs[job.Id] = job;
        _logger.LogInformation("Created transfer job {JobId} from {Source} to {Destination}",
            job.Id, request.SourceImagePath, request.DestinationPath);
        _ = PersistAsync();
        return Task.FromResult(job);
    }

    /// <inheritdoc />
    public Task<JobDto?> GetJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        _jobs.TryGetValue(jobId, out JobDto? job);
        return Task.FromResult(job);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<JobDto>> GetJobsAsync(JobState? stateFilter = null, CancellationToken cancellationToken = default)
    {
        IEnumerable<JobDto> jobs = stateFilter.HasValue
            ? _jobs.Values.Where(j => j.State == stateFilter.Value)
            : _jobs.Values;
        return Task.FromResult<IReadOnlyList<JobDto>>(jobs.OrderByDescending(j => j.CreatedAtUtc).ToList());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<JobDto>> GetActiveJobsAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<JobDto>>(_jobs.Values
            .Where(j => ActiveStates.Contains(j.State))
            .OrderByDescending(j => j.CreatedAtUtc)
            .ToList());
    }

    /// <inheritdoc />
    public Task<bool> CancelJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        if (!_jobs.TryGetValue(jobId, out JobDto? job))
        {
            return Task.FromResult(false);
        }
        // A terminal job keeps its outcome, so cancelling it reports false.
        if (TerminalStates.Contains(job.State))
        {
            return Task.FromResult(false);
        }

        _logger.LogInformation("Cancelled job {JobId}", jobId);
        _ = TransitionStateAsync(jobId, JobState.Cancelled, null, cancellationToken);
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task<bool> AcknowledgeJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        if (!_jobs.TryGetValue(jobId, out JobDto? job))
        {
            return Task.FromResult(false);
        }

        // Acknowledging a job makes it subject to the limit of 50 acknowledged jobs, so pruning
        // runs right away.
        job.Acknowledged = true;
        _logger.LogInformation("Acknowledged job {JobId}", jobId);
        PruneTerminalJobs();
        _ = PersistAsync();
        return Task.FromResult(true);
    }

    /// <summary>Removes finished jobs beyond the retention limits, oldest first, from memory.</summary>
    /// <returns>The number of job records selected for removal.</returns>
    private int PruneTerminalJobs()
    {
        // Only settled jobs are counted, meaning jobs whose second copy has also finished, so a
        // job still uploading a copy is never pruned. The limit is 50 acknowledged non-transfer
        // jobs, newest by completion time.
        IEnumerable<JobDto> acknowledged = _jobs.Values
            .Where((JobDto j) => j.Type != JobType.Transfer && j.Acknowledged && IsSettled(j))
            .OrderByDescending(j => j.CompletedAtUtc ?? j.CreatedAtUtc)
            .Skip<JobDto>(MaxAcknowledgedTerminalJobs);
        // Unacknowledged jobs that carry a definition are kept up to 200; unacknowledged jobs
        // without a definition are never pruned here.
        IEnumerable<JobDto> unacknowledgedScheduled = _jobs.Values
            .Where((JobDto j) => j.Type != JobType.Transfer && !j.Acknowledged && j.DefinitionId is not null && IsSettled(j))
            .OrderByDescending(j => j.CompletedAtUtc ?? j.CreatedAtUtc)
            .Skip<JobDto>(MaxServiceInitiatedTerminalJobs);
        // Transfers use TerminalStates and not IsSettled, because they carry no second copy of
        // their own.
        IEnumerable<JobDto> transfer = _jobs.Values
            .Where((JobDto j) => j.Type == JobType.Transfer && TerminalStates.Contains(j.State))
            .OrderByDescending(j => j.CompletedAtUtc ?? j.CreatedAtUtc)
            .Skip<JobDto>(MaxTransferTerminalJobs);

        // ToList fixes the selection before any removal, so the queries are not re-evaluated while
        // the map changes.
        List<JobDto> pruned = acknowledged.Concat(unacknowledgedScheduled).Concat(transfer).ToList();
        foreach (var job in pruned)
        {
            // TryRemove can lose to a concurrent removal; the event fires only for the caller that
            // actually removed the job.
            if (_jobs.TryRemove(job.Id, out JobDto? removed))
            {
                _logger.LogDebug(
                    "Pruned terminal job {JobId} ({Type}, acknowledged={Acknowledged}, definition={DefinitionId})",
                    job.Id, job.Type, job.Acknowledged, job.DefinitionId);
                try
                {
                    JobPruned?.Invoke(job.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "JobPruned handler failed for job {JobId}", job.Id);
                }
            }
        }
        // The count is of jobs selected for removal, which the constructor uses to decide whether
        // to save.
        return pruned.Count;
    }

    /// <inheritdoc />
    public Task UpdateProgressAsync(string jobId, OperationProgressDto progress, CancellationToken cancellationToken = default)
    {
        if (_jobs.TryGetValue(jobId, out JobDto? job))
        {
            job.Progress = progress;

            // Remember when the reported progress last changed, so that a
            // job that stands still can be noticed. Reports often repeat
            // the same values; only a changed signature counts as movement.
            string signature = ProgressSignature(progress);
            DateTime stamp = UtcNow();
            // The stamp moves only when the signature changes, so a job that reports 40% again and
            // again keeps the time it first reached 40%.
            _progressSignals.AddOrUpdate(jobId,
                (signature, stamp),
                (_, previous) => string.Equals(previous.Signature, signature, StringComparison.Ordinal)
                    ? previous
                    : (signature, stamp));

            // Throttle disk persistence; readers within the service see
            // the in-memory progress at once.
            DateTime now = DateTime.UtcNow;
            // At most one persist every 5 seconds comes from progress; for example, reports at 0
            // s, 2 s and 6 s persist at 0 s and 6 s only. The unsynchronized timestamp can at
            // worst let an extra persist through.
            if (now - _lastProgressPersistUtc >= ProgressPersistInterval)
            {
                _lastProgressPersistUtc = now;
                _ = PersistAsync();
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The time the job's reported progress last changed, or null for a job
    /// with no progress reported since this service's start.
    /// </summary>
    public DateTime? GetLastProgressChangeUtc(string jobId) =>
        _progressSignals.TryGetValue(jobId, out var signal) ? signal.At : null;

    /// <summary>
    /// The values of a progress report that count as movement: percentage,
    /// phase, bytes processed, total bytes and current file.
    /// </summary>
    internal static string ProgressSignature(OperationProgressDto progress) =>
        string.Join('|',
            progress.PercentComplete.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            progress.CurrentPhase ?? string.Empty,
            progress.BytesProcessed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            progress.TotalBytes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            progress.CurrentFile ?? string.Empty);

    /// <inheritdoc />
    public Task TransitionStateAsync(string jobId, JobState newState, string? errorMessage = null, CancellationToken cancellationToken = default)
    {
        if (!_jobs.TryGetValue(jobId, out JobDto? job))
        {
            return Task.CompletedTask;
        }

        JobState previousState = job.State;
        // Setting the same terminal state again is let through, so its timestamp and error can be
        // refreshed; the event below still fires only once because enteredTerminalState is false
        // on a repeat.
        if (TerminalStates.Contains(previousState) && newState != previousState)
        {
            // A job already settled keeps its outcome; a late state change
            // must not overwrite it.
            _logger.LogWarning(
                "Ignored state transition {From} -> {To} for terminal job {JobId}",
                previousState, newState, jobId);
            return Task.CompletedTask;
        }

        job.State = newState;

        if (newState == JobState.Running && job.StartedAtUtc is null)
        {
            job.StartedAtUtc = DateTime.UtcNow;
        }

        // This is computed before job.State changes its meaning for the checks below, and it is
        // true only for the first move into a terminal state.
        bool enteredTerminalState = TerminalStates.Contains(newState) && !TerminalStates.Contains(previousState);

        if (TerminalStates.Contains(newState))
        {
            job.CompletedAtUtc = DateTime.UtcNow;
            // A terminal job no longer needs a verify override or a stall signal; removing them
            // keeps both maps bounded by the number of live jobs.
            _verifyOverrides.TryRemove(jobId, out _);
            _progressSignals.TryRemove(jobId, out _);
        }

        if (errorMessage is not null)
        {
            job.ErrorMessage = errorMessage;
        }

        _logger.LogInformation("Job {JobId} transitioned {From} -> {To}", jobId, previousState, newState);

        if (enteredTerminalState)
        {
            try
            {
                // The handler runs before pruning, so it still sees the job in the map; a throwing
                // handler is logged and does not stop the persist.
                JobReachedTerminalState?.Invoke(job);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Terminal-state notification failed for job {JobId}", jobId);
            }
            // Pruning can remove the job that has just finished if it falls beyond a limit, for
            // example a transfer past the 200 newest.
            PruneTerminalJobs();
        }

        _ = PersistAsync();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SetSecondCopyAsync(string jobId, SecondCopyOutcomeDto outcome, CancellationToken cancellationToken = default)
    {
        if (_jobs.TryGetValue(jobId, out JobDto? job))
        {
            job.SecondCopy = outcome;
            _logger.LogInformation("Job {JobId} second copy: {State} ({Copied} copied, {Failed} failed)",
                jobId, outcome.State, outcome.FilesCopied, outcome.FilesFailed);
            _ = PersistAsync();
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void SetFullBackupReason(string jobId, FullBackupReason reason)
    {
        if (_jobs.TryGetValue(jobId, out var job))
        {
            job.FullBackupReason = reason;
            _logger.LogInformation("Job {JobId} became a full backup: {Reason}", jobId, reason);
            _ = PersistAsync();
        }
    }

    /// <inheritdoc />
    public Task<bool> ReopenForRetryAsync(string jobId, CancellationToken cancellationToken = default)
    {
        if (!_jobs.TryGetValue(jobId, out JobDto? job))
        {
            return Task.FromResult(false);
        }
        // Only Failed or Paused jobs can be retried; Completed and Cancelled jobs stay final.
        if (job.State != JobState.Failed && job.State != JobState.Paused)
        {
            return Task.FromResult(false);
        }

        JobState previousState = job.State;
        job.State = JobState.Queued;
        job.ErrorMessage = null;
        // The attempt is new, so it is shown as unread and reported again.
        job.CompletedAtUtc = null;
        job.Acknowledged = false;

        _logger.LogInformation(
            "Job {JobId} reopened for retry ({From} -> Queued)", jobId, previousState);

        _ = PersistAsync();
        return Task.FromResult(true);
    }

    public void SetVerifyAfterBackup(string jobId, bool verifyAfterBackup)
    {
        // An override can be set for an id that has no job; it is removed when the job reaches a
        // terminal state.
        _verifyOverrides[jobId] = verifyAfterBackup;
        _logger.LogInformation("Job {JobId} verify-after-backup set to {Value}", jobId, verifyAfterBackup);
    }

    public bool? GetVerifyAfterBackup(string jobId)
    {
        return _verifyOverrides.TryGetValue(jobId, out bool value) ? value : null;
    }

    /// <inheritdoc />
    public void RecordInProgressMarker(string jobId, string markerPath)
    {
        if (!_jobs.TryGetValue(jobId, out JobDto? job))
        {
            return;
        }
        job.InProgressMarkerPath = markerPath;
        // The marker path is saved synchronously: if the service dies, the next start needs it to
        // find and remove the image.
        PersistNow();
    }

    /// <inheritdoc />
    public void MarkStoppedByService(string jobId)
    {
        // Terminal jobs have already reported their result, and transfers are never mailed. The
        // flag is saved by a later persist, such as Dispose.
        if (!_jobs.TryGetValue(jobId, out JobDto? job) || TerminalStates.Contains(job.State) || job.Type == JobType.Transfer)
        {
            return;
        }
        job.ResultMailPending = true;
        _logger.LogInformation(
            "Job {JobId} is stopped by the service's stop; its result mail is sent by the next start", jobId);
    }

    /// <inheritdoc />
    public IReadOnlyList<JobDto> TakePendingResultMails()
    {
        // Oldest first, so the mails go out in the order the jobs ended. The flags are cleared and
        // saved before returning, so a crash after this point does not resend them.
        List<JobDto> pending = _jobs.Values
            .Where(j => j.ResultMailPending && TerminalStates.Contains(j.State))
            .OrderBy(j => j.CompletedAtUtc ?? j.CreatedAtUtc)
            .ToList();
        if (pending.Count == 0)
        {
            return pending;
        }
        foreach (JobDto job in pending)
        {
            job.ResultMailPending = false;
        }
        // The cleared flags are written synchronously so that they are on disk before the mails
        // are sent.
        PersistNow();
        return pending;
    }

    /// <summary>
    /// Whether a job has finished, including a second copy that belongs to it.
    /// </summary>
    internal static bool IsSettled(JobDto job) =>
        TerminalStates.Contains(job.State) && (job.SecondCopy?.IsSettled ?? true);

    // ─── Persistence ───

    private void LoadFromDisk()
    {
        // An orphaned temporary file is a save that never reached the
        // rename - the store itself is whatever was in place before.
        // Finding one is no loss.
        try { File.Delete(_persistencePath + ".tmp"); } catch { }

        if (!File.Exists(_persistencePath))
        {
            return;
        }

        try
        {
            string json = File.ReadAllText(_persistencePath);
            List<JobDto>? loaded = JsonSerializer.Deserialize<List<JobDto>>(json, _jsonOptions);
            if (loaded is not null)
            {
                foreach (JobDto job in loaded)
                {
                    _jobs[job.Id] = job;
                }
                _logger.LogInformation("Loaded {Count} jobs from persistence store", loaded.Count);
            }
        }
        catch (Exception ex)
        {
            // The store could not be read. It is set aside, so that the
            // next save does not overwrite it, and the service goes on.
            AtomicFile.Quarantine(_persistencePath, ex, _logger);
        }
    }

    private void ReconcileInterruptedJobs()
    {
        bool changed = false;
        foreach (JobDto job in _jobs.Values)
        {
            // Every job still active in the store is interrupted, since no job runs before this
            // constructor has finished.
            if (ActiveStates.Contains(job.State))
            {
                changed = true;
                job.CompletedAtUtc = DateTime.UtcNow;
                // A job that was running when the service stopped still owes its
                // user a result. The mail is sent by the next service start. A
                // transfer job is not reported by mail.
                job.ResultMailPending = job.Type != JobType.Transfer;

                // A backup whose image had been written completely is kept; the
                // warning tells that its last phases may not have run.
                if (ImagingFinished(job))
                {
                    job.State = JobState.CompletedWithWarnings;
                    (job.Warnings ??= new List<string>()).Add(ImageKeptAfterRestartWarning);
                    _logger.LogWarning(
                        "Reconciled job {JobId} to CompletedWithWarnings after restart: its image {Path} had been written completely and is kept",
                        job.Id, job.DestinationPath);
                    continue;
                }

                // A backup that did not end has an incomplete image on disk.
                // The service removes it and says so in the job's error.
                string? imageAction = RemoveInterruptedImage(job);

                job.State = JobState.Failed;
                // An error already recorded is kept and the image note is appended to it.
                job.ErrorMessage ??= "Interrupted by service restart";
                if (imageAction is not null)
                {
                    job.ErrorMessage = $"{job.ErrorMessage} {imageAction}";
                }
                _logger.LogWarning("Reconciled interrupted job {JobId} ({Type}) to Failed after restart", job.Id, job.Type);
            }
        }

        // An interrupted second-copy upload to a remote is left running so
        // that it goes on after the start; any other interrupted second copy
        // is reconciled to Cancelled.
        foreach (JobDto job in _jobs.Values)
        {
            SecondCopyOutcomeDto? copy = job.SecondCopy;
            if (copy is not null && copy.State == SecondCopyState.Running)
            {
                // A remote upload stays Running, so IsSettled stays false and the job is not
                // pruned while the upload resumes.
                if (copy.Remote is not null)
                {
                    _logger.LogInformation(
                        "The upload of the second copy of job {JobId} was interrupted; it goes on after the start", job.Id);
                    continue;
                }
                job.SecondCopy = new SecondCopyOutcomeDto
                {
                    State = SecondCopyState.Cancelled,
                    DestinationPath = copy.DestinationPath,
                    Verify = copy.Verify,
                    FilesCopied = copy.FilesCopied,
                    FilesFailed = copy.FilesFailed,
                    Error = "Interrupted by service restart",
                    TransferJobIds = copy.TransferJobIds,
                    StartedAtUtc = copy.StartedAtUtc,
                    FinishedAtUtc = DateTime.UtcNow
                };
                changed = true;
                _logger.LogWarning("Reconciled the interrupted second copy of job {JobId} to Cancelled after restart", job.Id);
            }
        }

        if (changed)
        {
            PersistNow();
        }
    }

    /// <summary>
    /// Whether an unfinished backup had written its whole image: its
    /// in-progress marker is gone and the image it named exists.
    /// </summary>
    private bool ImagingFinished(JobDto job)
    {
        if (job.Type != JobType.Backup || job.State != JobState.Running
            || string.IsNullOrWhiteSpace(job.InProgressMarkerPath))
        {
            return false;
        }
        try
        {
            // Writing the image completely removes the marker; a missing marker together with an
            // existing image therefore means imaging had ended.
            return !File.Exists(job.InProgressMarkerPath)
                && File.Exists(InterruptedImageMarker.ImagePathOf(job.InProgressMarkerPath!));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Interrupted backup job {JobId}: could not check its in-progress marker {Marker}",
                job.Id, job.InProgressMarkerPath!);
            return false;
        }
    }

    /// <summary>
    /// Removes the incomplete image of a backup that did not end, so that the
    /// next backup of the set finds it clean. Only an image whose in-progress
    /// marker names this job and that was created during the run is removed;
    /// network paths and images still being validated are left alone. Returns
    /// a note to append to the job's error, or null if there is nothing to say.
    /// </summary>
    private string? RemoveInterruptedImage(JobDto job)
    {
        if (job.Type != JobType.Backup || job.State != JobState.Running || job.StartedAtUtc is not { } started)
        {
            return null;
        }

        // The marker path, when recorded, names the image this run wrote; only without it does the
        // job's destination path stand in. A path starting with two backslashes is a network share
        // and is never removed here.
        string? destination = job.InProgressMarkerPath is { Length: > 0 } marker0
            ? InterruptedImageMarker.ImagePathOf(marker0) : job.DestinationPath;
        if (string.IsNullOrWhiteSpace(destination) || destination.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return null;
        }
        string markerPath = job.InProgressMarkerPath is { Length: > 0 } m ? m : InterruptedImageMarker.PathFor(destination);

        if (string.Equals(job.Progress?.CurrentPhase, "Validating", StringComparison.OrdinalIgnoreCase))
        {
            return null; // A running validation never writes the image.
        }

        try
        {
            // Deletion requires the in-progress marker to name this very job; without that proof
            // an existing file at the destination is kept, even if it is incomplete.
            if (!InterruptedImageMarker.NamesJob(markerPath, job.Id))
            {
                if (File.Exists(destination))
                {
                    _logger.LogWarning(
                        "Interrupted backup job {JobId}: no in-progress marker shows that {Path} is incomplete; it is kept",
                        job.Id, destination);
                }
                return null;
            }

            // The marker exists but its image does not, so only the stale marker is removed and
            // there is nothing to report.
            if (!File.Exists(destination))
            {
                InterruptedImageMarker.Remove(markerPath, _logger);
                return null;
            }

            // Five seconds of slack allow for clock and file-system timestamp skew. An image
            // created more than five seconds before the job started is older than this run, so it
            // is kept and only its marker is removed.
            if (File.GetCreationTimeUtc(destination) < started - TimeSpan.FromSeconds(5))
            {
                _logger.LogWarning(
                    "Interrupted backup job {JobId}: {Path} is older than the run and is kept",
                    job.Id, destination);
                InterruptedImageMarker.Remove(markerPath, _logger);
                return null;
            }

            // The image is deleted before its marker, so a failure between the two leaves a marker
            // that still names the job and the next start can try again.
            File.Delete(destination);
            InterruptedImageMarker.Remove(markerPath, _logger);
            _logger.LogWarning(
                "Interrupted backup job {JobId}: removed the incomplete image {Path}",
                job.Id, destination);
            return $"The incomplete backup '{destination}' was removed.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Interrupted backup job {JobId}: could not remove the incomplete image {Path}",
                job.Id, destination);
            // The exception message is appended to the job's error so the user knows which file to
            // delete by hand.
            return $"The incomplete backup '{destination}' could not be removed ({ex.Message}); delete it before the next backup of this set.";
        }
    }


    /// <summary>
    /// Writes the current state to disk so that a new client instance can see it.
    /// No-op while the service is in the middle of shutting down.
    /// </summary>
    private async Task PersistAsync()
    {
        if (_disposed)
        {
            return;
        }
        // Changes arrive in bursts; while a write is already scheduled, a
        // further change is covered by it instead of causing another
        // rewrite of the whole store.
        if (Interlocked.Exchange(ref _persistScheduled, 1) == 1)
        {
            return;
        }

        bool lockAcquired = false;
        try
        {
            // Make this persist call async so it doesn't block the caller
            await Task.Yield();

            // Acquire lock asynchronously with timeout to prevent deadlock
            lockAcquired = await _persistLock.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            // On timeout the write is skipped and the gate is reopened in finally, so the next
            // change tries again.
            if (!lockAcquired)
            {
                _logger.LogWarning("Failed to acquire persistence lock within timeout; skipping persist");
                return;
            }

            // Release the gate before the snapshot, not after the write: a
            // change made during the write then schedules a write of its own.
            Volatile.Write(ref _persistScheduled, 0);
            EnsureDirectory();
            string json = JsonSerializer.Serialize(_jobs.Values.ToList(), _jsonOptions);
            await AtomicFile.WriteAllTextAsync(_persistencePath, json).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // The service is shutting down; the job state is final.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist jobs to {Path}", _persistencePath);
        }
        finally
        {
            // Failure to release is acceptable during shutdown
            Volatile.Write(ref _persistScheduled, 0);
            if (lockAcquired)
            {
                try { _persistLock.Release(); } catch (ObjectDisposedException) { }
            }
        }
    }

    /// <summary>
    /// Writes the current state to disk without deferring to the thread pool.
    /// Used after in-memory changes that must be on disk before the call returns.
    /// </summary>
    private void PersistNow()
    {
        bool lockAcquired = false;
        try
        {
            // Both this path and PersistAsync write under the same lock, so two writes to the
            // store never overlap.
            lockAcquired = _persistLock.Wait(TimeSpan.FromSeconds(5));
            if (!lockAcquired)
            {
                // Do not write at all if we could not be sure that we had
                // exclusive access - another write may be in progress.
                return;
            }
            EnsureDirectory();
            string json = JsonSerializer.Serialize(_jobs.Values.ToList(), _jsonOptions);
            AtomicFile.WriteAllText(_persistencePath, json);
        }
        catch (ObjectDisposedException)
        {
            // The service is shutting down; the job state is final.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist jobs to {Path}", _persistencePath);
        }
        finally
        {
            if (lockAcquired)
            {
                try { _persistLock.Release(); } catch (ObjectDisposedException) { }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Setting the flag first stops new PersistAsync calls; the final write below still goes
        // through if the lock is free within 5 seconds.
        _disposed = true;

        bool lockAcquired = false;
        try { lockAcquired = _persistLock.Wait(TimeSpan.FromSeconds(5)); }
        catch (ObjectDisposedException) { }
        if (lockAcquired)
        {
            try
            {
                EnsureDirectory();
                string json = JsonSerializer.Serialize(_jobs.Values.ToList(), _jsonOptions);
                AtomicFile.WriteAllText(_persistencePath, json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed final job persist to {Path}", _persistencePath);
            }
        }
        // A PersistAsync still waiting on the lock gets ObjectDisposedException, which it ignores.
        _persistLock.Dispose();
    }

    private void EnsureDirectory()
    {
        string? dir = Path.GetDirectoryName(_persistencePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }
}
