/*
 * Runs the service's request endpoint on a named pipe. ExecuteAsync creates one pipe instance at a
 * time and waits for a client. It hands the connected instance to ServeAsync on the thread pool
 * and at once creates the next instance, so several clients can be served side by side. Each
 * connection reads its caller's elevation once. It then reads a framed request, passes it with
 * that elevation to the dispatcher and writes the response before reading the next one. This
 * repeats until the client goes away or the service stops.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using MelsaRa.DiskImage.Contracts.Protocol;
using MelsaRa.DiskImage.Service.Security;
using Microsoft.Extensions.Hosting;

namespace MelsaRa.DiskImage.Service.Dispatch;

/// <summary>
/// The service's named pipe: accepts clients, reads their framed requests one after the other,
/// finds each caller's elevation and answers with what the dispatcher returns.
/// </summary>
public sealed class PipeServer : BackgroundService
{
    private readonly IRequestDispatcher _dispatcher;
    private readonly ILogger<PipeServer> _logger;
    private readonly string _pipeName;

    public PipeServer(IRequestDispatcher dispatcher, ILogger<PipeServer> logger, string? pipeName = null)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        // A null or blank name falls back to the protocol's shared pipe name, so service and
        // clients use the same pipe unless a name is given explicitly.
        _pipeName = string.IsNullOrWhiteSpace(pipeName) ? ProtocolInfo.PipeName : pipeName;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Listening on pipe {PipeName}", _pipeName);
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreatePipe();
                // Cancellation while waiting ends the accept loop through the
                // OperationCanceledException catch below.
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "The pipe {PipeName} could not accept a client", _pipeName);
                // The one-second pause keeps a pipe that fails over and over from turning the loop
                // into a busy spin of errors.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
                continue;
            }

            // The session is not awaited, so the loop can accept the next client at once.
            // CancellationToken.None lets the task start even during shutdown, and ServeAsync
            // watches stoppingToken itself and catches its own exceptions.
            _ = Task.Run(() => ServeAsync(pipe, stoppingToken), CancellationToken.None);
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        // Outside Windows the pipe is created without an access control list.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        // The service runs as LocalSystem; signed-in users must be able to write requests.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                // The elevation is read once per connection, before the first request, and applies
                // to every request sent over it.
                CallerElevation caller = FindCallerElevation(pipe);
                while (pipe.IsConnected && !stoppingToken.IsCancellationRequested)
                {
                    ServiceRequest? request = await MessageFraming.ReadAsync<ServiceRequest>(pipe, stoppingToken).ConfigureAwait(false);
                    // A null request ends this session, and the await using block then disposes
                    // the pipe.
                    if (request is null)
                        break;
                    ServiceResponse response = await _dispatcher.DispatchAsync(request, caller, stoppingToken).ConfigureAwait(false);
                    await MessageFraming.WriteAsync(pipe, response, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The client went away or the service stops.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "A pipe client was dropped");
            }
        }
    }

    /// <summary>
    /// The client's elevation: on Windows from its token (the Administrators group enabled, or
    /// only present in the linked token of a limited administrator); elsewhere root counts as
    /// elevated. Anything that cannot be read counts as not elevated.
    /// </summary>
    private CallerElevation FindCallerElevation(NamedPipeServerStream pipe)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return pipe.GetImpersonationUserName() == "root" ? CallerElevation.Elevated : CallerElevation.None;

            CallerElevation elevation = CallerElevation.None;
            // RunAsClient impersonates the connected client, so GetCurrent inside the delegate
            // returns the client's token rather than the service's. The result leaves the delegate
            // through the captured local.
            pipe.RunAsClient(() =>
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                // The checks run in order. IsSystem and the Administrators role come first. The
                // elevation type is queried only when both fail, and a failed query leaves None.
                if (identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    elevation = CallerElevation.Elevated;
                else if (GetTokenInformation(identity.Token, TokenElevationType, out int type, sizeof(int), out _)
                         && type == TokenElevationTypeLimited)
                    elevation = CallerElevation.LimitedAdministrator;
            });
            return elevation;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The caller's elevation could not be read; it is treated as not elevated");
            return CallerElevation.None;
        }
    }

    /// <summary>
    /// TokenElevationType is the information class passed to GetTokenInformation, and
    /// TokenElevationTypeLimited is the value it yields for a limited token.
    /// </summary>
    private const int TokenElevationType = 18;
    private const int TokenElevationTypeLimited = 3;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int tokenInformationClass, out int information,
        int length, out int returnLength);
}
