using MelsaRa.DiskImage.Shared.Native.VirtDisk;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

/// <summary>On-disk container format of a virtual disk.</summary>
public enum VirtualDiskFormat
{
    Unknown = 0,
    VHD = 1,
    VHDX = 2,
}

/// <summary>Format-specific geometric subtype of a virtual disk.</summary>
public enum VirtualDiskSubtype
{
    Unknown = 0,
    Fixed = 2,
    Dynamic = 3,
    Differencing = 4,
}

/// <summary>Backend that reads, creates, attaches and detaches virtual disk containers.</summary>
internal interface IVirtualDiskProvider
{
    /// <summary>Name of the backend, for logs.</summary>
    string ProviderName { get; }

    /// <summary>True when the backend handles the file at <paramref name="path"/> (by extension).</summary>
    bool Supports(string path);

    /// <summary>Reads the container header.</summary>
    VirtualDiskInfo GetInfo(string path);

    /// <summary>Attaches the container for the lifetime of the system (until detached).</summary>
    VirtualDiskAttachment Attach(string path, bool readOnly, bool assignDriveLetter, CancellationToken cancellationToken = default);

    /// <summary>Detaches the container given by its file path.</summary>
    void Detach(string physicalPathOrFile, bool force);

    /// <summary>The physical path the container is attached as, or null when it is not attached.</summary>
    string? TryGetAttachedPhysicalPath(string path);

    /// <summary>Creates a new, empty container.</summary>
    void Create(string path, VirtualDiskFormat format, ulong virtualSizeBytes, bool dynamic, uint logicalSectorSize, uint physicalSectorSize);
}

/// <summary>
/// A physical disk's StorageDeviceProperty descriptor: model, serial number, bus type and removable flag.
/// </summary>
public sealed class PhysicalDiskDescriptor
{
    // STORAGE_BUS_TYPE values of the buses a disk is built in on: SCSI, ATAPI, ATA, RAID, SAS, SATA, NVMe.
    private static readonly int[] FixedBusTypes = [0x1, 0x2, 0x3, 0x8, 0xA, 0xB, 0x11];

    public PhysicalDiskDescriptor(string model, string serialNumber, int busType, bool isRemovable)
    {
        Model = model ?? string.Empty;
        SerialNumber = serialNumber ?? string.Empty;
        BusType = busType;
        IsRemovable = isRemovable;
    }

    /// <summary>Vendor and product id, joined with a space when both are present.</summary>
    public string Model { get; }

    /// <summary>Serial number; empty when the device reports none.</summary>
    public string SerialNumber { get; }

    /// <summary>STORAGE_BUS_TYPE of the device.</summary>
    public int BusType { get; }

    /// <summary>True when the device reports removable media.</summary>
    public bool IsRemovable { get; }

    /// <summary>True for non-removable media on one of the built-in buses (not USB, SD, 1394, virtual, ...).</summary>
    public bool IsOnFixedBus => !IsRemovable && Array.IndexOf(FixedBusTypes, BusType) >= 0;
}

/// <summary>
/// An in-session attachment of a virtual disk: it lasts while the handle is open, and
/// <see cref="Dispose"/> detaches it.
/// </summary>
internal sealed class Win32InternalAttachment : IDisposable
{
    private SafeVirtualDiskHandle _handle;

    public Win32InternalAttachment(string filePath, string physicalPath, bool readOnly, SafeVirtualDiskHandle handle)
    {
        FilePath = filePath;
        PhysicalPath = physicalPath;
        _handle = handle;
    }

    /// <summary>The attached container file.</summary>
    public string FilePath { get; }

    /// <summary>\\.\PhysicalDriveN path of the attached disk.</summary>
    public string PhysicalPath { get; }

    /// <summary>Detaches the disk and closes the handle; a failed detach throws after the handle is closed.</summary>
    public void Dispose()
    {
        SafeVirtualDiskHandle handle = Interlocked.Exchange(ref _handle, null);
        if (handle is null)
            return;

        int hr;
        using (handle)
        {
            hr = VirtDiskNativeMethods.DetachVirtualDisk(handle, 0, 0);
        }

        VirtDiskException.ThrowIfFailed(hr, $"{nameof(VirtDiskNativeMethods.DetachVirtualDisk)}('{FilePath}')");
        VirtualDiskLog.Info($"Win32 internal detach succeeded: file='{FilePath}', physicalPath='{PhysicalPath}'");
    }
}
