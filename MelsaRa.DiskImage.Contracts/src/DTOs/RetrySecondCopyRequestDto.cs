/*
 * Request body naming the backup job whose second copy is retried.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.DTOs;

public sealed class RetrySecondCopyRequestDto
{
    [JsonPropertyName("backupJobId")]
    public string BackupJobId { get; set; } = string.Empty;
}
