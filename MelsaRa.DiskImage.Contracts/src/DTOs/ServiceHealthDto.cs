using System.Text.Json.Serialization;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Contracts.DTOs;

/// <summary>The service's health report: status, version, whether the engine is loaded, uptime and active jobs.</summary>
public sealed class ServiceHealthDto
{
    [JsonPropertyName("status")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ServiceHealthStatus Status { get; set; }

    [JsonPropertyName("serviceVersion")]
    public string ServiceVersion { get; set; } = string.Empty;

    [JsonPropertyName("engineLoaded")]
    public bool EngineLoaded { get; set; }

    /// <summary>
    /// Whole seconds since the service started.
    /// </summary>
    [JsonPropertyName("uptimeSeconds")]
    public long UptimeSeconds { get; set; }

    [JsonPropertyName("activeJobCount")]
    public int ActiveJobCount { get; set; }
}
