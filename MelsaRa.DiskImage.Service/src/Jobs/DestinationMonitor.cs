using System.Net;
using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Service.Settings;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Prüft, ob ein Ziel erreichbar ist (lokales Laufwerk, Netzwerkfreigabe).
/// </summary>
public sealed class DestinationMonitor : IDestinationMonitor
{
    private readonly ILogger<DestinationMonitor> _logger;
    private readonly IRemoteStoreFactory? _remoteStores;
    private readonly Func<string, int>? _connectShare;

    /// <summary>
    /// With neither optional dependency given, remote requests fall back to the path check, and an
    /// unreachable share is judged without trying its stored credential.
    /// </summary>
    public DestinationMonitor(
        ILogger<DestinationMonitor> logger,
        IRemoteStoreFactory? remoteStores = null,
        Func<string, int>? connectShare = null)
    {
        _logger = logger;
        _remoteStores = remoteStores;
        _connectShare = connectShare;
    }

    /// <inheritdoc />
    public Task<bool> IsAvailableAsync(StartTransferRequestDto request, CancellationToken cancellationToken = default)
    {
        // A request without remote settings, or a monitor without a store factory, is judged by
        // its destination path alone.
        if (request.Remote is null || _remoteStores is null)
        {
            return IsAvailableAsync(request.DestinationPath, cancellationToken);
        }

        // The remote check blocks, so it runs on the thread pool; the caller's token goes to the
        // check itself, not to Task.Run, so a cancelled token yields false rather than a cancelled
        // task.
        return Task.Run(() => IsRemoteAvailable(request.Remote, cancellationToken), CancellationToken.None);
    }

