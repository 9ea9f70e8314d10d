namespace MelsaRa.DiskImage.EAL.Lib;

using System;
using System.Collections.Generic;
using System.IO;
using static DiskImageEAL;
using nint = System.IntPtr;

public class ImageDrive : Drive
{
    private readonly bool   _isVhd;
    internal readonly string _imagePath = string.Empty;
    private readonly int    _driveIndex = 0;

    internal ImageDrive(nint imageDrive) : base(imageDrive) {}
    // Virtual disk constructor — no nint handle
    internal ImageDrive(ImageInformation imageInfo, int driveIndex)
        : base(nint.Zero)
    {
        _isVhd = true;
        _imagePath = imageInfo.Filename;
        _driveIndex = driveIndex;
    }

    // ----------------------------------------------------------------
    // VHD-only properties
    // ----------------------------------------------------------------

    /// <summary>True if this drive backs a VHD/VHDX image rather than a physical device.</summary>
    public bool IsVhd => _isVhd;

    /// <summary>Total virtual capacity of the VHD in bytes. 0 for physical drives.</summary>
    public long VhdCapacity
    {
        get
        {
            if (!_isVhd) return 0L;
            try
            {
                // Each of these properties opens the image file again on every read, so reading
                // several of them in a loop reopens the file each time.
                using var info = new VirtualDiskInfo(_imagePath);
                return info.Capacity;
            }
            catch { return 0L; }
        }
    }

    /// <summary>Geometry of the VHD as reported by Discutils. Null for physical drives.</summary>
    public Geometry? VhdGeometry
    {
        get
        {
            if (!_isVhd) return null;
            try
            {
                using var info = new VirtualDiskInfo(_imagePath);
                return info.Geometry;
            }
            catch { return null; }
        }
    }

    /// <summary>Sector size of the VHD in bytes. 0 for physical drives.</summary>
    public int VhdSectorSize
    {
        get
        {
            if (!_isVhd) return 0;
            try
            {
                using var info = new VirtualDiskInfo(_imagePath);
                return info.SectorSize;
            }
            catch { return 512; }
        }
    }

    /// <summary>VHD/VHDX disk type — Fixed, Dynamic, Differencing.</summary>
    public VirtualDiskType VhdDiskType
    {
        get
        {
            if (!_isVhd) return VirtualDiskType.Unknown;
            try
            {
                using var handler = new VirtualDiskHandler();
                handler.Open(_imagePath, FileAccess.Read);
                return handler.GetDiskType();
            }
            catch { return VirtualDiskType.Unknown; }
        }
    }

    public bool CompareWithDrive(Drive drive)
    {
        if (_isVhd)
            throw new InvalidOperationException("CompareWithDrive is not supported for VHD/VHDX images.");
        return CompareImageDriveWithDrive(diskImageObject, drive.diskImageObject);
    }

    // Override base GetModel() — VHDs have no physical device model
    public override string GetModel()
    {
        if (!_isVhd) return base.GetModel();
        var format = VirtualDiskHandler.DetectFormat(_imagePath);
        return format == ImageFormat.VHDXImage ? "VHDX Virtual Disk" : "VHD Virtual Disk";
    }

    public override ulong GetSize()
    {
        if (!_isVhd) return base.GetSize();
        // A failed capacity read makes this report 0 bytes rather than throwing.
        return (ulong)VhdCapacity;
    }

    public ImageDriveVolumeList GetVolumeList()
    {
        return _isVhd
            ? new ImageDriveVolumeList(this, _imagePath)
            : new ImageDriveVolumeList(this);
    }

    public ImageDriveRegionList GetRegionList()
    {
        return _isVhd
            ? new ImageDriveRegionList(this, _imagePath)
            : new ImageDriveRegionList(this);
    }

    public bool IsCompleteImageDrive()
    {
        // Returns true without opening the image, so an image that cannot be read still counts as
        // complete.
        if (_isVhd) return true; // VHDs are complete by definition — no unallocated regions
        var regions = new ImageDriveRegionList(this);
        for (uint i = 0; i < regions.GetCount(); i++)
            if (!regions.Get(i).IsCompleteImageRegion()) return false;
        return true;
    }

    public Drive MountFromImage(string filename, string password)
    {
        if (_isVhd)
            throw new InvalidOperationException("MountFromImage is not supported for VHD/VHDX images.");
        // The empty string and the zero handle are passed as the last two arguments; the result is
        // null when mounting fails.
        var hDrive = MountImage(imageInterface, filename, password, diskImageObject, nint.Zero, "");
        if (hDrive == nint.Zero) return null;
        return new Drive(hDrive);
    }
}

