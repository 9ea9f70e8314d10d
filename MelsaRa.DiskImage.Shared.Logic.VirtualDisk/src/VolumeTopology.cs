using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

/// <summary>
/// This process’s view of the volume topology (FindFirstVolume / GetVolumePathName*). Helpers for
/// deriving the drive letters of the volumes on a physical drive and for checking whether a path
/// belongs to a physical drive.
/// </summary>
internal static class VolumeTopology
{
    private const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;

    /// <summary>Enumerates the volume paths of this machine (FindFirstVolume / FindNextVolume),
    /// without the trailing backslash, e.g. <c>\\?\Volume{GUID}</c>.</summary>
    public static IEnumerable<string> EnumerateVolumes()
    {
        StringBuilder buffer = new StringBuilder(260);
        IntPtr find = VirtDiskNativeMethods.FindFirstVolume(buffer, (uint)buffer.Capacity);
        // Both zero and INVALID_HANDLE_VALUE (-1) are treated as failure before the handle reaches
        // FindNextVolume.
        if (find == IntPtr.Zero || find == new IntPtr(-1))
        {
            int err = Marshal.GetLastPInvokeError();
            throw new IOException(
                $"FindFirstVolume failed (Win32 error 0x{err:X8}); cannot enumerate the volumes of this machine.", err);
        }

        // The find handle is closed in finally, which also runs when the caller stops enumerating
        // early or disposes the iterator.
        try
        {
            do
            {
                // FindNextVolume writes into the same builder, so it is cleared after each yield;
                // the trailing backslash is dropped so the path opens the volume device rather
                // than its root directory.
                yield return buffer.ToString().TrimEnd('\\');
                buffer.Clear();
            } while (VirtDiskNativeMethods.FindNextVolume(find, buffer, (uint)buffer.Capacity));
        }
        finally
        {
            VirtDiskNativeMethods.FindVolumeClose(find);
        }
    }

    /// <summary>
    /// True, if the volume is (also) located on the given physical drive — queried via
    /// IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, a volume can span several physical drives.
    /// If the volume can’t be opened or queried, we conservatively assume not.
    /// </summary>
    public static bool IsOnDisk(string volume, int physicalDriveNumber)
    {
        using SafeFileHandle handle = VirtDiskNativeMethods.CreateFile(volume, 0,
            (uint)FileShare.ReadWrite, IntPtr.Zero, (uint)FileMode.Open,
            (uint)FileAttributes.Normal, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            VirtualDiskLog.Info($"VolumeTopology: cannot open '{volume}' for the extents query " +
                                $"(0x{Marshal.GetLastPInvokeError():X8}); skipped.");
            return false;
        }

        IReadOnlyList<VOLUME_DISK_EXTENT> extents = GetExtents(handle);
        // A null result means DeviceIoControl failed, so the last error read below still belongs
        // to that call.
        if (extents == null)
        {
            VirtualDiskLog.Info($"VolumeTopology: extents query for '{volume}' failed " +
                                $"(0x{Marshal.GetLastPInvokeError():X8}); skipped.");
            return false;
        }

        foreach (VOLUME_DISK_EXTENT ext in extents)
        {
            // A volume spanning several drives matches if any one of its extents lies on the
            // requested drive.
            if ((int)ext.DiskNumber == physicalDriveNumber) return true;
        }

        return false;
    }

