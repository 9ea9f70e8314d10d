using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Returned by a backup run so the caller knows whether cancellation may still change the final
/// status.
/// </summary>
public enum BackupExecutionOutcome
{
    /// <summary>
    /// Nothing went wrong on its own. In full-user mode the shell decides whether to
    /// promote a later cancellation.
    /// </summary>
    CompletedUnlessCancelled,

    /// <summary>
    /// The service itself ran to a conclusion; honour the cancellation token.
    /// </summary>
    Completed,

    /// <summary>Completed, but one or more copy destinations failed to launch.</summary>
    CompletedWithWarningsUnlessCancelled,
}

/// <summary>
/// Runs one backup job; the outcome tells the caller how to treat a later cancellation and launch
/// warnings.
/// </summary>
public interface IBackupExecutor
{
    Task<BackupExecutionOutcome> ExecuteAsync(
        string jobId,
        StartBackupRequestDto request,
        CancellationToken cancellationToken);
}
