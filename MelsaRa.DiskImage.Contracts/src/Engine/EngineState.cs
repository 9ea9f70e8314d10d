using System;
using System.Collections.Generic;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Contracts.Engine;

/// <summary>
/// Tells eal.dll where to write crash dumps, through an environment variable of this process. A failure to
/// set it is ignored.
/// </summary>
public static class EalCrashDumps
{
    public const string FolderVariable = "OODI_EAL_DUMP_DIR";
    public static void Configure(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        // Only this process's environment changes; a failure is swallowed so dump setup never
        // stops the caller.
        try { Environment.SetEnvironmentVariable(FolderVariable, folder); } catch { }
    }
}

/// <summary>
/// A job the engine tracks, read back by the UI's status dialog. Typed values are carried alongside the
/// `ContextMetadata` strings the host front end shows, so nothing has to be parsed from a dictionary.
/// </summary>
public sealed class EngineJob
{
    public string Id { get; set; } = string.Empty;
    public EngineJobType Type { get; set; }
    public EngineJobState State { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public double? PercentComplete { get; set; }
    public string? CurrentOperation { get; set; }
    public long? BytesProcessed { get; set; }
    public string? CurrentItem { get; set; }
    public long? SpeedBytesPerSecond { get; set; }
    public double? EstimatedRemainingSeconds { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Shown text only; the typed properties below carry the same facts for code that needs them.
    /// </summary>
    public Dictionary<string, string>? ContextMetadata { get; set; }
    /// <summary>
    /// The user has confirmed a terminal job's outcome. The engine does not delete jobs on its own, so the
    /// tracker's finished list belongs to the UI; it filters on this flag rather than on how a job ended.
    /// </summary>
    public bool Acknowledged { get; set; }
    public string? DefinitionId { get; set; }
    public string? DestinationPath { get; set; }
    public SecondCopyOutcomeDto? SecondCopy { get; set; }
    /// <summary>
    /// Why a backup job wrote a full image rather than an increment.
    /// </summary>
    public FullBackupReason? FullBackupReason { get; set; }
    public bool CompletedWithWarnings { get; set; }
    public IReadOnlyList<string>? Warnings { get; set; }
}

/// <summary>
/// What the backup dialog hands the engine when the user presses Create. Paths are carried already resolved;
/// the engine never consults the catalogue the dialog read.
/// </summary>
public sealed class EngineBackupRequest
{
    /// <summary>
    /// Volume identifiers as handed over by the dialog; the engine does no catalogue lookup of its
    /// own.
    /// </summary>
    public List<string> SourceVolumes { get; set; } = new();
    /// <summary>
    /// Individual files to back up alongside the volumes (BackupSetDto.SourceFilePaths).
    /// </summary>
    public List<string> SourceFilePaths { get; set; } = new();
    /// <summary>
    /// Roots to leave out of a file-level source. Images ignore it.
    /// </summary>
    public List<string> ExcludedPaths { get; set; } = new();
    /// <summary>
    /// Source disks the user confirmed leaving out.
    /// </summary>
    public List<string>? SourceDisksLeftOut { get; set; }
    /// <summary>
    /// The disk image's file name ^ the host composes and validates it.
    /// </summary>
    public string? ImageName { get; set; }
    /// <summary>
    /// Null ^ the repository's own default. Only meaningful for a disk image; file backups ignore it.
    /// </summary>
    public CompressionMethod? CompressionMethod { get; set; }
    /// <summary>
    /// Resolved by the dialog before the request is made, as for the other paths here.
    /// </summary>
    public string DestinationPath { get; set; } = string.Empty;
    public EngineImageType ImageType { get; set; }
    /// <summary>
    /// Normal unless the dialog sets another level.
    /// </summary>
    public EngineCompressionLevel CompressionLevel { get; set; } = EngineCompressionLevel.Normal;
    public bool Incremental { get; set; }
    /// <summary>
    /// Used only when Incremental is set.
    /// </summary>
    public string? BaseImagePath { get; set; }
    public string? Description { get; set; }
    public bool VerifyAfterBackup { get; set; }
    /// <summary>
    /// A password to write the image sealed with; null writes it unsealed.
    /// </summary>
    public string? Password { get; set; }
    /// <summary>
    /// Caller-supplied key–value data carried unchanged into history.
    /// </summary>
    public Dictionary<string, string>? ContextMetadata { get; set; }
    /// <summary>
    /// The copy to make once the backup has finished ^ null makes none.
    /// </summary>
    public EngineTransferAfterBackup? TransferAfterBackup { get; set; }
}

/// <summary>
/// The destination the finished image is copied to after the backup, as resolved by the host.
/// </summary>
public sealed class EngineTransferAfterBackup
{
    /// <summary>
    /// When null, the copy goes to DestinationPath below instead of a remote destination.
    /// </summary>
    public RemoteDestinationDto? Remote { get; set; }
    public string DestinationPath { get; set; } = string.Empty;
    public bool VerifyAfterTransfer { get; set; }
}

public sealed class EngineRestoreRequest
{
    public string ImagePath { get; set; } = string.Empty;
    /// <summary>
    /// The volumes to write — the captured ones a disk restore targets, or whatever a file restore's drive
    /// picker handed back.
    /// </summary>
    public List<string> TargetVolumes { get; set; } = new();
    /// <summary>
    /// True by default, so a request that sets only ImagePath writes back to where the volumes came
    /// from.
    /// </summary>
    public bool RestoreToOriginalLocation { get; set; } = true;
    /// <summary>
    /// Volume-per-volume destinations for a disk restore (RestoreVolumeMappingDto). When present these
    /// take the list's place; file restores never use them.
    /// </summary>
    public List<RestoreVolumeMappingDto> Mappings { get; set; } = new();
    public bool VerifyBeforeRestore { get; set; }
    /// <summary>
    /// True by default: a restore replaces what is there unless the caller turns it off.
    /// </summary>
    public bool OverwriteExisting { get; set; } = true;
    public string? Description { get; set; }
    /// <summary>
    /// The password a sealed image was written with; null opens an unsealed image.
    /// </summary>
    public string? Password { get; set; }
    /// <summary>
    /// Caller-supplied key–value data carried with the restore.
    /// </summary>
    public Dictionary<string, string>? ContextMetadata { get; set; }
}

public sealed class EngineValidateRequest
{
    public string ImagePath { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// The password a sealed image opens with; null opens an unsealed one.
    /// </summary>
    public string? Password { get; set; }
}

public sealed class EngineMountRequest
{
    public string ImagePath { get; set; } = string.Empty;
    /// <summary>
    /// Read-only unless the caller asks otherwise, so a mount does not change the image by default.
    /// </summary>
    public bool MountAsReadOnly { get; set; } = true;
    /// <summary>
    /// A preference only; EngineMountResult.DriveLetter carries the letter actually used.
    /// </summary>
    public char? PreferredDriveLetter { get; set; }
    public string? Description { get; set; }
}

public sealed class EngineMountResult
{
    public string MountId { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public char DriveLetter { get; set; }
    public bool IsReadOnly { get; set; }
}

public sealed class EngineCloneRequest
{
    public List<EngineCloneMapping> Mappings { get; set; } = new();
    public EngineImageType ImageType { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Caller-supplied key–value data carried unchanged into history.
    /// </summary>
    public Dictionary<string, string>? ContextMetadata { get; set; }
}

public sealed class EngineCloneMapping
{
    public string SourceId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    /// <summary>
    /// Disk identity alongside the ids, so the disk being written can be checked against the one
    /// the user picked.
    /// </summary>
    public ulong? SourceDiskSignature { get; set; }
    public string? SourceDiskSerial { get; set; }
    public ulong? TargetDiskSignature { get; set; }
    public string? TargetDiskSerial { get; set; }
}

/// <summary>
/// What Convert hands the engine when the user presses Save. The source is never changed; the engine
/// writes a new virtual disk at the target in the chosen type.
/// </summary>
public sealed class EngineConvertRequest
{
    public string SourceImagePath { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    /// <summary>
    /// VHDX unless another format is chosen.
    /// </summary>
    public EngineVirtualDiskFormat TargetFormat { get; set; } = EngineVirtualDiskFormat.Vhdx;
    public string? Description { get; set; }
    /// <summary>
    /// The source's password ^ a sealed source cannot be converted without the key it opens with.
    /// </summary>
    public string? Password { get; set; }
}

/// <summary>
/// The account to log on to one share with ^ the host asks for it in its own dialog, because the engine
/// performs the logon.
/// </summary>
public sealed class EngineNetworkCredential
{
    /// <summary>
    /// `\\server\share`.
    /// </summary>
    public string UncShareRoot { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// The one credential a destination signs with ^ an access key and its secret for S3, a name and its
/// password for WebDAV. The host resolves it from wherever it keeps the `s3://...` / `webdav://...` password
/// and it travels with the job.
/// </summary>
public sealed class EngineRemoteCredential
{
    public string Key { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
}

/// <summary>
/// Pull-model progress sample of one job: the percentage, the current phase and the rendered action line,
/// the speed and running totals, and whether it completed with warnings rather than cleanly.
/// </summary>
public sealed class OperationStatus
{
    /// <summary>
    /// The phase name of a job's second copy step.
    /// </summary>
    public const string SecondCopyPhase = "SecondCopy";
    /// <summary>
    /// Set for jobs with a second copy step; its progress runs under SecondCopyPhase.
    /// </summary>
    public SecondCopyOutcomeDto? SecondCopy { get; init; }
    public string JobId { get; init; }
    public OperationKind Kind { get; init; }
    public EngineJobState State { get; init; }
    /// <summary>
    /// A plain double, so unlike EngineJob it has no "unknown" state and reads 0 before progress is
    /// known.
    /// </summary>
    public double PercentComplete { get; init; }
    public string? ItemName { get; init; }
    public string Phase { get; init; }
    public string Action { get; init; }
    public long BytesProcessed { get; init; }
    public long SpeedBytesPerSecond { get; init; }
    public long ElapsedSeconds { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    /// <summary>
    /// Null when no estimate can be made yet.
    /// </summary>
    public long? EtaSeconds { get; init; }
    public string? ErrorMessage { get; init; }
    public bool CompletedWithWarnings { get; init; }
    public bool IsRunning { get; init; }
    public bool IsTerminal { get; init; }
    /// <summary>
    /// Whether the UI may stop following the job while it keeps running.
    /// </summary>
    public bool SupportsDetach { get; init; }
}
