/*
 * Turns a ServiceRequest into a ServiceResponse asynchronously, given the caller's CallerElevation
 * level and a cancellation token.
 */
using MelsaRa.DiskImage.Contracts.Protocol;
using MelsaRa.DiskImage.Service.Security;

namespace MelsaRa.DiskImage.Service.Dispatch;

public interface IRequestDispatcher
{
    Task<ServiceResponse> DispatchAsync(
        ServiceRequest request,
        CallerElevation caller,
        CancellationToken cancellationToken);
}