public class ImageDriveList : DiskImageObjectBase
{
    public ImageInformation imageInformation;
    private readonly bool _isVhd;
    public ImageDriveList(ImageInformation info)
    {
        if (info.IsVirtualDisk)
        {
            imageInformation = info;
            _isVhd = true;
        }
        else
        {
            diskImageObject  = GetImageDriveList(info.imageInformation);
            imageInformation = info;
        }
    }
    /// <summary>
    /// This empty finalizer releases nothing, including the native list handle.
    /// </summary>
    ~ImageDriveList() { }

    public ImageDrive Get(uint index)
    {
        if (_isVhd)
        {
            // A virtual disk always has exactly one drive, so only index 0 is valid.
            if (index >= GetCount())
                throw new ArgumentOutOfRangeException(nameof(index));
            return new ImageDrive(imageInformation, (int)index);
        }
        return new ImageDrive(GetItemFromList(diskImageObject, index));
    }
    public uint GetCount()
    {
        return _isVhd
            ? 1u // Always one logical drive for VHD/VHDX
            : GetListCount(diskImageObject);
    }
}

public class ImageDriveRegionList : DiskImageObjectBase
{
    public ImageDrive imageDrive;
    private bool _isVhd;
    private List<VhdRegionData> _vhdRegions = new();

    // Called when imageDrive is a physical (native) image drive.
    public ImageDriveRegionList(ImageDrive drive)
    {
        // A virtual disk drive is routed to the DiscUtils path even when this public constructor
        // is used, because it has no native handle to pass on.
        if (drive.IsVhd)
        {
            InitFromVHD(drive, drive._imagePath);
            return;
        }
        diskImageObject = GetImageDriveRegionList(drive.diskImageObject);
        imageDrive = drive;
    }

    // Called when imageDrive is a VHD/VHDX image drive.
    internal ImageDriveRegionList(ImageDrive drive, string imagePath)
    {
        InitFromVHD(drive, imagePath);
    }

    /// <summary>
    /// 8 * 1024 * 1024 = 8388608 bytes, which is the limit for AddGap's choice of flag.
    /// </summary>
    private const ulong MinimumUnallocatedSize = 8 * 1024 * 1024; // 8 MB

    internal class VhdRegionData
    {
        public ulong              Offset   { get; set; }
        public ulong              Size     { get; set; }
        public bool               IsEmpty  { get; set; }
        public bool               IsSparse { get; set; }
        public Region.RegionFlags Flags    { get; set; }
    }

    private void InitFromVHD(ImageDrive drive, string imagePath)
    {
        imageDrive = drive;
        _isVhd     = true;
        try
        {
            using var handler = new VirtualDiskHandler();
            handler.Open(imagePath, FileAccess.Read);

            // Capacity is the virtual disk size, so the trailing gap below is measured against the
            // full virtual extent, not the file size on the host.
            var   disksz     = (ulong)handler.Disk.Capacity;
            var   sectorSize = (ulong)handler.GetSectorSize();
            // Only dynamic disks mark regions sparse; fixed and differencing disks give false
            // here.
            var   sparse     = handler.GetDiskType() == VirtualDiskType.Dynamic;

            // Resolve the partition-level flag from the disk's partition table.
            Region.RegionFlags partitionLevelFlag;
            // Every volume region gets this one flag, so a GPT disk reports all its volumes as GPT
            // partition regions.
            if (handler.Disk.Partitions is GuidPartitionTable)
                partitionLevelFlag = Region.RegionFlags.PartitionRegion | Region.RegionFlags.GPTRegion;
            else if (handler.Disk.Partitions is BiosPartitionTable)
                partitionLevelFlag = Region.RegionFlags.PartitionRegion | Region.RegionFlags.MBRRegion;
            else
                partitionLevelFlag = Region.RegionFlags.VolumeRegion; // superfloppy — no partition table

            // Collect offset and size of every logical volume.
            var logicalVolumes = new List<(ulong offset, ulong size)>();
            foreach (var lv in handler.GetVolumeManager().GetLogicalVolumes())
                logicalVolumes.Add(((ulong)lv.PhysicalStartSector * sectorSize, (ulong)lv.Length));

            // Sort by offset — Discutils may return them in arbitrary order
            logicalVolumes.Sort((a, b) => a.offset.CompareTo(b.offset));

            // Walk the disk, filling gaps between volumes with empty (unallocated) regions
            ulong cursor = 0;
            foreach (var (offset, size) in logicalVolumes)
            {
                // Running this before adding the volume keeps the list in offset order; a volume
                // that starts at or before the cursor adds no gap.
                AddGap(cursor, offset, sparse);
                _vhdRegions.Add(new VhdRegionData
                {
                    Offset   = offset,
                    Size     = size,
                    IsEmpty  = false,
                    IsSparse = sparse,
                    Flags    = partitionLevelFlag
                });
                // Max keeps the cursor from moving back when a volume ends inside an earlier one,
                // so overlapping volumes never produce a negative gap.
                cursor = Math.Max(cursor, offset + size);
            }

            // Fill any remaining free space at the end of the disk
            AddGap(cursor, disksz, sparse);
        }
        catch
        {
            // Leave _vhdRegions empty — Count will be 0, Get() will throw ArgumentOutOfRangeException.
        }
    }

