/*
 * Converts paths on a mapped drive letter into the equivalent UNC path. It first asks the network
 * provider through WNetGetConnection and falls back to the per-user persistent mapping stored
 * under HKCU\Network\<letter>. Any input that is not a drive-letter path, or whose letter maps to
 * nothing, is returned unchanged. NetworkAwareFile relies on that to tell whether a mapping was
 * found.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.Shared.Logic.Network;

public static class NetworkDrivePathResolver
{
    private const int NO_ERROR = 0;
    private const int ERROR_MORE_DATA = 234;

    [DllImport("mpr.dll", CharSet = CharSet.Auto)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    /// <summary>
    /// Accepts "X:", "X:\..." and "X:/..." forms. For example, "z:/img/a" with Z mapped to
    /// "\\nas\share\" gives drive 'Z', remainder "img/a" and root "\\nas\share", resolving to
    /// "\\nas\share\img/a". Slashes inside the remainder are not converted.
    /// </summary>
    public static string ResolveMappedDriveToUnc(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        if (path.StartsWith(@"\\"))
        {
            return path;
        }

        if (path.Length < 2
            || path[1] != ':'
            || !char.IsLetter(path[0]))
        {
            return path;
        }

        // A drive-relative path such as "C:foo" has no root separator after the colon and is left
        // alone.
        if (path.Length > 2 && path[2] != '\\' && path[2] != '/')
        {
            return path;
        }

        var driveLetter = char.ToUpperInvariant(path[0]);
        var uncRoot = ResolveViaWNet($"{driveLetter}:") ?? ResolveViaRegistry(driveLetter);

        if (string.IsNullOrEmpty(uncRoot))
        {
            return path;
        }

        var remainder = path.Substring(2).TrimStart('\\', '/');
        var resolved = uncRoot.TrimEnd('\\');

        if (remainder.Length > 0)
        {
            resolved = resolved + "\\" + remainder;
        }

        Internals.Log?.Info($"NetworkDrivePathResolver: Resolved mapped drive path '{path}' to UNC path '{resolved}'");

        return resolved;
    }

    /// <summary>
    /// Starts with a 512-character buffer. On ERROR_MORE_DATA the call has written the required
    /// size into bufferLen, so it retries once with that size. Any other failure, or a result
    /// without a leading "\\", returns null and the registry fallback is tried.
    /// </summary>
    private static string? ResolveViaWNet(string driveLetter)
    {
        try
        {
            var bufferLen = 512;
            var sb = new StringBuilder(bufferLen);
            var result = WNetGetConnection(driveLetter, sb, ref bufferLen);

            if (result == ERROR_MORE_DATA)
            {
                sb = new StringBuilder(bufferLen);
                result = WNetGetConnection(driveLetter, sb, ref bufferLen);
            }

            if (result == NO_ERROR)
            {
                var unc = sb.ToString();
                if (!string.IsNullOrEmpty(unc) && unc.StartsWith(@"\\"))
                {
                    return unc;
                }
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning($"NetworkDrivePathResolver: WNetGetConnection failed for '{driveLetter}': {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Reads the RemotePath value of the current user's mapping key for the letter and returns it
    /// only if it looks like a UNC path.
    /// </summary>
    private static string? ResolveViaRegistry(char driveLetter)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                $@"Network\{driveLetter}");
            if (key?.GetValue("RemotePath") is string remote
                && !string.IsNullOrEmpty(remote)
                && remote.StartsWith(@"\\"))
            {
                return remote;
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning($"NetworkDrivePathResolver: Registry lookup failed for '{driveLetter}:': {ex.Message}");
        }

        return null;
    }
}
