using System.Runtime.InteropServices;
using MelsaRa.DiskImage.Shared.KernelClient;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk.Dto;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

/// <summary>
/// Creates new virtual disk images.
/// </summary>
public static class VirtualDiskCreator
{
    private static readonly Win32VirtualDiskProvider _provider = new();

    /// <summary>
    /// Free space, in bytes, on the target's volume below which the target counts as full.
    /// </summary>
    internal const ulong TargetFullThresholdBytes = 64UL << 20;

    /// <summary>
    /// Free bytes available to the caller on <paramref name="targetPath"/>'s volume, or null
    /// when the volume cannot say.
    /// </summary>
    internal static ulong? TryGetFreeBytes(string targetPath)
    {
        try
        {
            // Full path first so a bare file name resolves to the current directory instead of
            // giving no directory.
            string? directory = Path.GetDirectoryName(Path.GetFullPath(targetPath));
            if (string.IsNullOrEmpty(directory))
            {
                return null;
            }

            // GetDiskFreeSpaceEx expects a directory name ending in a backslash.
            if (!directory.EndsWith('\\'))
            {
                directory += "\\";
            }

            // The first out value is the space free to the calling user, which can be less than
            // the total free when quotas apply.
            if (VirtDiskNativeMethods.GetDiskFreeSpaceEx(directory, out ulong free, out _, out _))
            {
                return free;
            }

            VirtualDiskLog.Info($"VirtualDiskCreator: free space of '{directory}' unknown (0x{Marshal.GetLastPInvokeError():X8}).");
            return null;
        }
        catch (Exception fsEx) when (fsEx is ArgumentException or IOException or NotSupportedException or System.Security.SecurityException)
        {
            VirtualDiskLog.Info($"VirtualDiskCreator: free space for '{targetPath}' unknown: {fsEx.Message}");
            return null;
        }
    }

    private static void TryDispose(Win32InternalAttachment? attach, string filePath)
    {
        if (attach is null)
            return;

        try
        {
            attach.Dispose();
        }
        catch (Exception detachEx)
        {
            VirtualDiskLog.Warning($"VirtualDiskCreator: detach of '{filePath}' threw during teardown: {detachEx.Message}");
        }
    }

    private static void TryDeletePartialTarget(string targetPath)
    {
        try
        {
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
                VirtualDiskLog.Info($"VirtualDiskCreator: deleted partial target file '{targetPath}'.");
            }
        }
        catch (Exception cleanupEx)
        {
            VirtualDiskLog.Warning($"VirtualDiskCreator: failed to delete partial target '{targetPath}': {cleanupEx.Message}");
        }
    }
}
