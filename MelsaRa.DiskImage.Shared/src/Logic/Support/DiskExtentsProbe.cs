using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;

namespace MelsaRa.DiskImage.Shared.Logic.Support
{
    /// <summary>
    /// One contiguous range of a volume, as physical disk + byte range.
    /// </summary>
    /// <param name="DiskNumber">The physical disk the range sits on.</param>
    /// <param name="StartingOffset">Byte the range starts at, on that disk.</param>
    /// <param name="Length">Range length in bytes.</param>
    public readonly record struct VolumeDiskExtent (int DiskNumber, ulong StartingOffset, ulong Length);

    /// <summary>
    /// Answers "which physical disk(s) does this volume/path live on?" via <c>IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS</c>. Best effort: a UNC path
    /// or an ioctl failure yields <c>null</c>; callers treat that as "unknown" (fail open, no warning).
    /// </summary>
    public static class DiskExtentsProbe
    {
        /// <summary>Physical disk numbers the path's volume touches, or <c>null</c> when it can't be determined (UNC path, access/ioctl failure).</summary>
        public static IReadOnlySet<int> GetPhysicalDiskNumbers (string localPath)
        {
            var extents = GetVolumeExtents (localPath);
            // QueryDiskExtents returns null for zero extents, so a non-null result here always
            // holds at least one disk.
            if (extents == null)
                return null;

            // Several extents on one disk count once: extents on disks 0, 0 and 1 give {0, 1}.
            var disks = new HashSet<int> ();
            foreach (var extent in extents)
                disks.Add (extent.DiskNumber);
            return disks;
        } //GetPhysicalDiskNumbers

        /// <summary>Every disk extent of the volume the path lives on (split/spanned volumes have several), or <c>null</c> when undeterminable.</summary>
        public static IReadOnlyList<VolumeDiskExtent> GetVolumeExtents (string localPath)
        {
            if (string.IsNullOrWhiteSpace (localPath))
                return null;
            if (localPath.StartsWith (@"\\", StringComparison.Ordinal))
                return null; // UNC / mapped network folder: no local volume topology.

            try
            {
                // Exceptions from the native calls end in the catch below, so callers only ever
                // get a list or null.
                var volumeDevicePath = ResolveVolumeDevicePath (localPath);
                if (volumeDevicePath == null)
                    return null;

                return QueryDiskExtents (volumeDevicePath);
            }
            catch (Exception exc)
            {
                // Logged at Info level only, because an unknown topology just means no same-disk
                // marker.
                Log?.Info ($"DiskExtentsProbe: probe for '{localPath}' failed ({exc.Message}) — treating topology as unknown.");
                return null;
            } //catch
        } //GetVolumeExtents

        /// <summary>The physical disks holding the running Windows installation (resolved through its system directory's volume), or <c>null</c> when undeterminable.</summary>
        public static IReadOnlySet<int> GetSystemDiskNumbers () =>
            GetPhysicalDiskNumbers (System.Environment.SystemDirectory);

        /// <summary>
        /// Maps a local path to a Win32 volume device path (e.g. <c>\\.\C:</c> or the volume GUID path) so <c>IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS</c> can
        /// run against it: first the drive-letter/mount-point root (<c>GetVolumePathName</c>), then the volume GUID of that root
        /// (<c>GetVolumeNameForVolumeMountPoint</c>), trailing backslash trimmed so the handle targets the volume itself.
        /// </summary>
        private static string ResolveVolumeDevicePath (string localPath)
        {
            // 260 is MAX_PATH. A longer mount-point path makes the call fail, and the volume is
            // then treated as unknown.
            var volumePathNameSB = new System.Text.StringBuilder (260);
            if (!VirtDiskNativeMethods.GetVolumePathName (localPath, volumePathNameSB, (uint)volumePathNameSB.Capacity))
            {
                // Read the error right after the failing call, before another P/Invoke can
                // overwrite it.
                var lastErrorCode = Marshal.GetLastPInvokeError ();
                Log?.Info ($"DiskExtentsProbe: GetVolumePathName('{localPath}') failed (0x{lastErrorCode:X8}).");
                return null;
            } //if

            var volumePathName = volumePathNameSB.ToString ();
            if (string.IsNullOrEmpty (volumePathName))
                return null;

            // Drive-letter roots ("C:\") are opened as the volume itself ("\\.\C:").
            if (volumePathName.Length <= 3 && volumePathName.Length >= 2 && volumePathName[1] == ':')
                return $"\\\\.\\{volumePathName[0]}:";

            // GetVolumeNameForVolumeMountPoint requires the mount point to end with a backslash.
            if (!volumePathName.EndsWith ("\\", StringComparison.Ordinal))
                volumePathName += "\\";

            var volumeGuid = new System.Text.StringBuilder (260);
            if (!VirtDiskNativeMethods.GetVolumeNameForVolumeMountPoint (volumePathName, volumeGuid, (uint)volumeGuid.Capacity))
            {
                var lastErrorCode = Marshal.GetLastPInvokeError ();
                Log?.Info ($"DiskExtentsProbe: GetVolumeNameForVolumeMountPoint('{volumePathName}') failed (0x{lastErrorCode:X8}).");
                return null;
            } //if

            return volumeGuid.ToString ().TrimEnd ('\\');
        } //ResolveVolumeDevicePath

