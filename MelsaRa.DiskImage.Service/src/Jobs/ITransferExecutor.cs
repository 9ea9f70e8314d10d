using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

public interface ITransferExecutor
{
    /// <summary>
    /// Runs one transfer job; GetTransferStatusAsync can compare remote and local state without
    /// copying data.
    /// </summary>
    Task ExecuteAsync(string jobId, StartTransferRequestDto request, CancellationToken cancellationToken);

    /// <summary>
    /// Checks whether the remote source file includes (or completes) this image's local
    /// transfer state, without copying any data. <c>null</c> when there is nothing on disk
    /// to compare against — there is no reference state to evaluate the remote file against.
    /// </summary>
    Task<TransferStatusDto?> GetTransferStatusAsync(string jobId, CancellationToken cancellationToken = default);
}
