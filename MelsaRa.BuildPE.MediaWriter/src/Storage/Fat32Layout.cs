using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>
/// The fully derived FAT32 geometry of one volume - everything the formatter writes and the deployer
/// copies into.
/// </summary>
/// <remarks>
/// <para>One instance per volume, computed once from a partition and never mutated; treat it as a
/// value. Equality doubles as "same layout" for tests.</para>
///
/// <para>The geometry uses 63 sectors per track and 255 heads, a reserved area of at least 32 sectors,
/// grown as needed so that the first data cluster is aligned to 1 MiB.</para>
/// </remarks>
public sealed record Fat32Layout
{
    /// <summary>Windows' own ceiling for formatting FAT32 (32 GiB).</summary>
    public const ulong InBoxLimitBytes = 32UL << 30;

    /// <summary>The fewest clusters a FAT32 volume may have (fewer is FAT16).</summary>
    public const uint MinClusters = 65_525;

    /// <summary>The most clusters a FAT32 volume may have.</summary>
    public const uint MaxClusters = 0x0FFF_FFF5;

    /// <summary>The standard size of the reserved area, and its minimum here.</summary>
    public const ushort MinReservedSectors = 32;

    /// <summary>Cluster 2 (the first data cluster) lands on a boundary of this many bytes.</summary>
    public const uint DataAlignmentBytes = 1 << 20;

    /// <summary>Number of FATs Windows writes and every boot arrangement reads. Do not change.</summary>
    public const byte FatCount = 2;

    /// <summary>FAT32 always roots the directory tree in cluster 2.</summary>
    public const uint RootCluster = 2;

    /// <summary>Logical sector size of the target disk.</summary>
    public required uint BytesPerSector { get; init; }

    /// <summary>Sectors per cluster (1, 2, 4, ... 128).</summary>
    public required uint SectorsPerCluster { get; init; }

    /// <summary>Sectors before the first FAT (boot sector, FSInfo, backups, alignment).</summary>
    public required ushort ReservedSectors { get; init; }

    /// <summary>Sectors per FAT (each of the two copies).</summary>
    public required uint FatSizeSectors { get; init; }

    /// <summary>Sectors in the whole volume (the partition length in sectors).</summary>
    public required uint TotalSectors { get; init; }

    /// <summary>Hidden sectors - the partition's start offset in sectors (the BPB's own convention).</summary>
    public required uint HiddenSectors { get; init; }

    /// <summary>Data clusters, numbered 2..ClusterCount+1.</summary>
    public required uint ClusterCount { get; init; }

    /// <summary>Informational CHS geometry; firmware and most loaders use LBA via EDD.</summary>
    public ushort SectorsPerTrack { get; init; } = 63;

    /// <summary>Informational CHS geometry; see <see cref="SectorsPerTrack"/>.</summary>
    public ushort Heads { get; init; } = 255;

    /// <summary>Bytes per cluster.</summary>
    public uint ClusterBytes => BytesPerSector * SectorsPerCluster;

    /// <summary>The first sector of FAT copy <paramref name="index"/> (0 or 1) - relative to the partition.</summary>
    public uint FatStartSector(int index) => ReservedSectors + (uint)index * FatSizeSectors;

    /// <summary>The first sector of the data area (cluster 2) - relative to the partition.</summary>
    public uint DataStartSector => ReservedSectors + (uint)FatCount * FatSizeSectors;

    /// <summary>
    /// Whether <paramref name="fileSystem"/> needs the managed formatter for this many bytes: Windows'
    /// in-box FAT32 format tops out at 32 GiB, so any larger FAT32 volume takes this path.
    /// </summary>
    public static bool NeedsManagedFormatter(TargetFileSystem fileSystem, ulong partitionBytes) =>
        fileSystem == TargetFileSystem.Fat32 && partitionBytes > InBoxLimitBytes;

