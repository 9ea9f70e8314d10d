using System.Security;
using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Naming;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Service.Hosting;
using MelsaRa.DiskImage.Service.Security;
using MelsaRa.DiskImage.Service.Settings;
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEAL;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// The real backup executor: resolves paths and requests into EAL handles, wires the engine
/// callback router (progress + non-fatal errors), runs the backup synchronously on a thread-pool
/// thread, translates progress (throttled) into job updates, persists engine diagnostic traces
/// and validates the request first.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RealBackupExecutor : IBackupExecutor
{
    /// <summary>Patience when another machine-wide imaging operation holds the interlock.</summary>
    private static readonly TimeSpan InterlockTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Progress events are high-frequency from the engine; minimum spacing of persisted snapshots.
    /// </summary>
    private static readonly TimeSpan ProgressThrottle = TimeSpan.FromMilliseconds(500);

    private readonly EalHost _ealHost;
    private readonly ServiceStorageResolver _resolver;
    private readonly IJobManager _jobManager;
    private readonly IJobLogStore _logStore;
    private readonly SecurityValidator _securityValidator;
    private readonly ServiceCredentialManager _credentialManager;
    private readonly MelsaRa.DiskImage.Contracts.Engine.IEngineSettingsProvider _settings;
    private readonly IScheduleStore _scheduleStore;
    private readonly Microsoft.Extensions.Logging.ILogger<RealBackupExecutor> _logger;

    public RealBackupExecutor(
        EalHost ealHost,
        ServiceStorageResolver resolver,
        IJobManager jobManager,
        IJobLogStore logStore,
        SecurityValidator securityValidator,
        ServiceCredentialManager credentialManager,
        MelsaRa.DiskImage.Contracts.Engine.IEngineSettingsProvider settings,
        IScheduleStore scheduleStore,
        Microsoft.Extensions.Logging.ILogger<RealBackupExecutor> logger)
    { _scheduleStore = scheduleStore; 
        _ealHost = ealHost; _resolver = resolver; _jobManager = jobManager; _logStore = logStore;
        _securityValidator = securityValidator;
        _credentialManager = credentialManager;
        _settings = settings;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<BackupExecutionOutcome> ExecuteAsync(
        string jobId, StartBackupRequestDto request, CancellationToken cancellationToken)
        => Task.Run(() => Execute(jobId, request, cancellationToken), CancellationToken.None);

    private BackupExecutionOutcome Execute(string jobId, StartBackupRequestDto request, CancellationToken cancellationToken)
    {
        // Checked before anything touches the network or the job log, so a run with no engine
        // leaves no connection and no log entries behind.
        if (!_ealHost.IsReady)
            throw new InvalidOperationException("The imaging engine is not available.");

        string? destination = _securityValidator.ValidateDestinationPath(
            request.DestinationPath, out SecurityValidator.DestinationKind destinationKind);
        if (destination is null)
        {
            throw new InvalidOperationException(
                $"The backup destination '{request.DestinationPath}' is not valid for the background service. " +
                "Use a local path or a UNC path (\\\\server\\share); mapped network drives are not available to the service.");
        }

        // Only a UNC destination is connected with stored credentials. A local path needs no
        // connection, and a mapped drive was already refused by the validator.
        if (destinationKind == SecurityValidator.DestinationKind.Unc)
            ConnectToNetworkDestination(jobId, destination, cancellationToken);

        // Has to come after the connection, because deciding the base reads the destination
        // folder, which for a UNC destination can only be seen once the share is connected.
        DecideBaseAfterConnecting(jobId, request);

        // At the start of the run, note down the selected disks that were left out.
        if (!request.IsFileBackup)
        {
            // A null list is treated as empty, and blank entries are skipped rather than written
            // as empty log lines.
            foreach (string message in (IEnumerable<string>?)request.SourceDisksLeftOut ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(message))
                    _logStore.AppendAsync(jobId, new JobLogEntryDto { TimestampUtc = DateTime.UtcNow, Level = JobLogLevel.Information, Message = message }).GetAwaiter().GetResult();
            }
        }

        // Every image format other than Omg is written as a virtual disk by a separate path.
        // File backups always stay on the engine path, whatever their image format.
        if (!request.IsFileBackup && request.ImageFormat != BackupImageFormat.Omg)
            return ExecuteVirtualDiskBackup(jobId, request, destination, destinationKind, cancellationToken);

        // A change backup whose base does not hold every source this run names runs as a full
        // backup of those sources instead; the check needs the sources this run reaches.
        bool incremental = request.Incremental && !string.IsNullOrWhiteSpace(request.BaseImagePath);
        // Non-null only when the base lacks a source. It then carries the sources this run has
        // already resolved, and the run turns into a full backup of them. Null means keep the
        // change backup, which includes the cases where the check could not be made.
        ServiceStorageResolver.ResolvedSelection? baseCovered = null;
        if (incremental && !request.IsFileBackup && !string.IsNullOrEmpty(request.DefinitionId)
            && request.SourceVolumes is { Count: > 0 })
        {
            baseCovered = CheckBaseHoldsSources(jobId, request);
        }
        // Turning the run into a full backup here also matters for a file backup, which then gets
        // its file backup set built below, and for the empty-selection choice further down.
        if (baseCovered is not null) incremental = false;

        bool sourcesSkipped = false;
        // A change file backup builds no set of its own, and its sources are taken from the base.
        // sourcesSkipped then stays false.
        BackupSet? fileBackupSet = request.IsFileBackup && !incremental
            ? BuildFileBackupSet(jobId, request, cancellationToken, out sourcesSkipped)
            : null;

        // Resolution happens at most once. The selection the coverage check produced is reused,
        // and a change backup or a file backup passes empty lists because the engine takes its
        // sources from the base image or from the file backup set.
        ServiceStorageResolver.ResolvedSelection resolved = baseCovered
            ?? (incremental || request.IsFileBackup
                ? new ServiceStorageResolver.ResolvedSelection(new DriveList(), new VolumeList(), new RegionList(), Array.Empty<string>(), null, null)
                : _resolver.Resolve(request.SourceVolumes));

        // Only a full image backup fails on sources it cannot find. A change backup never resolved
        // any, so Unresolved is empty for it.
        if (!incremental && !request.IsFileBackup && resolved.Unresolved.Count > 0)
        {
            throw new InvalidOperationException(
                $"Could not resolve source volume(s): {string.Join(", ", resolved.Unresolved)}");
        }

        if (!request.IsFileBackup)
            LogSources(jobId, request, resolved, incremental);

        bool encrypt = !string.IsNullOrEmpty(request.Password);
        SecureString? password = encrypt ? ToSecureString(request.Password!) : null;

        // Builds the engine request for the given sources.
        EalBackupRequest BackupRequest(ServiceStorageResolver.ResolvedSelection sources, bool incremental) =>
            new()
            {
                Drives = sources.Drives,
                Volumes = sources.Volumes,
                Regions = sources.Regions,
                IsFileBackup = request.IsFileBackup,
                FileBackupSet = fileBackupSet,
                ExcludedPaths = request.ExcludedPaths,
                DestinationPath = destination,
                Compression = request.CompressionMethod is { } method
                    ? MapCompression(method)
                    : MapCompression(request.CompressionLevel),
                ImageType = MapImageType(request.ImageType),
                // The engine backup format is fixed to its own image format; only the virtual disk paths write .vhd/.vhdx.
                ImageFormat = DiskImageEAL.ImageFormat.OODiskImage,
                Encryption = encrypt ? DiskImageEAL.EncryptionTypes.AES_CFB_Encryption256Bit : DiskImageEAL.EncryptionTypes.NonEncryption,
                Comment = request.Description,
                Password = password,
                Incremental = incremental,
                BaseImagePath = incremental ? request.BaseImagePath : null,
                VerifyAfterBackup = request.VerifyAfterBackup
            };
        // The request is built before the interlock is taken, so a failure to build it never holds
        // up another imaging operation on the machine.
        EalBackupRequest ealRequest = BackupRequest(resolved, incremental);

        using MachineImagingInterlock? interlock = MachineImagingInterlock.TryAcquire(InterlockTimeout);
        // The password is disposed here because the try/finally that normally disposes it has not
        // been entered yet.
        if (interlock is null)
        {
            password?.Dispose();
            throw new InvalidOperationException("Another imaging operation is already in progress on this machine.");
        }

        _logger.LogInformation(
            "Starting {Kind} job {JobId} to {Destination} (encrypted: {Encrypted})",
            request.IsFileBackup ? "file backup" : "image backup",
            jobId,
            request.DestinationPath,
            encrypt);

        // Progress snapshots are throttled before they are persisted.
        var sink = new ThrottledProgressSink(jobId, _jobManager, ProgressThrottle);
        // Null when tracing is turned off. The router then gets no trace sink.
        using var traceWriter = EalTraceWriter.CreateIfEnabled(_settings, jobId, _logger);
        Action<string>? traceSink = traceWriter is null ? null : traceWriter.Write;
        var router = new EalCallbackRouter(new RealEalEngine(_ealHost.Engine), new RealEalCallbackRegistrar(), traceSink)
        {
            // A run counts as successful only when the engine confirms the backup was written.
            ConfirmBackupWritten = true
        };
        // A backup to a local drive leaves a marker while the image is being written; a network
        // destination gets none here.
        string? markerPath = MarkImagingInProgress(jobId, destination, destinationKind);

        // Everything from the marker onwards is inside this try, so the marker is removed and the
        // engine phases are logged even when the run fails or is cancelled.
        try
        {
            // Set by the router callback only when it fires. The job's current setting, which may
            // have changed while the run was going, wins over the value in the request.
            bool verified = false;
            // The second callback lets the router remove the marker as soon as the image is
            // written. The finally block removes it again in case that never happened.
            void RunImaging(EalBackupRequest vm) => router.RunBackup(vm, sink, cancellationToken,
                () => verified = _jobManager.GetVerifyAfterBackup(jobId) ?? request.VerifyAfterBackup,
                markerPath is null ? null : () => InterruptedImageMarker.Remove(markerPath, _logger));

            try
            {
                RunImaging(ealRequest);
            }
            catch (EalRunException mismatch) when (incremental && !request.IsFileBackup
                && !cancellationToken.IsCancellationRequested && IsBaseNotMatchingThisComputer(mismatch))
            {
                // The base no longer matches this computer's disks: the job falls back to a full
                // backup of the sources it names, when all of them can be found.
                ServiceStorageResolver.ResolvedSelection? recovered = ResolveSourcesAfterBaseMismatch(
                    jobId, request, mismatch.Message);
                // When no full backup can be built, the engine's original error is what the job
                // reports.
                if (recovered is null) throw;

                LogSources(jobId, request, recovered, incremental: false);
                EalBackupRequest fullRequest = BackupRequest(recovered, incremental: false);
                RunImaging(fullRequest);
            }

            if (verified)
            {
                AppendLog(jobId, JobLogLevel.Information,
                    "Validation passed: the backup was read back completely and is intact.",
                    destination);
            }
        }
        finally
        {
            // The password is disposed after both attempts. The fallback full backup reuses the
            // same SecureString, so disposing it any earlier would break that attempt.
            password?.Dispose();
            if (markerPath is not null)
                InterruptedImageMarker.Remove(markerPath, _logger);

            // Persist the phases the engine reported, so a run stays traceable after it ends.
            _logStore.AppendAsync(jobId, new JobLogEntryDto
            {
                TimestampUtc = DateTime.UtcNow,
                Level = JobLogLevel.Information,
                Message = request.IsFileBackup ? "Engine file-backup phases:" : "Engine imaging phases (reveals used-sectors vs forensic):",
                Details = sink.DescribePhases()
            }).GetAwaiter().GetResult();

        }

        _logger.LogInformation(
            "Backup job {JobId} finished {Kind}.",
            jobId,
            request.IsFileBackup ? "the file backup" : "imaging");
        // Skipped sources can only come from BuildFileBackupSet, so an image backup always ends as
        // Completed.
        return sourcesSkipped ? BackupExecutionOutcome.CompletedWithWarningsUnlessCancelled : BackupExecutionOutcome.Completed;
    }

    /// <summary>Writes what a run resolved and is about to image into the job's log.</summary>
    private void LogSources(string jobId, StartBackupRequestDto request,
        ServiceStorageResolver.ResolvedSelection resolved, bool incremental)
    {
        // A change backup lists the base it builds on rather than counts, because its resolved
        // lists are empty. The details fall back to the requested paths when nothing was resolved.
        AppendLog(jobId, JobLogLevel.Information,
            incremental
                ? "Change backup: the sources are those of the version it builds on, " + request.BaseImagePath + "."
                : $"Resolved sources for imaging: {resolved.Drives.GetCount()} whole disk(s), {resolved.Volumes.GetCount()} volume(s) [used sectors], {resolved.Regions.GetCount()} region(s) [raw/forensic].",
            resolved.ResolvedSources?.Count > 0
                ? string.Join(" | ", resolved.ResolvedSources)
                : string.Join(" | ", (IEnumerable<string>?)request.SourceVolumes ?? Array.Empty<string>()));
    }

    /// <summary>Whether the engine refused the base because it no longer matches this computer's disks.</summary>
    internal static bool IsBaseNotMatchingThisComputer(EalRunException exception)
        => EngineErrorCode.TryParseLeading(exception.Message, out EngineErrorCode code)
           && code.IsBaseNotMatchingThisComputer;

    /// <summary>
    /// Resolves the sources of a full backup that replaces a change backup whose base no longer
    /// matches this computer; <c>null</c> when the request names none or not all can be found.
    /// </summary>
    private ServiceStorageResolver.ResolvedSelection? ResolveSourcesAfterBaseMismatch(
        string jobId, StartBackupRequestDto request, string engineError)
    {
        // A null list and an empty list are both treated as "names no sources".
        if (request.SourceVolumes is not { Count: > 0 })
        {
            AppendLog(jobId, JobLogLevel.Warning,
                "The version this change backup builds on no longer matches the disks of this computer, and the backup names no sources for a full backup instead.",
                "base: " + request.BaseImagePath + " || engine: " + engineError);
            return null;
        }

        ServiceStorageResolver.ResolvedSelection resolved = _resolver.Resolve(request.SourceVolumes);
        // A partial selection is never run as a full backup. It would silently drop the sources it
        // could not find.
        if (resolved.Unresolved.Count > 0)
        {
            AppendLog(jobId, JobLogLevel.Warning,
                "The version this change backup builds on no longer matches the disks of this computer, and not every source of the backup was found for a full backup instead.",
                $"base: {request.BaseImagePath} || not found: {string.Join(" | ", resolved.Unresolved)} || engine: {engineError}");
            return null;
        }

        _logger.LogWarning("Backup job {JobId}: base {Base} no longer matches this computer ({EngineError}); running a full backup.",
            jobId, request.BaseImagePath, engineError);
        AppendLog(jobId, JobLogLevel.Warning,
            JobOrchestrator.DescribeFullBackupReason(FullBackupReason.BaseNotMatchingThisComputer),
            "base: " + request.BaseImagePath + " || engine: " + engineError);
        // The reason is recorded on the job only once a full backup is certain to run.
        _jobManager.SetFullBackupReason(jobId, FullBackupReason.BaseNotMatchingThisComputer);
        return resolved;
    }

    /// <summary>
    /// Checks whether the base of a change backup holds every source this run names. Returns the
    /// resolved sources when it does not (the run then becomes a full backup), else <c>null</c>.
    /// </summary>
    private ServiceStorageResolver.ResolvedSelection? CheckBaseHoldsSources(string jobId, StartBackupRequestDto request)
    {
        // Callers guarantee this is not blank, because a change backup requires a BaseImagePath.
        string baseImagePath = request.BaseImagePath!;
        // The check is made only when the destination and the base's chain root qualify. Otherwise
        // the change backup goes ahead unchecked.
        if (!BaseSourceCoverage.AppliesTo(request.DestinationPath, BaseSourceCoverage.ChainRootFileName(baseImagePath, null)))
            return null;

        ServiceStorageResolver.ResolvedSelection resolved = _resolver.Resolve(request.SourceVolumes);
        // When the check cannot be made, the run stays a change backup. The unresolved sources are
        // only noted here; they are not a reason to fail.
        if (resolved.Unresolved.Count > 0)
        {
            AppendLog(jobId, JobLogLevel.Information,
                "Could not check whether the version this change backup builds on holds all sources: not every source could be found.",
                string.Join(" | ", resolved.Unresolved));
            return null;
        }

        BaseSourceCoverage.Result coverage = BaseSourceCoverage.Decide(resolved.Sources, BaseSourceCoverage.ReadImageDisks(baseImagePath));
        switch (coverage.Verdict)
        {
            // A base whose contents cannot be read does not force a full backup. It is logged and
            // the change backup continues.
            case BaseSourceCoverage.Verdict.Unknown:
                AppendLog(jobId, JobLogLevel.Information,
                    "Could not check whether the version this change backup builds on holds all sources: its contents could not be read.",
                    baseImagePath);
                return null;

            case BaseSourceCoverage.Verdict.Missing:
                _logger.LogWarning("Backup job {JobId}: base {Base} does not hold {Missing}; running a full backup.",
                    jobId, baseImagePath, string.Join(", ", coverage.Missing));
                AppendLog(jobId, JobLogLevel.Warning,
                    JobOrchestrator.DescribeFullBackupReason(FullBackupReason.BaseMissingSources),
                    "base: " + baseImagePath + " || not in it: " + string.Join(" | ", coverage.Missing));
                _jobManager.SetFullBackupReason(jobId, FullBackupReason.BaseMissingSources);
                return resolved;

            // Every other verdict counts as covered, so the run stays a change backup.
            default:
                return null;
        }
    }

    private void ConnectToNetworkDestination(string jobId, string destination, CancellationToken cancellationToken)
    {
        // Retries within the default budget while the share is unreachable, for example while a
        // NAS is waking up. Each retry is logged both to the service log and to the job log.
        int error = NetworkDestinationWait.Connect(
            () => _credentialManager.TryConnectWithStoredCredentials(destination),
            NetworkDestinationWait.DefaultBudget,
            cancellationToken,
            (attempt, error, delay) =>
            {
                _logger.LogInformation(
                    "Backup job {JobId}: network destination not reachable yet ({Reason}), retrying in {Delay}s",
                    jobId, NetworkDestinationWait.Describe(error), (int)delay.TotalSeconds);
                _logStore.AppendAsync(jobId, new JobLogEntryDto
                {
                    TimestampUtc = DateTime.UtcNow,
                    Level = JobLogLevel.Information,
                    Message = $"Waiting for the network destination (attempt {attempt}): " +
                              $"{NetworkDestinationWait.Describe(error)}. " +
                              $"Trying again in {(int)delay.TotalSeconds} s.",
                    Details = destination
                }).GetAwaiter().GetResult();
            });
        // Zero means connected.
        if (error == 0)
            return;

        // Errors that waiting cannot cure, such as refused credentials, are reported differently
        // from a timeout of the wait budget.
        if (!NetworkDestinationWait.IsWorthWaitingFor(error))
        {
            throw new InvalidOperationException(
                $"Could not connect to the network destination '{destination}': {NetworkDestinationWait.Describe(error)}. " +
                "Verify the share credentials are stored and correct.");
        }

        throw new InvalidOperationException(
            $"The network destination '{destination}' could not be reached within " +
            $"{(int)NetworkDestinationWait.DefaultBudget.TotalMinutes} minutes: {NetworkDestinationWait.Describe(error)}. " +
            "Check that the NAS is switched on and wakes up on network access, and that this computer is " +
            "connected to the network.");
    }

    /// <summary>
    /// Lets a backup whose base is decided in its folder decide it only now the network
    /// destination is connected, and records a full backup's reason with the job.
    /// </summary>
    private void DecideBaseAfterConnecting(string jobId, StartBackupRequestDto request)
    {
        // Only requests that defer their base decision until after connecting are decided here.
        // All others keep the base they came with.
        if (!ScheduledBackupRequestFactory.IsDecidedAfterConnecting(request))
            return;

        BackupDefinitionDto? definition = string.IsNullOrEmpty(request.DefinitionId)
            ? null
            : _scheduleStore.GetAsync(request.DefinitionId!).GetAwaiter().GetResult();
        DateTime? createdAtUtc = definition is null
            ? null
            : _jobManager.GetJobAsync(jobId).GetAwaiter().GetResult()?.CreatedAtUtc;
        // A definition that cannot be found means no earlier failed run files are looked up, and
        // the decision below is skipped. Any FullBackupReason already on the request is still
        // recorded.
        IReadOnlyCollection<string> failedRunFiles = definition is null
            ? Array.Empty<string>()
            : ScheduledBackupRequestFactory.FailedRunFileNames(_jobManager.GetJobsAsync().GetAwaiter().GetResult());

        // DecideAgainAfterConnecting can change the request in place, including Incremental,
        // BaseImagePath and FullBackupReason, which is why those are read only after this call.
        if (definition is not null
            && ScheduledBackupRequestFactory.DecideAgainAfterConnecting(
                request, definition, createdAtUtc ?? DateTime.UtcNow, failedRunFiles, _logger))
        {
            if (request.Incremental)
            {
                _logger.LogInformation(
                    "Backup job {JobId}: with the network destination connected, the run builds on {Base}",
                    jobId, request.BaseImagePath);
            }
        }

        // A reason the request already carried is recorded too, even when it was not decided again
        // here.
        if (request.FullBackupReason is { } decided)
        {
            _jobManager.SetFullBackupReason(jobId, decided);
            string? note = JobOrchestrator.DescribeFullBackupReason(decided);
            if (note is not null)
                AppendLog(jobId, JobLogLevel.Information, note, ScheduledBackupPath.GetFolder(request.DestinationPath));
        }
    }

    /// <summary>
    /// Sources of a file backup, resolved by the service: paths come straight from the request
    /// (validated), are expanded to a backup criteria each, and the set records what had to be
    /// left out so the outcome can say so instead of completing quietly.
    /// </summary>
    internal sealed record FileBackupSources(
        List<string> Criteria,
        List<string> Skipped,
        bool ShareFailures);

    /// <summary>
    /// Resolves the requested sources of a file backup into the engine's backup criteria —
    /// pure of the machine it runs on, so the cases worth breaking are testable. A network
    /// selection connects its share first; what is not there, or whose share would not connect,
    /// is recorded and left out instead of failing the run — the outcome then reports it.
    /// </summary>
    internal static FileBackupSources ResolveFileBackupSources(
        IEnumerable<string> sourcePaths,
        Func<string, bool> isSafePath,
        Func<string, int> connectShare,
        Func<string, bool> directoryExists,
        Func<string, bool> fileExists)
    {
        // Sources end up either in criteria or in skipped. Blank entries are the only ones dropped
        // without being recorded.
        var criteria = new List<string>();
        var skipped = new List<string>();
        // Keyed by the canonical share root and compared without regard to case, so two spellings
        // of one share connect only once and share the same outcome, including a failure.
        var connected = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        bool shareFailures = false;
        foreach (string raw in sourcePaths)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            // Relative paths are refused, because the service's working directory has no
            // connection to the user's selection.
            if (!Path.IsPathRooted(raw) || !isSafePath(raw))
            {
                skipped.Add(raw + " (not a valid absolute path for the service)");
                continue;
            }

            // A source on a network share is connected with the credentials stored for it,
            // once per share.
            string? share = UncShareRoot.Of(raw);
            if (share is not null)
            {
                string canonicalShare = UncShareRoot.Canonical(share);
                if (!connected.TryGetValue(canonicalShare, out int error))
                {
                    // The share is connected in the form it was written, while its result is
                    // cached under the canonical form.
                    error = connectShare(share);
                    connected[canonicalShare] = error;
                }
                if (error != 0)
                {
                    skipped.Add($"{raw} (network share {share} could not be connected: {NetworkDestinationWait.Describe(error)})");
                    shareFailures = true;
                    continue;
                }
            }

            // A directory becomes a wildcard criterion, for example C:\Data becomes C:\Data\*, so
            // that its contents are backed up. A plain file is added as it is.
            if (directoryExists(raw))
                criteria.Add(Path.Combine(raw, "*"));
            else if (fileExists(raw))
                criteria.Add(raw);
            else
                skipped.Add(raw + " (not found)");
        }
        return new FileBackupSources(criteria, skipped, shareFailures);
    }

    /// <summary>
    /// Builds the Backup Set of a file backup: one service-validated criteria per selected
    /// file/folder and one exclusion per entry the user removed. Selected sources the service
    /// cannot reach are left out and recorded — <paramref name="sourcesSkipped"/> tells the
    /// outcome to say so instead of completing quietly; the run fails only when nothing at all
    /// can be backed up.
    /// </summary>
    private BackupSet BuildFileBackupSet(
        string jobId, StartBackupRequestDto request, CancellationToken cancellationToken, out bool sourcesSkipped)
    {
        var backupSet = BackupSet.CreateBackupSet("BackupSet");
        FileBackupSources resolved = ResolveFileBackupSources(
            request.SourceFilePaths,
            path => _securityValidator.ValidatePath(path) is not null,
            shareRoot => ConnectToSourceShare(jobId, shareRoot, cancellationToken),
            Directory.Exists,
            File.Exists);
        List<string> criteria = resolved.Criteria;
        List<string> skipped = resolved.Skipped;
        // Any source left out makes the run report CompletedWithWarningsUnlessCancelled rather than
        // Completed.
        sourcesSkipped = skipped.Count > 0;

        foreach (string path in criteria)
            backupSet.AddBackupSetCriteria(path);
        foreach (string excluded in request.ExcludedPaths)
        {
            if (!string.IsNullOrWhiteSpace(excluded))
                backupSet.AddExcludedObject(excluded);
        }

        // The log is written before the empty check below, so a run that fails still records what
        // it skipped.
        _logStore.AppendAsync(jobId, new JobLogEntryDto
        {
            TimestampUtc = DateTime.UtcNow,
            Level = skipped.Count == 0 ? JobLogLevel.Information : JobLogLevel.Warning,
            Message = $"Resolved sources for file backup: {criteria.Count} of {request.SourceFilePaths.Count} " +
                      $"selection(s), {request.ExcludedPaths.Count} exclusion(s).",
            Details = skipped.Count == 0
                ? string.Join(" | ", criteria)
                : "included: " + string.Join(" | ", criteria) + " || skipped: " + string.Join(" | ", skipped)
        }).GetAwaiter().GetResult();

        // The run fails only when nothing is left to back up. The hint in the error depends on
        // whether a share failure caused it.
        if (criteria.Count == 0)
        {
            throw new InvalidOperationException(
                "None of the selected files or folders could be found by the background service" +
                (skipped.Count > 0 ? " (" + string.Join("; ", skipped) + ")" : string.Empty) +
                (resolved.ShareFailures
                    ? ". Check that the network share is reachable and that its credentials are stored and correct."
                    : ". Mapped network drives are not available to the service — select a local path or a UNC path (\\\\server\\share)."));
        }
        return backupSet;
    }

    /// <summary>
    /// Imaging to a VHD/VHDX (a single virtual disk holding one whole physical disk), through
    /// the Windows VirtDisk API — the ported engine has no image writer for virtual disks.
    /// </summary>
    private BackupExecutionOutcome ExecuteVirtualDiskBackup(
        string jobId,
        StartBackupRequestDto request,
        string destination,
        SecurityValidator.DestinationKind destinationKind,
        CancellationToken cancellationToken)
    {
        ServiceStorageResolver.ResolvedSelection resolved = _resolver.Resolve(request.SourceVolumes);
        if (resolved.Unresolved.Count > 0)
        {
            throw new InvalidOperationException(
                $"Could not resolve source volume(s): {string.Join(", ", resolved.Unresolved)}");
        }
        // A virtual disk holds exactly one whole disk. Single volumes, regions and multiple disks
        // are refused before any file is created.
        if (resolved.Drives.GetCount() != 1 || resolved.Volumes.GetCount() != 0 || resolved.Regions.GetCount() != 0)
        {
            throw new InvalidOperationException(
                "A VHD/VHDX backup holds exactly one whole disk, but this backup selects " +
                $"{resolved.Drives.GetCount()} whole disk(s), {resolved.Volumes.GetCount()} partition(s) and " +
                $"{resolved.Regions.GetCount()} region(s). Select one whole disk, or use the O&O image format.");
        }

        string drive = resolved.Drives.Get(0).GetDriveDeviceName() ?? string.Empty;
        // An empty device name is passed on, resolves to nothing, and then fails the physical
        // drive number check below.
        string sourcePhysicalPath = MelsaRa.DiskImage.Shared.Logic.VirtualDisk.DriveLayoutOps.ResolvePhysicalDrivePath(drive)
                                    ?? string.Empty;
        if (MelsaRa.DiskImage.Shared.Logic.VirtualDisk.DriveLayoutOps.ParsePhysicalDriveNumber(sourcePhysicalPath) < 0)
            throw new InvalidOperationException($"The selected disk has no physical device path ('{drive}').");

        var format = request.ImageFormat == BackupImageFormat.Vhd
            ? MelsaRa.DiskImage.Shared.Logic.VirtualDisk.VirtualDiskFormat.VHD
            : MelsaRa.DiskImage.Shared.Logic.VirtualDisk.VirtualDiskFormat.VHDX;

        // The password is ignored, not refused. The backup goes ahead unencrypted, with a warning
        // in the log.
        if (!string.IsNullOrEmpty(request.Password))
        {
            AppendLog(jobId, JobLogLevel.Warning,
                "VHD/VHDX cannot be encrypted; this backup is written unencrypted.", destination);
        }
        // A base image is ignored for the same reason: this path always writes the whole disk.
        if (request.Incremental)
        {
            AppendLog(jobId, JobLogLevel.Information,
                "VHD/VHDX backups are always full backups; the base image is not used.",
                request.BaseImagePath);
        }

        using MachineImagingInterlock? interlock = MachineImagingInterlock.TryAcquire(InterlockTimeout);
        // There is no password to dispose on this path, so throwing straight away leaves nothing
        // behind.
        if (interlock is null)
            throw new InvalidOperationException("Another imaging operation is already in progress on this machine.");

        string? directory = Path.GetDirectoryName(destination);
        // GetDirectoryName returns null or empty for a root path, so CreateDirectory is skipped
        // then.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // A best-effort size for the progress denominator (0 when the layout cannot be read —
        // progress then shows what was written, without a percentage).
        ulong totalBytes = MelsaRa.DiskImage.Shared.Logic.VirtualDisk.PhysicalDiskGeometryReader.Query(sourcePhysicalPath).Length;
        AppendLog(jobId, JobLogLevel.Information,
            $"Imaging whole disk {sourcePhysicalPath} ({totalBytes} bytes) to {format} through the Windows VirtDisk API.",
            destination);
        _logger.LogInformation("Starting VHD/VHDX job {JobId}: {Source} -> {Destination} ({Format})",
            jobId, sourcePhysicalPath, destination, format);

        // Used-sectors refers to what is on the disk to the byte; a forensic image copies the
        // whole capacity by definition and says so in its progress.
        bool usedSectorsOnly = request.ImageType == BackupImageType.UsedSectors;
        var sink = new ThrottledProgressSink(jobId, _jobManager, ProgressThrottle);
        ulong copiedBytes = 0;
        // Bytes copied are captured separately because the imaging percentage callback does not
        // carry them. Each imaging report shows the most recent count.
        var copied = new InlineProgress<ulong>(bytes => copiedBytes = bytes);
        var imaging = new InlineProgress<(int percent, bool? fromCache)>(state =>
            sink.Report(new EalProgress
            {
                PercentComplete = state.percent,
                Phase = usedSectorsOnly ? "Imaging used sectors" : "Imaging (forensic)",
                BytesProcessed = (long)copiedBytes,
                CurrentItem = sourcePhysicalPath
            }));
        var validating = new InlineProgress<int>(percent =>
            sink.Report(new EalProgress { PercentComplete = percent, Phase = "Validating" }));

        // While the destination is written the file holds only part of the disk (local
        // destinations only).
        string? markerPath = MarkImagingInProgress(jobId, destination, destinationKind);
        // The marker is removed inside copy as soon as the file checks out as whole, and removed
        // again here if the copy failed or the run was cancelled.
        try
        {
            return CopyThenValidate(
                () =>
                {
                    MelsaRa.DiskImage.Shared.Logic.VirtualDisk.VirtualDiskCreator.CreateFromPhysicalDisk(sourcePhysicalPath, destination, format,
                        imaging, cancellationToken,
                        usedSectorsOnly: usedSectorsOnly, copiedBytes: copied);

                    // The written file must be whole before the copy counts as done.
                    WrittenBackupCheck.Result written = WrittenBackupCheck.Check(destination);
                    // A copy that returned without error but left an incomplete file fails the job
                    // instead of completing it.
                    if (!written.IsWritten)
                        throw new InvalidOperationException(written.Describe());

                    // The image is whole: the marker goes.
                    if (markerPath is not null)
                        InterruptedImageMarker.Remove(markerPath, _logger);
                },
                () => _jobManager.GetVerifyAfterBackup(jobId) ?? request.VerifyAfterBackup,
                () => MelsaRa.DiskImage.Shared.Logic.VirtualDisk.VirtualDiskValidator.Validate(destination, validating, cancellationToken),
                (level, message) => AppendLog(jobId, level, message, destination),
                cancellationToken);
        }
        finally
        {
            if (markerPath is not null)
                InterruptedImageMarker.Remove(markerPath, _logger);
        }
    }

    /// <summary>
    /// Writes the interrupted-imaging marker for a local destination and records it with the job.
    /// </summary>
    private string? MarkImagingInProgress(
        string jobId, string destination, SecurityValidator.DestinationKind destinationKind)
    {
        if (destinationKind != SecurityValidator.DestinationKind.Local)
            return null;
        string? marker = InterruptedImageMarker.TryWrite(destination, jobId, _logger);
        if (marker is not null)
            _jobManager.RecordInProgressMarker(jobId, marker);
        return marker;
    }

    /// <summary>
    /// Runs the copy and then validates the written disk. A cancel request that arrived while
    /// the copy ran cannot interrupt it (the engine's copy path has no cancellation source), so
    /// a finished copy is never thrown away: cancellation skips the validation instead — the
    /// disk is whole and says Completed, with the cancel request noted in the log.
    /// </summary>
    internal static BackupExecutionOutcome CopyThenValidate(
        Action copy,
        Func<bool> validateAfterCopy,
        Func<MelsaRa.DiskImage.Shared.Logic.VirtualDisk.VirtualDiskValidationResult> validate,
        Action<JobLogLevel, string> log,
        CancellationToken cancellationToken)
    {
        // copy takes no token it must honour, so a cancel request can only be acted on once the
        // copy has returned.
        copy();
        if (cancellationToken.IsCancellationRequested)
        {
            log(JobLogLevel.Information, "The cancel request came after the image had been written; the VHD/VHDX backup is complete.");
        }

        // The validate setting is read after the copy, so a change made to the job's setting while
        // the copy ran is honoured.
        if (!validateAfterCopy())
            return BackupExecutionOutcome.Completed;

        MelsaRa.DiskImage.Shared.Logic.VirtualDisk.VirtualDiskValidationResult validation;
        try
        {
            // Checked before validate is called, so a cancel that came during the copy skips
            // validation entirely and the result is still Completed.
            cancellationToken.ThrowIfCancellationRequested();
            validation = validate();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            log(JobLogLevel.Warning, "Validation cancelled: the VHD/VHDX backup is complete but was not validated.");
            return BackupExecutionOutcome.Completed;
        }

        // A disk that fails validation fails the job, even though the file is complete.
        if (!validation.IsValid)
            throw new InvalidOperationException($"The VHD/VHDX backup did not pass validation: {validation.FailureReason}");

        log(JobLogLevel.Information,
            $"Validation passed: {validation.PartitionCount} partition(s) readable (partition style {validation.PartitionStyle}).");
        return BackupExecutionOutcome.Completed;
    }

    private void AppendLog(string jobId, JobLogLevel level, string message, string? details)
        => _logStore.AppendAsync(jobId, new JobLogEntryDto
        {
            TimestampUtc = DateTime.UtcNow,
            Level = level,
            Message = message,
            Details = details
        }).GetAwaiter().GetResult();

    private int ConnectToSourceShare(string jobId, string shareRoot, CancellationToken cancellationToken)
    {
        int error = NetworkDestinationWait.Connect(
            () => _credentialManager.TryConnectWithStoredCredentials(shareRoot),
            NetworkDestinationWait.DefaultBudget,
            cancellationToken,
            (attempt, error, delay) =>
            {
                _logger.LogInformation(
                    "Backup job {JobId}: source share {Share} not reachable yet ({Reason}), retrying in {Delay}s",
                    jobId, shareRoot, NetworkDestinationWait.Describe(error), (int)delay.TotalSeconds);
                _logStore.AppendAsync(jobId, new JobLogEntryDto
                {
                    TimestampUtc = DateTime.UtcNow,
                    Level = JobLogLevel.Information,
                    Message = $"Waiting for the network share of the selected files (attempt {attempt}): " +
                              $"{NetworkDestinationWait.Describe(error)}. " +
                              $"Trying again in {(int)delay.TotalSeconds} s.",
                    Details = shareRoot
                }).GetAwaiter().GetResult();
            });
        if (error != 0)
        {
            _logger.LogWarning("Backup job {JobId}: source share {Share} could not be connected: {Reason}",
                jobId, shareRoot, NetworkDestinationWait.Describe(error));
        }

        return error;
    }

    private static DiskImageEAL.ImageTypes MapImageType(BackupImageType type) => type switch
    {
        BackupImageType.UsedSectors => DiskImageEAL.ImageTypes.UsedSectors,
        BackupImageType.DifferentialUsedSectors => DiskImageEAL.ImageTypes.UsedSectors,
        // The legacy "all sectors" mode maps to a differential image.
        BackupImageType.DifferentialAllSectors => DiskImageEAL.ImageTypes.UsedSectors,
        _ => DiskImageEAL.ImageTypes.UsedSectors
    };

    /// <summary>
    /// Made read-only so that nothing can append to the password once it has been handed to the
    /// engine.
    /// </summary>
    private static SecureString ToSecureString(string value)
    {
        var secure = new SecureString();
        foreach (char character in value)
            secure.AppendChar(character);
        secure.MakeReadOnly();
        return secure;
    }

    /// <summary>
    /// Optimal and any unmapped level fall back to ctFast.
    /// </summary>
    private static DiskImageEAL.CompressionTypes MapCompression(CompressionLevel level) => level switch
    {
        CompressionLevel.None => DiskImageEAL.CompressionTypes.NonCompression,
        CompressionLevel.Optimal => DiskImageEAL.CompressionTypes.LZNT1Standard,
        CompressionLevel.Fast => DiskImageEAL.CompressionTypes.LZNT1Standard,
        CompressionLevel.Maximum => DiskImageEAL.CompressionTypes.BZIP2BlockSize9K,
        CompressionLevel.CompressionOnly => DiskImageEAL.CompressionTypes.ZIPDeflateCompression,
        _ => DiskImageEAL.CompressionTypes.LZNT1Standard
    };

    /// <summary>Engine-native <see cref="CompressionMethod"/> to DLL compression mode.</summary>
    internal static DiskImageEAL.CompressionTypes MapCompression(CompressionMethod method) => method switch
    {
        CompressionMethod.None => DiskImageEAL.CompressionTypes.NonCompression,
        CompressionMethod.FastOLD => DiskImageEAL.CompressionTypes.LZNT1Standard,
        CompressionMethod.Best => DiskImageEAL.CompressionTypes.BZIP2BlockSize9K,
        CompressionMethod.CompressionOnly => DiskImageEAL.CompressionTypes.ZIPDeflateCompression,
        CompressionMethod.LZ4HC => DiskImageEAL.CompressionTypes.LZNT1Maximum,
        CompressionMethod.Fast => DiskImageEAL.CompressionTypes.LZNT1Standard,
        CompressionMethod.UltraFast => DiskImageEAL.CompressionTypes.LZNT1Standard,
        _ => DiskImageEAL.CompressionTypes.LZNT1Standard
    };

    /// <summary>
    /// Throttles persisted progress without blocking the engine's callback thread: the first
    /// event always goes through (the dialog may attach mid-job and then needs a snapshot),
    /// after that at most one snapshot per interval; completion is always reported. A dropped
    /// snapshot only means the UI polls the previous one — nothing is lost for good.
    /// </summary>
    private sealed class ThrottledProgressSink : IEngineProgressSink
    {
        private readonly string _jobId;
        private readonly IJobManager _jobManager;
        private readonly TimeSpan _throttle;
        /// <summary>
        /// The minimum value makes the difference from now far larger than any throttle, so the
        /// first report always gets through.
        /// </summary>
        private DateTime _lastReport = DateTime.MinValue; // DateTime.MinValue so the first event always goes through
        // Every distinct phase the engine reported, so a persisted log can show where the bytes
        // actually went.
        private readonly System.Collections.Generic.HashSet<string> _phasesSeen
            = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The lock guards only the set, because phases may be reported on engine callback threads
        /// while DescribePhases reads the set in the finally block.
        /// </summary>
        private readonly object _phaseGate = new();

        public ThrottledProgressSink(string jobId, IJobManager jobManager, TimeSpan throttle)
        {
            _jobId = jobId;
            _jobManager = jobManager;
            _throttle = throttle;
        }

        public string DescribePhases()
        {
            // A placeholder text is used so that a log entry never has empty details, for example
            // when the engine failed before reporting anything.
            lock (_phaseGate) return _phasesSeen.Count == 0 ? "(no phases reported)" : string.Join(", ", _phasesSeen);
        }

        public void Report(EalProgress progress)
        {
            if (!string.IsNullOrEmpty(progress.Phase))
                lock (_phaseGate) _phasesSeen.Add(progress.Phase);
            DateTime now = DateTime.UtcNow;
            // Reports of 100 percent or more bypass the throttle, so completion always lands.
            // _lastReport is not locked, which relies on reports arriving one at a time.
            if (progress.PercentComplete < 100 && now - _lastReport < _throttle)
                return;
            _lastReport = now;
            // The update task is not awaited, so the engine's callback thread never waits on
            // persistence.
            _jobManager.UpdateProgressAsync(_jobId, new OperationProgressDto
            {
                PercentComplete = progress.PercentComplete,
                CurrentPhase = progress.Phase,
                BytesProcessed = progress.BytesProcessed,
                CurrentFile = progress.CurrentItem,
                EstimatedRemainingSeconds = progress.EstimatedRemainingSeconds,
                SpeedBytesPerSecond = progress.SpeedBytesPerSecond > 0 ? progress.SpeedBytesPerSecond : null
            });
        }
    }

    /// <summary>Synchronous <see cref="IProgress{T}"/> for the VirtDisk paths (single partition, infrequent reports).</summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;

        public InlineProgress(Action<T> report) => _report = report;

        /// <summary>
        /// Calls the handler on the reporting thread. Progress&lt;T&gt; would post to a
        /// synchronization context, which the service does not have, and could run reports out of
        /// order.
        /// </summary>
        public void Report(T value) => _report(value);
    }
}
