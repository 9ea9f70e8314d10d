using System.Text.Json.Serialization;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Contracts.DTOs;

/// <summary>Where one second copy of a job goes: a folder, or an S3-compatible bucket. Secret keys are never in
/// this DTO — <see cref="CredentialKey"/> names them.</summary>
public sealed class RemoteDestinationDto
{
    /// <summary>
    /// Serialized as the enum name, not its number, so renaming a member changes the wire text.
    /// </summary>
    [JsonPropertyName("kind")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RemoteDestinationKind Kind { get; set; }

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("bucket")]
    public string Bucket { get; set; } = string.Empty;

    [JsonPropertyName("region")]
    public string Region { get; set; } = string.Empty;

    /// <summary>S3 object-key prefix or a sub-folder; empty = the destination's root.</summary>
    [JsonPropertyName("prefix")]
    public string Prefix { get; set; } = string.Empty;

    /// <summary>Reference id of the stored secret; never the secret itself.</summary>
    [JsonPropertyName("credentialKey")]
    public string CredentialKey { get; set; } = string.Empty;

    /// <summary>S3 only: opt into plain <c>http://</c> endpoints. Off by default.</summary>
    [JsonPropertyName("allowPlainHttp")]
    public bool AllowPlainHttp { get; set; }

    /// <summary>A readable form for progress / diagnostics text: S3 renders as `s3://endpoint/bucket/prefix`,
    /// file-system destinations as their endpoint folder path plus any prefix below it.</summary>
    public string ToDisplayLocation()
    {
        // Prefix is trimmed of '/' at both ends, so "/daily/" and "daily" both render as
        // ".../daily", and an all-slash prefix counts as empty.
        var pre = (Prefix ?? string.Empty).Trim('/');
        if (Kind == RemoteDestinationKind.S3)
        {
            // For a parseable absolute endpoint only the authority (host and port) is kept,
            // dropping scheme and path; any other endpoint text is used as-is.
            var host = Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) ? uri.Authority : Endpoint ?? string.Empty;
            return $"s3://{host}/{Bucket}" + (pre.Length == 0 ? string.Empty : "/" + pre);
        }
        // A trailing '/' on the folder is trimmed so joining the prefix never yields a doubled
        // separator, e.g. "D:/copies/" + "daily" gives "D:/copies/daily".
        var root = (Endpoint ?? string.Empty).TrimEnd('/');
        return pre.Length == 0 ? root : root + "/" + pre;
    }

    /// <summary>
    /// Shallow copy: every member here is a string, bool or enum, so the clone shares no mutable
    /// state with the source.
    /// </summary>
    public RemoteDestinationDto Clone() => (RemoteDestinationDto)MemberwiseClone();
}
