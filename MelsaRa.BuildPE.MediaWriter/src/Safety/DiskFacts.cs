namespace MelsaRa.BuildPE.MediaWriter.Safety;

/// <summary>
/// What the storage stack reports about one physical disk. The number is the disk's identity.
/// </summary>
public sealed record DiskFacts
{
    /// <summary>The disk number (\\.\PhysicalDriveN).</summary>
    public uint Number { get; init; }

    /// <summary>Size of the disk.</summary>
    public ulong SizeBytes { get; init; }

    /// <summary>Logical sector size.</summary>
    public uint BytesPerSector { get; init; } = 512;

    /// <summary>Friendly name of the device.</summary>
    public string Model { get; init; } = "";

    /// <summary>Serial number, when the device reports one.</summary>
    public string SerialNumber { get; init; } = "";

    /// <summary>The storage bus (MSFT_Disk.BusType).</summary>
    public ushort BusType { get; init; }

    /// <summary>The device's own RemovableMedia flag; null when it could not be read.</summary>
    public bool? RemovableMedia { get; init; }

    /// <summary>Holds the running Windows or its boot files.</summary>
    public bool IsSystem { get; init; }

    /// <summary>Holds the boot volume.</summary>
    public bool IsBoot { get; init; }

    /// <summary>Offline.</summary>
    public bool IsOffline { get; init; }

    /// <summary>Read-only.</summary>
    public bool IsReadOnly { get; init; }

    /// <summary>MSFT_Disk.Location; the backing file of a virtual disk.</summary>
    public string Location { get; init; } = "";

    /// <summary>Drive letters of the disk's volumes.</summary>
    public IReadOnlyList<char> DriveLetters { get; init; } = [];

    /// <summary>BusType USB.</summary>
    public const ushort BusUsb = 7;

    /// <summary>BusType file-backed virtual disk.</summary>
    public const ushort BusFileBackedVirtual = 15;
}
