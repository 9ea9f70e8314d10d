using System.Text.Json.Serialization;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Contracts.DTOs;

/// <summary>One job of the service: what it does, where it stands and how it ended.</summary>
public sealed class JobDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public JobType Type { get; set; }

    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public JobState State { get; set; }

    [JsonPropertyName("definitionId")]
    public string? DefinitionId { get; set; }

    [JsonPropertyName("destinationPath")]
    public string? DestinationPath { get; set; }

    /// <summary>The due time of the scheduled run that started this job; null for a job started by hand.</summary>
    [JsonPropertyName("scheduledForUtc")]
    public DateTime? ScheduledForUtc { get; set; }

    [JsonPropertyName("fullBackupReason")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public FullBackupReason? FullBackupReason { get; set; }

    [JsonPropertyName("createdAtUtc")]
    public DateTime CreatedAtUtc { get; set; }

    [JsonPropertyName("startedAtUtc")]
    public DateTime? StartedAtUtc { get; set; }

    [JsonPropertyName("completedAtUtc")]
    public DateTime? CompletedAtUtc { get; set; }

    [JsonPropertyName("progress")]
    public OperationProgressDto? Progress { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("warnings")]
    public List<string>? Warnings { get; set; }

    [JsonPropertyName("contextMetadata")]
    public Dictionary<string, string>? ContextMetadata { get; set; }

    [JsonPropertyName("acknowledged")]
    public bool Acknowledged { get; set; }

    [JsonPropertyName("secondCopy")]
    public SecondCopyOutcomeDto? SecondCopy { get; set; }

    /// <summary>The marker file that flags the job's image as unfinished while it is written.</summary>
    [JsonPropertyName("inProgressMarkerPath")]
    public string? InProgressMarkerPath { get; set; }

    /// <summary>The job's result mail is still to be sent.</summary>
    [JsonPropertyName("resultMailPending")]
    public bool ResultMailPending { get; set; }
}

public sealed class JobListDto
{
    [JsonPropertyName("jobs")]
    public List<JobDto> Jobs { get; set; } = new();
}

public enum JobLogLevel
{
    Information,
    Warning,
    Error
}

public sealed class JobLogEntryDto
{
    [JsonPropertyName("timestampUtc")]
    public DateTime TimestampUtc { get; set; }

    [JsonPropertyName("level")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public JobLogLevel Level { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("details")]
    public string? Details { get; set; }
}

public sealed class ValidationResultDto
{
    [JsonPropertyName("isValid")]
    public bool IsValid { get; set; }

    [JsonPropertyName("errors")]
    public List<string> Errors { get; set; } = new();

    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; set; } = new();
}

public sealed class TransferStatusDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = string.Empty;

    [JsonPropertyName("sourceImagePath")]
    public string SourceImagePath { get; set; } = string.Empty;

    [JsonPropertyName("destinationPath")]
    public string DestinationPath { get; set; } = string.Empty;

    [JsonPropertyName("destinationAvailable")]
    public bool DestinationAvailable { get; set; }

    [JsonPropertyName("retryCount")]
    public int RetryCount { get; set; }

    [JsonPropertyName("maxRetries")]
    public int MaxRetries { get; set; }

    [JsonPropertyName("nextRetryAtUtc")]
    public DateTime? NextRetryAtUtc { get; set; }

    [JsonPropertyName("bytesTransferred")]
    public long BytesTransferred { get; set; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; set; }

    [JsonPropertyName("transferRateBytesPerSecond")]
    public long TransferRateBytesPerSecond { get; set; }

    [JsonPropertyName("verified")]
    public bool Verified { get; set; }
}
