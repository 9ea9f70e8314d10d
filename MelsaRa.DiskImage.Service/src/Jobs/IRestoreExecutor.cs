/*
 * Runs a restore for a job id from its request, cancellably.
 */
using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

public interface IRestoreExecutor
{
    Task ExecuteAsync(string jobId, StartRestoreRequestDto request, CancellationToken cancellationToken);
}
