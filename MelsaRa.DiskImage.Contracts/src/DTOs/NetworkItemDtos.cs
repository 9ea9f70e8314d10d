/*
 * Two request bodies: one carries stored share credentials plus an optional list of remote
 * credentials, the other names one UNC path to connect.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.DTOs;

public sealed class SyncCredentialsRequestDto
{
    [JsonPropertyName("credentials")]
    public List<NetworkCredentialDto> Credentials { get; set; } = new();

    /// <summary>
    /// Nullable, unlike Credentials, so an omitted field stays null.
    /// </summary>
    [JsonPropertyName("remoteCredentials")]
    public List<RemoteCredentialDto>? RemoteCredentials { get; set; }
}

public sealed class ConnectNetworkShareRequestDto
{
    [JsonPropertyName("uncPath")]
    public string UncPath { get; set; } = string.Empty;
}
