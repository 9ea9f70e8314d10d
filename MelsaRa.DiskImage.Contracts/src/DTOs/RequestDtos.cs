/*
 * Request bodies the client sends to start backup, restore, clone, validation and transfer jobs,
 * plus the credential and e-mail settings payloads. Each property's JSON name is pinned by
 * JsonPropertyName, and each enum property carries JsonStringEnumConverter, so enums travel as
 * member names rather than numbers. Non-nullable lists and strings start out empty, so when
 * System.Text.Json finds such a property absent it stays empty; nullable members stay null. Nested
 * DTOs tie the requests together: a backup may carry a TransferAfterBackupDto, and both transfer
 * shapes share RemoteDestinationDto and RetryPolicyDto.
 */
using System.Text.Json.Serialization;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Contracts.DTOs;

/// <summary>
/// Travels by member name in StartBackupRequestDto.ImageFormat, so renaming a member changes what
/// the other side must send; an absent imageFormat gives Omg, the first member.
/// </summary>
public enum BackupImageFormat
{
    /// <summary>The engine's own image file (.omg).</summary>
    Omg,
    Vhd,
    Vhdx
}

/// <summary>
/// Sent by name in StartCloneRequestDto.ImageType; a request without imageType gets Full, the first
/// member.
/// </summary>
public enum CloneImageType
{
    Full,
    FullPartition,
    UsedPartition,
    Incremental,
    Differential
}

/// <summary>
/// IsFileBackup turns true as soon as SourceFilePaths holds one entry, whatever SourceVolumes
/// holds, so a request that fills both counts as a file backup.
/// </summary>
public sealed class StartBackupRequestDto
{
    [JsonPropertyName("sourceVolumes")]
    public List<string> SourceVolumes { get; set; } = new();

    [JsonPropertyName("sourceFilePaths")]
    public List<string> SourceFilePaths { get; set; } = new();

    [JsonPropertyName("excludedPaths")]
    public List<string> ExcludedPaths { get; set; } = new();

    /// <summary>
    /// Unlike the three lists above it has no initializer, so it stays null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("sourceDisksLeftOut")]
    public List<string>? SourceDisksLeftOut { get; set; }

    [JsonPropertyName("destinationPath")]
    public string DestinationPath { get; set; } = string.Empty;

    [JsonPropertyName("imageName")]
    public string? ImageName { get; set; }

