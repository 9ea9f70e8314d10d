using System.IO;
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.DTOs;

/// <summary>Carries a mirror clean-up: file names to remove from <see cref="Remote"/>.</summary>
public sealed class MirrorSecondCopyRemovalsRequestDto
{
    /// <summary>The most file names one request removes.</summary>
    public const int MaxFileNames = 500;

    /// <summary>
    /// Null is allowed; the file names and Remote still say what is removed.
    /// </summary>
    [JsonPropertyName("backupSetId")]
    public string? BackupSetId { get; set; }

    [JsonPropertyName("remote")]
    public RemoteDestinationDto Remote { get; set; } = new();

    /// <summary>
    /// At most MaxFileNames entries, each meant to pass IsPlainFileName before use.
    /// </summary>
    [JsonPropertyName("fileNames")]
    public List<string> FileNames { get; set; } = new();

    /// <summary>True for a plain file name, not a path — a name like <c>..</c> contains no separator, so without
    /// this it would still walk out of the destination prefix.</summary>
    public static bool IsPlainFileName(string name)
        => !string.IsNullOrWhiteSpace(name)
           && name.Length <= 255
           && name is not ("." or "..")
           && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