    /// <summary>
    /// Judges a remote destination by actually opening it and checking that it is available.
    /// </summary>
    private bool IsRemoteAvailable(RemoteDestinationDto remote, CancellationToken cancellationToken)
    {
        // Logs the failure and reports not yet available; only failures that waiting may cure
        // reach it.
        bool Available(Exception ex)
        {
            _logger.LogDebug(ex, "Destination availability check failed for {Destination}", remote.ToDisplayLocation());
            return false;
        }

        try
        {
            using IChecksummedFileStore store = _remoteStores!.Open(remote);
            store.EnsureAvailable(cancellationToken);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        // Waiting does not cure a lasting failure, so it does not hold the job back.
        catch (Exception ex) when (IsLasting(ex))
        {
            return true;
        }
        catch (Exception ex)
        {
            return Available(ex);
        }
    }

    /// <summary>
    /// A failure that waiting will not cure: a missing or refused credential, a full
    /// destination, or a client error status (4xx other than request timeout and
    /// too many requests).
    /// </summary>
    internal static bool IsLasting(Exception ex) => ex switch
    {
        RemoteCredentialMissingException or UnauthorizedAccessException or FileStoreFullException => true,

        FileStoreException failure when failure.IsTimeout => false,
        FileStoreException { StatusCode: { } status } => (int)status is >= 400 and < 500
                                                          and not (int)HttpStatusCode.RequestTimeout
                                                          and not (int)HttpStatusCode.TooManyRequests,

        InvalidOperationException => true,

        _ => false,
    };

    /// <summary>
    /// Whether an upload failure is likely to pass on its own:
    ///
    /// <list type="bullet">
    /// <item><description>HTTP request failures other than TLS, authentication, proxy tunnel
    /// and configuration limit errors.</description></item>
    /// <item><description>I/O failures caused by a socket error.</description></item>
    /// <item><description>Storage timeouts and status codes that are not lasting.</description></item>
    /// </list>
    /// </summary>
    internal static bool IsPassingUploadFailure(Exception ex) => ex switch
    {
        HttpRequestException http => http.HttpRequestError is not (
            HttpRequestError.SecureConnectionError
            or HttpRequestError.UserAuthenticationError
            or HttpRequestError.ProxyTunnelError
            or HttpRequestError.ConfigurationLimitExceeded),

        IOException { InnerException: System.Net.Sockets.SocketException } => true,

        FileStoreException failure => (failure.IsTimeout || failure.StatusCode is not null) && !IsLasting(failure),

        _ => false,
    };

    /// <inheritdoc />
    public Task<bool> IsAvailableAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        try
        {
            // For "\\srv\share\img.tib" the parent is "\\srv\share", the share that has to exist.
            string? parentDir = Path.GetDirectoryName(destinationPath);
            if (string.IsNullOrEmpty(parentDir))
            {
                // Destination path has no directory component (e.g. "D:\")
                string? root = Path.GetPathRoot(destinationPath);
                // An empty or relative path with no root cannot be judged and is reported
                // unavailable.
                if (string.IsNullOrEmpty(root))
                    return Task.FromResult(false);

                // A UNC server root is only testable against the share behind it
                return Task.FromResult(Directory.Exists(root)
                    || IsUncPath(root) && ConnectsWithStoredCredential(root));
            }

            if (Directory.Exists(parentDir))
                return Task.FromResult(true);

            // Server may exist but share not mounted - try the root of the UNC path
            if (IsUncPath(parentDir))
            {
                // For "\\srv\share\sub" this gives "\\srv\share"; a path with fewer than two
                // segments is returned unchanged.
                string uncRoot = GetUncRoot(parentDir);

                // Not reachable right away is not a verdict: the share may still
                // connect with its stored credential
                return Task.FromResult(Directory.Exists(uncRoot)
                    || ConnectsWithStoredCredential(parentDir));
            }

            // For drive letters, check if the drive itself exists
            string? driveRoot = Path.GetPathRoot(parentDir);
            // A relative path has no root and so reports false.
            bool available = !string.IsNullOrEmpty(driveRoot) && Directory.Exists(driveRoot);
            return Task.FromResult(available);
        }
        catch (Exception ex)
        {
            // Any exception from the path calls, including an invalid path, counts as unavailable
            // rather than failing the caller.
            _logger.LogDebug(ex, "Destination availability check failed for {Path}", destinationPath);
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc />
    public async Task<bool> WaitForAvailabilityAsync(string destinationPath, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        // The last sleep is cut short so the total wait does not pass the timeout; with 12 s,
        // checks run at about 0, 5 and 10 s, then it sleeps 2 s and stops.
        TimeSpan pollInterval = TimeSpan.FromSeconds(5);

        while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
        {
            bool available = await IsAvailableAsync(destinationPath, cancellationToken).ConfigureAwait(false);
            if (available)
                return true;

            // Sleep only the remaining time so the total wait stays within timeout
            TimeSpan remaining = deadline - DateTime.UtcNow;
            TimeSpan toSleep = remaining < pollInterval ? remaining : pollInterval;
            if (toSleep > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(toSleep, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the wait with false instead of throwing.
                    break;
                }
            }
        }

        return false;
    }

    private static bool IsUncPath(string path) => path.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>
    /// Connects an unreachable share with the credential saved for it.
    ///
    /// A failure that waiting cannot change counts as available, so the job is not
    /// held back by it; a failure worth waiting for counts as not yet available.
    /// </summary>
    private bool ConnectsWithStoredCredential(string path)
    {
        // Without a connect callback nothing can be tried, so the share counts as not yet
        // available.
        if (_connectShare is null)
        {
            return false;
        }

        int reason = _connectShare(path);
        if (reason == 0)
        {
            _logger.LogInformation("Destination {Path}: connected the share with its stored credential", path);
            return true;
        }

        // The callback reports -2 when it made no judgement; the monitor keeps waiting.
        if (reason == -2)
        {
            return false;
        }

        // A lasting refusal counts as available so the job proceeds and reports the real error.
        if (!NetworkDestinationWait.IsWorthWaitingFor(reason))
        {
            _logger.LogWarning(
                "Destination {Path}: the share refused its stored credential ({Reason}); not waiting for it",
                path, NetworkDestinationWait.Describe(reason));
            return true;
        }

        _logger.LogInformation(
            "Destination {Path} is not reachable yet: {Reason}",
            path, NetworkDestinationWait.Describe(reason));
        return false;
    }

    private static string GetUncRoot(string uncPath)
    {
        // For UNC paths, the root is \\Server\Share
        string[] parts = uncPath.TrimStart('\\').Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return (parts.Length >= 2) ? $@"\\{parts[0]}\{parts[1]}" : uncPath;
    }
}
