/*
 * Turns typed calls into named commands sent over a named-pipe transport, and turns each reply
 * back into a DTO or an exception. Each public operation builds a request DTO, or passes no
 * payload, and calls SendCommandAsync with a fixed command string; SendCommandAsync wraps it in a
 * ServiceRequest for the transport. Replies that carry data go through DeserializePayload, and
 * commands without a result check Success themselves; either way a failed reply is rethrown
 * through BuildException. CheckCompatibilityAsync combines the availability probes with a
 * capabilities query and turns the listed failures into compatibility results. The transport is
 * the only shared state, and disposing the client disposes it.
 */
using System.IO;
using System.Text.Json;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Protocol;

namespace MelsaRa.DiskImage.Client;

/// <summary>
/// The client takes ownership of the transport it is given: DisposeAsync disposes it, so a
/// transport must not be shared with another client that outlives this one.
/// </summary>
public sealed class DiskImageServiceClient : IDiskImageServiceClient, IAsyncDisposable
{
    /// <summary>
    /// Every call goes through this transport, including the availability probes, which do not send
    /// a command.
    /// </summary>
    private readonly INamedPipeTransport _transport;
    /// <summary>
    /// Built once in the constructor and used only when replies are read in DeserializePayload.
    /// Outgoing payloads are handed over as objects and are not serialized with these options here.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    public DiskImageServiceClient(INamedPipeTransport transport)
    {
        // A null transport fails at construction rather than on the first request.
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        // Camel-case naming with case-insensitive matching lets a payload property such as "jobId"
        // bind to a JobId property on the DTO.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            // The service writes enums by name (MessageFraming.JsonOptions), also where a DTO does not say so.
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };
    }

    /// <summary>
    /// Asks the transport directly whether a server is listening; no request is sent, so it says
    /// nothing about which commands the server supports.
    /// </summary>
    public Task<bool> IsServiceAvailableAsync(CancellationToken cancellationToken = default)
        => _transport.IsServerAvailableAsync(cancellationToken);

    public async Task<ServiceHealthDto> GetServiceHealthAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetServiceHealth", null, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<ServiceHealthDto>(response);
    }

    public async Task<ServiceCapabilitiesDto> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetCapabilities", null, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<ServiceCapabilitiesDto>(response);
    }

    /// <summary>
    /// Never throws for the failures it catches; each one becomes a result that carries the client
    /// version. Any other exception still propagates to the caller.
    /// </summary>
    public async Task<ServiceCompatibilityResult> CheckCompatibilityAsync(CancellationToken cancellationToken = default)
    {
        // When the current server does not answer, the legacy probe tells an old service apart
        // from no service at all: old gives ServiceTooOldToQuery, and neither gives Unavailable.
        if (!await IsServiceAvailableAsync(cancellationToken).ConfigureAwait(false))
        {
            if (await _transport.IsLegacyServerAvailableAsync(cancellationToken).ConfigureAwait(false))
                return ServiceCompatibilityResult.ServiceTooOldToQuery(ClientBuildInfo.Version);

            return ServiceCompatibilityResult.Unavailable(ClientBuildInfo.Version);
        }

        ServiceCapabilitiesDto capabilities;
        try
        {
            // The server is known to be listening, so from here on a failure is read either as a
            // broken connection or as a server that cannot answer this command.
            capabilities = await GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return ServiceCompatibilityResult.Unavailable(ClientBuildInfo.Version);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or JsonException)
        {
            return ServiceCompatibilityResult.Unavailable(ClientBuildInfo.Version);
        }
        catch (DiskImageServiceException)
        {
            return ServiceCompatibilityResult.ServiceTooOldToQuery(ClientBuildInfo.Version);
        }
        catch (InvalidOperationException)
        {
            return ServiceCompatibilityResult.ServiceTooOldToQuery(ClientBuildInfo.Version);
        }

        // Reached only when the capabilities were read successfully, so Evaluate always gets a
        // non-null DTO here.
        return ServiceCompatibilityResult.Evaluate(capabilities, null, ClientBuildInfo.Version);
    }

    public async Task<JobDto> StartBackupAsync(StartBackupRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("StartBackup", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task<JobDto> StartRestoreAsync(StartRestoreRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("StartRestore", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task<JobDto> ValidateImageAsync(ValidateImageRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("ValidateImage", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task<MountInfoDto> MountImageAsync(MountImageRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("MountImage", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<MountInfoDto>(response);
    }

    /// <summary>
    /// Unmount returns no data, so only Success is checked. A failed reply is thrown through the
    /// same BuildException path that DeserializePayload uses.
    /// </summary>
    public async Task UnmountImageAsync(string mountId, bool force = false, CancellationToken cancellationToken = default)
    {
        var request = new UnmountImageRequestDto { MountId = mountId, Force = force };
        var response = await SendCommandAsync("UnmountImage", request, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
            throw BuildException(response.Error);
    }

    /// <summary>
    /// A missing or null payload comes out as an InvalidOperationException from DeserializePayload,
    /// not as a null return.
    /// </summary>
    public async Task<JobDto?> GetJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        var request = new GetJobRequestDto { JobId = jobId };
        var response = await SendCommandAsync("GetJob", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task<JobListDto> GetJobsAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetJobs", null, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobListDto>(response);
    }

    public async Task<JobListDto> GetActiveJobsAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetActiveJobs", null, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobListDto>(response);
    }

    public async Task<JobLogsDto> GetJobLogsAsync(string jobId, CancellationToken cancellationToken = default)
    {
        var request = new GetJobLogsRequestDto { JobId = jobId };
        var response = await SendCommandAsync("GetJobLogs", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobLogsDto>(response);
    }

    public async Task<JobDto> CancelJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        var request = new CancelJobRequestDto { JobId = jobId };
        var response = await SendCommandAsync("CancelJob", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task SetVerifyAfterBackupAsync(string jobId, bool verifyAfterBackup, CancellationToken cancellationToken = default)
    {
        var request = new SetVerifyAfterBackupRequestDto { JobId = jobId, VerifyAfterBackup = verifyAfterBackup };
        var response = await SendCommandAsync("SetVerifyAfterBackup", request, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
            throw BuildException(response.Error);
    }

    public async Task AcknowledgeJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        var request = new AcknowledgeJobRequestDto { JobId = jobId };
        var response = await SendCommandAsync("AcknowledgeJob", request, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
            throw BuildException(response.Error);
    }

    public async Task<JobDto> StartTransferAsync(StartTransferRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("StartTransfer", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task<TransferStatusDto> GetTransferStatusAsync(string jobId, CancellationToken cancellationToken = default)
    {
        var request = new GetTransferStatusRequestDto { JobId = jobId };
        var response = await SendCommandAsync("GetTransferStatus", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<TransferStatusDto>(response);
    }

    public async Task<JobDto?> RetryTransferAsync(string jobId, CancellationToken cancellationToken = default)
    {
        // RetryTransfer sends the same request type as GetTransferStatus and carries only the job
        // ID.
        var request = new GetTransferStatusRequestDto { JobId = jobId };
        var response = await SendCommandAsync("RetryTransfer", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task<JobDto?> RetrySecondCopyAsync(string backupJobId, CancellationToken cancellationToken = default)
    {
        var request = new RetrySecondCopyRequestDto { BackupJobId = backupJobId };
        var response = await SendCommandAsync("RetrySecondCopy", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task<BackupDefinitionDto> CreateScheduleAsync(CreateScheduleRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("CreateSchedule", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<BackupDefinitionDto>(response);
    }

    public async Task<BackupDefinitionDto> UpdateScheduleAsync(UpdateScheduleRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("UpdateSchedule", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<BackupDefinitionDto>(response);
    }

    /// <summary>
    /// This overload keeps active runs alive by passing cancelActiveRuns as false.
    /// </summary>
    public Task DeleteScheduleAsync(string scheduleId, CancellationToken cancellationToken = default)
        => DeleteScheduleAsync(scheduleId, cancelActiveRuns: false, cancellationToken);

    public async Task DeleteScheduleAsync(string scheduleId, bool cancelActiveRuns, CancellationToken cancellationToken = default)
    {
        var request = new ScheduleIdRequestDto { Id = scheduleId, CancelActiveRuns = cancelActiveRuns };
        var response = await SendCommandAsync("DeleteSchedule", request, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
            throw BuildException(response.Error);
    }

    public async Task<BackupDefinitionDto?> GetScheduleAsync(string scheduleId, CancellationToken cancellationToken = default)
    {
        // Only Id is set; CancelActiveRuns keeps its default, which matters only to
        // DeleteSchedule.
        var request = new ScheduleIdRequestDto { Id = scheduleId };
        var response = await SendCommandAsync("GetSchedule", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<BackupDefinitionDto>(response);
    }

    public async Task<BackupDefinitionListDto> GetSchedulesAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetSchedules", null, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<BackupDefinitionListDto>(response);
    }

    public async Task<BackupDefinitionDto> EnableScheduleAsync(string scheduleId, CancellationToken cancellationToken = default)
    {
        var request = new ScheduleIdRequestDto { Id = scheduleId };
        var response = await SendCommandAsync("EnableSchedule", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<BackupDefinitionDto>(response);
    }

    public async Task<BackupDefinitionDto> DisableScheduleAsync(string scheduleId, CancellationToken cancellationToken = default)
    {
        var request = new ScheduleIdRequestDto { Id = scheduleId };
        var response = await SendCommandAsync("DisableSchedule", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<BackupDefinitionDto>(response);
    }

    /// <summary>
    /// The RunSchedule overloads chain to the three-flag version. Omitted flags are false, so
    /// RunScheduleAsync(id) sends ForceFull=false and DriveArrival=false.
    /// </summary>
    public Task<JobDto?> RunScheduleAsync(string scheduleId, CancellationToken cancellationToken = default)
        => RunScheduleAsync(scheduleId, forceFull: false, cancellationToken);

    public Task<JobDto?> RunScheduleAsync(string scheduleId, bool forceFull, CancellationToken cancellationToken = default)
        => RunScheduleAsync(scheduleId, forceFull, driveArrival: false, cancellationToken);

    public async Task<JobDto?> RunScheduleAsync(string scheduleId, bool forceFull, bool driveArrival, CancellationToken cancellationToken = default)
    {
        var request = new RunScheduleRequestDto { Id = scheduleId, ForceFull = forceFull, DriveArrival = driveArrival };
        var response = await SendCommandAsync("RunSchedule", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task<JobDto> StartCloneAsync(StartCloneRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("StartClone", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    public async Task<JobDto> ConvertToVirtualDiskAsync(ConvertToVirtualDiskRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("ConvertToVirtualDisk", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<JobDto>(response);
    }

    /// <summary>
    /// The credential, removal-mirroring and delete commands return no data. Success is the only
    /// outcome checked, and the payload is ignored.
    /// </summary>
    public async Task SyncCredentialsAsync(SyncCredentialsRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("SyncCredentials", request, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
            throw BuildException(response.Error);
    }

    public async Task DeleteRemoteCredentialAsync(DeleteRemoteCredentialRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("DeleteRemoteCredential", request, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
            throw BuildException(response.Error);
    }

    public async Task MirrorSecondCopyRemovalsAsync(MirrorSecondCopyRemovalsRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("MirrorSecondCopyRemovals", request, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
            throw BuildException(response.Error);
    }

    public async Task<EmailNotificationSettingsDto> SetEmailNotificationSettingsAsync(EmailNotificationSettingsDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("SetEmailNotificationSettings", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<EmailNotificationSettingsDto>(response);
    }

    public async Task<EmailNotificationSettingsDto> GetEmailNotificationSettingsAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("GetEmailNotificationSettings", null, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<EmailNotificationSettingsDto>(response);
    }

    public async Task<SendTestEmailResponseDto> SendTestEmailAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("SendTestEmail", null, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<SendTestEmailResponseDto>(response);
    }

    public async Task<ConnectNetworkShareResponseDto> ConnectNetworkShareAsync(ConnectNetworkShareRequestDto request, CancellationToken cancellationToken = default)
    {
        var response = await SendCommandAsync("ConnectNetworkShare", request, cancellationToken).ConfigureAwait(false);
        return DeserializePayload<ConnectNetworkShareResponseDto>(response);
    }

    /// <summary>
    /// Sends a caller-built request unchanged and returns the raw reply. Success is not checked and
    /// no exception is built, so the caller has to inspect the response itself.
    /// </summary>
    public Task<ServiceResponse> SendAsync(ServiceRequest request, CancellationToken cancellationToken = default)
        => _transport.SendRequestAsync(request, cancellationToken);

    /// <summary>
    /// Disposing the client disposes the transport it was given.
    /// </summary>
    public ValueTask DisposeAsync() => _transport.DisposeAsync();

    /// <summary>
    /// Only Command and Payload are set here. The payload stays an object, and turning it into the
    /// wire format is left to the transport.
    /// </summary>
    private Task<ServiceResponse> SendCommandAsync(string command, object? payload, CancellationToken cancellationToken)
    {
        var request = new ServiceRequest
        {
            Command = command,
            Payload = payload
        };

        return _transport.SendRequestAsync(request, cancellationToken);
    }

    /// <summary>
    /// Builds the message as Message plus Details, joined by a space. For example, Message "Mount
    /// failed" with Details "Volume busy." gives "Mount failed Volume busy.". A null error gives
    /// "Unknown error", code "InternalError" and IsRetryable false.
    /// </summary>
    private static DiskImageServiceException BuildException(ServiceError? error)
    {
        var msg = error?.Message ?? "Unknown error";
        if (!string.IsNullOrWhiteSpace(error?.Details))
            msg += " " + error.Details;

        // These three codes mean the client and the service disagree about the protocol. The
        // message then also names the client version and the contract revision number written in
        // the string, so the user sees what to update.
        if (error?.Code is "UnsupportedCommand" or "UnsupportedProtocolVersion" or "IncompatibleContractRevision")
        {
            msg +=
                $" (client {ClientBuildInfo.Version}, contract revision {8}) " +
                "— the application and the background service are not the same version; update both.";
        }

        return new DiskImageServiceException(
            error?.Code ?? "InternalError",
            msg,
            error?.IsRetryable ?? false);
    }

    /// <summary>
    /// Success is checked first, so an error reply never reaches deserialization and always becomes
    /// a DiskImageServiceException. A successful reply must carry its payload as a JsonElement; any
    /// other payload type, including null, is rejected.
    /// </summary>
    private T DeserializePayload<T>(ServiceResponse response)
    {
        if (!response.Success)
            throw BuildException(response.Error);

        if (response.Payload is JsonElement jsonElement)
        {
            // A payload holding JSON null deserializes to null for reference types and is turned
            // into an InvalidOperationException here, so this method never returns null.
            return JsonSerializer.Deserialize<T>(jsonElement, _jsonOptions)
                ?? throw new InvalidOperationException($"Failed to deserialize payload as {typeof(T).Name}.");
        }

        throw new InvalidOperationException($"Response payload is not a JSON element (actual type: {response.Payload?.GetType().Name ?? "null"}).");
    }
}

/// <summary>
/// Carries the service's error code, or "InternalError" when the reply had no error object, and its
/// retryable flag, or false when there was none, so callers can branch on either without parsing
/// the message.
/// </summary>
public sealed class DiskImageServiceException : Exception
{
    public string ErrorCode { get; }
    public bool IsRetryable { get; }

    public DiskImageServiceException(string errorCode, string message, bool isRetryable)
        : base(message)
    {
        ErrorCode = errorCode;
        IsRetryable = isRetryable;
    }
}
