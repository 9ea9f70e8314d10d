using System.Security;

namespace MelsaRa.DiskImage.EngineAdapter;
using EAL = MelsaRa.DiskImage.EAL.Lib;

/// <summary>Inputs for creating a backup.</summary>
public sealed class EalCloneRequest
{
    /// <summary>The source-to-target associations to clone.</summary>
    public required EAL.TargetSourceLinkageList Linkages { get; init; }

    /// <summary>Windows image type; defaults to VHD.</summary>
    public EAL.DiskImageEAL.ImageTypes ImageType { get; init; } = EAL.DiskImageEAL.ImageTypes.UsedSectors;
}

/// <summary>Inputs for restoring a backup.</summary>
public sealed class EalRestoreRequest
{
    /// <summary>Source and target assignments to restore.</summary>
    public required EAL.TargetSourceLinkageList Linkages { get; init; }

    /// <summary>Path to the image to restore, file or folder depending on the image.</summary>
    public required string ImagePath { get; init; }

    /// <summary>Password for an encrypted image, when there is one.</summary>
    public SecureString? Password { get; init; }

    /// <summary>Verifies the restored data once the restore completes.</summary>
    public bool VerifyAfterRestore { get; init; }
}

/// <summary>Inputs for checking a backup image.</summary>
public sealed class EalValidateRequest
{
    /// <summary>Backup image: a folder for disk or a file for partition.</summary>
    public required string BackupPath { get; init; }

    /// <summary>Password for an encrypted image, when there is one.</summary>
    public SecureString? Password { get; init; }

    /// <summary>True when the image is a partition backup file; false for disk backup.</summary>
    public bool IsFileBackup { get; init; }
}
