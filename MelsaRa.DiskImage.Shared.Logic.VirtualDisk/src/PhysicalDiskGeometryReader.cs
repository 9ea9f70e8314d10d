/*
 * Reports a physical drive's total size, logical sector size and physical sector size. Query
 * checks the path, opens the drive for reading, and then asks for the drive geometry. Only after
 * that does it ask for the storage access alignment. The order matters because the logical sector
 * size from the first step is the fallback for the second. Geometry failures throw IOException. An
 * alignment query that fails, returns too few bytes or reports zero only logs a message and falls
 * back to the logical size.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
    /// <summary>
    /// Queries the OS-reported geometry of a source physical disk via
    /// <c>IOCTL_DISK_GET_DRIVE_GEOMETRY_EX</c> and
    /// <c>IOCTL_STORAGE_QUERY_PROPERTY</c> (StorageAccessAlignmentProperty).
    /// </summary>
    public static class PhysicalDiskGeometryReader
    {
        /// <summary>
        /// Accepts \\.\PhysicalDrive followed by either 0 or a number with no leading zero of at
        /// most six digits; "PhysicalDrive01" and drive letters are rejected.
        /// </summary>
        private static readonly Regex PhysicalDriveRegex = new Regex(
            "^\\\\\\\\\\.\\\\PhysicalDrive(0|[1-9][0-9]{0,5})$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the disk length and both sector sizes for an opened physical drive.
        /// Throws <see cref="IOException"/> on Win32 failures and
        /// <see cref="ArgumentException"/> when <paramref name="physicalPath"/> is
        /// malformed.
        /// </summary>
        public static PhysicalDiskGeometry Query(string physicalPath)
        {
            // Throws ArgumentException before any device is opened, so malformed paths never reach
            // CreateFile.
            ValidatePhysicalPath(physicalPath);

            using SafeFileHandle handle = VirtDiskNativeMethods.CreateFile(
                physicalPath,
                dwDesiredAccess: VirtDiskNativeMethods.GENERIC_READ,
                dwShareMode: VirtDiskNativeMethods.FILE_SHARE_READ | VirtDiskNativeMethods.FILE_SHARE_WRITE,
                lpSecurityAttributes: IntPtr.Zero,
                dwCreationDisposition: VirtDiskNativeMethods.OPEN_EXISTING,
                dwFlagsAndAttributes: VirtDiskNativeMethods.FILE_ATTRIBUTE_NORMAL,
                hTemplateFile: IntPtr.Zero);

            if (handle.IsInvalid)
            {
                // The Win32 error is captured straight after the failed call and passed as the
                // exception's HResult as well as in the message.
                int err = Marshal.GetLastWin32Error();
                throw new IOException(
                    $"Failed to open source physical drive '{physicalPath}' (Win32 error 0x{err:X8}).",
                    err);
            }

            (ulong length, uint logicalSectorSize) = QueryDriveGeometry(handle, physicalPath);
            // Depends on logicalSectorSize from the line above as its fallback value.
            uint physicalSectorSize = QueryPhysicalSectorSize(handle, physicalPath, logicalSectorSize);

            VirtualDiskLog.Info($"PhysicalDiskGeometry: '{physicalPath}' length={length}, logical={logicalSectorSize}, physical={physicalSectorSize}");
            return new PhysicalDiskGeometry(length, logicalSectorSize, physicalSectorSize);
        }

        private static (ulong Length, uint LogicalSectorSize) QueryDriveGeometry(
            SafeFileHandle handle, string physicalPath)
        {
            // The buffer is sized generously because DISK_GEOMETRY_EX has variable trailing data;
            // only the fixed prefix is read.
            int outSize = 1024;
            IntPtr outBuffer = Marshal.AllocHGlobal(outSize);
            try
            {
                // The EX variant returns DISK_GEOMETRY_EX followed by variable trailing fields;
                // 1 KiB is more than enough for the prefix we read.
                for (int i = 0; i < outSize; i++)
                {
                    // Zeroing byte by byte ensures no leftover unmanaged memory is interpreted if
                    // the driver writes less than the whole buffer.
                    Marshal.WriteByte(outBuffer, i, 0);
                }

                bool ok = VirtDiskNativeMethods.DeviceIoControl(
                    handle,
                    dwIoControlCode: VirtDiskNativeMethods.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX,
                    lpInBuffer: IntPtr.Zero,
                    nInBufferSize: 0,
                    lpOutBuffer: outBuffer,
                    nOutBufferSize: (uint)outSize,
                    lpBytesReturned: out uint bytesReturned,
                    lpOverlapped: IntPtr.Zero);
                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new IOException(
                        $"IOCTL_DISK_GET_DRIVE_GEOMETRY_EX failed for '{physicalPath}' (Win32 error 0x{err:X8}).",
                        err);
                }
                // Reading the prefix struct is only meaningful when the driver wrote at least that
                // many bytes; otherwise fields would come from the zero fill.
                if (bytesReturned < (uint)Marshal.SizeOf<DISK_GEOMETRY_EX_PREFIX>())
                {
                    throw new IOException(
                        $"IOCTL_DISK_GET_DRIVE_GEOMETRY_EX returned too few bytes ({bytesReturned}) for '{physicalPath}'.");
                }
                DISK_GEOMETRY_EX_PREFIX prefix = Marshal.PtrToStructure<DISK_GEOMETRY_EX_PREFIX>(outBuffer);
                // DiskSize is signed, so zero and negative values are both rejected before the
                // cast to ulong below.
                if (prefix.DiskSize <= 0)
                {
                    throw new IOException(
                        $"IOCTL_DISK_GET_DRIVE_GEOMETRY_EX returned non-positive DiskSize ({prefix.DiskSize}) for '{physicalPath}'.");
                }
                // A zero sector size is rejected because callers would otherwise get an unusable
                // logical size and fallback value.
                if (prefix.BytesPerSector == 0)
                {
                    throw new IOException(
                        $"IOCTL_DISK_GET_DRIVE_GEOMETRY_EX returned zero BytesPerSector for '{physicalPath}'.");
                }
                // A positive DiskSize converts to ulong without loss.
                return ((ulong)prefix.DiskSize, prefix.BytesPerSector);
            }
            finally
            {
                Marshal.FreeHGlobal(outBuffer);
            }
        }

        /// <summary>
        /// Queries the storage access alignment to discover the device's physical sector
        /// size. Falls back to the logical sector size when the device does not support
        /// the property or reports a zero physical sector size.
        /// </summary>
        private static uint QueryPhysicalSectorSize(
            SafeFileHandle handle, string physicalPath, uint logicalSectorSize)
        {
            // Same query shape as the descriptor read, but asking for the access alignment
            // property.
            STORAGE_PROPERTY_QUERY query = new STORAGE_PROPERTY_QUERY
            {
                PropertyId = (uint)StoragePropertyId.AccessAlignment,
                QueryType = (uint)StorageQueryType.Standard,
                AdditionalParameter0 = 0
            };

            int queryStructSize = Marshal.SizeOf<STORAGE_PROPERTY_QUERY>();
            int descriptorSize = Marshal.SizeOf<STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR>();
            IntPtr queryBuf = Marshal.AllocHGlobal(queryStructSize);
            // The output buffer is exactly one descriptor in size, so a reply can never overrun
            // it, and the size check below compares against this same value.
            IntPtr outBuf = Marshal.AllocHGlobal(descriptorSize);
            try
            {
                Marshal.StructureToPtr(query, queryBuf, fDeleteOld: false);
                for (int i = 0; i < descriptorSize; i++)
                {
                    Marshal.WriteByte(outBuf, i, 0);
                }

                bool ok = VirtDiskNativeMethods.DeviceIoControl(
                    handle,
                    dwIoControlCode: VirtDiskNativeMethods.IOCTL_STORAGE_QUERY_PROPERTY,
                    lpInBuffer: queryBuf,
                    nInBufferSize: (uint)queryStructSize,
                    lpOutBuffer: outBuf,
                    nOutBufferSize: (uint)descriptorSize,
                    lpBytesReturned: out uint bytesReturned,
                    lpOverlapped: IntPtr.Zero);
                // Devices that reject this property are common enough that failure only logs and
                // falls back to the logical size. For example, logical 512 gives a physical size
                // of 512.
                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    VirtualDiskLog.Info($"PhysicalDiskGeometry: StorageAccessAlignmentProperty unsupported on '{physicalPath}' " +
                                $"(Win32 error 0x{err:X8}); defaulting physical sector size to logical ({logicalSectorSize}).");
                    return logicalSectorSize;
                }
                // A partial reply would leave BytesPerPhysicalSector as zero fill or a truncated
                // value, so it also falls back.
                if (bytesReturned < (uint)descriptorSize)
                {
                    VirtualDiskLog.Info($"PhysicalDiskGeometry: short StorageAccessAlignmentProperty response on '{physicalPath}' " +
                                $"({bytesReturned} bytes); defaulting physical sector size to logical ({logicalSectorSize}).");
                    return logicalSectorSize;
                }

                STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR descriptor =
                    Marshal.PtrToStructure<STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR>(outBuf);
                // A zero physical size falls back silently; otherwise, for example, a 512-byte
                // logical drive reporting 4096 yields 4096.
                if (descriptor.BytesPerPhysicalSector == 0)
                {
                    return logicalSectorSize;
                }
                return descriptor.BytesPerPhysicalSector;
            }
            finally
            {
                Marshal.FreeHGlobal(queryBuf);
                Marshal.FreeHGlobal(outBuf);
            }
        }

        private static void ValidatePhysicalPath(string physicalPath)
        {
            // Null, empty and whitespace-only paths get their own message before the pattern
            // check.
            if (string.IsNullOrWhiteSpace(physicalPath))
                throw new ArgumentException("Physical path must not be null or empty.", nameof(physicalPath));
            if (!PhysicalDriveRegex.IsMatch(physicalPath))
                throw new ArgumentException($"Only \\\\.\\PhysicalDriveN paths are accepted (got '{physicalPath}').", nameof(physicalPath));
        }
    }
}
