/*
 * Defines the JSON shapes for scheduled backup jobs. ScheduleDto holds the timing,
 * CreateScheduleRequestDto the whole job definition with that timing nested under schedule, and
 * UpdateScheduleRequestDto a partial form keyed by Id. Most enum properties are written as their
 * names through JsonStringEnumConverter. Nothing here checks ranges or how fields combine, and
 * property initializers decide what an absent field becomes.
 */
using System.Text.Json.Serialization;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Retention;

namespace MelsaRa.DiskImage.Contracts.DTOs;

public sealed class ScheduleDto
{
    /// <summary>
    /// A non-nullable enum with no initializer, so a payload without type deserializes to the
    /// enum's zero value.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ScheduleType Type { get; set; }

    /// <summary>
    /// Hour and Minute are plain ints with no range check, so a value such as 25 or -1 deserializes
    /// unchanged.
    /// </summary>
    [JsonPropertyName("hour")]
    public int Hour { get; set; }

    [JsonPropertyName("minute")]
    public int Minute { get; set; }

    /// <summary>
    /// Nullable, so an omitted daysOfWeek stays null rather than becoming an empty list.
    /// </summary>
    [JsonPropertyName("daysOfWeek")]
    public List<int>? DaysOfWeek { get; set; }

    [JsonPropertyName("dayOfMonth")]
    public int? DayOfMonth { get; set; }

    [JsonPropertyName("startDate")]
    public DateTime? StartDate { get; set; }

    [JsonPropertyName("endDate")]
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Defaults to 1 when absent, while the nullable timing fields around it default to null.
    /// </summary>
    [JsonPropertyName("recurEvery")]
    public int RecurEvery { get; set; } = 1;

    [JsonPropertyName("intervalMinutes")]
    public int? IntervalMinutes { get; set; }

    [JsonPropertyName("afterCompletion")]
    public bool AfterCompletion { get; set; }
}

