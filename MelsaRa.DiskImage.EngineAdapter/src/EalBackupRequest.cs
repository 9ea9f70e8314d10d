using MelsaRa.DiskImage.EAL.Lib;
using System.Security;

namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// Immutable description of one backup job; every setting is init-only, so a request cannot change
/// after it is built.
/// </summary>
public sealed class EalBackupRequest
{
    /// <summary>
    /// Required: object initialization fails to compile without a destination.
    /// </summary>
    public required string DestinationPath { get; init; }

    /// <summary>Backup image type.</summary>
    public DiskImageEAL.ImageTypes ImageType { get; init; } = DiskImageEAL.ImageTypes.UsedSectors;

    /// <summary>Compression used for backup image writes.</summary>
    public DiskImageEAL.CompressionTypes Compression { get; init; } = DiskImageEAL.CompressionTypes.BZIP2BlockSize9K;

    /// <summary>Whether to create an incremental backup based on a base image.</summary>
    public bool Incremental { get; init; }

    /// <summary>Path to base image for incremental backup.</summary>
    public string? BaseImagePath { get; init; }

    /// <summary>Image container format.</summary>
    public DiskImageEAL.ImageFormat ImageFormat { get; init; } = DiskImageEAL.ImageFormat.OODiskImage;

    /// <summary>Whether to verify the backup after completion.</summary>
    public bool VerifyAfterBackup { get; init; }

    /// <summary>
    /// Left unset, this is the enum's zero value.
    /// </summary>
    public DiskImageEAL.EncryptionTypes Encryption { get; init; }
    public string? Comment { get; init; }
    public SecureString? Password { get; init; }
    public DriveList? Drives { get; init; }
    public VolumeList? Volumes { get; init; }
    public RegionList? Regions { get; init; }
    public BackupSet? FileBackupSet { get; init; }
    /// <summary>
    /// Only a flag; nothing here ties it to FileBackupSet being set.
    /// </summary>
    public bool IsFileBackup { get; init; }
    /// <summary>
    /// Null and an empty list both leave no paths to skip.
    /// </summary>
    public IReadOnlyList<string>? ExcludedPaths { get; init; }
}
