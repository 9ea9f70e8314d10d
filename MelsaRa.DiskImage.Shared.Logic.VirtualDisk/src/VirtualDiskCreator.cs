using System.Runtime.InteropServices;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;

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
    /// Images the whole physical disk <paramref name="sourcePhysicalPath"/> into a new VHD or VHDX file at
    /// <paramref name="targetPath"/>. The source's volumes stay locked during the copy; with
    /// <paramref name="usedSectorsOnly"/> free clusters of its NTFS volumes are left out (see
    /// <see cref="UsedSectorMap"/>). A failed or cancelled copy leaves no target file behind.
    /// </summary>
    /// <param name="copiedBytes">Receives the cumulative number of bytes copied.</param>
    /// <param name="fixedSizeDestination">True for a fully allocated file, false for a dynamically expanding one.</param>
    public static void CreateFromPhysicalDisk(
        string sourcePhysicalPath,
        string targetPath,
        VirtualDiskFormat format,
        IProgress<(int PercentComplete, bool? IsIndeterminate)>? progress,
        CancellationToken cancellationToken,
        bool usedSectorsOnly = true,
        IProgress<ulong>? copiedBytes = null,
        bool fixedSizeDestination = false)
    {
        int sourceDriveNumber = DriveLayoutOps.ParsePhysicalDriveNumber(sourcePhysicalPath);
        if (sourceDriveNumber < 0)
            throw new ArgumentException($"Only \\\\.\\PhysicalDriveN paths are accepted (got '{sourcePhysicalPath}').", nameof(sourcePhysicalPath));
        if (string.IsNullOrWhiteSpace(targetPath))
            throw new ArgumentException("Target path must not be null or empty.", nameof(targetPath));

        string target = Path.GetFullPath(targetPath);
        string targetFolder = Path.GetDirectoryName(target) ?? target;
        // The image would grow on the disk it is copying, and the source lock below would lock it too.
        if (VolumeTopology.IsPathOnDisk(targetFolder, sourceDriveNumber))
            throw new VirtualDiskTargetOnSourceDiskException(target, sourceDriveNumber);

        PhysicalDiskGeometry geometry = PhysicalDiskGeometryReader.Query(sourcePhysicalPath);
        cancellationToken.ThrowIfCancellationRequested();

        using DiskVolumeLock sourceLock = DiskVolumeLock.ForSource(sourceDriveNumber);
        DiskCopyPlan plan = usedSectorsOnly
            ? UsedSectorMap.Build(sourcePhysicalPath, sourceDriveNumber, geometry, sourceLock)
            : DiskCopyPlan.WholeDisk(geometry.Length);

        // A fixed file takes the whole virtual size at once; a dynamic one grows by what is written.
        ulong requiredBytes = fixedSizeDestination ? geometry.Length : plan.BytesToCopy;
        ulong? freeBytes = TryGetFreeBytes(target);
        if (freeBytes < requiredBytes)
            throw new VirtualDiskTargetFullException(targetFolder, true, freeBytes.Value, requiredBytes);

        VirtualDiskLog.Info($"VirtualDiskCreator: source='{sourcePhysicalPath}' ({geometry.Length} bytes, {plan.Ranges.Count} range(s), " +
            $"{plan.BytesToCopy} bytes to copy, {plan.MappedVolumes} mapped / {plan.UnmappedVolumes} unmapped volume(s)) " +
            $"-> target='{target}' ({format}, {(fixedSizeDestination ? "fixed" : "dynamic")})");

        _provider.Create(target, format, geometry.Length, !fixedSizeDestination, geometry.LogicalSectorSize, geometry.PhysicalSectorSize);

        bool success = false;
        Win32InternalAttachment? attach = null;
        try
        {
            attach = _provider.AttachInternal(target, false, cancellationToken);
            // Skipped zero chunks read back as zeros: a new file holds only zeros.
            SectorCopy.CopyRanges(sourcePhysicalPath, attach.PhysicalPath, plan.Ranges, progress, copiedBytes, cancellationToken, true);
            success = true;
        }
        catch (IOException ioEx) when (IsTargetFull(ioEx, target, out ulong free))
        {
            throw new VirtualDiskTargetFullException(targetFolder, false, free, requiredBytes, ioEx);
        }
        finally
        {
            TryDispose(attach, target);
            if (!success)
                TryDeletePartialTarget(target);
        }

        VirtualDiskLog.Info($"VirtualDiskCreator: image of '{sourcePhysicalPath}' written to '{target}'.");
    }

    /// <summary>
    /// True when a failed write is down to the target volume: it reported a full disk, or its free space
    /// is below <see cref="TargetFullThresholdBytes"/> (the virtual disk reports a plain device error then).
    /// </summary>
    private static bool IsTargetFull(IOException ioEx, string targetPath, out ulong freeBytes)
    {
        ulong? free = TryGetFreeBytes(targetPath);
        freeBytes = free ?? 0;
        // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL
        return (ioEx.HResult & 0xFFFF) is 39 or 112 || free < TargetFullThresholdBytes;
    }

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
