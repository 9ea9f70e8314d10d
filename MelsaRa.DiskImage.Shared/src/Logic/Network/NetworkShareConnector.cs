/*
 * Makes an SMB share reachable for the current logon session through mpr.dll.
 * EnsureShareAccessible reduces a path to its share root and probes it with Directory.Exists. Only
 * when that probe fails does it fetch stored credentials from NetworkCredentialManager and call
 * WNetAddConnection2 with them. Success is judged by probing again, not by the connect result.
 * Connect handles a conflicting existing session by force-disconnecting and retrying once, and it
 * logs failures with messages from SmbErrorMapper.
 */
using System.IO;
using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.Shared.Logic.Network;

public static class NetworkShareConnector
{
    private const int NO_ERROR = 0;
    private const int ERROR_ALREADY_ASSIGNED = 85;
    /// <summary>
    /// Error 1219 is what Windows returns when the same server is already connected under different
    /// credentials.
    /// </summary>
    private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

    private const int RESOURCETYPE_DISK = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, uint flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string lpName, uint dwFlags, bool fForce);

    /// <summary>
    /// Returns true early when the share already answers, without reading any credentials.
    /// TryGetCredential returning true guarantees a non-empty username.
    /// </summary>
    public static bool ConnectWithStoredCredentials(string targetPath)
    {
        var uncShareRoot = NetworkCredentialManager.GetUncShareRoot(targetPath);
        if (uncShareRoot == null)
        {
            return false;
        }

        if (IsShareAccessible(uncShareRoot))
        {
            Internals.Log?.Info($"NetworkShareConnector: Share '{uncShareRoot}' is already accessible");
            return true;
        }

        if (!NetworkCredentialManager.TryGetCredential(uncShareRoot, out var username, out var password))
        {
            Internals.Log?.Warning($"NetworkShareConnector: No stored credentials for '{uncShareRoot}'");
            return false;
        }

        Internals.Log?.Info($"NetworkShareConnector: Connecting to '{uncShareRoot}' as '{username}'");

        return Connect(uncShareRoot, username!, password!);
    }

    /// <summary>
    /// Leaving lpLocalName unset creates a connection without a drive letter, and flags 0 does not
    /// record it in the user profile. The retry after a conflict happens only if Disconnect
    /// succeeds. Otherwise the original error code is the one logged.
    /// </summary>
    public static bool Connect(string uncShareRoot, string username, string password)
    {
        var nr = new NETRESOURCE
        {
            dwType = RESOURCETYPE_DISK,
            lpRemoteName = uncShareRoot
        };

        var result = WNetAddConnection2(ref nr, password, username, 0);

        if (result == NO_ERROR)
        {
            Internals.Log?.Info($"NetworkShareConnector: Successfully connected to '{uncShareRoot}'");
            return true;
        }

        if (result == ERROR_SESSION_CREDENTIAL_CONFLICT || result == ERROR_ALREADY_ASSIGNED)
        {
            Internals.Log?.Info($"NetworkShareConnector: Existing session on '{uncShareRoot}' (code {result}), disconnecting before retry");

            if (Disconnect(uncShareRoot))
            {
                result = WNetAddConnection2(ref nr, password, username, 0);
                if (result == NO_ERROR)
                {
                    Internals.Log?.Info($"NetworkShareConnector: Successfully reconnected to '{uncShareRoot}'");
                    return true;
                }
            }
        }

        // When SmbErrorMapper has no friendly text, the message falls back to the numeric code
        // plus its symbolic name.
        var friendlyMessage = SmbErrorMapper.GetFriendlyMessage(result) ?? $"Win32 error {result} ({SmbErrorMapper.GetSymbolicName(result)})";
        var logMessage = $"NetworkShareConnector: WNetAddConnection2 failed for '{uncShareRoot}', " +
                         $"error={result} — {friendlyMessage}";
        Internals.Log?.Error(logMessage);

        return false;
    }

    /// <summary>
    /// Forcing closes the connection even when files are open on it. Only the exact name passed is
    /// cancelled.
    /// </summary>
    public static bool Disconnect(string uncShareRoot)
    {
        var result = WNetCancelConnection2(uncShareRoot, 0, fForce: true);
        if (result == NO_ERROR)
        {
            Internals.Log?.Info($"NetworkShareConnector: Disconnected from '{uncShareRoot}'");
            return true;
        }

        Internals.Log?.Warning($"NetworkShareConnector: WNetCancelConnection2 for '{uncShareRoot}' returned {result}");
        return false;
    }

    /// <summary>
    /// Directory.Exists has no timeout of its own, which is why NetworkAwareFile runs it on a
    /// time-limited task. Any exception counts as not accessible.
    /// </summary>
    public static bool IsShareAccessible(string uncShareRoot)
    {
        if (string.IsNullOrEmpty(uncShareRoot))
        {
            return false;
        }

        try
        {
            return Directory.Exists(uncShareRoot);
        }
        catch
        {
            return false;
        }
    }

    public static bool EnsureShareAccessible(string targetPath)
    {
        var uncShareRoot = NetworkCredentialManager.GetUncShareRoot(targetPath);
        if (uncShareRoot == null)
        {
            return false;
        }

        if (IsShareAccessible(uncShareRoot))
        {
            return true;
        }

        // The connect result is ignored on purpose, because the final probe decides the outcome
        // either way.
        ConnectWithStoredCredentials(targetPath);

        return IsShareAccessible(uncShareRoot);
    }
}
