/*
 * Describes one mounted image for JSON exchange: the image file, where it is reachable, whether it
 * is read-only, and when it was mounted.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.DTOs;

public sealed class MountInfoDto
{
    [JsonPropertyName("mountId")]
    public string MountId { get; set; } = string.Empty;

    [JsonPropertyName("imagePath")]
    public string ImagePath { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a mount without a drive letter is written as a JSON null rather than a zero
    /// character.
    /// </summary>
    [JsonPropertyName("driveLetter")]
    public char? DriveLetter { get; set; }

    [JsonPropertyName("mountPath")]
    public string? MountPath { get; set; }

    [JsonPropertyName("isReadOnly")]
    public bool IsReadOnly { get; set; }

    [JsonPropertyName("mountedAtUtc")]
    public DateTime MountedAtUtc { get; set; }
}
