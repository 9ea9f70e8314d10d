/*
 * Describes one entry of a disk layout (a whole drive, a volume or a bare region) and derives its
 * classification from settable facts such as filesystem type, label, size, drive letter, region
 * flags and offsets. The derived flags build on each other: HasFileSystem feeds IsRegularVolume,
 * which together with the system, EFI and raw checks makes IsVolume. Anything that is neither a
 * drive nor a volume counts as empty space, and IsRegionHidden adds a display rule that also reads
 * SharedConfig.
 */
using MelsaRa.DiskImage.EAL.Lib;
using static MelsaRa.DiskImage.EAL.Lib.Region;
using MelsaRa.DiskImage.Shared.Configuration;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEAL;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

public class DiskImageBase
{
    public string Name { get; set; } = string.Empty;

    public long DiskIndex { get; set; }

    public string Path { get; set; } = string.Empty;

    public ulong Size { get; set; }

    public ulong? Free { get; set; }

    public string VolumeLabel { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public FileSystemType? FileSystem { get; set; }

    /// <summary>
    /// RegionOffset wins whenever it is set; otherwise VolumeOffset is used, and 0 when both are
    /// null.
    /// </summary>
    public ulong Offset => RegionOffset == null ? VolumeOffset ?? 0 : RegionOffset.Value;

    public bool IsDrive { get; set; }

    public bool IsExternal { get; set; }

    public bool HasVolumeLetter => !string.IsNullOrEmpty(Name);

    /// <summary>
    /// A RAW filesystem value counts as no filesystem, so RAW entries never pass as regular volumes
    /// even though FileSystem has a value.
    /// </summary>
    public bool HasFileSystem => FileSystem.HasValue && !IsRawVolume;

    public bool IsEFISystemPartition => FileSystem == FileSystemType.FAT32 && string.Equals(VolumeLabel, "SYSTEM", StringComparison.InvariantCultureIgnoreCase);

    // Heuristic for hidden recovery partitions:
    // - not a drive (whole-disk model entries)
    // - carries a FAT32 or NTFS filesystem
    // - has no drive letter assigned
    // - size falls in the range 300 MiB..20 GiB
    // - if a label is available, it must be a known recovery partition label.
    public bool IsRecoveryPartition
    {
        get
        {
            if (IsDrive) return false;
            if (!HasFileSystem) return false;
            if (HasVolumeLetter) return false;
            if (FileSystem != FileSystemType.FAT32 && FileSystem != FileSystemType.NTFS) return false;
            // 300 MiB .. 20 GiB
            const ulong minSize = 300UL * 1024UL * 1024UL;
            // Both bounds are inclusive: 314,572,800 to 21,474,836,480 bytes.
            const ulong maxSize = 20UL  * 1024UL * 1024UL * 1024UL;
            if (Size < minSize || Size > maxSize) return false;

            var label = VolumeLabel ?? string.Empty;
            if (string.IsNullOrEmpty(label))
            {
                // Without a label, the filesystem and size checks above decide.
                return true;
            }

            return RecoveryPartitionLabels.IsRecoveryPartitionLabel(label, false);
        }
    }

    public bool IsRegionOnly => IsEmptySpace;

    public bool IsVolume => IsRegularVolume || IsSystemVolume || IsEFISystemPartition || IsRawVolume;

    /// <summary>
    /// An entry that is not a drive and passes none of the four volume tests, for example one with
    /// no filesystem and no system flag, is empty space.
    /// </summary>
    public bool IsEmptySpace => !IsDrive && !IsVolume;

    public bool IsRegularVolume => !IsDrive && HasFileSystem && !IsSystemVolume && !IsEFISystemPartition;

    public bool IsRawVolume => FileSystem == FileSystemType.RAW;

    public bool IsSystemVolume { get; set; }

    /// <summary>
    /// True when the system directory path starts with Name, compared without case, so the volume
    /// whose name prefixes that path is taken as the Windows volume.
    /// </summary>
    public bool IsWindowsVolume => IsRegularVolume && HasVolumeLetter && Environment.SystemDirectory.StartsWith(Name, StringComparison.InvariantCultureIgnoreCase);

    public bool IsCDFSVolume => FileSystem == FileSystemType.CDFS;

    public bool IsUDFVolume => FileSystem == FileSystemType.UDF;

    public bool IsRAMDISK => Model?.Contains("RAMDISK", StringComparison.InvariantCultureIgnoreCase) ?? false;

    public bool IsMounted { get; set; }

    public bool IsUSBDrive { get; set; }

    public bool IsEmptyRegion { get; set; }

    public RegionFlags RegionFlags { get; set; }

    public ulong? RegionOffset { get; set; }

    public ulong? VolumeOffset { get; set; }

    /// <summary>
    /// An entry with no flags at all counts as ignorable, as do boot-record and reserved regions.
    /// </summary>
    public bool IsRegionAlwaysToIgnore => RegionFlags == RegionFlags.NoneFlags || RegionFlags.HasFlag(RegionFlags.BootRecord) || RegionFlags.HasFlag(RegionFlags.Reserved);

    public bool IsRegionWithFileSystem => RegionFlags.HasFlag(RegionFlags.LogicalPartition) || RegionFlags.HasFlag(RegionFlags.Extended) || RegionFlags.HasFlag(RegionFlags.PartitionRegion);

    public bool IsRegionHidden
    {
        get
        {
            if (IsDrive) return false;
            // Case order matters: drives are never hidden, and when empty regions are allowed only
            // ignorable regions hide. Otherwise, partition-type regions hide if they lack a
            // filesystem or report no free space, and every other region shows.
            if (SharedConfig.AreEmptyRegionsAllowed) return IsRegionAlwaysToIgnore;
            if (IsRegionAlwaysToIgnore || (IsRegionWithFileSystem && !HasFileSystem)) return true;
            if (IsRegionWithFileSystem) return !Free.HasValue;

            return false;
        }
    }

    public bool IsInImageContained { get; set; }

    public bool IsResidingInImage { get; set; }

    /// <summary>
    /// Two distinct instances match only through a non-empty, ordinally equal Path, so entries with
    /// an empty Path equal only themselves.
    /// </summary>
    public bool IsSame(DiskImageBase other) => ReferenceEquals(this, other) || !string.IsNullOrEmpty(Path) && Path == other.Path;

    public int EmptySpaceIndex { get; set; }

}
