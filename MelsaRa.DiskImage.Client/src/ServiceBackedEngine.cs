/*
 * Implements the disk image engine by turning each engine request into a service request object,
 * sending it through the injected client, and mapping the returned job record back into an engine
 * job. Readiness comes from InitializeAsync: it runs a compatibility check and, only when that
 * passes, a health query whose EngineLoaded flag becomes IsReady. ForSession skips both calls by
 * copying a ready probe's compatibility result. Job lookups turn a JobNotFound service fault into
 * null. Private switch mappers convert job types, states, compression levels, image types and disk
 * formats between the engine and contract enums, falling back to a default for unlisted values.
 */
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Protocol;

namespace MelsaRa.DiskImage.Client;

/// <summary>
/// An <see cref="IDiskImageEngine"/> that forwards every operation to the
/// disk image service through <see cref="IDiskImageServiceClient"/>, so the
/// UI does not need to run elevated itself.
/// </summary>
public sealed class ServiceBackedEngine : IDiskImageEngine, IAsyncDisposable
{
    /// <summary>
    /// Owned by this engine: DisposeAsync disposes it, so one client must not be shared with an
    /// engine that outlives it.
    /// </summary>
    private readonly IDiskImageServiceClient _client;
    /// <summary>
    /// Set only by InitializeAsync or ForSession; once true, InitializeAsync returns at once and
    /// never checks the service again.
    /// </summary>
    private bool _isReady;

    /// <summary>
    /// A null client throws ArgumentNullException here, which is also how ForSession rejects a null
    /// client.
    /// </summary>
    public ServiceBackedEngine(IDiskImageServiceClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>
    /// Wraps an already-open service connection for a UI session, taking over
    /// the compatibility result of a probe that found a ready service.
    /// </summary>
    public static ServiceBackedEngine ForSession(
        IDiskImageServiceClient client,
        ServiceBackedEngine probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // Only a probe whose initialization found a ready service can be taken over; anything else
        // throws InvalidOperationException.
        if (!probe.IsReady)
        {
            throw new InvalidOperationException(
                "The probe did not find a ready service; there is nothing to take over.");
        }

        // The object initializer can set the private _isReady field because it runs inside the
        // class; with it true, InitializeAsync on the new engine returns without calling the
        // service.
        return new ServiceBackedEngine(client)
        {
            Compatibility = probe.Compatibility,
            _isReady = true,
        };
    }

    public bool IsReady => _isReady;

    /// <summary>
    /// Operations run through the service, never in this process.
    /// </summary>
    public bool IsDirectMode => false;

    /// <summary>
    /// No in-process engine exists in this mode, so every type argument yields null.
    /// </summary>
    public T? GetNativeEngine<T>() where T : class => null;

    /// <summary>
    /// The result of the compatibility check this engine was initialized with;
    /// null until <see cref="InitializeAsync"/> runs.
    /// </summary>
    public ServiceCompatibilityResult? Compatibility { get; private set; }

    /// <summary>
    /// Can be called again after a not-ready result: it repeats both service calls and overwrites
    /// Compatibility each time.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_isReady)
        {
            return;
        }

        // Stored before the branch so callers can read why the engine is not ready, even when the
        // service is incompatible or blocking.
        Compatibility = await _client.CheckCompatibilityAsync(cancellationToken).ConfigureAwait(false);

        // An incompatible or blocked service is never ready.
        if (Compatibility.Status == ServiceCompatibilityStatus.Incompatible
            || Compatibility.IsBlocking)
        {
            _isReady = false;
            return;
        }

        // Reached only when compatibility passed. A reachable service whose engine is not loaded
        // still leaves IsReady false. A client exception propagates and leaves _isReady false.
        var health = await _client.GetServiceHealthAsync(cancellationToken).ConfigureAwait(false);
        _isReady = health.EngineLoaded;
    }

