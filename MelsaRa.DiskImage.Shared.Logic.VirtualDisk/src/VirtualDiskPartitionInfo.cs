namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

using System;

/// <summary>
/// Per-partition metadata surfaced from the virtual-disk partition layout, in a
/// platform-agnostic shape consumed by the backup side.
/// </summary>
public sealed class VirtualDiskPartitionInfo
{
    /// <summary>Partition number reported by the disk manager.</summary>
    public int      PartitionNumber { get; init; }
    /// <summary>Byte offset of the partition within the disk.</summary>
    public ulong    StartingOffset { get; init; }
    /// <summary>Partition length in bytes.</summary>
    public ulong    PartitionLength { get; init; }
    /// <summary>Partition style (0 = MBR, 1 = GPT).</summary>
    public int      PartitionStyle { get; init; }
    /// <summary>GPT partition type GUID (<c>null</c> for MBR partitions).</summary>
    public Guid?    GptType { get; init; }
    /// <summary>GPT unique partition id (<c>null</c> for MBR partitions).</summary>
    public Guid?    GptId { get; init; }
    /// <summary>MBR partition type byte (<c>null</c> for GPT partitions).</summary>
    public uint?    MbrType { get; init; }
    /// <summary>Volume label, empty when the partition has no recognized file system.</summary>
    public string? VolumeLabel { get; init; }
    /// <summary>Volume file system name, empty when the partition has no recognized file system.</summary>
    public string? FileSystem { get; init; }
}
