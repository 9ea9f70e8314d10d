using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.Protocol;

/// <summary>One named command to the service; <see cref="Payload"/> is the command's request DTO, or null.</summary>
public sealed class ServiceRequest
{
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    /// <summary>Read back as a <see cref="System.Text.Json.JsonElement"/>.</summary>
    [JsonPropertyName("payload")]
    public object? Payload { get; set; }
}

/// <summary>The answer to one <see cref="ServiceRequest"/>: a payload on success, an <see cref="Error"/> otherwise.</summary>
public sealed class ServiceResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>Read back as a <see cref="System.Text.Json.JsonElement"/>.</summary>
    [JsonPropertyName("payload")]
    public object? Payload { get; set; }

    [JsonPropertyName("error")]
    public ServiceError? Error { get; set; }
}

public sealed class ServiceError
{
    /// <summary>What went wrong, e.g. UnsupportedCommand, JobNotFound, Unauthorized; the client branches on it.</summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = "InternalError";

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("details")]
    public string? Details { get; set; }

    [JsonPropertyName("isRetryable")]
    public bool IsRetryable { get; set; }
}

/// <summary>The protocol and contract revision this build speaks; the service reports its own in its capabilities.</summary>
public static class ProtocolInfo
{
    public const string PipeName = "MelsaRa.DiskImage.Service";
    /// <summary>The pipe an earlier service version listens on; it does not speak this protocol.</summary>
    public const string LegacyPipeName = "MelsaRa.DiskImage.Service.v1";
    public const int ProtocolVersion = 1;
    public const int ContractRevision = 8;
    /// <summary>The oldest contract revision of the other side this build works with.</summary>
    public const int MinimumCompatibleRevision = 8;
}
