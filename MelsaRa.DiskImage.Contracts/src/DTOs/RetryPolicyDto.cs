/*
 * A field missing from the JSON keeps its initializer: three retries, a 60-second interval,
 * exponential backoff on, and MaxWaitSeconds of 3600.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.DTOs;

/// <summary>Retry behavior for scheduled backups.</summary>
public sealed class RetryPolicyDto
{
    [JsonPropertyName("maxRetries")]
    public int MaxRetries { get; set; } = 3;

    [JsonPropertyName("retryIntervalSeconds")]
    public int RetryIntervalSeconds { get; set; } = 60;

    [JsonPropertyName("exponentialBackoff")]
    public bool ExponentialBackoff { get; set; } = true;

    [JsonPropertyName("maxWaitSeconds")]
    public int MaxWaitSeconds { get; set; } = 3600;
}
