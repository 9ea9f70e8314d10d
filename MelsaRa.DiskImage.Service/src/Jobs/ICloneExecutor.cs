/*
 * Runs a clone for a job id from its request, cancellably.
 */
using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

public interface ICloneExecutor
{
    Task ExecuteAsync(string jobId, StartCloneRequestDto request, CancellationToken cancellationToken);
}