    /// <summary>
    /// An absent compressionLevel keeps Normal, not None.
    /// </summary>
    [JsonPropertyName("compressionLevel")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Normal;

    /// <summary>
    /// Null when absent, which is different from the named value CompressionMethod.None.
    /// </summary>
    [JsonPropertyName("compressionMethod")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CompressionMethod? CompressionMethod { get; set; }

    /// <summary>
    /// With no initializer, an absent imageType reads as Full, the first BackupImageType member.
    /// </summary>
    [JsonPropertyName("imageType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BackupImageType ImageType { get; set; }

    [JsonPropertyName("imageFormat")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BackupImageFormat ImageFormat { get; set; }

    [JsonPropertyName("incremental")]
    public bool Incremental { get; set; }

    [JsonPropertyName("baseImagePath")]
    public string? BaseImagePath { get; set; }

    /// <summary>
    /// Null means no reason was sent; FullBackupReason.None is a separate, named value.
    /// </summary>
    [JsonPropertyName("fullBackupReason")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public FullBackupReason? FullBackupReason { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("verifyAfterBackup")]
    public bool VerifyAfterBackup { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    /// <summary>
    /// An absent postBackupAction gives None, the first SchedulePowerAction member.
    /// </summary>
    [JsonPropertyName("postBackupAction")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SchedulePowerAction PostBackupAction { get; set; }

    /// <summary>
    /// Null when the JSON omits it; when present, its DestinationPath, Remote and retry settings
    /// describe the second copy.
    /// </summary>
    [JsonPropertyName("transferAfterBackup")]
    public TransferAfterBackupDto? TransferAfterBackup { get; set; }

    [JsonPropertyName("historyRetention")]
    public HistoryRetentionDto? HistoryRetention { get; set; }

    /// <summary>The backup definition a scheduled run belongs to; null for a backup started by hand.</summary>
    [JsonPropertyName("definitionId")]
    public string? DefinitionId { get; set; }

    /// <summary>
    /// System.Text.Json reads it from an ISO 8601 string; null when absent.
    /// </summary>
    [JsonPropertyName("scheduledForUtc")]
    public DateTime? ScheduledForUtc { get; set; }

    /// <summary>
    /// Free-form string pairs; null, not empty, when absent.
    /// </summary>
    [JsonPropertyName("contextMetadata")]
    public Dictionary<string, string>? ContextMetadata { get; set; }

    /// <summary>A backup of files and folders rather than an image of volumes.</summary>
    [JsonIgnore]
    public bool IsFileBackup => SourceFilePaths is { Count: > 0 };
}

/// <summary>
/// A request that names only imagePath keeps RestoreToOriginalLocation and OverwriteExisting at
/// true and gets empty TargetVolumes and Mappings.
/// </summary>
public sealed class StartRestoreRequestDto
{
    [JsonPropertyName("imagePath")]
    public string ImagePath { get; set; } = string.Empty;

    [JsonPropertyName("targetVolumes")]
    public List<string> TargetVolumes { get; set; } = new();

    [JsonPropertyName("restoreToOriginalLocation")]
    public bool RestoreToOriginalLocation { get; set; } = true;

    [JsonPropertyName("mappings")]
    public List<RestoreVolumeMappingDto> Mappings { get; set; } = new();

    [JsonPropertyName("verifyBeforeRestore")]
    public bool VerifyBeforeRestore { get; set; }

    /// <summary>
    /// Defaults to true here but to false in StartTransferRequestDto, so leaving the field out
    /// means opposite things in the two requests.
    /// </summary>
    [JsonPropertyName("overwriteExisting")]
    public bool OverwriteExisting { get; set; } = true;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [JsonPropertyName("contextMetadata")]
    public Dictionary<string, string>? ContextMetadata { get; set; }
}

/// <summary>
/// An absent imageType gives CloneImageType.Full, and Mappings starts empty, so a request without
/// mappings still deserializes.
/// </summary>
public sealed class StartCloneRequestDto
{
    [JsonPropertyName("mappings")]
    public List<CloneMappingDto> Mappings { get; set; } = new();

    [JsonPropertyName("imageType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CloneImageType ImageType { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("contextMetadata")]
    public Dictionary<string, string>? ContextMetadata { get; set; }
}

/// <summary>
/// Pairs one source with one target by id; the ids default to empty strings, and each side's disk
/// signature and serial are optional.
/// </summary>
public sealed class CloneMappingDto
{
    [JsonPropertyName("sourceId")]
    public string SourceId { get; set; } = string.Empty;

    [JsonPropertyName("targetId")]
    public string TargetId { get; set; } = string.Empty;

    /// <summary>
    /// A ulong, so System.Text.Json accepts any whole number from 0 to 18446744073709551615 and
    /// rejects a negative one.
    /// </summary>
    [JsonPropertyName("sourceDiskSignature")]
    public ulong? SourceDiskSignature { get; set; }

    [JsonPropertyName("sourceDiskSerial")]
    public string? SourceDiskSerial { get; set; }

    [JsonPropertyName("targetDiskSignature")]
    public ulong? TargetDiskSignature { get; set; }

    [JsonPropertyName("targetDiskSerial")]
    public string? TargetDiskSerial { get; set; }
}

public sealed class ValidateImageRequestDto
{
    [JsonPropertyName("imagePath")]
    public string ImagePath { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }
}

/// <summary>
/// Every bool starts false, so omitting them leaves OverwriteExisting, VerifyAfterTransfer and
/// DeleteSourceAfterTransfer off, while RetryPolicy and SourceJobId stay null.
/// </summary>
public sealed class StartTransferRequestDto
{
    [JsonPropertyName("sourceImagePath")]
    public string SourceImagePath { get; set; } = string.Empty;

    /// <summary>The folder the file is copied to when <see cref="Remote"/> is null.</summary>
    [JsonPropertyName("destinationPath")]
    public string DestinationPath { get; set; } = string.Empty;

    [JsonPropertyName("remote")]
    public RemoteDestinationDto? Remote { get; set; }

    [JsonPropertyName("overwriteExisting")]
    public bool OverwriteExisting { get; set; }

    [JsonPropertyName("verifyAfterTransfer")]
    public bool VerifyAfterTransfer { get; set; }

    [JsonPropertyName("deleteSourceAfterTransfer")]
    public bool DeleteSourceAfterTransfer { get; set; }

    [JsonPropertyName("retryPolicy")]
    public RetryPolicyDto? RetryPolicy { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>The backup job whose image this transfer copies.</summary>
    [JsonPropertyName("sourceJobId")]
    public string? SourceJobId { get; set; }
}

/// <summary>The second copy a backup makes once it has finished: to a folder, or to <see cref="Remote"/>.</summary>
public sealed class TransferAfterBackupDto
{
    /// <summary>
    /// Same folder-or-remote shape as StartTransferRequestDto, without the overwrite, delete and
    /// source fields.
    /// </summary>
    [JsonPropertyName("destinationPath")]
    public string DestinationPath { get; set; } = string.Empty;

    [JsonPropertyName("remote")]
    public RemoteDestinationDto? Remote { get; set; }

    [JsonPropertyName("verifyAfterTransfer")]
    public bool VerifyAfterTransfer { get; set; }

    [JsonPropertyName("retryPolicy")]
    public RetryPolicyDto? RetryPolicy { get; set; }
}

/// <summary>
/// All three default to empty strings, so an omitted field reads as empty, not null.
/// </summary>
public sealed class NetworkCredentialDto
{
    /// <summary>`\\server\share`.</summary>
    [JsonPropertyName("uncShareRoot")]
    public string UncShareRoot { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// All three default to empty strings; the key is also what DeleteRemoteCredentialRequestDto and
/// DeleteRemoteCredentialAsync take to remove one.
/// </summary>
public sealed class RemoteCredentialDto
{
    /// <summary>The credential identity a destination names (`s3://...`, `webdav://...`).</summary>
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("secret")]
    public string Secret { get; set; } = string.Empty;
}

/// <summary>
/// Omitted fields fall back to port 587, STARTTLS on and sending disabled; the two display-name
/// maps stay null when absent.
/// </summary>
public sealed class EmailNotificationSettingsDto
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("smtpHost")]
    public string? SmtpHost { get; set; }

    [JsonPropertyName("smtpPort")]
    public int SmtpPort { get; set; } = 587;

    [JsonPropertyName("useStartTls")]
    public bool UseStartTls { get; set; } = true;

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>Sent only to change the stored password; never sent back.</summary>
    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [JsonPropertyName("hasPassword")]
    public bool HasPassword { get; set; }

    [JsonPropertyName("fromAddress")]
    public string? FromAddress { get; set; }

    /// <summary>One or more addresses separated by ';' or ','.</summary>
    [JsonPropertyName("toAddresses")]
    public string? ToAddresses { get; set; }

    [JsonPropertyName("sendOnSuccess")]
    public bool SendOnSuccess { get; set; }

    [JsonPropertyName("subjectSuccessTemplate")]
    public string? SubjectSuccessTemplate { get; set; }

    [JsonPropertyName("subjectFailedTemplate")]
    public string? SubjectFailedTemplate { get; set; }

    [JsonPropertyName("bodyTemplate")]
    public string? BodyTemplate { get; set; }

    /// <summary>Shown names of the job types, keyed by <see cref="JobType"/> name.</summary>
    [JsonPropertyName("operationDisplayNames")]
    public Dictionary<string, string>? OperationDisplayNames { get; set; }

    /// <summary>Shown names of the results, keyed by <see cref="JobState"/> name.</summary>
    [JsonPropertyName("resultDisplayNames")]
    public Dictionary<string, string>? ResultDisplayNames { get; set; }
}
