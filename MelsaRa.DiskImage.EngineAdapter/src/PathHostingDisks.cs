/*
 * Finds the physical disks that hold a path's volume on Windows, and matches physical drive paths
 * against a set of disk numbers. ForPath resolves the path's root, opens that volume, asks it for
 * its disk extents with a device control call and wraps them in a HostingDisks value. A network
 * root gives None, and a failure to resolve, open or query gives Unknown with the reason instead
 * of an exception.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// Finds the physical disks under a path, from the disk extents of its volume (Windows).
/// </summary>
public static class PathHostingDisks
{
    private const string PhysicalDrivePrefix = @"\\.\PhysicalDrive";
    private const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;

    /// <summary>The disk number of "\\.\PhysicalDriveN", or -1.</summary>
    public static int ParsePhysicalDriveNumber(string physicalDrivePath)
    {
        if (physicalDrivePath is null || !physicalDrivePath.StartsWith(PhysicalDrivePrefix, StringComparison.OrdinalIgnoreCase))
            return -1;
        // The text after the prefix must parse as a non-negative int: "\\.\PhysicalDrive3" gives
        // 3, while "\\.\PhysicalDrive-1" or "\\.\PhysicalDriveX" gives -1.
        return int.TryParse(physicalDrivePath.AsSpan(PhysicalDrivePrefix.Length), out int number) && number >= 0 ? number : -1;
    }

    /// <summary>
    /// A path that does not parse maps to -1, so it matches only when the set itself holds -1.
    /// </summary>
    public static bool Contains(IReadOnlySet<int> numbers, string physicalDrivePath)
        => numbers.Contains(ParsePhysicalDriveNumber(physicalDrivePath));

    /// <summary>
    /// A network path lies on no local disk; a path whose volume cannot be read gives an unknown scope.
    /// </summary>
    public static HostingDisks ForPath(string path)
    {
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(path)) ?? string.Empty;
            // A root that starts with two backslashes is a UNC share, which has no local disk
            // extents.
            if (root.StartsWith(@"\\", StringComparison.Ordinal))
                return HostingDisks.None;
            using SafeFileHandle volume = CreateFile(@"\\.\" + root.TrimEnd('\\'), 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (volume.IsInvalid)
                return HostingDisks.Unknown($"cannot open the volume of {path} (error {Marshal.GetLastWin32Error()})");
            // VOLUME_DISK_EXTENTS: a count, padding, then 24-byte extents (disk number, offset, length).
            byte[] buffer = new byte[8 + 24 * 32];
            if (!DeviceIoControl(volume, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, IntPtr.Zero, 0, buffer, buffer.Length, out _, IntPtr.Zero))
                return HostingDisks.Unknown($"cannot read the disk extents of {path} (error {Marshal.GetLastWin32Error()})");
            // The count is capped at the 32 extents the buffer has room for, so a larger value
            // cannot read past its end.
            int count = Math.Min(BitConverter.ToInt32(buffer, 0), 32);
            var extents = new List<DiskExtent>();
            for (int i = 0; i < count; i++)
            {
                // Each extent starts 24 bytes after the previous one: for i = 2 the disk number is
                // read at byte 56, the offset at 64 and the length at 72.
                int at = 8 + i * 24;
                extents.Add(new DiskExtent(BitConverter.ToInt32(buffer, at), BitConverter.ToUInt64(buffer, at + 8), BitConverter.ToUInt64(buffer, at + 16)));
            }
            return HostingDisks.Of(extents);
        }
        catch (Exception ex)
        {
            return HostingDisks.Unknown(ex.Message);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr inBuffer, int inSize, byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);
}
