using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Service.Hosting;
using MelsaRa.DiskImage.Contracts.DTOs;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Executes job types using storage adapters and persists execution logs.
/// </summary>
public sealed partial class JobOrchestrator
{
    private readonly IJobManager _jobManager;
    private readonly IBackupExecutor _backupExecutor;
    private readonly IRestoreExecutor _restoreExecutor;
    private readonly ICloneExecutor _cloneExecutor;
    private readonly IValidateExecutor _validateExecutor;
    private readonly ITransferExecutor _transferExecutor;
    private readonly IDestinationMonitor _destinationMonitor;
    private readonly IJobLogStore _logStore;
    private readonly ILogger<JobOrchestrator> _logger;
    private readonly IRetentionJournal? _retentionJournal;
    private readonly ISecondCopyMirror? _secondCopyMirror;
    private readonly IScheduleStore? _scheduleStore;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _runningJobs = new();
    private readonly ConcurrentDictionary<string, Task> _runningTasks = new();
    private readonly ConcurrentDictionary<string, StartTransferRequestDto> _transferRequests = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _secondCopies = new();
    private readonly ConcurrentDictionary<CancellationTokenSource, byte> _stoppedByShutdown = new();
    // Serializes the creation of imaging jobs; the interlock check is replaceable for tests.
    private readonly SemaphoreSlim _imagingStartGate = new(1, 1);

    internal Func<bool> IsInterlockAvailable { get; set; } = MachineImagingInterlock.IsAvailable;

    /// <summary>Backup runs whose post-backup power action is still to come - while any is,
    /// the imaging slot counts as busy.</summary>
    private readonly ConcurrentDictionary<string, byte> _powerActionPending = new();

    /// <summary>
    /// Backup runs whose second copy the user cancelled while their post-backup power action was
    /// still pending; the power action is then not carried out.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _cancelledByUser = new();

    /// <summary>Sole constructor.</summary>
    public JobOrchestrator(
        IJobManager jobManager,
        IBackupExecutor backupExecutor,
        IRestoreExecutor restoreExecutor,
        ICloneExecutor cloneExecutor,
        IValidateExecutor validateExecutor,
        ITransferExecutor transferExecutor,
        IDestinationMonitor destinationMonitor,
        IJobLogStore logStore,
        ILogger<JobOrchestrator> logger,
        IRetentionJournal? retentionJournal = null,
        ISecondCopyMirror? secondCopyMirror = null,
        IScheduleStore? scheduleStore = null)
    {
        // Both are optional; without them retention skips the journal and mirroring is skipped.
        _retentionJournal = retentionJournal;
        _secondCopyMirror = secondCopyMirror;
        _scheduleStore = scheduleStore;
        _jobManager = jobManager;
        _backupExecutor = backupExecutor;
        _restoreExecutor = restoreExecutor;
        _cloneExecutor = cloneExecutor;
        _validateExecutor = validateExecutor;
        _transferExecutor = transferExecutor;
        _destinationMonitor = destinationMonitor;
        _logStore = logStore;
        _logger = logger;
        _jobManager.JobPruned += OnJobPruned;
        // Runs synchronously in the constructor, blocking on the store; failures are only logged,
        // so construction never fails because of it.
        RemoveOrphanLogs();
    }

    /// <summary>
    /// Hands how a plan's run stands (its end, its second copy) to the plan's definition.
    /// </summary>
    private async Task RecordPlanRunAsync(string jobId)
    {
        if (_scheduleStore is not null &&
            await _jobManager.GetJobAsync(jobId).ConfigureAwait(false) is { DefinitionId.Length: > 0 } job)
        {
            await _scheduleStore.RecordRunStateAsync(job).ConfigureAwait(false);
        }
    }

    // A job whose record is gone takes its log with it.
    private void OnJobPruned(string jobId) =>
        _ = _logStore.ClearAsync(jobId);

    /// <summary>
    /// Removes logs of jobs that are not in the store anymore - for instance after a crash
    /// between removing a job and its log. Runs once at startup.
    /// </summary>
    private void RemoveOrphanLogs()
    {
        try
        {
            var known = _jobManager.GetJobsAsync().GetAwaiter().GetResult()
                .Select(j => j.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var orphans = _logStore.GetJobIds().Where(id => !known.Contains(id)).ToList();
            foreach (var id in orphans)
            {
                _logStore.ClearAsync(id).GetAwaiter().GetResult();
            }

            if (orphans.Count > 0)
            {
                _logger.LogInformation("Removed the logs of {Count} job(s) that are no longer kept", orphans.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove the logs of jobs that are no longer kept");
        }
    }
}
