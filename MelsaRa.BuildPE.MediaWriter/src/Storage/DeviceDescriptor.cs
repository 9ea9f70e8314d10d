using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>
/// Reads the device's own storage descriptor instead of trusting the WMI "PNPDeviceID contains USB" guess.
/// </summary>
/// <remarks>
/// IOCTL_STORAGE_QUERY_PROPERTY (StorageDeviceProperty) reports RemovableMedia directly; every failure is
/// reported as "unknown" rather than as a verdict.
/// </remarks>
internal static class DeviceDescriptor
{
    // IOCTL_STORAGE_QUERY_PROPERTY.
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    /// <summary>
    /// The device is opened with access 0 and both share flags; a query needs no read or write
    /// rights and does not block other users of the disk.
    /// </summary>
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;   // StorageDeviceProperty = 0
        public int QueryType;    // PropertyStandardQuery = 0
        public byte AdditionalParameters;
    }

    // Offset of RemovableMedia in STORAGE_DEVICE_DESCRIPTOR: Version (4), Size (4), DeviceType (1) and
    // DeviceTypeModifier (1) precede it.
    private const int RemovableMediaOffset = 10;

    /// <summary>
    /// The device's StorageDeviceProperty.RemovableMedia flag.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when it cannot be determined (the device could not be opened, the IOCTL failed,
    /// or too few bytes came back).
    /// </remarks>
    internal static bool? QueryRemovableMedia(string devicePath)
    {
        if (string.IsNullOrWhiteSpace(devicePath)) return null;

        using SafeFileHandle handle = CreateFileW(devicePath, 0, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid) return null;

        // StorageDeviceProperty with PropertyStandardQuery returns the device descriptor.
        var query = new StoragePropertyQuery { PropertyId = 0, QueryType = 0 };
        // The descriptor's fixed fields fit easily within 1024 bytes; any trailing strings beyond
        // that are not needed.
        byte[] buffer = new byte[1024];

        if (!DeviceIoControl(handle, IoctlStorageQueryProperty, ref query, Marshal.SizeOf<StoragePropertyQuery>(),
                             buffer, buffer.Length, out int returned, IntPtr.Zero))
            return null;

        // The flag is read only if the IOCTL returned the byte at offset 10; a shorter reply means
        // the answer is unknown (null), not false.
        return returned <= RemovableMediaOffset ? null : buffer[RemovableMediaOffset] != 0;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode,
        ref StoragePropertyQuery lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize,
        out int lpBytesReturned, IntPtr lpOverlapped);
}
