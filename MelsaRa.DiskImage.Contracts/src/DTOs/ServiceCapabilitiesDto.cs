/*
 * Reports what the service offers: its version, support flags per operation, a message-size limit,
 * lists of command and feature names, and three integers for protocol and contract compatibility.
 * A field absent from the payload keeps its default: false for each flag, zero for the integers,
 * empty for the lists and the version.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.DTOs;

public sealed class ServiceCapabilitiesDto
{
    [JsonPropertyName("serviceVersion")]
    public string ServiceVersion { get; set; } = string.Empty;

    [JsonPropertyName("supportsBackup")]
    public bool SupportsBackup { get; set; }

    [JsonPropertyName("supportsRestore")]
    public bool SupportsRestore { get; set; }

    [JsonPropertyName("supportsClone")]
    public bool SupportsClone { get; set; }

    [JsonPropertyName("supportsMount")]
    public bool SupportsMount { get; set; }

    [JsonPropertyName("supportsValidation")]
    public bool SupportsValidation { get; set; }

    [JsonPropertyName("supportsPauseResume")]
    public bool SupportsPauseResume { get; set; }

    [JsonPropertyName("supportsTransfer")]
    public bool SupportsTransfer { get; set; }

    [JsonPropertyName("supportsScheduling")]
    public bool SupportsScheduling { get; set; }

    /// <summary>
    /// An int, so the limit can be at most int.MaxValue bytes. A payload without this field reads
    /// as zero.
    /// </summary>
    [JsonPropertyName("maxMessageSizeBytes")]
    public int MaxMessageSizeBytes { get; set; }

    /// <summary>
    /// Both lists start empty, so a payload missing them deserializes to empty lists rather than
    /// null.
    /// </summary>
    [JsonPropertyName("supportedCommands")]
    public List<string> SupportedCommands { get; set; } = new();

    [JsonPropertyName("features")]
    public List<string> Features { get; set; } = new();

    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; set; }

    [JsonPropertyName("contractRevision")]
    public int ContractRevision { get; set; }

    [JsonPropertyName("minimumCompatibleRevision")]
    public int MinimumCompatibleRevision { get; set; }
}
