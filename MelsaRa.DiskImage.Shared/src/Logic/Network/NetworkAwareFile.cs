/*
 * Checks whether a file exists within a five-second limit, so a slow or unreachable path is
 * reported as absent instead of blocking the caller. A local path is checked first. If that file
 * is missing, a mapped drive letter is turned into its UNC form and checked again. UNC checks run
 * ExistsUncCore on a worker task: it tries File.Exists, then asks NetworkShareConnector to make
 * the share reachable, possibly with stored credentials, and tries once more. A stopwatch shared
 * with the caller lets it stop when the budget is spent. Every timeout or exception becomes false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.DiskImage.Contracts.Naming;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.Shared.Logic.Network;

public static class NetworkAwareFile
{
    private static readonly TimeSpan NetworkTimeout = TimeSpan.FromSeconds(5);

    public static bool Exists(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        if (!NetworkCredentialManager.IsUncPath(path))
        {
            try
            {
                var local = Task.Run(() => File.Exists(path));
                // Wait returns false once the limit passes. The task is not cancelled, so it keeps
                // running and its late result is simply dropped.
                if (!local.Wait(NetworkTimeout))
                {
                    Internals.Log?.Warning($"NetworkAwareFile: Timeout ({NetworkTimeout.TotalSeconds}s) checking '{path}' — treating as unavailable");
                    return false;
                }

                if (local.Result)
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }

            // The local check said no, but the path may sit on a mapped drive whose share is not
            // connected. For example, "Z:\img\a" with Z mapped to "\\nas\backup" becomes
            // "\\nas\backup\img\a". The resolver returns the input unchanged when it cannot map
            // it, and the equality test catches that case.
            var unc = NetworkDrivePathResolver.ResolveMappedDriveToUnc(path);
            return !string.IsNullOrEmpty(unc)
                && NetworkCredentialManager.IsUncPath(unc)
                && !string.Equals(unc, path, StringComparison.OrdinalIgnoreCase)
                && ExistsWithTimeout(unc);
        }

        return ExistsWithTimeout(path);
    }

    private static bool ExistsWithTimeout(string path)
    {
        // The stopwatch starts before the task is queued, so queueing delay counts against the
        // same five-second budget that ExistsUncCore checks.
        var sw = Stopwatch.StartNew();

        try
        {
            var task = Task.Run(() => ExistsUncCore(path, sw, NetworkTimeout));

            if (task.Wait(NetworkTimeout))
            {
                return task.Result;
            }

            Internals.Log?.Warning($"NetworkAwareFile: Timeout ({NetworkTimeout.TotalSeconds}s) checking '{path}' — treating as unavailable");
            return false;
        }
        catch (AggregateException ex)
        {
            Internals.Log?.Warning($"NetworkAwareFile: Exception checking '{path}': {ex.InnerException?.Message ?? ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning($"NetworkAwareFile: Exception checking '{path}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns true as soon as the first File.Exists succeeds. The budget is checked before and
    /// after EnsureShareAccessible so no further I/O runs once the caller has stopped waiting.
    /// EnsureShareAccessible itself is not time-limited here.
    /// </summary>
    internal static bool ExistsUncCore(string path, Stopwatch budget, TimeSpan timeout)
    {
        try
        {
            if (File.Exists(path))
            {
                return true;
            }
        }
        catch
        {
            return false;
        }

        if (budget.Elapsed >= timeout)
        {
            return false;
        }

        if (NetworkShareConnector.EnsureShareAccessible(path))
        {
            if (budget.Elapsed >= timeout)
            {
                return false;
            }

            try
            {
                return File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        return false;
    }
}
