/*
 * Small payloads carried in ServiceRequest.Payload for commands that name one job, schedule, mount
 * or stored credential, plus two responses that report a share connection and a test e-mail. Each
 * JSON name is pinned by JsonPropertyName, and every id string defaults to empty rather than null.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.Protocol;

public sealed class GetJobRequestDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = string.Empty;
}

public sealed class CancelJobRequestDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = string.Empty;
}

public sealed class AcknowledgeJobRequestDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = string.Empty;
}

public sealed class GetJobLogsRequestDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = string.Empty;
}

/// <summary>Also carries RetryTransfer, which needs only the job id.</summary>
public sealed class GetTransferStatusRequestDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = string.Empty;
}

public sealed class SetVerifyAfterBackupRequestDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = string.Empty;

    [JsonPropertyName("verifyAfterBackup")]
    public bool VerifyAfterBackup { get; set; }
}

/// <summary>
/// Shared by the schedule commands that need only an id; an omitted cancelActiveRuns reads as
/// false.
/// </summary>
public sealed class ScheduleIdRequestDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>DeleteSchedule only: also cancel the definition's runs still going.</summary>
    [JsonPropertyName("cancelActiveRuns")]
    public bool CancelActiveRuns { get; set; }
}

/// <summary>
/// ForceFull and DriveArrival both start false, so a plain run request needs only the definition
/// id.
/// </summary>
public sealed class RunScheduleRequestDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("forceFull")]
    public bool ForceFull { get; set; }

    /// <summary>The run was started by the definition's drive arriving.</summary>
    [JsonPropertyName("driveArrival")]
    public bool DriveArrival { get; set; }
}

public sealed class MountImageRequestDto
{
    [JsonPropertyName("imagePath")]
    public string ImagePath { get; set; } = string.Empty;

    /// <summary>
    /// True unless the request sends false, so omitting the field asks for a read-only mount.
    /// </summary>
    [JsonPropertyName("mountAsReadOnly")]
    public bool MountAsReadOnly { get; set; } = true;

    /// <summary>
    /// System.Text.Json writes a char as a one-character string; null leaves the letter
    /// unspecified.
    /// </summary>
    [JsonPropertyName("preferredDriveLetter")]
    public char? PreferredDriveLetter { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

public sealed class UnmountImageRequestDto
{
    [JsonPropertyName("mountId")]
    public string MountId { get; set; } = string.Empty;

    [JsonPropertyName("force")]
    public bool Force { get; set; }
}

/// <summary>
/// Has the same member names as EngineVirtualDiskFormat; the format travels by name, so the two
/// stay in line only while those names match.
/// </summary>
public enum VirtualDiskFormat
{
    Vhd,
    Vhdx
}

public sealed class ConvertToVirtualDiskRequestDto
{
    [JsonPropertyName("sourceImagePath")]
    public string SourceImagePath { get; set; } = string.Empty;

    [JsonPropertyName("targetPath")]
    public string TargetPath { get; set; } = string.Empty;

    /// <summary>
    /// An omitted targetFormat gives Vhdx, not Vhd, the first member.
    /// </summary>
    [JsonPropertyName("targetFormat")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public VirtualDiskFormat TargetFormat { get; set; } = VirtualDiskFormat.Vhdx;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }
}

public sealed class DeleteRemoteCredentialRequestDto
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;
}

/// <summary>
/// A bool with an optional message; SendTestEmailResponseDto below has the same shape with the bool
/// named success.
/// </summary>
public sealed class ConnectNetworkShareResponseDto
{
    [JsonPropertyName("connected")]
    public bool Connected { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}

public sealed class SendTestEmailResponseDto
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}