    public async Task<EngineJob> StartBackupAsync(
        EngineBackupRequest request,
        CancellationToken cancellationToken = default)
    {
        // Compression level and image type go through the switch mappers below, so an unlisted
        // level becomes Normal and an unlisted type Full. A null TransferAfterBackup stays null;
        // otherwise its remote destination passes through its Clone method.
        var dto = new StartBackupRequestDto
        {
            SourceVolumes = request.SourceVolumes,
            SourceFilePaths = request.SourceFilePaths,
            ExcludedPaths = request.ExcludedPaths,
            SourceDisksLeftOut = request.SourceDisksLeftOut,
            DestinationPath = request.DestinationPath,
            ImageName = request.ImageName,
            CompressionLevel = MapCompressionLevel(request.CompressionLevel),
            CompressionMethod = request.CompressionMethod,
            ImageType = MapImageType(request.ImageType),
            Incremental = request.Incremental,
            BaseImagePath = request.BaseImagePath,
            Description = request.Description,
            VerifyAfterBackup = request.VerifyAfterBackup,
            Password = request.Password,
            ContextMetadata = request.ContextMetadata,
            TransferAfterBackup = request.TransferAfterBackup is { } transfer ? new TransferAfterBackupDto
            {
                DestinationPath = transfer.DestinationPath,
                VerifyAfterTransfer = transfer.VerifyAfterTransfer,
                Remote = transfer.Remote?.Clone(),
            } : null,
        };

        // The service's job record comes back through MapJob, the same path every job-returning
        // method uses.
        return MapJob(await _client.StartBackupAsync(dto, cancellationToken).ConfigureAwait(false));
    }

    public async Task<EngineJob> StartRestoreAsync(
        EngineRestoreRequest request,
        CancellationToken cancellationToken = default)
    {
        // Every field is copied unchanged; restore needs no enum mapping.
        var dto = new StartRestoreRequestDto
        {
            ImagePath = request.ImagePath,
            TargetVolumes = request.TargetVolumes,
            RestoreToOriginalLocation = request.RestoreToOriginalLocation,
            VerifyBeforeRestore = request.VerifyBeforeRestore,
            OverwriteExisting = request.OverwriteExisting,
            Description = request.Description,
            Mappings = request.Mappings,
            Password = request.Password,
            ContextMetadata = request.ContextMetadata,
        };

        return MapJob(await _client.StartRestoreAsync(dto, cancellationToken).ConfigureAwait(false));
    }

    public async Task<EngineJob> ValidateImageAsync(
        EngineValidateRequest request,
        CancellationToken cancellationToken = default)
    {
        var dto = new ValidateImageRequestDto
        {
            ImagePath = request.ImagePath,
            Description = request.Description,
            Password = request.Password,
        };

        return MapJob(await _client.ValidateImageAsync(dto, cancellationToken).ConfigureAwait(false));
    }

    public async Task<EngineMountResult> MountImageAsync(
        EngineMountRequest request,
        CancellationToken cancellationToken = default)
    {
        var dto = new MountImageRequestDto
        {
            ImagePath = request.ImagePath,
            MountAsReadOnly = request.MountAsReadOnly,
            PreferredDriveLetter = request.PreferredDriveLetter,
            Description = request.Description,
        };

        // Exceptions from the client propagate; no mount result is built on failure.
        var mount = await _client.MountImageAsync(dto, cancellationToken).ConfigureAwait(false);

        // The drive letter falls back in order: the service's letter, then the requested one, then
        // the null character. Example: service null, requested 'E' gives 'E'; both null gives
        // '\0'.
        return new EngineMountResult
        {
            MountId = mount.MountId,
            DriveLetter = mount.DriveLetter ?? request.PreferredDriveLetter ?? '\0',
            ImagePath = mount.ImagePath,
            IsReadOnly = mount.IsReadOnly,
        };
    }

    public async Task UnmountImageAsync(string mountId, bool force = false, CancellationToken cancellationToken = default)
    {
        await _client.UnmountImageAsync(mountId, force, cancellationToken).ConfigureAwait(false);
    }

    public async Task<EngineJob> StartCloneAsync(
        EngineCloneRequest request,
        CancellationToken cancellationToken = default)
    {
        // ToList materialises the mappings when the request object is built; a null Mappings
        // collection makes Select throw ArgumentNullException.
        var dto = new StartCloneRequestDto
        {
            Mappings = request.Mappings.Select(m => new CloneMappingDto
            {
                SourceId = m.SourceId,
                TargetId = m.TargetId,
                SourceDiskSignature = m.SourceDiskSignature,
                SourceDiskSerial = m.SourceDiskSerial,
                TargetDiskSignature = m.TargetDiskSignature,
                TargetDiskSerial = m.TargetDiskSerial,
            }).ToList(),
            ImageType = MapCloneImageType(request.ImageType),
            Description = request.Description,
            ContextMetadata = request.ContextMetadata,
        };

        return MapJob(await _client.StartCloneAsync(dto, cancellationToken).ConfigureAwait(false));
    }