    private void AddGap(ulong from, ulong to, bool sparse)
    {
        // An empty or reversed span adds nothing, so regions of zero size are never listed.
        if (to <= from) return;
        _vhdRegions.Add(new VhdRegionData
        {
            Offset   = from,
            Size     = to - from,
            IsEmpty  = true,
            IsSparse = sparse,
            Flags    = (to - from) < MinimumUnallocatedSize
                ? Region.RegionFlags.InseparablyRegion
                : Region.RegionFlags.UnallocatedRegion
        });
    }

    public ImageRegion Get(uint index)
    {
        if (_isVhd)
        {
            if (index >= GetCount())
                throw new ArgumentOutOfRangeException(nameof(index));
            // Regions are built once when the list is constructed; a Get call does not read the
            // image again.
            return new ImageRegion(_vhdRegions[(int)index]);
        }
        return new ImageRegion(GetItemFromList(diskImageObject, index));
    }

    public uint GetCount()
    {
        return _isVhd
            ? (uint)_vhdRegions.Count
            : GetListCount(diskImageObject);
    }
}

public class ImageDriveVolumeList : DiskImageObjectBase
{
    public ImageDrive imageDrive;
    private bool _isVhd;
    private string _imagePath = string.Empty;
    private readonly List<VhdVolumeData> _vhdVolumes = new();

    // Called when imageDrive is a physical (native) image drive.
    public ImageDriveVolumeList(ImageDrive drive)
    {
        // Same rerouting as in the region list: virtual disk drives never reach the native list
        // call.
        if (drive.IsVhd)
        {
            InitFromVHD(drive, drive._imagePath);
            return;
        }

        diskImageObject = GetImageDriveVolumeList(drive.diskImageObject);
        imageDrive      = drive;
    }

    // Called when imageDrive is a VHD/VHDX image drive.
    // ImageDrive.GetVolumeList() always checks IsVhd and chooses the correct constructor,
    // so the image path is passed explicitly by the caller.
    internal ImageDriveVolumeList(ImageDrive drive, string imagePath)
    {
        InitFromVHD(drive, imagePath);
    }

    // Called when imageDrive is a drive image (not an IMAGE_DRIVE — no imageDrive context needed).
    // VIRTUAL_DRIVE (VHD/VHDX) is detected here and handled without the native EAL.
    public ImageDriveVolumeList(ImageInformation info)
    {
        if (info.IsVirtualDisk)
        {
            // No drive object exists on this path, so imageDrive stays null for callers to check.
            InitFromVHD(null, info.Filename);
            return;
        }

        diskImageObject = GetImageVolumeList(info.imageInformation);
        imageDrive      = null;
    }

    internal class VhdVolumeData
    {
        public int    Index             { get; set; }
        public string Identity          { get; set; } = string.Empty;
        public string Name              { get; set; } = string.Empty;
        public long   Length            { get; set; }
        public long   PhysicalStartSector { get; set; }
        public long   Offset            { get; set; }
        public string Label             { get; set; } = string.Empty;
        public long   FreeSpace         { get; set; }
        public FileSystemType FileSystem   { get; set; }
        public bool   IsOsVolume        { get; set; }
        public bool   IsSystemVolume    { get; set; }
    }