    /// <summary>Query the VOLUME_DISK_EXTENTS of a volume (IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS).
    /// Null on error.</summary>
    public static IReadOnlyList<VOLUME_DISK_EXTENT> GetExtents(SafeFileHandle handle)
    {
        // A VOLUME_DISK_EXTENTS array with 32 entries = 4 + 4 padding + 32 x 24 = 776 bytes.
        const int bufSize = 776;
        IntPtr buf = Marshal.AllocHGlobal(bufSize);
        try
        {
            bool ok = VirtDiskNativeMethods.DeviceIoControl(handle,
                IoctlVolumeGetVolumeDiskExtents, IntPtr.Zero, 0, buf, (uint)bufSize,
                out uint _, IntPtr.Zero);
            if (!ok) return null;

            // The count field reports how many extents the volume has; the read is capped at 32
            // because the buffer holds only 32 entries, so extents beyond that are never seen.
            int count = Math.Min(Marshal.ReadInt32(buf, 0), 32);
            var result = new List<VOLUME_DISK_EXTENT>(count);
            for (int i = 0; i < count; i++)
            {
                // Each VOLUME_DISK_EXTENT is 24 bytes (DiskNumber, padding, StartingOffset,
                // ExtentLength) and the array starts at offset 8 after the count and its padding;
                // entry 2 sits at 8 + 2 x 24 = 56.
                result.Add(Marshal.PtrToStructure<VOLUME_DISK_EXTENT>(IntPtr.Add(buf, 8 + i * 24)));
            }

            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// The drive letters (e.g. <c>S:</c>) of all volumes on this machine that are located on the
    /// given physical drive. Empty if none are found.
    /// </summary>
    public static IReadOnlyList<string> GetDriveLettersOnDisk(int physicalDriveNumber)
    {
        var result = new List<string>();
        foreach (string volume in EnumerateVolumes())
        {
            if (!IsOnDisk(volume, physicalDriveNumber)) continue;

            // GetVolumePathNamesForVolumeName expects the volume name with its trailing backslash,
            // which EnumerateVolumes removed.
            foreach (string mountPath in GetVolumePathNames(volume + "\\"))
            {
                string trimmed = mountPath.TrimEnd('\\');
                // Only drive letters, no directory mount paths.
                if (trimmed.Length == 2 && trimmed[1] == ':') result.Add(trimmed.ToUpperInvariant());
            }
        }

        return result;
    }

    /// <summary>The first mount path (drive letter or mount directory) of the volume, or null.</summary>
    public static string GetFirstMountPath(string volume)
    {
        try
        {
            // The volume name may be passed with or without a trailing backslash; it is normalised
            // to exactly one.
            IReadOnlyList<string> mounts = GetVolumePathNames(volume.TrimEnd('\\') + "\\");
            return mounts.Count > 0 ? mounts[0] : null;
        }
        catch (Exception ex)
        {
            VirtualDiskLog.Info("VolumeTopology: cannot read the mount paths of '" + volume + "': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// True, if the given path (a drive letter or mount directory) belongs, within this process’s
    /// view, to a volume of the given physical drive — via GetVolumePathName +
    /// GetVolumeNameForVolumeMountPoint + <see cref="IsOnDisk"/>.
    /// </summary>
    public static bool IsPathOnDisk(string path, int physicalDriveNumber)
    {
        // Empty paths and UNC or device paths beginning with two backslashes are rejected up
        // front, since they do not name a local drive letter or mount directory.
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith("\\\\", StringComparison.Ordinal)) return false;

        StringBuilder volumeMountPoint = new StringBuilder(260);
        if (!VirtDiskNativeMethods.GetVolumePathName(path, volumeMountPoint, (uint)volumeMountPoint.Capacity))
        {
            VirtualDiskLog.Info($"VolumeTopology: GetVolumePathName('{path}') failed " +
                                $"(0x{Marshal.GetLastPInvokeError():X8}).");
            return false;
        }

        string mountPoint = volumeMountPoint.ToString();
        // GetVolumeNameForVolumeMountPoint needs a trailing backslash on the mount point.
        if (!mountPoint.EndsWith('\\')) mountPoint += "\\";

        StringBuilder volumeName = new StringBuilder(260);
        if (!VirtDiskNativeMethods.GetVolumeNameForVolumeMountPoint(mountPoint, volumeName, (uint)volumeName.Capacity))
        {
            VirtualDiskLog.Info($"VolumeTopology: GetVolumeNameForVolumeMountPoint('{mountPoint}') failed " +
                                $"(0x{Marshal.GetLastPInvokeError():X8}).");
            return false;
        }

        // The returned volume name ends in a backslash; it is trimmed so IsOnDisk opens the volume
        // device itself.
        return IsOnDisk(volumeName.ToString().TrimEnd('\\'), physicalDriveNumber);
    }

    /// <summary>Resolves a volume name to its mount paths/drive letters (multi-sz, also
    /// dynamically grows the buffer).</summary>
    private static IReadOnlyList<string> GetVolumePathNames(string volumeNameWithBackslash)
    {
        char[] buffer = new char[1024];
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (VirtDiskNativeMethods.GetVolumePathNamesForVolumeName(volumeNameWithBackslash, buffer,
                    (uint)buffer.Length, out uint returnLength))
            {
                // returnLength is clamped to the buffer so the split never reads past the array
                // even if the reported length is larger.
                return SplitMultiSz(buffer, (int)Math.Min(returnLength, (uint)buffer.Length));
            }

            int err = Marshal.GetLastPInvokeError();
            // On ERROR_MORE_DATA returnLength holds the required size in characters, so the second
            // attempt allocates exactly that; any other error, or a second failure, yields an
            // empty list.
            if (err == 234 && returnLength > (uint)buffer.Length) // ERROR_MORE_DATA
            {
                buffer = new char[(int)returnLength];
                continue;
            }

            VirtualDiskLog.Info($"VolumeTopology: GetVolumePathNamesForVolumeName('{volumeNameWithBackslash}') " +
                                $"failed (0x{err:X8}).");
            break;
        }

        return Array.Empty<string>();
    }

    /// <summary>Splits a double-null-terminated string list (multi-sz).</summary>
    private static IReadOnlyList<string> SplitMultiSz(char[] buffer, int length)
    {
        var result = new List<string>();
        int start = 0;
        for (int i = 0; i < length; i++)
        {
            if (buffer[i] == '\0')
            {
                // Empty segments are skipped, so the final double terminator and a volume with no
                // mount paths both add nothing.
                if (i > start) result.Add(new string(buffer, start, i - start));
                start = i + 1;
            }
        }

        return result;
    }
}
