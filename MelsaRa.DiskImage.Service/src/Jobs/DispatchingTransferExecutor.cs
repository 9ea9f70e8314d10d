using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Sends a transfer job to the executor for its destination kind: a copy against a folder, an
/// upload against a network server. The choice is made once, on the request.
/// </summary>
public sealed class DispatchingTransferExecutor : ITransferExecutor
{
    private readonly ITransferExecutor _folder;
    private readonly ITransferExecutor _cloud;

    public DispatchingTransferExecutor(ITransferExecutor folder, ITransferExecutor cloud)
    {
        _folder = folder;
        _cloud = cloud;
    }

    /// <summary>
    /// A non-null Remote alone picks the cloud executor; nothing else in the request is looked at.
    /// </summary>
    public Task ExecuteAsync(string jobId, StartTransferRequestDto request, CancellationToken cancellationToken)
        => (request.Remote != null ? _cloud : _folder).ExecuteAsync(jobId, request, cancellationToken);

    /// <summary>
    /// A job is only ever tracked by the executor it was dispatched to, so asking both in order finds
    /// its status wherever it was started.
    /// </summary>
    public async Task<TransferStatusDto?> GetTransferStatusAsync(string jobId, CancellationToken cancellationToken = default)
        => await _folder.GetTransferStatusAsync(jobId, cancellationToken).ConfigureAwait(false)
            ?? await _cloud.GetTransferStatusAsync(jobId, cancellationToken).ConfigureAwait(false);
}