    private void InitFromVHD(ImageDrive drive, string imagePath)
    {
        imageDrive = drive;                                                                     // may be null for the ImageInformation constructor
        _isVhd     = true;
        _imagePath = imagePath;
        try
        {
            using var handler = new VirtualDiskHandler();
            handler.Open(imagePath, FileAccess.Read);

            var volumeManager = handler.GetVolumeManager();
            var logicalVolumes = volumeManager.GetLogicalVolumes();
            long sectorSize   = handler.GetSectorSize();
            // Names come from GPT entries and are keyed by start sector, so they can be matched to
            // the logical volumes by start sector below.
            var partitionNames = GetPartitionNames(volumeManager);

            for (int i = 0; i < logicalVolumes.Length; i++)
            {
                var lv = logicalVolumes[i];

                // Detect the file system and read its type, volume label,
                // available space and well-known folders in one pass.
                string label       = string.Empty;
                long   freeSpace   = 0;
                var fileSystemType = FileSystemType.Unknown;
                var isOsVolume     = false;
                var isSystemVolume = false;

                try
                {
                    var detected = FileSystemManager.DetectFileSystems(lv);
                    if (detected is not null && detected.Count > 0)
                    {
                        // Only the first detected file system is used when more than one matches.
                        fileSystemType = MapFileSystemType(detected[0].Name);
                        using var fs = detected[0].Open(lv);
                        label          = fs.VolumeLabel ?? string.Empty;
                        freeSpace      = fs.AvailableSpace;
                        // A volume counts as the OS volume only when it has a Windows System32
                        // folder; it counts as a system volume when it has any of the boot files
                        // or folders checked next.
                        isOsVolume     = fs.DirectoryExists(@"\Windows\System32");
                        isSystemVolume = fs.FileExists(@"\bootmgr") ||
                                        fs.DirectoryExists(@"\Boot") ||
                                        fs.DirectoryExists(@"\EFI\Microsoft\Boot");
                    }
                    else
                    {
                        // RAW means no file system was found, while Unknown means detection failed
                        // or the name did not map.
                        fileSystemType = FileSystemType.RAW;
                    }
                }
                catch
                {
                    // File system not recognised or not readable — leave defaults.
                    // This is normal for swap, unformatted, or encrypted partitions.
                }

                _vhdVolumes.Add(new VhdVolumeData
                {
                    Index               = i,
                    Identity            = lv.Identity,
                    Name                = partitionNames.TryGetValue(lv.PhysicalStartSector, out var n) ? n : string.Empty,
                    Length              = lv.Length,
                    PhysicalStartSector = lv.PhysicalStartSector,
                    Offset              = lv.PhysicalStartSector * sectorSize,
                    Label               = label,
                    FreeSpace           = freeSpace,
                    FileSystem          = fileSystemType,
                    IsOsVolume          = isOsVolume,
                    IsSystemVolume      = isSystemVolume
                });
            }
        }
        catch
        {
            // Leave _vhdVolumes empty — Count will be 0, Get() will throw ArgumentOutOfRangeException.
        }
    }

    /// <summary>
    /// Builds a map from physical start sector to GPT partition name.
    /// Only populated for GPT disks — master boot record partitions have no name entries.
    /// </summary>
    private static Dictionary<long, string> GetPartitionNames(VolumeManager vm)
    {
        var map = new Dictionary<long, string>();
        try
        {
            foreach (var pv in vm.GetPhysicalVolumes())
            {
                if (pv.Partition is GuidPartitionInfo gpt && !string.IsNullOrWhiteSpace(gpt.Name))
                    map[pv.PhysicalStartSector] = gpt.Name.Trim();
            }
        }
        catch { /* no partition table or unrecognised layout */ }
        return map;
    }
    public ImageVolume Get(uint index)
    {
        if (_isVhd)
        {
            if (index >= GetCount())
                throw new ArgumentOutOfRangeException(nameof(index));
            return new ImageVolume(_vhdVolumes[(int)index]);
        }
        return new ImageVolume(GetItemFromList(diskImageObject, index));
    }
    public uint GetCount()
    {
        return _isVhd
            ? (uint)_vhdVolumes.Count
            : GetListCount(diskImageObject);
    }

    /// <summary>
    /// Maps DiscUtils file system names to DiskImageEAL FileSystemType values.
    /// </summary>
    private static FileSystemType MapFileSystemType(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return FileSystemType.Unknown;
        // Checks run in order and use Contains, so the more specific name must be tested first:
        // EXFAT before FAT, FAT32 before FAT, EXT2 before EXT.
        var upper = name.ToUpperInvariant();

        if (upper.Contains("NTFS"))  return FileSystemType.NTFS;
        if (upper.Contains("EXFAT")) return FileSystemType.exFAT;
        if (upper.Contains("FAT32")) return FileSystemType.FAT32;
        if (upper.Contains("FAT"))   return FileSystemType.FAT;
        if (upper.Contains("REFS"))  return FileSystemType.ReFS;
        // Any name that contains ISO maps to CDFS.
        if (upper.Contains("CDFS") || upper.Contains("ISO")) return FileSystemType.CDFS;
        if (upper.Contains("UDF"))   return FileSystemType.UDF;
        if (upper.Contains("EXT2"))  return FileSystemType.EXT2;
        if (upper.Contains("EXT"))   return FileSystemType.EXT;

        return FileSystemType.Unknown;
    }
}
