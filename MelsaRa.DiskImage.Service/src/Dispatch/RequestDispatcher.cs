/*
 * Turns each pipe request into a call on the job orchestrator, job manager, schedule store,
 * credential manager or e-mail notifier, and each outcome into a ServiceResponse. DispatchAsync
 * first refuses elevated-only commands for callers that are not Elevated. It then lets
 * DispatchCoreAsync pick a case by command name, and each case reads its typed payload through
 * Payload<T>, checks it, calls the service and wraps the result with Ok. Most refusals are thrown
 * as RequestException and are converted to coded failures in one place, together with payload and
 * shutdown errors. Results carrying jobs, plans or transfer status pass through the redaction
 * helpers for callers that are not elevated.
 */
using System.Text.Json;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Naming;
using MelsaRa.DiskImage.Contracts.Protocol;
using MelsaRa.DiskImage.Service.Hosting;
using MelsaRa.DiskImage.Service.Jobs;
using MelsaRa.DiskImage.Service.Security;
using MelsaRa.DiskImage.Service.Settings;

namespace MelsaRa.DiskImage.Service.Dispatch;

/// <summary>
/// Maps each command of the client library onto the service's job, schedule and credential
/// methods, and failures onto the error codes the client reacts to. Callers without an elevated
/// token get jobs, plans and transfers without paths and error details, and may not start the
/// operations that overwrite disks.
/// </summary>
public sealed class RequestDispatcher : IRequestDispatcher
{
    /// <summary>Operations that overwrite disks or change what is mounted.</summary>
    private static readonly HashSet<string> ElevatedCommands = new(StringComparer.Ordinal)
    {
        "StartRestore", "StartClone", "MountImage", "UnmountImage", "ConvertToVirtualDisk"
    };

    /// <summary>
    /// Each name here has a case in DispatchCoreAsync. GetCapabilities removes the three names in
    /// Unsupported, so 32 of these 35 names are reported as supported.
    /// </summary>
    internal static readonly string[] Commands =
    [
        "GetServiceHealth", "GetCapabilities", "StartBackup", "StartRestore", "StartClone", "ValidateImage",
        "MountImage", "UnmountImage", "ConvertToVirtualDisk", "GetJob", "GetJobs", "GetActiveJobs", "GetJobLogs",
        "CancelJob", "SetVerifyAfterBackup", "AcknowledgeJob", "StartTransfer", "GetTransferStatus",
        "RetryTransfer", "RetrySecondCopy", "CreateSchedule", "UpdateSchedule", "DeleteSchedule", "GetSchedule",
        "GetSchedules", "EnableSchedule", "DisableSchedule", "RunSchedule", "SyncCredentials",
        "DeleteRemoteCredential", "MirrorSecondCopyRemovals", "SetEmailNotificationSettings",
        "GetEmailNotificationSettings", "SendTestEmail", "ConnectNetworkShare"
    ];

    private readonly JobOrchestrator _orchestrator;
    private readonly IJobManager _jobManager;
    private readonly IScheduleStore _scheduleStore;
    private readonly ServiceCredentialManager _credentialManager;
    private readonly EmailNotifier _email;
    private readonly ServiceState _state;
    private readonly ILogger<RequestDispatcher> _logger;

    public RequestDispatcher(JobOrchestrator orchestrator, IJobManager jobManager, IScheduleStore scheduleStore,
        ServiceCredentialManager credentialManager, EmailNotifier email, ServiceState state,
        ILogger<RequestDispatcher> logger)
    {
        _orchestrator = orchestrator;
        _jobManager = jobManager;
        _scheduleStore = scheduleStore;
        _credentialManager = credentialManager;
        _email = email;
        _state = state;
        _logger = logger;
    }

