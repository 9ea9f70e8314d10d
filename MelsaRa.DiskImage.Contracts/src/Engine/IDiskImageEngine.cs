/*
 * Declares what the UI can ask of the imaging engine, whether it runs in-process or behind the
 * service. Long operations return an EngineJob whose id the caller then passes to GetJobAsync,
 * CancelJobAsync, SetVerifyAfterBackupAsync, AcknowledgeJobAsync or RetrySecondCopyAsync. Mounting
 * instead returns its own result, and unmounting takes a mount id. IEngineSettingsProvider is a
 * separate, read-only view of the service's settings for the engine host.
 */
using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Contracts.Engine;

/// <summary>
/// The imaging engine as the UI sees it: in-process (direct mode) or behind the service.
/// </summary>
public interface IDiskImageEngine
{
    bool IsReady { get; }
    bool IsDirectMode { get; }
    /// <summary>
    /// Its constraint limits it to reference types; which type each mode can hand back is up to the
    /// implementation.
    /// </summary>
    T GetNativeEngine<T>() where T : class;
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<EngineJob> StartBackupAsync(EngineBackupRequest request, CancellationToken cancellationToken = default);
    Task<EngineJob> StartRestoreAsync(EngineRestoreRequest request, CancellationToken cancellationToken = default);
    Task<EngineJob> ValidateImageAsync(EngineValidateRequest request, CancellationToken cancellationToken = default);
    Task<EngineMountResult> MountImageAsync(EngineMountRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a mount id rather than a job id; force defaults to false.
    /// </summary>
    Task UnmountImageAsync(string mountId, bool force = false, CancellationToken cancellationToken = default);
    Task<EngineJob> StartCloneAsync(EngineCloneRequest request, CancellationToken cancellationToken = default);
    Task<EngineJob> ConvertToVirtualDiskAsync(EngineConvertRequest request, CancellationToken cancellationToken = default);

    Task<EngineJob> GetJobAsync(string jobId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<EngineJob>> GetActiveJobsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<EngineJob>> GetJobsAsync(CancellationToken cancellationToken = default);
    Task CancelJobAsync(string jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Changes verification for a backup that has already started, addressed by its job id.
    /// </summary>
    Task SetVerifyAfterBackupAsync(string jobId, bool verifyAfterBackup, CancellationToken cancellationToken = default);
    Task AcknowledgeJobAsync(string jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the id of the backup job, not of an earlier transfer, and returns an EngineJob for the
    /// retry.
    /// </summary>
    Task<EngineJob> RetrySecondCopyAsync(string backupJobId, CancellationToken cancellationToken = default);
    Task RescanDisksAsync(CancellationToken cancellationToken = default);

    Task StoreNetworkCredentialAsync(EngineNetworkCredential credential, CancellationToken cancellationToken = default);
    Task StoreRemoteCredentialAsync(EngineRemoteCredential credential, CancellationToken cancellationToken = default);
    Task DeleteRemoteCredentialAsync(string key, CancellationToken cancellationToken = default);
    Task MirrorSecondCopyRemovalsAsync(RemoteDestinationDto remote, IReadOnlyList<string> fileNames, string backupSetId, CancellationToken cancellationToken = default);
    Task<bool> ConnectNetworkShareAsync(string uncPath, CancellationToken cancellationToken = default);
}

/// <summary>The service's settings the engine host reads.</summary>
public interface IEngineSettingsProvider
{
    string GlobalSettingsPath { get; }
    bool IsEngineLoggingEnabled { get; }
}
