/*
 * Validates an image for a job id and returns a ValidationResultDto; cancellable.
 */
using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

public interface IValidateExecutor
{
    Task<ValidationResultDto> ExecuteAsync(string jobId, ValidateImageRequestDto request, CancellationToken cancellationToken);
}
