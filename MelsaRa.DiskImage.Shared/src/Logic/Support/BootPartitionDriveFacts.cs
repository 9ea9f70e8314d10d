namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// The drive facts the boot-partition decision rides on, photographed once per wizard run
/// by <see cref="BootPartitionProbe"/> — reads only, no drive state touched. Everything the
/// offer needs gathered in one place so the decision is a pure function of this record.
/// </summary>
public sealed record BootPartitionDriveFacts {
    /// <summary>True when the drive could not be photographed (drive not ready, WMI
    /// unreachable, no MSFT_Disk row). The decision maps this to
    /// <see cref="BootPartitionVerdict.ProbeFailed"/> — no offer.</summary>
    public bool ProbeFailed { get; init; }

    /// <summary>Not a network mapping (<see cref="Logic.Network.NetworkDrivePathResolver"/>).</summary>
    public bool IsLocalDrive { get; init; }

    /// <summary>The caller's verdict that the destination is an external drive.</summary>
    public bool IsExternal { get; init; }

    /// <summary>How many disks the destination's extents span. Zero when unprobeable.</summary>
    public int DiskCount { get; init; }

    /// <summary>The physical disk number, when one single disk answered for it; null on a
    /// spanning volume or an unprobeable one.</summary>
    public int? DiskNumber { get; init; }

    /// <summary>The disk is flagged as the system or boot disk — the PC's own machinery;
    /// shrinking and tagging it is out of the question.</summary>
    public bool IsSystemOrBootDisk { get; init; }

    /// <summary>A previous OODI run already built this exact arrangement there (label
    /// <see cref="BootPartitionProbe.OodiVolumeLabel"/> on the same disk) — the settled
    /// answer is don't offer again.</summary>
    public bool HasOodiBootPartition { get; init; }

    /// <summary>The destination's file system name ("NTFS" gates the arrangement).</summary>
    public string FileSystem { get; init; }

    /// <summary>BitLocker-family state of the destination volume
    /// (<see cref="MelsaRa.Shared.Lib.Support.VolumeSecurity.GetEncryptionStatus"/>).</summary>
    public MelsaRa.Shared.Lib.Support.VolumeEncryptionStatus Encryption { get; init; }

    /// <summary>The disk's partition style — MBR caps the table at four entries, GPT at 128.</summary>
    public DiskPartitionStyle PartitionStyle { get; init; }

    /// <summary>Partitions on the disk right now.</summary>
    public int PartitionCount { get; init; }

    /// <summary>How far the destination partition may shrink at its end — the offer never
    /// plans more than this, so the shrink the wizard asks for is one the OS already said
    /// is possible. Null when <c>GetSupportedSize</c> refused or no partition answered.</summary>
    public long? ShrinkableBytes { get; init; }

    /// <summary>Free space on the destination volume, the ceiling the boot and backup
    /// shares are both held under.</summary>
    public long FreeBytes { get; init; }

    /// <summary>Facts of a probe that failed.</summary>
    public static BootPartitionDriveFacts Failed { get; } = new() { ProbeFailed = true };
}
