using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Network;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEAL;


namespace MelsaRa.DiskImage.Shared.Engine;

/// <summary>
/// Direct (in-process) implementation of <see cref="IDiskImageEngine"/>.
/// </summary>
/// <remarks>
/// This owns its own imaging engine (<see cref="DiskImageEAL"/>) and runs every operation inside the calling
/// process. It serves the modes where there is no service process to talk to: Fortress mode and
/// the portable distribution (see <see cref="EngineFactory.ShouldForceDirectMode"/>).
/// </remarks>
public sealed class DirectEalEngine : IDiskImageEngine, IAsyncDisposable
{
    /// <summary>
    /// Null before InitializeAsync and after DisposeAsync.
    /// </summary>
    private DiskImageEAL _eal;
    private bool _isReady;

    public bool IsReady => _isReady && (_eal?.IsInitialized ?? false);

    /// <summary>In this implementation the engine runs in the calling process.</summary>
    public bool IsDirectMode => true;

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Returns early only once a run has finished. Two calls made before that both create an
        // engine.
        if (_isReady)
            return Task.CompletedTask;

        return Task.Run(() =>
        {
            Logging.Internals.Log?.Info("DirectEalEngine: Initializing EAL...");

            // Fortress mode uses a dedicated engine log file; otherwise produce the engine log only
            // when enabled by config.
            string engineLoggingFilename = (GlobalSettings.CheckLogEngineEnabledFromFile ||
                SharedConfig.IsFortressMode)
                ? SharedConfig.EngineLoggingFilename
                : null;

            // Send the engine's crash dumps into the host's log folder before the engine is created.
            EalCrashDumps.Configure(SharedConfig.LoggingPath);

            // The crash dump folder must be configured before this line, since the engine is
            // created here.
            _eal = new DiskImageEAL(engineLoggingFilename, SharedConfig.EngineLoggingRegKey);

            // The engine contains a failure instead of throwing it and invokes these callbacks.
            // Log them too, or they vanish without a trace.
            DiskImageEAL.SilentEngineErrorDetected -= LogSilentEngineError;
            DiskImageEAL.SilentEngineErrorDetected += LogSilentEngineError;
            DiskImageEAL.CallbackFailed -= LogCallbackFailed;
            DiskImageEAL.CallbackFailed += LogCallbackFailed;

            // Set last, so IsReady stays false if anything above throws.
            _isReady = true;
            Logging.Internals.Log?.Info("DirectEalEngine: EAL initialized.");
        }, cancellationToken);
    }

    private static void LogSilentEngineError(SilentEngineError error)
    {
        Logging.Internals.Log?.Warning($"{error.Operation} returned success, but the engine recorded an error: " +
            $"'{error.ErrorText}' (EngineError={error.EngineError}, NtStatus={error.NtStatusError}, " +
            $"policy={DiskImageEAL.SilentEngineErrorHandling})");
    }

    private static void LogCallbackFailed(string kind, Exception ex)
    {
        Logging.Internals.Log?.Error("An engine " + kind + " handler failed; the engine got a neutral answer.", ex);
    }

    /// <summary>Expose the underlying EAL instance for callers that need direct access (advanced).</summary>
    public DiskImageEAL GetEal() => _eal;

    public T GetNativeEngine<T>() where T : class => _eal as T;

    #region Not supported in direct mode

    public Task<EngineJob> StartBackupAsync(EngineBackupRequest request, CancellationToken cancellationToken = default) => throw JobApiNotAvailable(nameof(StartBackupAsync));
    public Task<EngineJob> StartRestoreAsync(EngineRestoreRequest request, CancellationToken cancellationToken = default) => throw JobApiNotAvailable(nameof(StartRestoreAsync));
    public Task<EngineJob> ValidateImageAsync(EngineValidateRequest request, CancellationToken cancellationToken = default) => throw JobApiNotAvailable(nameof(ValidateImageAsync));
    public Task<EngineMountResult> MountImageAsync(EngineMountRequest request, CancellationToken cancellationToken = default) => throw JobApiNotAvailable(nameof(MountImageAsync));
    public Task UnmountImageAsync(string mountId, bool force = false, CancellationToken cancellationToken = default) => throw JobApiNotAvailable(nameof(UnmountImageAsync));
    public Task<EngineJob> StartCloneAsync(EngineCloneRequest request, CancellationToken cancellationToken = default) => throw JobApiNotAvailable(nameof(StartCloneAsync));
    public Task<EngineJob> ConvertToVirtualDiskAsync(EngineConvertRequest request, CancellationToken cancellationToken = default) => throw JobApiNotAvailable(nameof(ConvertToVirtualDiskAsync));
    public Task<EngineJob> GetJobAsync(string jobId, CancellationToken cancellationToken = default) => throw JobApiNotAvailable(nameof(GetJobAsync));
    // The job list is empty rather than unavailable.
    public Task<IReadOnlyList<EngineJob>> GetActiveJobsAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<EngineJob>>(Array.Empty<EngineJob>());
    public Task<IReadOnlyList<EngineJob>> GetJobsAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<EngineJob>>(Array.Empty<EngineJob>());
    public Task CancelJobAsync(string jobId, CancellationToken cancellationToken = default) => throw JobApiNotAvailable(nameof(CancelJobAsync));

    private static NotSupportedException JobApiNotAvailable(string member)
        => new($"DirectEalEngine.{member}: the job API is not available in direct (in-process) mode. " +
            "Check IDiskImageEngine.IsDirectMode and run the operation through the in-process workflow instead.");

    /// <summary>
    /// Accepted and ignored, because direct mode has no jobs to change or acknowledge.
    /// </summary>
    public Task SetVerifyAfterBackupAsync(string jobId, bool verifyAfterBackup, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task AcknowledgeJobAsync(string jobId, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<EngineJob> RetrySecondCopyAsync(string backupJobId, CancellationToken cancellationToken = default) => throw new NotSupportedException("The second copy is made by the service; direct mode has none to retry.");
    #endregion

    public Task RescanDisksAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing when the engine is not initialised instead of throwing.
        if (_eal?.IsInitialized ?? false)
            _eal.RescanDisks();
        return Task.CompletedTask;
    }

    public Task StoreNetworkCredentialAsync(EngineNetworkCredential credential, CancellationToken cancellationToken = default)
    {
        // Direct mode runs in-process: no service to hand it to, so it lands in the host's Credential Manager.
        NetworkCredentialManager.SaveCredential(credential.UncShareRoot, credential.Username, credential.Password);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Remote credentials are accepted and dropped in direct mode. Nothing is stored or deleted.
    /// </summary>
    public Task StoreRemoteCredentialAsync(EngineRemoteCredential credential, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task DeleteRemoteCredentialAsync(string key, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task MirrorSecondCopyRemovalsAsync(RemoteDestinationDto remote, IReadOnlyList<string> fileNames, string backupSetId, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task<bool> ConnectNetworkShareAsync(string uncPath, CancellationToken cancellationToken = default)
        => Task.FromResult(NetworkShareConnector.EnsureShareAccessible(uncPath));

    /// <summary>
    /// Only drops the reference. Nothing is called on the engine itself here.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _eal = null;
        _isReady = false;
        return ValueTask.CompletedTask;
    }
}
