/*
 * Ties one region of an imaged disk, given by disk index, byte offset and byte size, to a restore
 * target named by Kind and TargetToken, with optional identifiers saved from the imaged disk.
 */
using System.Text.Json.Serialization;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Contracts.DTOs;

public sealed class RestoreVolumeMappingDto
{
    [JsonPropertyName("imageDiskIndex")]
    public int ImageDiskIndex { get; set; }

    /// <summary>
    /// No string converter is attached here, unlike the enum fields elsewhere in these contracts,
    /// so Kind is written as its number unless the serializer options add one.
    /// </summary>
    [JsonPropertyName("kind")]
    public RestoreMappingKind Kind { get; set; }

    [JsonPropertyName("targetToken")]
    public string TargetToken { get; set; } = string.Empty;

    [JsonPropertyName("imageOffset")]
    public ulong ImageOffset { get; set; }

    [JsonPropertyName("imageSize")]
    public ulong ImageSize { get; set; }

    /// <summary>Saved MBR disk signature of the imaged disk.</summary>
    [JsonPropertyName("targetDiskSignature")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ulong? TargetDiskSignature { get; set; }

    /// <summary>Saved disk serial of the imaged disk.</summary>
    [JsonPropertyName("targetDiskSerial")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetDiskSerial { get; set; }
}
