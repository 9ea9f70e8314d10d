using System.Runtime.Versioning;

using Microsoft.Extensions.Logging;

using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Service.Hosting;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Production clone executor: writes a real live source partition / hdd onto a real LIVE target
/// partition / hdd through the EAL, with no staging image involved (Section 16.2), serialising
/// on the machine-wide interlock (Section 19).
/// </summary>
/// <remarks>
/// <para>Pipeline for one clone job, mirroring the restore executor:</para>
/// <list type="number">
/// <item><description><b>Engine readiness</b> — <see cref="EalHost.IsReady"/>.</description></item>
/// <item><description><b>Explicit source→target mappings</b> — clone targets are real volumes,
/// which are unsafe to auto-select (Section 16.4); refused when no mappings were supplied.</description></item>
/// <item><description><b>Machine interlock</b> — see <see cref="EalHost"/>.</description></item>
/// <item><description><b>Resolve</b> the requested <see cref="ResolvedClonePair"/>.</description></item>
/// <item><description><b>Audit</b> the plan: a clone <i>overwrites live partitions</i>
/// (Section 16.5), so the resolved plan is appended to the append-only audit log.</description></item>
/// <item><description><b>Build</b> the linkage list and run → write BEGINS</description></item>
/// </list>
///
/// <para>Unlike the restore executor there is no image open — a clone reads straight from the
/// source partitions, so there is no network source credential step. The source is the
/// machine's own disks.</para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class RealCloneExecutor : ICloneExecutor
{
    /// <summary>
    /// Waits at most two seconds for the machine-wide interlock; if another imaging job holds it,
    /// this job fails fast instead of queueing behind it.
    /// </summary>
    private static readonly TimeSpan InterlockTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A 500 ms window means the job store sees at most about two progress updates per second,
    /// whatever rate the engine reports at.
    /// </summary>
    private static readonly TimeSpan ProgressThrottle = TimeSpan.FromMilliseconds(500);

    private readonly EalHost _ealHost;
    private readonly ServiceRestoreEnumerator _enumerator;
    private readonly IJobManager _jobManager;
    private readonly IJobLogStore _logStore;
    private readonly ILogger<RealCloneExecutor> _logger;

    public RealCloneExecutor(
        EalHost ealHost,
        ServiceRestoreEnumerator enumerator,
        IJobManager jobManager,
        IJobLogStore logStore,
        ILogger<RealCloneExecutor> logger)
    {
        _ealHost = ealHost;
        _enumerator = enumerator;
        _jobManager = jobManager;
        _logStore = logStore;
        _logger = logger;
    }

    /// <summary>
    /// Task.Run moves the whole synchronous pipeline, including the blocking audit append and the
    /// engine run, off the caller's thread.
    /// </summary>
    public Task ExecuteAsync(string jobId, StartCloneRequestDto request, CancellationToken cancellationToken) =>
        Task.Run(() => Execute(jobId, request, cancellationToken));

    private void Execute(string jobId, StartCloneRequestDto request, CancellationToken cancellationToken)
    {
        // 1. Engine readiness.
        if (!_ealHost.IsReady)
        {
            throw new InvalidOperationException("The imaging engine is not available.");
        }

        // 2. Clone targets are live volumes — nothing is auto-selected (Section 16.4).
        if (request.Mappings.Count == 0)
        {
            throw new InvalidOperationException(
                "The background clone requires explicit source→target mappings; none were provided.");
        }

        // ---- Pre-interlock validation pass (no registrar, no session) ----
        IReadOnlyList<TargetPartitionDescriptor> preTargets = _enumerator.EnumerateTargets(null);
        // Planning once before the interlock surfaces a bad mapping without holding the lock. The
        // result is discarded because the plan is rebuilt from a fresh enumeration once the lock
        // is held.
        _ = CloneLinkagePlanner.Plan(preTargets, preTargets, request.Mappings);

        // ---- Serialised write pass ----
        using MachineImagingInterlock? interlock = MachineImagingInterlock.TryAcquire(InterlockTimeout);
        // A null interlock means the timeout expired while another operation held it. The using
        // disposes a held interlock on every exit path, including exceptions thrown after this
        // point.
        if (interlock is null)
        {
            throw new InvalidOperationException(
                "Another imaging operation is already in progress on this machine.");
        }

        // Targets are enumerated again under the lock, because volumes may have changed since the
        // validation pass; only this list feeds the real plan.
        IReadOnlyList<TargetPartitionDescriptor> targets = _enumerator.EnumerateTargets(null);

        // 4. Resolve requested mappings → concrete source→target pairs.
        IReadOnlyList<ResolvedClonePair> plan = CloneLinkagePlanner.Plan(
            targets, targets, request.Mappings);

        // 5. Audit the plan — a clone OVERWRITES live partitions/hdd (Section 16.5).
        AuditPlan(jobId, plan, request.ImageType);

        // The audit entry is written before this try, so it exists even if building linkages or
        // the engine run fails.
        try
        {
            TargetSourceLinkageList linkages = CloneLinkageBuilder.Build(plan);

            _logger.LogWarning(
                "Starting CLONE job {JobId}: writing {Count} live source(s) onto their live target(s).",
                jobId, plan.Count);

            ThrottledProgressSink progressSink = new(jobId, _jobManager, ProgressThrottle);
            EalCallbackRouter router = new(new RealEalEngine(_ealHost.Engine), new RealEalCallbackRegistrar());
            EalCloneRequest cloneRequest = new()
            {
                Linkages = linkages,
                ImageType = MapImageType(request.ImageType),
            };

            // Runs synchronously on this thread until the engine finishes, fails or observes the
            // cancellation token.
            router.RunClone(cloneRequest, progressSink, cancellationToken);

            _logger.LogInformation("Clone job {JobId} finished writing.", jobId);
        }
        finally
        {
            // Keeps the enumerated targets and resolved plan reachable until the engine call has
            // returned, so they are not collected while the run is in progress.
            GC.KeepAlive(targets);
            GC.KeepAlive(plan);
        }
    }

    /// <summary>
    /// Both partition variants map to the same engine type, and any unlisted value falls back to a
    /// complete-disk image.
    /// </summary>
    private static DiskImageEAL.ImageTypes MapImageType(CloneImageType type) => type switch
    {
        CloneImageType.Full => DiskImageEAL.ImageTypes.Forensic,
        CloneImageType.FullPartition => DiskImageEAL.ImageTypes.UsedSectors,
        CloneImageType.UsedPartition => DiskImageEAL.ImageTypes.UsedSectors,
        _ => DiskImageEAL.ImageTypes.Forensic,
    };

    /// <summary>Record the resolved clone plan in the job's audit history (Section 16.5).</summary>
    private void AuditPlan(string jobId, IReadOnlyList<ResolvedClonePair> plan, CloneImageType imageType)
    {
        List<string> friendly = new(plan.Count);
        foreach (ResolvedClonePair pair in plan)
        {
            friendly.Add(
                $"{pair.Kind}: source[guid {pair.Source.Guid}, offset {pair.Source.Offset}, size {pair.Source.Size}] " +
                $"→ target[guid {pair.Target.Guid}, offset {pair.Target.Offset}, size {pair.Target.Size}]");
        }

        // Blocks on the append, so the overwrite record is stored before any write starts; a
        // failed append throws and the clone does not run.
        _logStore.AppendAsync(
            jobId,
            new JobLogEntryDto
            {
                TimestampUtc = DateTime.UtcNow,
                Level = JobLogLevel.Warning,
                Message = $"CLONE will OVERWRITE {plan.Count} target(s) [imageType={imageType}]:",
                Details = string.Join(" | ", friendly),
            }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Bridges per-file EAL progress into the owning job's reported progress, throttled so
    /// the job store is not hammered during a long bulk write. Identical in shape
    /// to the restore executor's sink.
    /// </summary>
    private sealed class ThrottledProgressSink : IEngineProgressSink
    {
        private readonly string _jobId;
        private readonly IJobManager _jobManager;
        private readonly TimeSpan _throttle;
        /// <summary>
        /// MinValue makes the first report always pass the throttle check.
        /// </summary>
        private DateTime _lastReport = DateTime.MinValue;

        public ThrottledProgressSink(string jobId, IJobManager jobManager, TimeSpan throttle)
        {
            _jobId = jobId;
            _jobManager = jobManager;
            _throttle = throttle;
        }

        public void Report(EalProgress progress)
        {
            DateTime now = DateTime.UtcNow;

            // Always emit the terminal (100%) update; otherwise apply the throttle.
            if (progress.PercentComplete < 100.0 && now - _lastReport < _throttle)
            {
                // A report at 100 % or more is never dropped, so the final state reaches the job
                // store even inside the throttle window.
                return;
            }

            _lastReport = now;

            _jobManager.UpdateProgressAsync(_jobId, new OperationProgressDto
            {
                PercentComplete = progress.PercentComplete,
                CurrentPhase = progress.Phase,
                BytesProcessed = progress.BytesProcessed,
                CurrentFile = progress.CurrentItem,
                EstimatedRemainingSeconds = progress.EstimatedRemainingSeconds,
                SpeedBytesPerSecond = progress.SpeedBytesPerSecond > 0 ? progress.SpeedBytesPerSecond : null,
            });
        }
    }
}
