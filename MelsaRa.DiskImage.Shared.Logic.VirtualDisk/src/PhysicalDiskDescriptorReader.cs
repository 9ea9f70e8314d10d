/*
 * Reads the vendor, product, serial number, bus type and removable flag that Windows reports for a
 * physical drive, returning null instead of throwing on any failure. TryQuery opens the drive,
 * sends a StorageDeviceProperty query into a zeroed 1 KiB unmanaged buffer and hands the returned
 * bytes to Parse. Parse can also be called on its own with any byte span laid out like a
 * STORAGE_DEVICE_DESCRIPTOR. Strings are located through offset fields in that header and read up
 * to a NUL byte.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
    /// <summary>
    /// Reads a physical disk's StorageDeviceProperty descriptor (vendor, product, serial,
    /// bus type and removable flag). Failures are non-fatal by design: callers receive null.
    /// </summary>
    public static class PhysicalDiskDescriptorReader
    {
        // STORAGE_DEVICE_DESCRIPTOR field offsets (see winioctl.h).
        private const int VendorIdOffsetField = 12;
        private const int ProductIdOffsetField = 16;
        /// <summary>
        /// Single byte; any non-zero value means removable media.
        /// </summary>
        private const int RemovableMediaField = 10;
        private const int SerialNumberOffsetField = 24;
        private const int BusTypeField = 28;
        /// <summary>
        /// Fixed header size: the serial-number offset field ends here, so Parse can read every
        /// offset field once the span is at least this long. It is also the lowest offset a string
        /// may start at.
        /// </summary>
        private const int MinimumDescriptorSize = 28;
        /// <summary>
        /// Size of the output buffer handed to the device; a longer reply is cut to this many
        /// bytes.
        /// </summary>
        private const int BufferSize = 1024;

        /// <summary>
        /// Queries the physical device's StorageDeviceProperty descriptor. Returns null
        /// when the path is invalid, the device cannot be opened, the query fails, or the
        /// descriptor is shorter than the minimum layout the parser requires.
        /// </summary>
        public static PhysicalDiskDescriptor TryQuery(string physicalPath)
        {
            // A negative drive number is treated as an unusable path and returns null before any
            // handle is opened.
            int diskNumber = DriveLayoutOps.ParsePhysicalDriveNumber(physicalPath);
            if (diskNumber < 0) return null;

            // Every exception, including marshalling and handle errors, is logged and turned into
            // null, so callers only ever see a descriptor or null.
            try
            {
                using SafeFileHandle handle = VirtDiskNativeMethods.CreateFile(
                    physicalPath,
                    0,
                    VirtDiskNativeMethods.FILE_SHARE_READ | VirtDiskNativeMethods.FILE_SHARE_WRITE,
                    IntPtr.Zero,
                    VirtDiskNativeMethods.OPEN_EXISTING,
                    VirtDiskNativeMethods.FILE_ATTRIBUTE_NORMAL,
                    IntPtr.Zero);
                // The handle is opened without requesting read or write access; it is used only
                // for this property query.
                if (handle.IsInvalid)
                {
                    VirtualDiskLog.Info($"PhysicalDiskDescriptor: CreateFile('{physicalPath}') failed (0x{Marshal.GetLastPInvokeError():X8}).");
                    return null;
                }

                STORAGE_PROPERTY_QUERY query = new STORAGE_PROPERTY_QUERY
                {
                    PropertyId = (uint)StoragePropertyId.Descriptor,
                    QueryType = (uint)StorageQueryType.Standard,
                    AdditionalParameter0 = 0
                };
                int querySize = Marshal.SizeOf<STORAGE_PROPERTY_QUERY>();
                IntPtr queryPtr = Marshal.AllocHGlobal(querySize);
                // The query and output buffers are freed in the finally block below, even on the
                // early null return after a failed ioctl.
                IntPtr bufferPtr = Marshal.AllocHGlobal(BufferSize);
                try
                {
                    Marshal.StructureToPtr(query, queryPtr, fDeleteOld: false);
                    // The output buffer is zeroed first so any bytes the device does not write
                    // read as zero.
                    byte[] empty = new byte[BufferSize];
                    Marshal.Copy(empty, 0, bufferPtr, BufferSize);
                    bool ok = VirtDiskNativeMethods.DeviceIoControl(
                        handle,
                        VirtDiskNativeMethods.IOCTL_STORAGE_QUERY_PROPERTY,
                        queryPtr,
                        (uint)querySize,
                        bufferPtr,
                        BufferSize,
                        out uint bytesReturned,
                        IntPtr.Zero);
                    if (!ok)
                    {
                        VirtualDiskLog.Info($"PhysicalDiskDescriptor: StorageDeviceProperty('{physicalPath}') failed (0x{Marshal.GetLastPInvokeError():X8}).");
                        return null;
                    }
                    byte[] buffer = new byte[BufferSize];
                    Marshal.Copy(bufferPtr, buffer, 0, BufferSize);
                    // Only the bytes the device reported are parsed, capped at the buffer size, so
                    // zero fill past the reply never reaches Parse.
                    return Parse(buffer.AsSpan(0, (int)Math.Min(bytesReturned, (uint)BufferSize)));
                }
                finally
                {
                    Marshal.FreeHGlobal(queryPtr);
                    Marshal.FreeHGlobal(bufferPtr);
                }
            }
            catch (Exception ex)
            {
                VirtualDiskLog.Info($"PhysicalDiskDescriptor: reading '{physicalPath}' failed ({ex.Message}).");
                return null;
            }
        }

        /// <summary>
        /// Parses a STORAGE_DEVICE_DESCRIPTOR-shaped buffer. Returns null when the buffer
        /// is shorter than the minimum descriptor layout.
        /// </summary>
        public static PhysicalDiskDescriptor Parse(ReadOnlySpan<byte> descriptor)
        {
            // Shorter spans would make the offset-field reads below run past the end, so they
            // return null.
            if (descriptor.Length < MinimumDescriptorSize) return null;

            string vendor = ReadString(descriptor, VendorIdOffsetField);
            string product = ReadString(descriptor, ProductIdOffsetField);
            string serial = ReadString(descriptor, SerialNumberOffsetField);
            // The model joins whichever parts are present: vendor "V" with product "P" gives "V
            // P", an empty vendor gives "P", and both empty gives an empty string.
            string model = vendor.Length == 0
                ? product
                : product.Length == 0
                    ? vendor
                    : $"{vendor} {product}";

            // RemovableMediaField lies inside the 28-byte minimum, so this index is always in
            // range.
            bool removable = descriptor[RemovableMediaField] != 0;
            // Bus type needs four bytes from offset 28, i.e. a span of at least 32; a
            // 28-to-31-byte span reports 0.
            int busType = descriptor.Length >= BusTypeField + 4
                ? BitConverter.ToInt32(descriptor.Slice(BusTypeField, 4))
                : 0;

            return new PhysicalDiskDescriptor(model, serial, busType, removable);
        }

        private static string ReadString(ReadOnlySpan<byte> descriptor, int offsetField)
        {
            // The four bytes at the offset field give where the string starts, relative to the
            // start of the descriptor.
            uint offset = BitConverter.ToUInt32(descriptor.Slice(offsetField, 4));
            // An offset inside the fixed header, including zero, or at or past the end of the span
            // means the string is absent and yields an empty string.
            if (offset < MinimumDescriptorSize || offset >= descriptor.Length) return string.Empty;

            ReadOnlySpan<byte> tail = descriptor.Slice((int)offset);
            // Without a NUL terminator the string runs to the end of the span.
            int nulIndex = tail.IndexOf((byte)0);
            if (nulIndex >= 0) tail = tail.Slice(0, nulIndex);
            // Storage descriptor strings are ASCII; trim padding.
            return Encoding.ASCII.GetString(tail).Trim();
        }
    }
}
