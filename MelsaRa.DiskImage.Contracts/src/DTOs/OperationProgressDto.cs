/*
 * A progress snapshot of one running operation. SecondCopyOutcomeDto reads its CurrentPhase,
 * BytesProcessed and TotalBytes to compute the overall percent of a second-copy attempt.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.DTOs;

public sealed class OperationProgressDto
{
    [JsonPropertyName("percentComplete")]
    public double PercentComplete { get; set; }

    [JsonPropertyName("currentPhase")]
    public string? CurrentPhase { get; set; }

    [JsonPropertyName("bytesProcessed")]
    public long BytesProcessed { get; set; }

    /// <summary>
    /// When null or zero, the overall-percent calculation clamps BytesProcessed only at zero and
    /// sets no upper bound.
    /// </summary>
    [JsonPropertyName("totalBytes")]
    public long? TotalBytes { get; set; }

    [JsonPropertyName("speedBytesPerSecond")]
    public long? SpeedBytesPerSecond { get; set; }

    [JsonPropertyName("estimatedRemainingSeconds")]
    public double? EstimatedRemainingSeconds { get; set; }

    [JsonPropertyName("currentFile")]
    public string? CurrentFile { get; set; }
}