        private static IReadOnlyList<VolumeDiskExtent> QueryDiskExtents (string volumeDevicePath)
        {
            // FILE_SHARE_READ | FILE_SHARE_WRITE is mandatory: an exclusive handle on any mounted volume fails with ERROR_SHARING_VIOLATION (32).
            // No read access is requested — the IOCTL is a metadata query that needs none.
            using SafeFileHandle handle = VirtDiskNativeMethods.CreateFile (
                volumeDevicePath,
                0,
                VirtDiskNativeMethods.FILE_SHARE_READ | VirtDiskNativeMethods.FILE_SHARE_WRITE,
                System.IntPtr.Zero,
                VirtDiskNativeMethods.OPEN_EXISTING,
                VirtDiskNativeMethods.FILE_ATTRIBUTE_NORMAL,
                System.IntPtr.Zero);
            // The using declaration closes the handle on every return path, including the early
            // null returns below.
            if (handle.IsInvalid)
            {
                var lastErrorCode = Marshal.GetLastPInvokeError ();
                Log?.Info ($"DiskExtentsProbe: CreateFile('{volumeDevicePath}') failed (0x{lastErrorCode:X8}).");
                return null;
            } //if

            // Output buffer: 8-byte header + up to 32 extents x 24 bytes; split/spanned volumes report several extents.
            const int outputBufferBytes = 8 + (32 * 24);
            // Freed in the finally block on every path, including the early null returns.
            var outputBuffer = Marshal.AllocHGlobal (outputBufferBytes);
            try
            {
                // Any failure here, including a buffer too small for the volume's extents, returns
                // null and the volume counts as unknown.
                if (!VirtDiskNativeMethods.DeviceIoControl (
                        handle,
                        VirtDiskNativeMethods.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS,
                        System.IntPtr.Zero,
                        0,
                        outputBuffer,
                        (uint)outputBufferBytes,
                        out _,
                        System.IntPtr.Zero))
                {
                    var lastErrorCode = Marshal.GetLastPInvokeError ();
                    Log?.Info ($"DiskExtentsProbe: IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS('{volumeDevicePath}') failed (0x{lastErrorCode:X8}).");
                    return null;
                } //if

                // Layout: NumberOfDiskExtents (DWORD) at offset 0, Extents[] from offset 8.
                var diskExtentCount = Marshal.ReadInt32 (outputBuffer, 0);
                // Zero extents count as unknown, so callers never receive an empty set.
                if (diskExtentCount <= 0)
                    return null;

                var extents = new List<VolumeDiskExtent> ();
                // The cap keeps reads inside the 776-byte buffer (8 + 32 × 24), whatever count the
                // driver reports.
                var countToUnpack = Math.Min (diskExtentCount, 32);
                for (int i = 0; i < countToUnpack; i++)
                {
                    // Each VOLUME_DISK_EXTENT is 24 bytes: a DWORD disk number, 4 bytes of
                    // padding, then two 8-byte values. Extent 2 starts at byte 8 + 2 × 24 = 56.
                    var extent = Marshal.PtrToStructure<VOLUME_DISK_EXTENT> (unchecked(outputBuffer + 8 + (i * 24)));
                    extents.Add (new VolumeDiskExtent ((int)extent.DiskNumber, (ulong)extent.StartingOffset, (ulong)extent.ExtentLength));
                } //for i

                return extents;
            }
            finally
            {
                Marshal.FreeHGlobal (outputBuffer);
            } //finally
        } //QueryDiskExtents
    } //DiskExtentsProbe
} //MelsaRa.DiskImage.Shared.Logic.Support
