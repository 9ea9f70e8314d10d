using System.Runtime.Versioning;
using System.Security;

using Microsoft.Extensions.Logging;

using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Service.Hosting;
using MelsaRa.DiskImage.Service.Security;
using MelsaRa.DiskImage.Service.Settings;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Production restore executor: writes a real image onto real machine target partitions / hdd
/// through the EAL, with no staging copy involved (Section 16.8), serialising on the
/// machine-wide interlock (Section 19).
/// </summary>
/// <remarks>
/// <para>Pipeline for one restore job:</para>
/// <list type="number">
/// <item><description><b>Engine readiness</b> — <see cref="EalHost.IsReady"/>.</description></item>
/// <item><description><b>Explicit image→target mappings</b> — refused when none were supplied.</description></item>
/// <item><description><b>Validate the source</b> — the image path must be allowed and present
/// (<see cref="SecurityValidator.ValidateDestinationPath"/>, reused read-side); a network image
/// is connected with the stored share credentials first.</description></item>
/// <item><description><b>Open and enumerate the image</b> — restore linkages are
/// drive-letter-free (Section 16.8), so the image's own partitions are required.</description></item>
/// <item><description><b>Hosting disks</b> — the disk(s) storing the image are determined; the
/// restore is refused when that is unknown, since a target could be that very disk.</description></item>
/// <item><description><b>Exclusive interlock</b> — see <see cref="EalHost"/>.</description></item>
/// <item><description><b>Resolve</b> the requested <see cref="ResolvedRestorePair"/>.</description></item>
/// <item><description><b>Audit</b> the plan: a restore <i>overwrites system partitions</i>
/// (Section 16.9), so the resolved plan and source are appended to the append-only audit log
/// before the write.</description></item>
/// <item><description><b>Build</b> the linkage list and run → write BEGINS (Section 16.6/16.7)</description></item>
/// </list>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class RealRestoreExecutor : IRestoreExecutor
{
    /// <summary>
    /// Same two-second fail-fast wait for the machine-wide interlock as the clone executor.
    /// </summary>
    private static readonly TimeSpan InterlockTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Caps progress writes to the job store at about two per second.
    /// </summary>
    private static readonly TimeSpan ProgressThrottle = TimeSpan.FromMilliseconds(500);

    private readonly EalHost _ealHost;
    private readonly ServiceRestoreEnumerator _enumerator;
    private readonly IJobManager _jobManager;
    private readonly IJobLogStore _logStore;
    private readonly SecurityValidator _securityValidator;
    private readonly ServiceCredentialManager _credentialManager;
    private readonly ILogger<RealRestoreExecutor> _logger;

    public RealRestoreExecutor(
        EalHost ealHost,
        ServiceRestoreEnumerator enumerator,
        IJobManager jobManager,
        IJobLogStore logStore,
        SecurityValidator securityValidator,
        ServiceCredentialManager credentialManager,
        ILogger<RealRestoreExecutor> logger)
    {
        _ealHost = ealHost;
        _enumerator = enumerator;
        _jobManager = jobManager;
        _logStore = logStore;
        _securityValidator = securityValidator;
        _credentialManager = credentialManager;
        _logger = logger;
    }

    public Task ExecuteAsync(string jobId, StartRestoreRequestDto request, CancellationToken cancellationToken) =>
        Task.Run(() => Execute(jobId, request, cancellationToken));

    private void Execute(string jobId, StartRestoreRequestDto request, CancellationToken cancellationToken)
    {
        // 1. Engine readiness.
        if (!_ealHost.IsReady)
        {
            throw new InvalidOperationException("The imaging engine is not available.");
        }

        // The background service does not build partition-to-partition restore linkages on
        // its own, so an explicit image→target volume mapping is required.
        if (request.Mappings.Count == 0)
        {
            throw new InvalidOperationException(
                "The background restore requires explicit volume mappings (which image partition writes " +
                "onto which target disk); none were provided. Use the interactive app for file-level or " +
                "restore-to-original.");
        }

        // 2. Validate the source image path against the allow-list (Section 15), reusing the
        //    destination-path gate read-side.
        string? imagePath = _securityValidator.ValidateDestinationPath(
            request.ImagePath, out SecurityValidator.DestinationKind destinationKind);

        // A null return means the path failed the allow-list check; the message echoes the
        // requested path, not a normalised one.
        if (imagePath is null)
        {
            throw new InvalidOperationException(
                $"The restore source image path '{request.ImagePath}' is not valid for the background service.");
        }

        // 3. A network image needs its share connected with the stored credentials before the
        //    file is touched.
        if (destinationKind == SecurityValidator.DestinationKind.Unc &&
            !_credentialManager.ConnectWithStoredCredentials(imagePath))
        {
            throw new InvalidOperationException(
                $"Could not connect to the network location of image '{imagePath}'. " +
                "Verify the share credentials are stored and correct.");
        }

        // Checked after any share connection, because a UNC file cannot be seen until its share is
        // connected.
        if (!File.Exists(imagePath))
        {
            throw new InvalidOperationException($"The image file '{imagePath}' was not found.");
        }

        // 4. Open the image and enumerate what is in it, outside the interlock.
        ServiceRestoreEnumerator.ImageEnumeration imageEnumeration = _enumerator.EnumerateImage(imagePath);

        try
        {
            bool isEncrypted = imageEnumeration.IsEncrypted;

            // An encrypted image with no password is refused up front, before any target planning
            // or locking.
            if (isEncrypted && string.IsNullOrEmpty(request.Password))
            {
                throw new InvalidOperationException(
                    "This image is encrypted but no password was provided. " +
                    "Supply the image password to restore it.");
            }

            // The request flag is only recorded as a warning in the job log; no verification step
            // runs here.
            if (request.VerifyBeforeRestore)
            {
                AppendLog(jobId, JobLogLevel.Warning,
                    "Verify-before-restore was requested but is not yet performed by " +
                    "the background service; proceeding without pre-restore verification.");
            }

            // 5. The disk storing the image must be known — a target could be that very disk.
            HostingDisks hostingDisks = PathHostingDisks.ForPath(imagePath);
            // An unknown hosting disk stops the restore, because a target could then be the disk
            // the image is being read from.
            if (hostingDisks.IsUnknown)
            {
                throw new InvalidOperationException(
                    $"Could not determine which disk stores the image '{imagePath}' ({hostingDisks.UnknownReason}). " +
                    "The restore was refused because the target could be that very disk. Copy the image to " +
                    "another disk or a network share and restore from there.");
            }

            // ---- Pre-interlock validation pass ----
            IReadOnlyList<TargetPartitionDescriptor> preTargets = _enumerator.EnumerateTargets(hostingDisks);
            // This planning pass validates the mappings before the lock is taken. Its result is
            // discarded, and the plan is rebuilt from a fresh target enumeration once the lock is
            // held.
            _ = RestoreLinkagePlanner.Plan(imageEnumeration.Partitions, preTargets, request.Mappings);

            // ---- Serialised write pass ----
            using MachineImagingInterlock? interlock = MachineImagingInterlock.TryAcquire(InterlockTimeout);
            // Null means another operation held the lock for the whole timeout. The using releases
            // a held lock on every exit path out of the try block.
            if (interlock is null)
            {
                throw new InvalidOperationException(
                    "Another imaging operation is already in progress on this machine.");
            }

            // Targets are re-enumerated under the lock with the same hosting-disk exclusion; only
            // this list is used for the written plan.
            IReadOnlyList<TargetPartitionDescriptor> targets = _enumerator.EnumerateTargets(hostingDisks);

            // 6. Resolve the requested image→target mappings into concrete pairs.
            IReadOnlyList<ResolvedRestorePair> plan = RestoreLinkagePlanner.Plan(
                imageEnumeration.Partitions, targets, request.Mappings);

            // 7. Audit the plan — a restore OVERWRITES system partitions (Section 16.9).
            AuditPlan(jobId, imagePath, plan);

            TargetSourceLinkageList linkages = RestoreLinkageBuilder.Build(plan);

            _logger.LogWarning(
                "Starting RESTORE job {JobId}: writing image '{Image}' onto {Count} target(s).",
                jobId, imagePath, plan.Count);

            ThrottledProgressSink progressSink = new(jobId, _jobManager, ProgressThrottle);

            EalCallbackRouter router = new(new RealEalEngine(_ealHost.Engine), new RealEalCallbackRegistrar());

            EalRestoreRequest restoreRequest = new()
            {
                Linkages = linkages,
                ImagePath = imagePath,
                Password = isEncrypted ? ToSecureString(request.Password!) : null,
                VerifyAfterRestore = false,
            };

            // The inner finally disposes the SecureString whether the engine run succeeds, fails
            // or is cancelled.
            try
            {
                router.RunRestore(restoreRequest, progressSink, cancellationToken);
            }
            finally
            {
                restoreRequest.Password?.Dispose();
            }

            _logger.LogInformation("Restore job {JobId} finished writing.", jobId);
        }
        finally
        {
            // Keep the opened image alive until the write completes.
            GC.KeepAlive(imageEnumeration.Image);
        }
    }

    /// <summary>
    /// Converts a password into a read-only <see cref="SecureString"/> for the engine call.
    /// </summary>
    internal static SecureString ToSecureString(string value)
    {
        SecureString secure = new();
        foreach (char c in value)
        {
            secure.AppendChar(c);
        }

        // MakeReadOnly prevents any later change to the string before it is handed to the engine.
        secure.MakeReadOnly();
        return secure;
    }

    /// <summary>
    /// Record the resolved restore plan and its source image in the job's audit history
    /// (Section 16.9): a restore overwrites live partitions, so what is about to be
    /// destroyed is appended — append-only — before the engine acts on it.
    /// </summary>
    private void AuditPlan(string jobId, string imagePath, IReadOnlyList<ResolvedRestorePair> plan)
    {
        List<string> friendly = new(plan.Count);
        foreach (ResolvedRestorePair pair in plan)
        {
            friendly.Add(
                $"{pair.Kind}: image[disk {pair.Image.DiskIndex}, offset {pair.Image.Offset}, size {pair.Image.Size}] " +
                $"→ target[guid {pair.Target.Guid}, offset {pair.Target.Offset}, size {pair.Target.Size}]");
        }

        // Each pair is shown as one segment of the details, separated by " | ". An empty plan
        // still logs a line with a count of 0.
        AppendLog(
            jobId,
            JobLogLevel.Warning,
            $"RESTORE will OVERWRITE {plan.Count} target(s) from image '{imagePath}':",
            string.Join(" | ", friendly));
    }

    private void AppendLog(string jobId, JobLogLevel level, string message, string? details = null)
    {
        // Blocks until the entry is stored, so log order matches execution order; a failed append
        // throws and aborts the job.
        _logStore.AppendAsync(
            jobId,
            new JobLogEntryDto
            {
                TimestampUtc = DateTime.UtcNow,
                Level = level,
                Message = message,
                Details = details,
            }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Bridges per-file EAL progress into the owning job's reported progress, throttled so
    /// the job store is not hammered during a long bulk write.
    /// </summary>
    /// <remarks>
    /// The same implementation as the clone executor's private <c>ThrottledProgressSink</c>.
    /// </remarks>
    internal sealed class ThrottledProgressSink : MelsaRa.DiskImage.EngineAdapter.IEngineProgressSink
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

        public void Report(MelsaRa.DiskImage.EngineAdapter.EalProgress progress)
        {
            DateTime now = DateTime.UtcNow;

            // Always emit the terminal (100%) update; otherwise apply the throttle.
            if (progress.PercentComplete < 100.0 && now - _lastReport < _throttle)
            {
                // A report at 100 % or more bypasses the throttle, so completion is always
                // recorded.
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