    /// <summary>
    /// The default FAT32 cluster size for a partition of this size (16 KiB from 16 GiB up to 32 GiB,
    /// 32 KiB beyond).
    /// </summary>
    /// <remarks>Pass an explicit <c>clusterBytes</c> to <see cref="Compute"/> to override.</remarks>
    public static uint DefaultClusterBytes(ulong partitionBytes) => partitionBytes switch
    {
        < 64UL << 20 => 512,           //  < 64 MiB
        < 128UL << 20 => 1 << 10,      //  ≥ 64 MiB
        < 256UL << 20 => 2 << 10,      //  ≥ 128 MiB
        < 8UL << 30 => 4 << 10,        //  ≥ 256 MiB
        < 16UL << 30 => 8 << 10,       //  ≥ 8 GiB
        < InBoxLimitBytes => 16 << 10, //  ≥ 16 GiB
        _ => 32 << 10,                 //  ≥ 32 GiB
    };

    /// <summary>
    /// Derives the FAT32 geometry for a partition of <paramref name="partitionBytes"/> on a disk with
    /// <paramref name="bytesPerSector"/>-byte sectors, the partition itself starting at
    /// <paramref name="partitionOffsetBytes"/>.
    /// </summary>
    /// <param name="partitionBytes">Partition length.</param>
    /// <param name="bytesPerSector">Logical sector size of the target disk.</param>
    /// <param name="partitionOffsetBytes">Where the partition starts on the disk (recorded as the BPB's
    /// hidden sectors and used for the data alignment).</param>
    /// <param name="clusterBytes">Explicit cluster size; <see langword="null"/> uses <see cref="DefaultClusterBytes"/>.</param>
    /// <exception cref="ArgumentException">Unsupported sector size, a cluster size that is not a power
    /// of two up to 32 KiB, or a partition that cannot hold FAT32 with this geometry.</exception>
    public static Fat32Layout Compute(
        ulong partitionBytes, uint bytesPerSector, ulong partitionOffsetBytes, uint? clusterBytes = null)
    {
        // Only these sector sizes are accepted; the entry and alignment arithmetic below assumes
        // them.
        if (bytesPerSector is not (512 or 1024 or 2048 or 4096))
        {
            throw new ArgumentException(
                $"FAT32 supports 512, 1024, 2048 or 4096 bytes per sector, not {bytesPerSector}.",
                nameof(bytesPerSector));
        }

        // The partition start must fall on a whole sector, because hidden sectors and alignment
        // are both counted in whole sectors.
        if (partitionOffsetBytes % bytesPerSector != 0)
        {
            throw new ArgumentException("The partition does not start on a sector boundary.", nameof(partitionOffsetBytes));
        }

        // A partial trailing sector is dropped by the integer division.
        var totalSectors = partitionBytes / bytesPerSector;
        var hiddenSectors = partitionOffsetBytes / bytesPerSector;

        // The BPB stores both values as 32-bit fields, so larger ones cannot be recorded.
        if (totalSectors > uint.MaxValue || hiddenSectors > uint.MaxValue)
        {
            throw new ArgumentException(
                $"FAT32 addresses at most {uint.MaxValue:N0} sectors ({SizeOf(uint.MaxValue, bytesPerSector)}); " +
                $"the partition is {SizeOf(totalSectors, bytesPerSector)}.", nameof(partitionBytes));
        }

        var cluster = clusterBytes ?? DefaultClusterBytes(partitionBytes);
        // Raising the cluster size to the sector size means 512-byte default clusters become one
        // sector on larger-sector disks instead of zero sectors.
        cluster = Math.Max(cluster, bytesPerSector);

        var sectorsPerCluster = cluster / bytesPerSector;
        // The cluster must be a power-of-two sector count of at most 128 and no larger than 32
        // KiB; for example, 4096-byte sectors allow at most 8 sectors per cluster.
        if (sectorsPerCluster is > 128 or 0 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0 || cluster > 32 << 10)
        {
            throw new ArgumentException(
                $"{cluster} bytes is not a valid FAT32 cluster size for {bytesPerSector}-byte sectors.", nameof(clusterBytes));
        }

        var entriesPerSector = bytesPerSector / 4;
        // With 512-byte sectors and clusters of 1 MiB or less, alignment is 2048 sectors.
        var dataAlignmentSectors = Math.Max(DataAlignmentBytes, cluster) / bytesPerSector;

        // --- Reserved area: start at the standard 32 sectors and grow it until the data area
        //     starts on an aligned sector.
        ulong deficiency = MinReservedSectors;
        ulong fatSectors = 0;

        // The guard converts a bug into a failure instead of a hang.
        for (var iteration = 0; ; iteration++)
        {
            // Each pass only grows the reserved area, which can shrink the FAT, so the loop
            // converges; the cap turns non-convergence into an exception.
            if (iteration > 16)
            {
                throw new InvalidOperationException("The FAT32 layout did not settle - this is a bug.");
            }

            // Can the partition hold the volume at all? deficiency must not outgrow the partition.
            if (deficiency + Fat32Layout.FatCount >= totalSectors)
            {
                throw new ArgumentException(
                    $"The partition ({SizeOf(totalSectors, bytesPerSector)}) is too small for FAT32.", nameof(partitionBytes));
            }

            // FAT size in sectors, rounded up so the FAT covers every data cluster plus the two
            // reserved entries.
            fatSectors = (totalSectors - deficiency + 2UL * sectorsPerCluster + (entriesPerSector * sectorsPerCluster + Fat32Layout.FatCount) - 1)
                       / (entriesPerSector * sectorsPerCluster + Fat32Layout.FatCount);

            var dataStart = deficiency + Fat32Layout.FatCount * fatSectors;
            // Alignment is measured on the whole disk (hidden + data start), so cluster 2 lands on
            // a 1 MiB disk boundary, not just a partition-relative one.
            var alignmentSlack = (dataAlignmentSectors - (hiddenSectors + dataStart) % dataAlignmentSectors)
                               % dataAlignmentSectors;

            if (alignmentSlack == 0)
            {
                break;
            }

            // Growing the reserved area can shrink the FAT and move the data start again, so the
            // loop re-checks it.
            deficiency += alignmentSlack;
        }

        // The reserved area is stored in a 16-bit BPB field.
        if (deficiency > ushort.MaxValue)
        {
            throw new InvalidOperationException("The reserved area does not fit BPB_RsvdSecCnt - this is a bug.");
        }

        var dataStartSectors = deficiency + (ulong)Fat32Layout.FatCount * fatSectors;

        if (dataStartSectors >= totalSectors)
        {
            throw new ArgumentException($"The partition ({SizeOf(totalSectors, bytesPerSector)}) is too small for FAT32.", nameof(partitionBytes));
        }

        // Sectors left over past the last whole cluster are unused.
        var clusterCount = (totalSectors - dataStartSectors) / sectorsPerCluster;

        // The cluster count alone decides the FAT type; under 65,525 clusters a reader would treat
        // the volume as FAT16.
        if (clusterCount < MinClusters)
        {
            throw new ArgumentException(
                $"The partition ({SizeOf(totalSectors, bytesPerSector)}) holds only {clusterCount:N0} clusters of {cluster} bytes; " +
                $"FAT32 needs at least {MinClusters:N0} (fewer is FAT16 by definition).", nameof(partitionBytes));
        }

        if (clusterCount > MaxClusters)
        {
            throw new ArgumentException(
                $"{clusterCount:N0} clusters exceed FAT32's {MaxClusters:N0}; use larger clusters.", nameof(clusterBytes));
        }

        // The FAT must cover the clusters plus the two reserved entries 0 and 1.
        if (fatSectors * entriesPerSector < clusterCount + Fat32Layout.RootCluster)
        {
            throw new InvalidOperationException("The FAT does not cover every cluster - this is a bug."); // unreachable when the loop is right
        }

        return new Fat32Layout
        {
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = sectorsPerCluster,
            ReservedSectors = (ushort)deficiency,
            FatSizeSectors = (uint)fatSectors,
            TotalSectors = (uint)totalSectors,
            HiddenSectors = (uint)hiddenSectors,
            ClusterCount = (uint)clusterCount,
        };
    }

    private static string SizeOf(ulong sectors, uint bytesPerSector) => TargetDisk.FormatSize(sectors * bytesPerSector);

    /// <summary>One line, for the log and for test failure messages.</summary>
    public override string ToString() =>
        $"FAT32: {TargetDisk.FormatSize((ulong)TotalSectors * BytesPerSector)}, {ClusterBytes / 1024.0:0.#} KiB clusters x {ClusterCount:N0}, " +
        $"{ReservedSectors} reserved + {FatCount} x {FatSizeSectors} FAT sectors, data at sector {DataStartSector}";
}