    public async Task<EngineJob> ConvertToVirtualDiskAsync(
        EngineConvertRequest request,
        CancellationToken cancellationToken = default)
    {
        // An unlisted target format maps to Vhdx.
        var dto = new ConvertToVirtualDiskRequestDto
        {
            SourceImagePath = request.SourceImagePath,
            TargetPath = request.TargetPath,
            TargetFormat = MapVirtualDiskFormat(request.TargetFormat),
            Password = request.Password,
            Description = request.Description,
        };

        return MapJob(await _client.ConvertToVirtualDiskAsync(dto, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Only the JobNotFound fault becomes null; every other fault, and any other exception, reaches
    /// the caller.
    /// </summary>
    public async Task<EngineJob?> GetJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        try
        {
            var dto = await _client.GetJobAsync(jobId, cancellationToken).ConfigureAwait(false);
            return MapJob(dto);
        }
        catch (DiskImageServiceException ex) when (ex.ErrorCode == "JobNotFound")
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<EngineJob>> GetActiveJobsAsync(CancellationToken cancellationToken = default)
    {
        // Each returned job passes through MapJob into a new list.
        var result = await _client.GetActiveJobsAsync(cancellationToken).ConfigureAwait(false);
        return result.Jobs.Select(MapJob).ToList();
    }

    public async Task<IReadOnlyList<EngineJob>> GetJobsAsync(CancellationToken cancellationToken = default)
    {
        var result = await _client.GetJobsAsync(cancellationToken).ConfigureAwait(false);
        return result.Jobs.Select(MapJob).ToList();
    }

    public async Task CancelJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        await _client.CancelJobAsync(jobId, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetVerifyAfterBackupAsync(string jobId, bool verifyAfterBackup, CancellationToken cancellationToken = default)
    {
        await _client.SetVerifyAfterBackupAsync(jobId, verifyAfterBackup, cancellationToken).ConfigureAwait(false);
    }

    public async Task AcknowledgeJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        await _client.AcknowledgeJobAsync(jobId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The return value is the job the service creates for the retry.
    /// </summary>
    public async Task<EngineJob> RetrySecondCopyAsync(string backupJobId, CancellationToken cancellationToken = default)
    {
        return MapJob(await _client.RetrySecondCopyAsync(backupJobId, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Completes at once without calling the service.
    /// </summary>
    public Task RescanDisksAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public async Task StoreNetworkCredentialAsync(EngineNetworkCredential credential, CancellationToken cancellationToken = default)
    {
        // One credential is sent as a single-entry sync request; its RemoteCredentials list is
        // left unset.
        var request = new SyncCredentialsRequestDto
        {
            Credentials = new List<NetworkCredentialDto>
            {
                new()
                {
                    UncShareRoot = credential.UncShareRoot,
                    Username = credential.Username,
                    Password = credential.Password,
                },
            },
        };

        await _client.SyncCredentialsAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The client's task is returned directly rather than awaited, so exceptions surface when the
    /// caller awaits it.
    /// </summary>
    public Task StoreRemoteCredentialAsync(EngineRemoteCredential credential, CancellationToken cancellationToken = default)
    {
        var request = new SyncCredentialsRequestDto
        {
            RemoteCredentials = new List<RemoteCredentialDto>
            {
                new()
                {
                    Key = credential.Key,
                    Username = credential.Username,
                    Secret = credential.Secret,
                },
            },
        };

        return _client.SyncCredentialsAsync(request, cancellationToken);
    }

    public Task DeleteRemoteCredentialAsync(string key, CancellationToken cancellationToken = default)
    {
        return _client.DeleteRemoteCredentialAsync(new DeleteRemoteCredentialRequestDto { Key = key }, cancellationToken);
    }

    public Task MirrorSecondCopyRemovalsAsync(RemoteDestinationDto remote, IReadOnlyList<string> fileNames, string backupSetId, CancellationToken cancellationToken = default)
    {
        // The remote destination passes through Clone, and ToList copies the file names into a new
        // list.
        return _client.MirrorSecondCopyRemovalsAsync(new MirrorSecondCopyRemovalsRequestDto
        {
            Remote = remote.Clone(),
            FileNames = fileNames.ToList(),
            BackupSetId = backupSetId,
        }, cancellationToken);
    }

    /// <summary>
    /// Reports only the service's Connected flag; faults propagate.
    /// </summary>
    public async Task<bool> ConnectNetworkShareAsync(string uncPath, CancellationToken cancellationToken = default)
    {
        var request = new ConnectNetworkShareRequestDto { UncPath = uncPath };
        var result = await _client.ConnectNetworkShareAsync(request, cancellationToken).ConfigureAwait(false);
        return result.Connected;
    }

    /// <summary>
    /// Disposing the engine disposes the client, so no service call can follow on this instance.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _client.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// When the service sends no Progress, all six progress fields are null. CompletedWithWarnings
    /// is read from the raw contract state because MapJobState folds that state into Completed.
    /// Example: CompletedWithWarnings yields State Completed and CompletedWithWarnings true.
    /// </summary>
    private static EngineJob MapJob(JobDto dto) => new()
    {
        Id = dto.Id,
        Type = MapJobType(dto.Type),
        State = MapJobState(dto.State),
        CreatedAtUtc = dto.CreatedAtUtc,
        StartedAtUtc = dto.StartedAtUtc,
        CompletedAtUtc = dto.CompletedAtUtc,
        PercentComplete = dto.Progress?.PercentComplete,
        CurrentOperation = dto.Progress?.CurrentPhase,
        BytesProcessed = dto.Progress?.BytesProcessed,
        CurrentItem = dto.Progress?.CurrentFile,
        SpeedBytesPerSecond = dto.Progress?.SpeedBytesPerSecond,
        EstimatedRemainingSeconds = dto.Progress?.EstimatedRemainingSeconds,
        ErrorMessage = dto.ErrorMessage,
        ContextMetadata = dto.ContextMetadata,
        Warnings = dto.Warnings,
        Acknowledged = dto.Acknowledged,
        DefinitionId = dto.DefinitionId,
        DestinationPath = dto.DestinationPath,
        SecondCopy = dto.SecondCopy,
        FullBackupReason = dto.FullBackupReason,
        CompletedWithWarnings = dto.State == JobState.CompletedWithWarnings,
    };

    /// <summary>
    /// Any job type not listed, including values the service adds later, becomes Unknown.
    /// </summary>
    private static EngineJobType MapJobType(JobType type) => type switch
    {
        JobType.Backup => EngineJobType.Backup,
        JobType.Restore => EngineJobType.Restore,
        JobType.Validate => EngineJobType.Validate,
        JobType.Mount => EngineJobType.Mount,
        JobType.Clone => EngineJobType.Clone,
        JobType.Convert => EngineJobType.Convert,
        _ => EngineJobType.Unknown,
    };

    /// <summary>
    /// Completed and CompletedWithWarnings both map to Completed; MapJob keeps the difference in
    /// its own flag. Unlisted states become Unknown.
    /// </summary>
    private static EngineJobState MapJobState(JobState state) => state switch
    {
        JobState.Queued => EngineJobState.Queued,
        JobState.Running => EngineJobState.Running,
        JobState.Waiting => EngineJobState.Waiting,
        JobState.Completed => EngineJobState.Completed,
        JobState.CompletedWithWarnings => EngineJobState.Completed,
        JobState.Failed => EngineJobState.Failed,
        JobState.Cancelled => EngineJobState.Cancelled,
        _ => EngineJobState.Unknown,
    };

    /// <summary>
    /// An unlisted level becomes Normal rather than failing.
    /// </summary>
    private static CompressionLevel MapCompressionLevel(EngineCompressionLevel level) => level switch
    {
        EngineCompressionLevel.None => CompressionLevel.None,
        EngineCompressionLevel.Fast => CompressionLevel.Fast,
        EngineCompressionLevel.Normal => CompressionLevel.Normal,
        EngineCompressionLevel.High => CompressionLevel.High,
        EngineCompressionLevel.Maximum => CompressionLevel.Maximum,
        _ => CompressionLevel.Normal,
    };

    /// <summary>
    /// An unlisted image type becomes a full backup.
    /// </summary>
    private static BackupImageType MapImageType(EngineImageType type) => type switch
    {
        EngineImageType.Full => BackupImageType.Full,
        EngineImageType.Incremental => BackupImageType.Incremental,
        EngineImageType.Differential => BackupImageType.Differential,
        _ => BackupImageType.Full,
    };

    /// <summary>
    /// Mirrors MapImageType but targets the clone enum; an unlisted type becomes Full.
    /// </summary>
    private static CloneImageType MapCloneImageType(EngineImageType type) => type switch
    {
        EngineImageType.Full => CloneImageType.Full,
        EngineImageType.Incremental => CloneImageType.Incremental,
        EngineImageType.Differential => CloneImageType.Differential,
        _ => CloneImageType.Full,
    };

    /// <summary>
    /// An unlisted format becomes Vhdx.
    /// </summary>
    private static VirtualDiskFormat MapVirtualDiskFormat(EngineVirtualDiskFormat format) => format switch
    {
        EngineVirtualDiskFormat.Vhd => VirtualDiskFormat.Vhd,
        EngineVirtualDiskFormat.Vhdx => VirtualDiskFormat.Vhdx,
        _ => VirtualDiskFormat.Vhdx,
    };
}
