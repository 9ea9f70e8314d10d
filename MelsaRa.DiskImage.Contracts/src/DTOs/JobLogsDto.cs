/*
 * Holds one job's log entries for JSON exchange; both properties start non-null, so an empty
 * payload yields an empty list.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.DTOs;

public sealed class JobLogsDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = string.Empty;

    [JsonPropertyName("entries")]
    public List<JobLogEntryDto> Entries { get; set; } = new();
}