public sealed class CreateScheduleRequestDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("sourceVolumes")]
    public List<string> SourceVolumes { get; set; } = new();

    /// <summary>Data-file sources: files and folders backed up in addition to the volumes.</summary>
    [JsonPropertyName("sourceFilePaths")]
    public List<string> SourceFilePaths { get; set; } = new();

    /// <summary>
    /// Like ImageFormat and PostBackupAction, this has no initializer, so a missing field becomes
    /// the enum's zero value.
    /// </summary>
    [JsonPropertyName("imageType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BackupImageType ImageType { get; set; }

    /// <summary>Sub-paths the user unticked inside the selected volumes.</summary>
    [JsonPropertyName("excludedPaths")]
    public List<string> ExcludedPaths { get; set; } = new();

    /// <summary>Source drives left out of the image; an absent list excludes nothing.</summary>
    [JsonPropertyName("sourceDisksLeftOut")]
    public List<string>? SourceDisksLeftOut { get; set; }

    [JsonPropertyName("destinationPath")]
    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to Normal when absent, whereas CompressionMethod below stays null.
    /// </summary>
    [JsonPropertyName("compressionLevel")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Normal;

    [JsonPropertyName("compressionMethod")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CompressionMethod? CompressionMethod { get; set; }

    [JsonPropertyName("imageFormat")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BackupImageFormat ImageFormat { get; set; }

    [JsonPropertyName("incremental")]
    public bool Incremental { get; set; }

    [JsonPropertyName("strategy")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BackupStrategyKind? Strategy { get; set; }

    /// <summary>
    /// Keyed by int, which System.Text.Json writes and reads as JSON property-name strings. No
    /// string converter is attached, unlike Strategy, so the values take the serializer's default
    /// number form unless the options add one.
    /// </summary>
    [JsonPropertyName("weekdayStrategies")]
    public Dictionary<int, BackupStrategyKind>? WeekdayStrategies { get; set; }

    [JsonPropertyName("fullEveryN")]
    public int? FullEveryN { get; set; }

    [JsonPropertyName("fullCadence")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public FullBackupCadence? FullCadence { get; set; }

    [JsonPropertyName("chainStartUtc")]
    public DateTime? ChainStartUtc { get; set; }

    [JsonPropertyName("chainFileNames")]
    public List<string>? ChainFileNames { get; set; }

    [JsonPropertyName("fileNameTemplate")]
    public string? FileNameTemplate { get; set; }

    /// <summary>Culture for <see cref="FileNameTemplate"/>.</summary>
    [JsonPropertyName("fileNameTemplateCulture")]
    public string? FileNameTemplateCulture { get; set; }

    [JsonPropertyName("historyRetention")]
    public HistoryRetentionDto? HistoryRetention { get; set; }

    /// <summary>
    /// Starts as a new ScheduleDto, so a request without schedule gets RecurEvery 1 and zero-valued
    /// Type, Hour and Minute.
    /// </summary>
    [JsonPropertyName("schedule")]
    public ScheduleDto Schedule { get; set; } = new();

    [JsonPropertyName("verifyAfterBackup")]
    public bool VerifyAfterBackup { get; set; }

    [JsonPropertyName("transferAfterBackup")]
    public TransferAfterBackupDto? TransferAfterBackup { get; set; }

    /// <summary>
    /// Nullable and skipped on write when null, so a serialized request carries enabled only if it
    /// was set.
    /// </summary>
    [JsonPropertyName("enabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enabled { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    /// <summary>true = remove the stored backup password entirely.</summary>
    [JsonPropertyName("clearPassword")]
    public bool ClearPassword { get; set; }

    [JsonPropertyName("requiresEncryption")]
    public bool RequiresEncryption { get; set; }

    [JsonPropertyName("runOnBattery")]
    public bool RunOnBattery { get; set; }

    [JsonPropertyName("wakeToRun")]
    public bool WakeToRun { get; set; }

    [JsonPropertyName("postBackupAction")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SchedulePowerAction PostBackupAction { get; set; }

    /// <summary>
    /// Defaults to true, so a payload that omits runIfMissed opts in.
    /// </summary>
    [JsonPropertyName("runIfMissed")]
    public bool RunIfMissed { get; set; } = true;

    /// <summary>Whether this job sends a notification e-mail after every run.</summary>
    [JsonPropertyName("emailNotification")]
    public bool EmailNotification { get; set; } = true;
}

/// <summary>
/// Every field except Id is nullable, so any field left out of the JSON deserializes as null. This
/// type has no fields for image type, image format, strategy, password or power options.
/// </summary>
public sealed class UpdateScheduleRequestDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("sourceVolumes")]
    public List<string>? SourceVolumes { get; set; }

    [JsonPropertyName("sourceFilePaths")]
    public List<string>? SourceFilePaths { get; set; }

    [JsonPropertyName("excludedPaths")]
    public List<string>? ExcludedPaths { get; set; }

    [JsonPropertyName("sourceDisksLeftOut")]
    public List<string>? SourceDisksLeftOut { get; set; }

    [JsonPropertyName("destinationPath")]
    public string? DestinationPath { get; set; }

    [JsonPropertyName("compressionLevel")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CompressionLevel? CompressionLevel { get; set; }

    /// <summary>See <see cref="CreateScheduleRequestDto.CompressionMethod"/>.</summary>
    [JsonPropertyName("compressionMethod")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CompressionMethod? CompressionMethod { get; set; }

    [JsonPropertyName("incremental")]
    public bool? Incremental { get; set; }

    [JsonPropertyName("verifyAfterBackup")]
    public bool? VerifyAfterBackup { get; set; }

    [JsonPropertyName("schedule")]
    public ScheduleDto? Schedule { get; set; }

    /// <summary>See <see cref="CreateScheduleRequestDto.TransferAfterBackup"/>.</summary>
    [JsonPropertyName("transferAfterBackup")]
    public TransferAfterBackupDto? TransferAfterBackup { get; set; }

    /// <summary>
    /// Unlike the create request, no WhenWritingNull attribute is set, so a null Enabled is written
    /// out as a JSON null.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }
}