    public async Task<ServiceResponse> DispatchAsync(ServiceRequest request, CallerElevation caller, CancellationToken cancellationToken)
    {
        // A null request gives an empty command. That command is not elevated-only and reaches the
        // default case, so the null-forgiven request is never dereferenced and the answer is
        // UnsupportedCommand.
        string command = request?.Command ?? string.Empty;
        try
        {
            // The check runs before any payload is read. A LimitedAdministrator counts as not
            // elevated, so StartRestore from such a caller gets Unauthorized, while an Elevated
            // caller reaches the case.
            if (ElevatedCommands.Contains(command) && caller != CallerElevation.Elevated)
                return Fail("Unauthorized", $"'{command}' needs an elevated caller.");
            // Every caller other than Elevated, LimitedAdministrator included, gets redacted
            // results.
            bool redact = caller != CallerElevation.Elevated;
            return await DispatchCoreAsync(command, request!, redact, cancellationToken).ConfigureAwait(false);
        }
        catch (RequestException ex)
        {
            return Fail(ex.Code, ex.Message, ex.Retryable);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            // Unreadable payload JSON and argument errors, including null-argument checks, are
            // reported as ValidationFailed rather than InternalError.
            return Fail("ValidationFailed", ex.Message);
        }
        catch (ObjectDisposedException)
        {
            // A disposed dependency during shutdown is reported as retryable, so the client may
            // try again later.
            return Fail("ServiceUnavailable", "The service is shutting down.", retryable: true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this request's own token is rethrown, which ends the pipe
            // session. A cancellation from any other source falls through to InternalError.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Command {Command} failed", command);
            return Fail("InternalError", ex.Message);
        }
    }

    private async Task<ServiceResponse> DispatchCoreAsync(string command, ServiceRequest request, bool redact, CancellationToken ct)
    {
        switch (command)
        {
            case "GetServiceHealth":
                IReadOnlyList<JobDto> active = await _jobManager.GetActiveJobsAsync(ct).ConfigureAwait(false);
                // Status is Degraded while the engine is not loaded. Uptime is truncated to whole
                // seconds, so 90.7 seconds since start reports 90.
                return Ok(new ServiceHealthDto
                {
                    Status = _state.EngineLoaded ? ServiceHealthStatus.Healthy : ServiceHealthStatus.Degraded,
                    ServiceVersion = ServiceVersion,
                    EngineLoaded = _state.EngineLoaded,
                    UptimeSeconds = (long)(DateTime.UtcNow - _state.StartedAtUtc).TotalSeconds,
                    ActiveJobCount = active.Count
                });
            case "GetCapabilities":
                return Ok(new ServiceCapabilitiesDto
                {
                    ServiceVersion = ServiceVersion,
                    SupportsBackup = true,
                    SupportsRestore = true,
                    SupportsClone = true,
                    SupportsValidation = true,
                    SupportsTransfer = true,
                    SupportsScheduling = true,
                    MaxMessageSizeBytes = MessageFraming.MaxMessageSizeBytes,
                    SupportedCommands = Commands.Where(c => !Unsupported.Contains(c)).ToList(),
                    ProtocolVersion = ProtocolInfo.ProtocolVersion,
                    ContractRevision = ProtocolInfo.ContractRevision,
                    MinimumCompatibleRevision = ProtocolInfo.MinimumCompatibleRevision
                });

            case "StartBackup":
                // Each start case passes its typed payload to the orchestrator and returns the new
                // job, redacted for callers that are not elevated.
                return Ok(Job(await _orchestrator.StartBackupAsync(Payload<StartBackupRequestDto>(request), ct).ConfigureAwait(false), redact));
            case "StartRestore":
                return Ok(Job(await _orchestrator.StartRestoreAsync(Payload<StartRestoreRequestDto>(request), ct).ConfigureAwait(false), redact));
            case "StartClone":
                return Ok(Job(await _orchestrator.StartCloneAsync(Payload<StartCloneRequestDto>(request), ct).ConfigureAwait(false), redact));
            case "ValidateImage":
                return Ok(Job(await _orchestrator.StartValidateAsync(Payload<ValidateImageRequestDto>(request), ct).ConfigureAwait(false), redact));
            case "StartTransfer":
                return Ok(Job(await _orchestrator.StartTransferAsync(Payload<StartTransferRequestDto>(request), ct).ConfigureAwait(false), redact));
            case "MountImage":
            case "UnmountImage":
            case "ConvertToVirtualDisk":
                // Only elevated callers get here, because all three names are in ElevatedCommands.
                // Other callers were already refused with Unauthorized.
                return Fail("NotSupported", $"'{command}' is not offered by the background service; the app does it itself.");

            case "GetJob":
                return Ok(Job(await RequireJobAsync(Payload<GetJobRequestDto>(request).JobId, ct).ConfigureAwait(false), redact));
            case "GetJobs":
                return Ok(new JobListDto { Jobs = (await _jobManager.GetJobsAsync(null, ct).ConfigureAwait(false)).Select(j => Job(j, redact)).ToList() });
            case "GetActiveJobs":
                return Ok(new JobListDto { Jobs = (await _jobManager.GetActiveJobsAsync(ct).ConfigureAwait(false)).Select(j => Job(j, redact)).ToList() });
            case "GetJobLogs":
            {
                string jobId = Payload<GetJobLogsRequestDto>(request).JobId;
                IReadOnlyList<JobLogEntryDto> entries = await _orchestrator.GetJobLogsAsync(jobId, ct).ConfigureAwait(false);
                // An empty log list could mean an unknown job, so only then is the job looked up.
                // An unknown id becomes JobNotFound, and a known job gives an empty list.
                if (entries.Count == 0)
                    await RequireJobAsync(jobId, ct).ConfigureAwait(false);
                return Ok(new JobLogsDto { JobId = jobId, Entries = entries.ToList() });
            }
            case "CancelJob":
            {
                JobDto job = await RequireJobAsync(Payload<CancelJobRequestDto>(request).JobId, ct).ConfigureAwait(false);
                // The is-pattern binds tighter than &&, so a job is refused only when it has ended
                // and its second copy is not running. An ended job whose second copy still runs
                // can still be cancelled.
                if (job.State is JobState.Completed or JobState.CompletedWithWarnings or JobState.Failed or JobState.Cancelled
                    && job.SecondCopy?.State != SecondCopyState.Running)
                    throw new RequestException("JobNotCancellable", $"Job {job.Id} has already ended ({job.State}).");
                if (!await _orchestrator.CancelJobAsync(job.Id, ct).ConfigureAwait(false))
                    throw new RequestException("JobNotCancellable", $"Job {job.Id} could not be cancelled.");
                // The job is read again so the answer shows its state after cancellation, not the
                // state checked above.
                return Ok(Job(await RequireJobAsync(job.Id, ct).ConfigureAwait(false), redact));
            }
            case "SetVerifyAfterBackup":
            {
                SetVerifyAfterBackupRequestDto dto = Payload<SetVerifyAfterBackupRequestDto>(request);
                // The job manager is called without a lookup or result check, and the answer is an
                // empty success.
                _jobManager.SetVerifyAfterBackup(dto.JobId, dto.VerifyAfterBackup);
                return Ok(null);
            }
            case "AcknowledgeJob":
                // A false result from the job manager is reported as an unknown job.
                if (!await _jobManager.AcknowledgeJobAsync(Payload<AcknowledgeJobRequestDto>(request).JobId, ct).ConfigureAwait(false))
                    throw new RequestException("JobNotFound", "The job is not known to the service.");
                return Ok(null);
            case "GetTransferStatus":
            {
                string jobId = Payload<GetTransferStatusRequestDto>(request).JobId;
                TransferStatusDto status = await _orchestrator.GetTransferStatusAsync(jobId, ct).ConfigureAwait(false)
                    ?? throw new RequestException("JobNotFound", $"No transfer status is known for job {jobId}.");
                return Ok(redact ? RequestRedaction.ForNonElevated(status) : status);
            }
            case "RetryTransfer":
            {
                // The job id is read from the same payload type that GetTransferStatus uses.
                string jobId = Payload<GetTransferStatusRequestDto>(request).JobId;
                // The lookup comes first, so an unknown id becomes JobNotFound and a false from
                // the orchestrator means only that the transfer cannot be retried.
                await RequireJobAsync(jobId, ct).ConfigureAwait(false);
                if (!await _orchestrator.RetryTransferAsync(jobId, ct).ConfigureAwait(false))
                    throw new RequestException("ValidationFailed", $"Transfer {jobId} cannot be tried again; start a new transfer.");
                return Ok(Job(await RequireJobAsync(jobId, ct).ConfigureAwait(false), redact));
            }
            case "RetrySecondCopy":
            {
                string jobId = Payload<RetrySecondCopyRequestDto>(request).BackupJobId;
                await RequireJobAsync(jobId, ct).ConfigureAwait(false);
                if (!await _orchestrator.RetrySecondCopyAsync(jobId, ct).ConfigureAwait(false))
                    throw new RequestException("ValidationFailed", $"The second copy of job {jobId} cannot be made again now.");
                return Ok(Job(await RequireJobAsync(jobId, ct).ConfigureAwait(false), redact));
            }
            case "MirrorSecondCopyRemovals":
            {
                MirrorSecondCopyRemovalsRequestDto dto = Payload<MirrorSecondCopyRemovalsRequestDto>(request);
                // The count limit and the plain-file-name check on every entry come before the
                // remote destination is checked. Any failure rejects the whole request and nothing
                // is queued.
                if (dto.FileNames.Count > MirrorSecondCopyRemovalsRequestDto.MaxFileNames
                    || !dto.FileNames.All(MirrorSecondCopyRemovalsRequestDto.IsPlainFileName))
                    throw new RequestException("ValidationFailed", "The removals must be plain file names, at most " +
                        MirrorSecondCopyRemovalsRequestDto.MaxFileNames + " of them.");
                // Validate returns a problem text or null. The property pattern matches only a
                // non-null text, and otherwise remote holds the checked destination.
                if (RemoteDestinationRules.Validate(dto.Remote, out RemoteDestinationDto? remote) is { } problem)
                    throw new RequestException("ValidationFailed", problem);
                // The removals are queued and the answer does not wait for them. A missing backup
                // set id appears as "backup set ?" in the label.
                _orchestrator.QueueCopyRemovals(remote!, dto.FileNames, "backup set " + (dto.BackupSetId ?? "?"));
                return Ok(null);
            }

            case "CreateSchedule":
            {
                CreateScheduleRequestDto dto = Payload<CreateScheduleRequestDto>(request);
                // The plan is created first because its password is stored under the id the store
                // assigns.
                BackupDefinitionDto definition = await _scheduleStore.CreateAsync(dto, ct).ConfigureAwait(false);
                // A password that cannot be stored is only logged, so the plan still exists and
                // the call still succeeds.
                StorePassword(definition.Id, dto.Password, dto.ClearPassword);
                return Ok(Definition(definition, redact));
            }
            case "UpdateSchedule":
            {
                UpdateScheduleRequestDto dto = Payload<UpdateScheduleRequestDto>(request);
                BackupDefinitionDto definition = await _scheduleStore.UpdateAsync(dto, ct).ConfigureAwait(false)
                    ?? throw ScheduleNotFound(dto.Id);
                return Ok(Definition(definition, redact));
            }
            case "DeleteSchedule":
            {
                ScheduleIdRequestDto dto = Payload<ScheduleIdRequestDto>(request);
                // Existence is checked first, so an unknown id is refused before any active run is
                // stopped.
                if (await _scheduleStore.GetAsync(dto.Id, ct).ConfigureAwait(false) is null)
                    throw ScheduleNotFound(dto.Id);
                if (dto.CancelActiveRuns)
                    await _orchestrator.StopRunsOfDeletedPlanAsync(dto.Id, ct).ConfigureAwait(false);
                await _scheduleStore.DeleteAsync(dto.Id, ct).ConfigureAwait(false);
                // The password is removed last. A failure there is logged inside DeletePassword,
                // and the delete still succeeds.
                DeletePassword(dto.Id);
                return Ok(null);
            }
            case "GetSchedule":
                return Ok(Definition(await RequireScheduleAsync(Payload<ScheduleIdRequestDto>(request).Id, ct).ConfigureAwait(false), redact));
            case "GetSchedules":
                return Ok(new BackupDefinitionListDto
                {
                    Definitions = (await _scheduleStore.GetAllAsync(ct).ConfigureAwait(false)).Select(d => Definition(d, redact)).ToList()
                });
            case "EnableSchedule":
            case "DisableSchedule":
            {
                string id = Payload<ScheduleIdRequestDto>(request).Id;
                // A false result means no plan has that id. The same User reason is passed for
                // both enabling and disabling, and the plan is then read again to return its new
                // state.
                if (!await _scheduleStore.SetEnabledAsync(id, command == "EnableSchedule", ct, ScheduleDisabledReason.User).ConfigureAwait(false))
                    throw ScheduleNotFound(id);
                return Ok(Definition(await RequireScheduleAsync(id, ct).ConfigureAwait(false), redact));
            }
            case "RunSchedule":
                return Ok(Job(await RunScheduleAsync(Payload<RunScheduleRequestDto>(request), ct).ConfigureAwait(false), redact));

            case "SyncCredentials":
            {
                SyncCredentialsRequestDto dto = Payload<SyncCredentialsRequestDto>(request);
                List<string> failed = [];
                // Every credential is tried even after one fails. The failed share roots and keys
                // are then reported together in one error.
                foreach (NetworkCredentialDto credential in dto.Credentials)
                    if (!_credentialManager.SaveCredential(credential.UncShareRoot, credential.Username, credential.Password))
                        failed.Add(credential.UncShareRoot);
                // A missing RemoteCredentials list is treated as empty.
                foreach (RemoteCredentialDto credential in dto.RemoteCredentials ?? [])
                    if (!_credentialManager.SaveRemoteCredential(credential.Key, credential.Username, credential.Secret))
                        failed.Add(credential.Key);
                if (failed.Count > 0)
                    throw new RequestException("CredentialStoreFailed", "The service could not store the credential(s) for " + string.Join(", ", failed) + ".");
                return Ok(null);
            }
            case "DeleteRemoteCredential":
                if (!_credentialManager.DeleteRemoteCredential(Payload<DeleteRemoteCredentialRequestDto>(request).Key))
                    throw new RequestException("CredentialStoreFailed", "The credential could not be removed.");
                return Ok(null);
            case "ConnectNetworkShare":
            {
                string path = Payload<ConnectNetworkShareRequestDto>(request).UncPath;
                // A result of 0 means connected, and any other code is turned into a message by
                // NetworkDestinationWait.Describe.
                int error = _credentialManager.TryConnectWithStoredCredentials(path);
                return Ok(new ConnectNetworkShareResponseDto
                {
                    Connected = error == 0,
                    ErrorMessage = error == 0 ? null : NetworkDestinationWait.Describe(error)
                });
            }

            case "SetEmailNotificationSettings":
                return Ok(_email.Save(Payload<EmailNotificationSettingsDto>(request)));
            case "GetEmailNotificationSettings":
                return Ok(_email.Get());
            case "SendTestEmail":
            {
                // A null error text means the test mail was sent.
                string? error = await _email.SendTestAsync(ct).ConfigureAwait(false);
                return Ok(new SendTestEmailResponseDto { Success = error is null, ErrorMessage = error });
            }

            default:
                return Fail("UnsupportedCommand", $"The service does not know the command '{command}'.");
        }
    }

    /// <summary>
    /// Must name the same commands as the NotSupported case, so that GetCapabilities does not
    /// advertise them.
    /// </summary>
    private static readonly HashSet<string> Unsupported = new(StringComparer.Ordinal) { "MountImage", "UnmountImage", "ConvertToVirtualDisk" };

    /// <summary>
    /// Read once from the assembly version. It is an empty string when the assembly has no version.
    /// </summary>
    private static string ServiceVersion { get; } =
        typeof(RequestDispatcher).Assembly.GetName().Version?.ToString() ?? string.Empty;

    /// <summary>
    /// Runs a plan now, as its schedule would: with its stored password, its chain decided for
    /// this run, and only when the imaging slot is free.
    /// </summary>
    private async Task<JobDto> RunScheduleAsync(RunScheduleRequestDto dto, CancellationToken ct)
    {
        BackupDefinitionDto definition = await RequireScheduleAsync(dto.Id, ct).ConfigureAwait(false);
        // Resolve hands back the run's password through the out parameter. PasswordReentryNeeded
        // gets its own message, and every other outcome that is not Ok gets the missing-password
        // message.
        ScheduledRunEncryption.Outcome encryption = ScheduledRunEncryption.Resolve(
            definition, _credentialManager.TryGetBackupPassword, out string? password);
        if (encryption != ScheduledRunEncryption.Outcome.Ok)
            throw new RequestException("ValidationFailed", encryption == ScheduledRunEncryption.Outcome.PasswordReentryNeeded
                ? ScheduledRunEncryption.PasswordReentryError
                : ScheduleEngine.MissingPasswordError);

        // All jobs are read so the factory can see the file names of failed runs. All plans are
        // read so the virtual-disk backups of every plan can be listed.
        IReadOnlyList<JobDto> jobs = await _jobManager.GetJobsAsync(null, ct).ConfigureAwait(false);
        List<string> ownBackups = ScheduledBackupPath.ListOwnVirtualDiskBackups(
            await _scheduleStore.GetAllAsync(ct).ConfigureAwait(false));
        StartBackupRequestDto backup = ScheduledBackupRequestFactory.Create(definition, password, null, dto.ForceFull,
            ScheduledBackupRequestFactory.FailedRunFileNames(jobs), ownBackups, _logger);

        (JobDto? job, JobOrchestrator.ImagingBusy busy) = await _orchestrator.TryStartUnattendedBackupAsync(backup, ct).ConfigureAwait(false);
        // A null job means the imaging slot was not free. The busy value describes why, and the
        // error is marked retryable.
        if (job is null)
            throw new RequestException("OperationInProgress",
                $"The backup plan was not started: {JobOrchestrator.DescribeImagingBusy(busy)}.", retryable: true);

        _logger.LogInformation("Started backup job {JobId} of plan {DefinitionId} on request{Trigger}",
            job.Id, definition.Id, dto.DriveArrival ? " (its drive arrived)" : string.Empty);
        // These records are written only after the job has started, so an exception here reaches
        // the client as InternalError even though the job exists.
        await _scheduleStore.UpdateLastRunAsync(definition.Id, DateTime.UtcNow, job.Id, ct).ConfigureAwait(false);
        await _scheduleStore.RecordRunStateAsync(job, ct).ConfigureAwait(false);
        // The own-run record keeps only the file name part of the destination path.
        await _scheduleStore.RecordOwnRunAsync(definition.Id, Path.GetFileName(backup.DestinationPath), DateTime.UtcNow, ct)
            .ConfigureAwait(false);
        return job;
    }

    private void StorePassword(string definitionId, string? password, bool clear)
    {
        // A non-empty password replaces the stored one. An empty or null password deletes it only
        // when clear is set, and otherwise the stored password is left unchanged.
        if (!string.IsNullOrEmpty(password))
        {
            if (!_credentialManager.SaveBackupPassword(definitionId, password))
                _logger.LogWarning("The password of plan {DefinitionId} could not be stored; its scheduled runs will fail", definitionId);
        }
        else if (clear)
        {
            DeletePassword(definitionId);
        }
    }

    /// <summary>A password that cannot be removed does not undo the change the caller asked for.</summary>
    private void DeletePassword(string definitionId)
    {
        try
        {
            _credentialManager.DeleteBackupPassword(definitionId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The stored password of plan {DefinitionId} could not be removed", definitionId);
        }
    }

    /// <summary>
    /// A null id reaches the job manager as an empty string. When no job matches, the call fails as
    /// JobNotFound.
    /// </summary>
    private async Task<JobDto> RequireJobAsync(string jobId, CancellationToken ct) =>
        await _jobManager.GetJobAsync(jobId ?? string.Empty, ct).ConfigureAwait(false)
        ?? throw new RequestException("JobNotFound", $"Job '{jobId}' is not known to the service.");

    private async Task<BackupDefinitionDto> RequireScheduleAsync(string id, CancellationToken ct) =>
        await _scheduleStore.GetAsync(id ?? string.Empty, ct).ConfigureAwait(false) ?? throw ScheduleNotFound(id);

    private static RequestException ScheduleNotFound(string? id) =>
        new("ScheduleNotFound", $"Backup plan '{id}' is not known to the service.");

    private static JobDto Job(JobDto job, bool redact) => redact ? RequestRedaction.ForNonElevated(job) : job;

    private static BackupDefinitionDto Definition(BackupDefinitionDto definition, bool redact) =>
        redact ? RequestRedaction.ForNonElevated(definition) : definition;

    private static T Payload<T>(ServiceRequest request) where T : class
    {
        // Four shapes are handled: an object already of type T is used as is, a JsonElement
        // holding a value is deserialized, and a missing payload gives null. Any other object is
        // serialized and read back as T. A JsonElement holding JSON null falls to that last arm
        // and comes back null. Deserialization errors surface as JsonException and become
        // ValidationFailed.
        T? value = request.Payload switch
        {
            T typed => typed,
            JsonElement { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } element => element.Deserialize<T>(MessageFraming.JsonOptions),
            null => null,
            object other => JsonSerializer.SerializeToElement(other, MessageFraming.JsonOptions).Deserialize<T>(MessageFraming.JsonOptions)
        };
        // A null result from any arm becomes ValidationFailed, naming the expected payload type.
        return value ?? throw new RequestException("ValidationFailed", $"The request carries no {typeof(T).Name}.");
    }

    private static ServiceResponse Ok(object? payload) => new() { Success = true, Payload = payload };

    /// <summary>
    /// Retryable defaults to false. Only ServiceUnavailable and RequestExceptions thrown with
    /// retryable set tell the client to try again.
    /// </summary>
    private static ServiceResponse Fail(string code, string message, bool retryable = false) => new()
    {
        Success = false,
        Error = new ServiceError { Code = code, Message = message, IsRetryable = retryable }
    };

    /// <summary>A refusal with the code the client reacts to.</summary>
    private sealed class RequestException : Exception
    {
        public RequestException(string code, string message, bool retryable = false) : base(message)
        {
            Code = code;
            Retryable = retryable;
        }

        public string Code { get; }
        public bool Retryable { get; }
    }
}
