/*
 * Inspects, creates, attaches, detaches and lists partitions of VHD and VHDX image files through
 * the Windows Virtual Disk API and one disk IOCTL. Each public operation validates its path first
 * and then opens the file with OpenVirtualDisk. It issues the matching info, attach, detach or
 * create call, and nonzero native results become VirtDiskException through ThrowIfFailed. Attach
 * and AttachInternal report the device path from GetVirtualDiskPhysicalPath. EnumeratePartitions
 * accepts such a path only in the \\.\PhysicalDriveN form, and callers must call it separately
 * because attaching leaves Partitions empty. The class holds no instance state: only constants,
 * precomputed struct sizes and a compiled regex are shared.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;
using SystemIO = System.IO;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

/// <summary>
/// Win32 <see cref="IVirtualDiskProvider"/> built on the Virtual Disk API (Virtdisk.dll).
/// Handles VHD / VHDX files, including the creation of fixed, dynamically-expanding and
/// differencing images via <see cref="Create"/> and <see cref="CreateDifferencing"/>.
/// </summary>
internal sealed class Win32VirtualDiskProvider : IVirtualDiskProvider
{
    /// <summary>
    /// Returned by ProviderName; every instance reports this same value.
    /// </summary>
    internal const string Win32ProviderName = "Win32";

    /// <summary>
    /// VHD's only supported logical sector size; the on-disk format has no recording slot for
    /// anything else.
    /// </summary>
    internal const uint VhdSectorSize = 512u;

    /// <summary>
    /// VHD's addressing ceiling: 2040 GiB.
    /// </summary>
    internal const ulong VhdMaxVirtualSize = 2_190_433_320_960UL;

    /// <summary>
    /// VHDX's maximum virtual size — 64 TiB.
    /// </summary>
    internal const ulong VhdxMaxVirtualSize = 64UL * 1024UL * 1024UL * 1024UL * 1024UL;

    /// <summary>
    /// Win32 error codes: 87 serves only as the code of the exception for an implausible partition
    /// count, while 122 and 234 are compared with native results to decide whether to retry with a
    /// larger buffer.
    /// </summary>
    private const int ErrorInvalidParameter = 87;
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorMoreData = 234;

    /// <summary>
    /// Byte layout of the IOCTL_DISK_GET_DRIVE_LAYOUT_EX output as ParseDriveLayout reads it:
    /// entries start 48 bytes into the buffer, each takes 144 bytes, and the style-specific union
    /// sits 32 bytes into each entry. For example, entry 2 begins at 48 + 2 × 144 = 336 and its
    /// union at 368.
    /// </summary>
    private const int PartitionEntriesOffset = 48;
    private const int PartitionEntryBytes = 144;
    private const int UnionOffset = 32;
    /// <summary>
    /// PartitionStyle values that choose how an entry's union is decoded; any other value leaves
    /// the GPT and MBR fields null.
    /// </summary>
    private const int PartitionStyleMbr = 0;
    private const int PartitionStyleGpt = 1;

    /// <summary>
    /// Sizes are computed once and copied into a local before each GetVirtualDiskInformation call,
    /// because the call takes the size by reference and may write to it.
    /// </summary>
    private static readonly uint SizeInfoSize = (uint)Marshal.SizeOf<GET_VIRTUAL_DISK_INFO_SIZE>();
    private static readonly uint IdInfoSize = (uint)Marshal.SizeOf<GET_VIRTUAL_DISK_INFO_IDENTIFIER>();
    private static readonly uint TypeInfoSize =
        (uint)Marshal.SizeOf<GET_VIRTUAL_DISK_INFO_VIRTUAL_STORAGE_TYPE>();
    private static readonly uint SubtypeInfoSize =
        (uint)Marshal.SizeOf<GET_VIRTUAL_DISK_INFO_PROVIDER_SUBTYPE>();

    /// <summary>
    /// Accepts \\.\PhysicalDrive followed by 0 or by a number of up to six digits with no leading
    /// zero: PhysicalDrive3 and PhysicalDrive123456 match, PhysicalDrive03 and PhysicalDrive1234567
    /// do not. The anchors rule out any prefix or suffix.
    /// </summary>
    private static readonly Regex PhysicalDriveRegex = new(
        @"^\\\\\.\\PhysicalDrive(0|[1-9][0-9]{0,5})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <inheritdoc />
    public string ProviderName => Win32ProviderName;

    /// <inheritdoc />
    public bool Supports(string path)
    {
        // Judges by extension alone; the file need not exist and nothing is opened.
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // GetExtension returns only the last extension, so 'disk.vhdx.bak' yields '.bak' and is
        // not supported, while 'DISK.VHDX' matches through the case-insensitive comparison.
        string ext = SystemIO.Path.GetExtension(path);
        return string.Equals(ext, ".vhd", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".vhdx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".avhd", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".avhdx", StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public VirtualDiskInfo GetInfo(string path)
    {
        // Throws for null, blank, device-namespace, relative or missing paths before any native
        // call is made.
        ValidatePath(path);

        // DeviceId 0 with the unknown vendor leaves the format unspecified at open time; the
        // actual type is read back later by the storage-type query.
        VIRTUAL_STORAGE_TYPE storageType = new()
        {
            DeviceId = 0,
            VendorId = VirtDiskConstants.VIRTUAL_STORAGE_TYPE_VENDOR_UNKNOWN,
        };
        // An info-only, read-only open, used together with NoParents below, so a differencing disk
        // is inspected without opening its parent chain; ParentPath in the result is set to null
        // regardless.
        OPEN_VIRTUAL_DISK_PARAMETERS_V2 openParams = new()
        {
            Version = 2,
            GetInfoOnly = true,
            ReadOnly = true,
            ResiliencyGuid = Guid.Empty,
        };

        int hr = VirtDiskNativeMethods.OpenVirtualDisk(
            ref storageType,
            path,
            VirtDiskAccessMask.None,
            OpenVirtualDiskFlags.NoParents,
            ref openParams,
            out SafeVirtualDiskHandle handle);
        // ThrowIfFailed turns a nonzero result into a VirtDiskException tagged with the given call
        // name.
        VirtDiskException.ThrowIfFailed(hr, nameof(VirtDiskNativeMethods.OpenVirtualDisk));

        using (handle)
        {
            // Each query sets Version to choose which data GetVirtualDiskInformation fills: 1 for
            // size, 2 for identifier, 6 for storage type, 7 for provider subtype. The four queries
            // run in sequence, and the first failure aborts the method.
            GET_VIRTUAL_DISK_INFO_SIZE size = new() { Version = 1 };
            uint sizeOfInfo = SizeInfoSize;
            hr = VirtDiskNativeMethods.GetVirtualDiskInformation(handle, ref sizeOfInfo, ref size, IntPtr.Zero);
            VirtDiskException.ThrowIfFailed(hr, $"{nameof(VirtDiskNativeMethods.GetVirtualDiskInformation)}(Size)");

            GET_VIRTUAL_DISK_INFO_IDENTIFIER identifier = new() { Version = 2 };
            uint idSize = IdInfoSize;
            hr = VirtDiskNativeMethods.GetVirtualDiskInformation(handle, ref idSize, ref identifier, IntPtr.Zero);
            VirtDiskException.ThrowIfFailed(hr, $"{nameof(VirtDiskNativeMethods.GetVirtualDiskInformation)}(Identifier)");

            GET_VIRTUAL_DISK_INFO_VIRTUAL_STORAGE_TYPE typeInfo = new() { Version = 6 };
            uint typeSize = TypeInfoSize;
            hr = VirtDiskNativeMethods.GetVirtualDiskInformation(handle, ref typeSize, ref typeInfo, IntPtr.Zero);
            VirtDiskException.ThrowIfFailed(hr, $"{nameof(VirtDiskNativeMethods.GetVirtualDiskInformation)}(StorageType)");

            GET_VIRTUAL_DISK_INFO_PROVIDER_SUBTYPE subtypeInfo = new() { Version = 7 };
            uint subtypeSize = SubtypeInfoSize;
            hr = VirtDiskNativeMethods.GetVirtualDiskInformation(handle, ref subtypeSize, ref subtypeInfo, IntPtr.Zero);
            VirtDiskException.ThrowIfFailed(hr, $"{nameof(VirtDiskNativeMethods.GetVirtualDiskInformation)}(ProviderSubtype)");

            // LogicalSectorSize and PhysicalSectorSize both come from the single SectorSize of the
            // size query, so they always match in the result.
            return new VirtualDiskInfo
            {
                Format = MapFormat(typeInfo.VirtualStorageType.DeviceId),
                Subtype = MapSubtype(subtypeInfo.ProviderSubtype),
                VirtualSize = size.VirtualSize,
                PhysicalSize = size.PhysicalSize,
                LogicalSectorSize = size.SectorSize,
                PhysicalSectorSize = size.SectorSize,
                BlockSize = size.BlockSize,
                Identifier = identifier.Identifier,
                ParentPath = null,
            };
        }
    }

    /// <inheritdoc />
    public VirtualDiskAttachment Attach(string path, bool readOnly, bool assignDriveLetter, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before the open and between open and attach; once
        // AttachVirtualDisk is called, the operation runs to completion.
        ValidatePath(path);
        cancellationToken.ThrowIfCancellationRequested();

        VIRTUAL_STORAGE_TYPE storageType = new()
        {
            DeviceId = 0,
            VendorId = VirtDiskConstants.VIRTUAL_STORAGE_TYPE_VENDOR_UNKNOWN,
        };
        // A full open rather than info-only, with ReadOnly mirroring the requested attach mode.
        OPEN_VIRTUAL_DISK_PARAMETERS_V2 openParams = new()
        {
            Version = 2,
            GetInfoOnly = false,
            ReadOnly = readOnly,
            ResiliencyGuid = Guid.Empty,
        };

        int hr = VirtDiskNativeMethods.OpenVirtualDisk(
            ref storageType,
            path,
            VirtDiskAccessMask.None,
            OpenVirtualDiskFlags.None,
            ref openParams,
            out SafeVirtualDiskHandle handle);
        VirtDiskException.ThrowIfFailed(hr, $"{nameof(VirtDiskNativeMethods.OpenVirtualDisk)}(forAttach)");

        using (handle)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // PERMANENT_LIFETIME keeps the attachment alive after this handle is closed.
            ATTACH_VIRTUAL_DISK_FLAG flags = ATTACH_VIRTUAL_DISK_FLAG.ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME;
            // Example: readOnly true and assignDriveLetter false give PERMANENT_LIFETIME |
            // READ_ONLY | NO_DRIVE_LETTER.
            if (readOnly)
            {
                flags |= ATTACH_VIRTUAL_DISK_FLAG.ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY;
            }

            if (!assignDriveLetter)
            {
                flags |= ATTACH_VIRTUAL_DISK_FLAG.ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER;
            }

            ATTACH_VIRTUAL_DISK_PARAMETERS_V1 attachParams = new()
            {
                Version = 1,
                Reserved = 0,
            };

            // No security descriptor and no overlapped structure are passed, so the call completes
            // synchronously.
            hr = VirtDiskNativeMethods.AttachVirtualDisk(
                handle,
                IntPtr.Zero,
                flags,
                0,
                ref attachParams,
                IntPtr.Zero);
            VirtDiskException.ThrowIfFailed(hr, nameof(VirtDiskNativeMethods.AttachVirtualDisk));

            // Must run while the handle is still open, because the physical path is read through
            // it.
            string physicalPath = QueryPhysicalPath(handle);

            VirtualDiskLog.Info($"Win32 attach succeeded: file='{path}', physicalPath='{physicalPath}', " +
                                $"readOnly={readOnly}, assignDriveLetter={assignDriveLetter}");

            // Partitions stays empty; callers get them from EnumeratePartitions on PhysicalPath.
            // Closing the handle at the end of the using block leaves the disk attached because of
            // the permanent-lifetime flag.
            return new VirtualDiskAttachment
            {
                PhysicalPath = physicalPath,
                ReadOnly = readOnly,
                Partitions = Array.Empty<VirtualDiskPartitionInfo>(),
            };
        }
    }

    /// <inheritdoc />
    public void Detach(string physicalPathOrFile, bool force)
    {
        // ValidatePath rejects \\.\ and \\?\ paths and requires an existing file, so only an image
        // file path reaches the native calls.
        ValidatePath(physicalPathOrFile);

        VIRTUAL_STORAGE_TYPE storageType = new()
        {
            DeviceId = 0,
            VendorId = VirtDiskConstants.VIRTUAL_STORAGE_TYPE_VENDOR_UNKNOWN,
        };

        // Prefer a read-only handle (detaching does not mutate the file); if that is refused,
        // retry read-write.
        SafeVirtualDiskHandle handle = OpenForDetach(ref storageType, physicalPathOrFile, true, out int hr);
        // hr == 0 means the read-only open worked; the flag also records that the coming detach
        // goes through a read-only handle and may need a read-write retry.
        bool triedReadOnly = hr == 0;

        if (!triedReadOnly)
        {
            VirtualDiskLog.Debug($"Win32 detach: read-only open of '{physicalPathOrFile}' failed (0x{hr:X8}); retrying read-write.");
            // The handle from the failed open is disposed before being replaced; the read-write
            // open's result is what ThrowIfFailed checks next.
            handle.Dispose();
            handle = OpenForDetach(ref storageType, physicalPathOrFile, false, out hr);
        }

        VirtDiskException.ThrowIfFailed(hr, nameof(VirtDiskNativeMethods.OpenVirtualDisk) + "(forDetach)");

        using (handle)
        {
            if (force)
            {
                // DetachVirtualDisk exposes no force flag.
                VirtualDiskLog.Debug("Win32 detach: 'force' parameter has no equivalent in DetachVirtualDisk and is ignored.");
            }

            // Flags and provider-specific argument are both 0. The result is checked after the
            // using block, so the first handle is closed before any retry opens another.
            hr = VirtDiskNativeMethods.DetachVirtualDisk(handle, 0, 0);
        }

        // Second chance only when the first handle was read-only: detach is retried through a
        // fresh read-write handle, which is disposed when this block ends.
        if (hr != 0 && triedReadOnly)
        {
            VirtualDiskLog.Debug($"Win32 detach: detaching '{physicalPathOrFile}' through a read-only handle failed (0x{hr:X8}); retrying read-write.");
            int readOnlyHr = hr;
            using SafeVirtualDiskHandle rwHandle = OpenForDetach(ref storageType, physicalPathOrFile, false, out hr);
            if (hr == 0)
            {
                hr = VirtDiskNativeMethods.DetachVirtualDisk(rwHandle, 0, 0);
            }
            else
            {
                // If the read-write reopen fails, the original detach error is kept instead of the
                // open error, so the exception reports why the detach itself failed.
                hr = readOnlyHr;
            }
        }

        // hr here comes from the last detach attempt, or from the first one when no retry applied.
        VirtDiskException.ThrowIfFailed(hr, nameof(VirtDiskNativeMethods.DetachVirtualDisk));

        VirtualDiskLog.Info("Win32 detach succeeded: file='" + physicalPathOrFile + "'");
    }

    /// <inheritdoc />
    public string? TryGetAttachedPhysicalPath(string path)
    {
        // Same checks as ValidatePath, but each failure returns null instead of throwing.
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            path.StartsWith(@"\\?\", StringComparison.Ordinal) || !SystemIO.Path.IsPathFullyQualified(path)
            || !SystemIO.File.Exists(path))
        {
            return null;
        }

        VIRTUAL_STORAGE_TYPE storageType = new()
        {
            DeviceId = 0,
            VendorId = VirtDiskConstants.VIRTUAL_STORAGE_TYPE_VENDOR_UNKNOWN,
        };
        // Read-only and without NoParents, unlike the open in GetInfo.
        OPEN_VIRTUAL_DISK_PARAMETERS_V2 openParams = new()
        {
            Version = 2,
            GetInfoOnly = false,
            ReadOnly = true,
            ResiliencyGuid = Guid.Empty,
        };

        int hr = VirtDiskNativeMethods.OpenVirtualDisk(
            ref storageType,
            path,
            VirtDiskAccessMask.None,
            OpenVirtualDiskFlags.None,
            ref openParams,
            out SafeVirtualDiskHandle handle);
        // An open failure is reported as 'not attached' rather than raised.
        if (hr != 0)
        {
            VirtualDiskLog.Debug($"Win32 attached-path query: cannot open '{path}' (0x{hr:X8}); treating as not attached.");
            return null;
        }

        using (handle)
        {
            try
            {
                string physicalPath = QueryPhysicalPath(handle);
                // A blank path also counts as not attached. Only VirtDiskException is caught
                // below, so other exception types still propagate.
                return string.IsNullOrWhiteSpace(physicalPath) ? null : physicalPath;
            }
            catch (VirtDiskException ex)
            {
                VirtualDiskLog.Debug($"Win32 attached-path query: '{path}' is not attached (0x{ex.NativeErrorCode:X8}).");
                return null;
            }
        }
    }

    /// <summary>
    /// Opens the virtual disk for a detach with <see cref="VirtDiskAccessMask.None"/> and the
    /// caller's read/write mode.
    /// </summary>
    private static SafeVirtualDiskHandle OpenForDetach(
        ref VIRTUAL_STORAGE_TYPE storageType,
        string path,
        bool readOnly,
        out int hr)
    {
        // The handle is returned even when the open failed; callers must check hr and dispose the
        // handle in both cases.
        OPEN_VIRTUAL_DISK_PARAMETERS_V2 openParams = new()
        {
            Version = 2,
            GetInfoOnly = false,
            ReadOnly = readOnly,
            ResiliencyGuid = Guid.Empty,
        };

        hr = VirtDiskNativeMethods.OpenVirtualDisk(
            ref storageType,
            path,
            VirtDiskAccessMask.None,
            OpenVirtualDiskFlags.None,
            ref openParams,
            out SafeVirtualDiskHandle handle);
        return handle;
    }

    /// <summary>
    /// Enumerates the partitions of the disk addressed by a Win32 physical path
    /// (<c>\\.\PhysicalDriveN</c>) — obtained from <see cref="Attach"/> or
    /// <see cref="VirtualDiskAttachment.PhysicalPath"/> — through an
    /// <c>IOCTL_DISK_GET_DRIVE_LAYOUT_EX</c> call on an ordinary read-only disk handle.
    /// </summary>
    /// <param name="physicalPath">The physical device path — <c>\\.\PhysicalDriveN</c>.</param>
    /// <returns>The partition descriptors, in on-disk order.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="physicalPath"/> is <c>null</c>, empty, or not a <c>\\.\PhysicalDriveN</c> path.
    /// </exception>
    /// <exception cref="VirtDiskException">
    /// The device could not be opened or the layout read failed — including when the disk is no
    /// longer attached.
    /// </exception>
    public IReadOnlyList<VirtualDiskPartitionInfo> EnumeratePartitions(string physicalPath)
    {
        // Rejects anything but \\.\PhysicalDriveN before the device is opened.
        ValidatePhysicalPath(physicalPath);

        using SafeFileHandle disk = VirtDiskNativeMethods.CreateFile(
            physicalPath,
            VirtDiskNativeMethods.GENERIC_READ,
            VirtDiskNativeMethods.FILE_SHARE_READ | VirtDiskNativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero,
            VirtDiskNativeMethods.OPEN_EXISTING,
            VirtDiskNativeMethods.FILE_ATTRIBUTE_NORMAL,
            IntPtr.Zero);
        // The open asks only for read access but shares read and write, so it does not conflict
        // with other open handles on the disk. The error code is read right after the failed call,
        // before anything can replace it.
        if (disk.IsInvalid)
        {
            int openError = Marshal.GetLastPInvokeError();
            throw new VirtDiskException(
                openError,
                $"CreateFile('{physicalPath}') for IOCTL_DISK_GET_DRIVE_LAYOUT_EX failed (0x{openError:X8})");
        }

        // DRIVE_LAYOUT_INFORMATION_EX is variable-length: the fixed header is followed by
        // PartitionCount PARTITION_INFORMATION_EX entries. Start with room for eight entries and
        // double while the device reports the buffer as too small.
        const int maxBufferSize = 1024 * 1024;
        // Starts at 48 + 8 × 144 = 1,200 bytes and doubles: 2,400, 4,800, … 614,400, then
        // 1,228,800. A request that still fails at 1,228,800 bytes reaches the limit check and
        // throws, so at most 11 calls are made.
        int bufferSize = PartitionEntriesOffset + (8 * PartitionEntryBytes);
        while (true)
        {
            // A new unmanaged buffer per attempt; the finally frees it on every path, including
            // success, after ParseDriveLayout has copied everything into managed objects.
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                if (VirtDiskNativeMethods.DeviceIoControl(
                        disk,
                        VirtDiskNativeMethods.IoctlDiskGetDriveLayoutEx,
                        IntPtr.Zero,
                        0,
                        buffer,
                        (uint)bufferSize,
                        out _,
                        IntPtr.Zero))
                {
                    // The allocated bufferSize, not the byte count the call returned, bounds the
                    // parse; ParseDriveLayout checks PartitionCount against it.
                    return ParseDriveLayout(buffer, bufferSize);
                }

                int ioctlError = Marshal.GetLastPInvokeError();
                // Both codes mean the layout did not fit; any other error throws at once.
                if (ioctlError is ErrorInsufficientBuffer or ErrorMoreData)
                {
                    if (bufferSize >= maxBufferSize)
                    {
                        throw new VirtDiskException(
                            ioctlError,
                            $"IOCTL_DISK_GET_DRIVE_LAYOUT_EX needs more than {maxBufferSize} bytes — refusing to grow further.");
                    }

                    // continue still runs the finally, so this buffer is freed before the next,
                    // larger one is allocated.
                    bufferSize *= 2;
                    continue;
                }

                throw new VirtDiskException(
                    ioctlError,
                    $"IOCTL_DISK_GET_DRIVE_LAYOUT_EX failed (0x{ioctlError:X8})");
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <inheritdoc />
    public void Create(
        string path,
        VirtualDiskFormat format,
        ulong virtualSizeBytes,
        bool dynamic,
        uint logicalSectorSize,
        uint physicalSectorSize)
    {
        // The path must be fully qualified and must not exist yet; the zero-size check comes
        // before the format switch.
        ValidateCreatePath(path);
        if (virtualSizeBytes == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(virtualSizeBytes), "Virtual size must be greater than zero.");
        }

        // Only VHD and VHDX map to a device id; any other enum value throws before the geometry
        // checks.
        uint deviceId = format switch
        {
            VirtualDiskFormat.VHD => VirtDiskConstants.VIRTUAL_STORAGE_TYPE_DEVICE_VHD,
            VirtualDiskFormat.VHDX => VirtDiskConstants.VIRTUAL_STORAGE_TYPE_DEVICE_VHDX,
            _ => throw new ArgumentException($"Unsupported virtual disk format '{format}'.", nameof(format)),
        };

        // May change physicalSectorSize: for VHD a 4096 request becomes 512, and the adjusted
        // value is what reaches CreateVirtualDisk and the log.
        ValidateGeometry(format, virtualSizeBytes, logicalSectorSize, ref physicalSectorSize);

        // Unlike the opens, creation states the format explicitly, with the Microsoft vendor id.
        VIRTUAL_STORAGE_TYPE storageType = new()
        {
            DeviceId = deviceId,
            VendorId = VirtDiskConstants.VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT,
        };

        // No parent and no source path, so the disk is created empty; each new disk gets a fresh
        // GUID.
        CREATE_VIRTUAL_DISK_PARAMETERS_V2 createParams = new()
        {
            Version = 2,
            UniqueId = Guid.NewGuid(),
            MaximumSize = virtualSizeBytes,
            BlockSizeInBytes = 0,
            SectorSizeInBytes = logicalSectorSize,
            PhysicalSectorSizeInBytes = physicalSectorSize,
            ParentPath = IntPtr.Zero,
            SourcePath = IntPtr.Zero,
            OpenFlags = 0,
            ParentVirtualStorageType = default,
            SourceVirtualStorageType = default,
            ResiliencyGuid = Guid.Empty,
        };

        // dynamic false requests full physical allocation; dynamic true passes no flag.
        uint createFlags = dynamic ? 0u : (uint)CREATE_VIRTUAL_DISK_FLAG.CREATE_VIRTUAL_DISK_FLAG_FULL_PHYSICAL_ALLOCATION;
        int hr = VirtDiskNativeMethods.CreateVirtualDisk(
            ref storageType,
            path,
            VirtDiskAccessMask.None,
            IntPtr.Zero,
            (CREATE_VIRTUAL_DISK_FLAG)createFlags,
            0,
            ref createParams,
            IntPtr.Zero,
            out SafeVirtualDiskHandle handle);
        VirtDiskException.ThrowIfFailed(hr, nameof(VirtDiskNativeMethods.CreateVirtualDisk));

        // The handle is needed only for the creation and is closed once the success log is
        // written.
        using (handle)
        {
            VirtualDiskLog.Info($"Win32 create succeeded: file='{path}', format={format}, " +
                                $"virtualSize={virtualSizeBytes}, dynamic={dynamic}, " +
                                $"logicalSectorSize={logicalSectorSize}, physicalSectorSize={physicalSectorSize}");
        }
    }

    /// <summary>
    /// Creates a differencing (child) VHD or VHDX chained to an existing parent — the format
    /// is inherited from the parent.
    /// </summary>
    /// <param name="childPath">Absolute path to the new differencing file. Must not exist.</param>
    /// <param name="parentPath">Absolute path to the existing parent VHD/VHDX.</param>
    internal void CreateDifferencing(string childPath, string parentPath)
    {
        // childPath must not exist and parentPath must; GetInfo then opens the parent to read its
        // format.
        ValidateCreatePath(childPath);
        ValidatePath(parentPath);

        VirtualDiskFormat parentFormat = GetInfo(parentPath).Format;
        uint deviceId = parentFormat switch
        {
            VirtualDiskFormat.VHD => VirtDiskConstants.VIRTUAL_STORAGE_TYPE_DEVICE_VHD,
            VirtualDiskFormat.VHDX => VirtDiskConstants.VIRTUAL_STORAGE_TYPE_DEVICE_VHDX,
            _ => throw new ArgumentException($"Unsupported parent format '{parentFormat}'.", nameof(parentPath)),
        };

        // The same storage type is used for the child and as ParentVirtualStorageType, which is
        // how the child takes on the parent's format.
        VIRTUAL_STORAGE_TYPE storageType = new()
        {
            DeviceId = deviceId,
            VendorId = VirtDiskConstants.VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT,
        };

        // ParentPath is a raw pointer field, so the string is copied to unmanaged UTF-16 memory
        // that must stay valid until CreateVirtualDisk returns. The finally frees it whether the
        // create succeeds or throws.
        IntPtr parentPathPtr = Marshal.StringToHGlobalUni(parentPath);
        try
        {
            CREATE_VIRTUAL_DISK_PARAMETERS_V2 createParams = new()
            {
                Version = 2,
                UniqueId = Guid.NewGuid(),

                // 0 = inherit the geometry from the parent.
                MaximumSize = 0,
                BlockSizeInBytes = 0,
                SectorSizeInBytes = 0,
                PhysicalSectorSizeInBytes = 0,
                ParentPath = parentPathPtr,
                SourcePath = IntPtr.Zero,
                OpenFlags = 0,
                ParentVirtualStorageType = storageType,
                SourceVirtualStorageType = default,
                ResiliencyGuid = Guid.Empty,
            };

            int hr = VirtDiskNativeMethods.CreateVirtualDisk(
                ref storageType,
                childPath,
                VirtDiskAccessMask.None,
                IntPtr.Zero,
                CREATE_VIRTUAL_DISK_FLAG.None,
                0,
                ref createParams,
                IntPtr.Zero,
                out SafeVirtualDiskHandle handle);
            VirtDiskException.ThrowIfFailed(hr, $"{nameof(VirtDiskNativeMethods.CreateVirtualDisk)}(differencing)");

            // Only the creation is needed, so the handle is closed at once.
            handle.Dispose();
        }
        finally
        {
            Marshal.FreeHGlobal(parentPathPtr);
        }

        VirtualDiskLog.Info($"Win32 create succeeded: differencing file='{childPath}', " +
                            $"parent='{parentPath}', format={parentFormat}");
    }

    /// <summary>
    /// In-session attach: opens the virtual disk and attaches it without a drive letter and
    /// without a permanent lifetime. The open handle is handed to the returned
    /// <see cref="Win32InternalAttachment"/>, which keeps the attachment alive.
    /// </summary>
    internal Win32InternalAttachment AttachInternal(string path, bool readOnly, CancellationToken cancellationToken = default)
    {
        ValidatePath(path);
        cancellationToken.ThrowIfCancellationRequested();

        VIRTUAL_STORAGE_TYPE storageType = new()
        {
            DeviceId = 0,
            VendorId = VirtDiskConstants.VIRTUAL_STORAGE_TYPE_VENDOR_UNKNOWN,
        };
        OPEN_VIRTUAL_DISK_PARAMETERS_V2 openParams = new()
        {
            Version = 2,
            GetInfoOnly = false,
            ReadOnly = readOnly,
            ResiliencyGuid = Guid.Empty,
        };

        int hr = VirtDiskNativeMethods.OpenVirtualDisk(
            ref storageType,
            path,
            VirtDiskAccessMask.None,
            OpenVirtualDiskFlags.None,
            ref openParams,
            out SafeVirtualDiskHandle handle);
        VirtDiskException.ThrowIfFailed(hr, $"{nameof(VirtDiskNativeMethods.OpenVirtualDisk)}(forAttachInternal)");

        // Any exception from here on (cancellation, attach failure, or a failed physical-path
        // query) reaches the finally with handle still set. The handle is then closed, and the
        // in-session attachment it keeps alive does not outlive the failed call.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Without PERMANENT_LIFETIME the attachment lasts only while this handle is open, and
            // NO_DRIVE_LETTER is always set. Example: readOnly true gives NO_DRIVE_LETTER |
            // READ_ONLY.
            ATTACH_VIRTUAL_DISK_FLAG flags = ATTACH_VIRTUAL_DISK_FLAG.ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER;
            if (readOnly)
            {
                flags |= ATTACH_VIRTUAL_DISK_FLAG.ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY;
            }

            ATTACH_VIRTUAL_DISK_PARAMETERS_V1 attachParams = new()
            {
                Version = 1,
                Reserved = 0,
            };

            hr = VirtDiskNativeMethods.AttachVirtualDisk(
                handle,
                IntPtr.Zero,
                flags,
                0,
                ref attachParams,
                IntPtr.Zero);
            VirtDiskException.ThrowIfFailed(hr, $"{nameof(VirtDiskNativeMethods.AttachVirtualDisk)}(internal)");

            string physicalPath = QueryPhysicalPath(handle);

            VirtualDiskLog.Info($"Win32 internal attach succeeded: file='{path}', physicalPath='{physicalPath}', " +
                                $"readOnly={readOnly}, permanentLifetime=false");

            // The returned object now owns the handle. Nulling the local stops the finally from
            // disposing it; the null-forgiving operator only silences nullability analysis.
            var result = new Win32InternalAttachment(path, physicalPath, readOnly, handle);
            // Ownership of the handle transferred to `result`.
            handle = null!;

            return result;
        }
        finally
        {
            handle?.Dispose();
        }
    }

    /// <summary>
    /// Decodes an <c>IOCTL_DISK_GET_DRIVE_LAYOUT_EX</c> result buffer into partition descriptors.
    /// </summary>
    private static IReadOnlyList<VirtualDiskPartitionInfo> ParseDriveLayout(IntPtr buffer, int bufferSize)
    {
        // Only the fixed header is read here; partition entries are read one by one at computed
        // offsets.
        DRIVE_LAYOUT_INFORMATION_EX_HEADER layout =
            Marshal.PtrToStructure<DRIVE_LAYOUT_INFORMATION_EX_HEADER>(buffer);

        // PartitionCount is unsigned, so a value of 0x80000000 or above turns negative after the
        // cast and is rejected here.
        int partitionCount = (int)layout.PartitionCount;
        if (partitionCount < 0)
        {
            throw new VirtDiskException(
                ErrorInvalidParameter,
                $"IOCTL_DISK_GET_DRIVE_LAYOUT_EX returned implausible PartitionCount=0x{layout.PartitionCount:X8}.");
        }

        // Example: 3 partitions need 48 + 3 × 144 = 480 bytes, which fits the initial 1,200-byte
        // buffer. The check keeps every entry read inside the allocated buffer.
        int required = PartitionEntriesOffset + (partitionCount * PartitionEntryBytes);
        if (required > bufferSize)
        {
            throw new VirtDiskException(
                ErrorInsufficientBuffer,
                $"IOCTL_DISK_GET_DRIVE_LAYOUT_EX reported {partitionCount} partitions but only {bufferSize} bytes were returned.");
        }

        // The layout-level style is stored on every partition, while each entry's own style picks
        // which union view is decoded.
        int style = (int)layout.PartitionStyle;
        var partitions = new List<VirtualDiskPartitionInfo>(partitionCount);
        for (int i = 0; i < partitionCount; i++)
        {
            // Entry i sits at 48 + i × 144; for i = 1 that is 192, with its union at 224.
            nint entry = IntPtr.Add(buffer, PartitionEntriesOffset + (i * PartitionEntryBytes));
            PARTITION_INFORMATION_EX_HEADER partition =
                Marshal.PtrToStructure<PARTITION_INFORMATION_EX_HEADER>(entry);
            int entryStyle = (int)partition.PartitionStyle;

            // The union starts at offset 32 (8-byte aligned) both within
            // PARTITION_INFORMATION_EX and within the enclosing array element, so the layout
            // member starts at the same offset relative to the element's base.
            nint unionAt = IntPtr.Add(entry, UnionOffset);
            Guid? gptType = null;
            Guid? gptId = null;
            uint? mbrType = null;
            // Only GPT fills the two GUIDs and only MBR fills the type byte; for any other entry
            // style all three stay null.
            if (entryStyle == PartitionStyleGpt)
            {
                PARTITION_INFORMATION_GPT gpt = Marshal.PtrToStructure<PARTITION_INFORMATION_GPT>(unionAt);
                gptType = gpt.PartitionType;
                gptId = gpt.PartitionId;
            }
            else if (entryStyle == PartitionStyleMbr)
            {
                PARTITION_INFORMATION_MBR mbr = Marshal.PtrToStructure<PARTITION_INFORMATION_MBR>(unionAt);
                mbrType = (uint)mbr.PartitionType;
            }

            // VolumeLabel and FileSystem are always null from this method.
            partitions.Add(new VirtualDiskPartitionInfo
            {
                PartitionNumber = (int)partition.PartitionNumber,
                StartingOffset = (ulong)partition.StartingOffset,
                PartitionLength = (ulong)partition.PartitionLength,
                PartitionStyle = style,
                GptType = gptType,
                GptId = gptId,
                MbrType = mbrType,
                VolumeLabel = null,
                FileSystem = null,
            });
        }

        VirtualDiskLog.Info($"Win32 EnumeratePartitions: style={style}, count={partitions.Count}");
        return partitions;
    }

    private static string QueryPhysicalPath(SafeVirtualDiskHandle handle)
    {
        // Initial capacity is in WCHARs. Win32 reports buffer sizes in *bytes* via
        // in/out parameter `physicalPathSize`, so we double the WCHAR capacity
        // when calling.
        int charCapacity = 256;
        // Starts at 256 WCHARs, which is 512 bytes. Example: if the call reports 600 bytes needed,
        // the next attempt asks for 600 / 2 + 1 = 301 WCHARs, so the buffer has at least 602
        // bytes.
        const int maxAttempts = 3;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            var sb = new StringBuilder(charCapacity);
            // Uses the builder's actual Capacity, which may exceed charCapacity, so the byte size
            // passed never understates the buffer.
            uint byteSize = (uint)(sb.Capacity * sizeof(char));
            int hr = VirtDiskNativeMethods.GetVirtualDiskPhysicalPath(handle, ref byteSize, sb);
            if (hr == 0)
            {
                return sb.ToString();
            }

            if (hr == ErrorInsufficientBuffer)
            {
                // Returned size is in bytes; convert to WCHAR capacity and add one
                // for the null terminator headroom.
                charCapacity = (int)(byteSize / sizeof(char)) + 1;
                continue;
            }

            // Any other nonzero result goes to ThrowIfFailed; the loop retries only on
            // insufficient buffer.
            VirtDiskException.ThrowIfFailed(hr, nameof(VirtDiskNativeMethods.GetVirtualDiskPhysicalPath));
        }

        // Reached only if all three attempts reported insufficient buffer.
        throw new VirtDiskException(
            ErrorInsufficientBuffer,
            $"GetVirtualDiskPhysicalPath kept reporting ERROR_INSUFFICIENT_BUFFER after {maxAttempts} attempts.");
    }

    /// <summary>
    /// Any device id other than VHD or VHDX maps to Unknown rather than throwing;
    /// CreateDifferencing then rejects an Unknown parent.
    /// </summary>
    private static VirtualDiskFormat MapFormat(uint deviceId) => deviceId switch
    {
        VirtDiskConstants.VIRTUAL_STORAGE_TYPE_DEVICE_VHD => VirtualDiskFormat.VHD,
        VirtDiskConstants.VIRTUAL_STORAGE_TYPE_DEVICE_VHDX => VirtualDiskFormat.VHDX,
        _ => VirtualDiskFormat.Unknown,
    };

    /// <summary>
    /// Provider subtype codes 2, 3 and 4 map to fixed, dynamic and differencing; any other value
    /// becomes Unknown.
    /// </summary>
    private static VirtualDiskSubtype MapSubtype(uint providerSubtype) => providerSubtype switch
    {
        2 => VirtualDiskSubtype.Fixed,
        3 => VirtualDiskSubtype.Dynamic,
        4 => VirtualDiskSubtype.Differencing,
        _ => VirtualDiskSubtype.Unknown,
    };

    /// <summary>
    /// Checks run in a fixed order (blank, device namespace, relative path, existence), and that
    /// order decides which exception is thrown; only the existence failure logs a warning.
    /// </summary>
    private static void ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path must not be null or empty.", nameof(path));
        }

        if (path.StartsWith(@"\\.\", StringComparison.Ordinal) || path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            throw new ArgumentException("Device-namespace paths are not allowed.", nameof(path));
        }

        if (!SystemIO.Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("Path must be fully qualified.", nameof(path));
        }

        if (!SystemIO.File.Exists(path))
        {
            VirtualDiskLog.Warning("Win32VirtualDiskProvider: file not found: '" + path + "'");
            throw new SystemIO.FileNotFoundException("Virtual disk file does not exist.", path);
        }
    }

    /// <summary>
    /// Counterpart of ValidatePath for a file still to be created: the first three checks are the
    /// same, but an existing file is an error, so a create never overwrites.
    /// </summary>
    private static void ValidateCreatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path must not be null or empty.", nameof(path));
        }

        if (path.StartsWith(@"\\.\", StringComparison.Ordinal) || path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            throw new ArgumentException("Device-namespace paths are not allowed.", nameof(path));
        }

        if (!SystemIO.Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("Path must be fully qualified.", nameof(path));
        }

        if (SystemIO.File.Exists(path))
        {
            throw new SystemIO.IOException("Virtual disk file already exists: '" + path + "'.");
        }
    }

    /// <summary>
    /// Blank input gets its own message, so the pattern message applies only to non-empty strings.
    /// </summary>
    private static void ValidatePhysicalPath(string physicalPath)
    {
        if (string.IsNullOrWhiteSpace(physicalPath))
        {
            throw new ArgumentException("Physical path must not be null or empty.", nameof(physicalPath));
        }

        if (!PhysicalDriveRegex.IsMatch(physicalPath))
        {
            throw new ArgumentException(
                @"Only \\.\PhysicalDriveN paths are accepted (got '" + physicalPath + "').",
                nameof(physicalPath));
        }
    }

    /// <summary>
    /// Validates the create-time geometry parameters and, for VHD, normalises
    /// <paramref name="physicalSectorSize"/> to the values the format can actually record.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The combination is not VHD/VHDX expressible.</exception>
    internal static void ValidateGeometry(
        VirtualDiskFormat format,
        ulong virtualSizeBytes,
        uint logicalSectorSize,
        ref uint physicalSectorSize)
    {
        // Only 512 / 4096 are VHD/VHDX-expressible.
        switch (logicalSectorSize)
        {
            // The generic checks run first for every format, so a size such as 1024 gets the
            // general message before any VHD-specific rule is applied.
            case 512 or 4096:
                break;
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(logicalSectorSize),
                    logicalSectorSize,
                    "Logical sector size must be 512 or 4096 bytes.");
        }

        // Unlike the logical size, a 4096 physical size is not rejected for VHD; the block below
        // replaces it.
        if (physicalSectorSize is not (VhdSectorSize or 4096))
        {
            throw new ArgumentOutOfRangeException(
                nameof(physicalSectorSize),
                physicalSectorSize,
                "Physical sector size must be 512 or 4096 bytes.");
        }

        // Example: 1,000 bytes with 512-byte sectors leaves a remainder of 488 and is rejected,
        // while 10 GiB (10,737,418,240) divides evenly by both 512 and 4096.
        if (virtualSizeBytes % logicalSectorSize != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(virtualSizeBytes),
                virtualSizeBytes,
                $"Virtual size must be a multiple of the logical sector size ({logicalSectorSize} bytes).");
        }

        // VHD rules: 512-byte logical sectors, at most VhdMaxVirtualSize inclusive, and the
        // physical size forced to 512 through the ref parameter.
        if (format == VirtualDiskFormat.VHD)
        {
            if (logicalSectorSize != VhdSectorSize)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(logicalSectorSize),
                    logicalSectorSize,
                    "The VHD format supports 512-byte logical sectors only; use VHDX for a 4Kn disk.");
            }

            if (virtualSizeBytes > VhdMaxVirtualSize)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(virtualSizeBytes),
                    virtualSizeBytes,
                    "The VHD format addresses at most 2040 GiB; use VHDX for a larger disk.");
            }

            // VHD has no on-disk slot for the physical sector size — normalise to 512.
            if (physicalSectorSize != VhdSectorSize)
            {
                VirtualDiskLog.Info(
                    $"Win32 create: VHD format cannot record a physical sector size of " +
                    $"{physicalSectorSize}; using {VhdSectorSize}.");
                physicalSectorSize = VhdSectorSize;
            }
        }
        else if (virtualSizeBytes > VhdxMaxVirtualSize)
        {
            throw new ArgumentOutOfRangeException(
                nameof(virtualSizeBytes),
                virtualSizeBytes,
                "The VHDX format addresses at most 64 TiB.");
        }
    }
}
