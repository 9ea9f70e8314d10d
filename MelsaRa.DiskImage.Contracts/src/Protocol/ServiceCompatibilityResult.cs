/*
 * Turns what the service reports about itself into one verdict for this client. Evaluate compares
 * the protocol version and contract revisions against ProtocolInfo, then checks RequiredCommands
 * against the service's command list. Unavailable and ServiceTooOldToQuery cover services that
 * cannot be queried at all. Callers use IsBlocking to refuse the service, IsFeatureSupported to
 * gate optional features, and ToLogString to record the outcome.
 */
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Contracts.Protocol;

/// <summary>Whether the running service can serve this client, and which of its optional features it offers.</summary>
public sealed class ServiceCompatibilityResult
{
    /// <summary>Commands this client cannot work without; a service that lists commands must list these.</summary>
    public static readonly IReadOnlyList<string> RequiredCommands = new[]
    {
        "GetServiceHealth", "GetCapabilities", "StartBackup", "StartRestore", "StartClone", "GetJob", "GetJobs",
        "GetActiveJobs", "CancelJob", "AcknowledgeJob", "GetSchedules", "CreateSchedule", "DeleteSchedule", "RunSchedule",
    };

    /// <summary>
    /// Matched case-insensitively by IsFeatureSupported and not read anywhere else.
    /// </summary>
    private readonly IReadOnlyCollection<string> _features;

    private ServiceCompatibilityResult(ServiceCompatibilityStatus status, string clientVersion, string serviceVersion,
        IReadOnlyList<string> missingFeatures, IReadOnlyCollection<string> features)
    {
        Status = status;
        // Null versions become empty so ToLogString can test Length without a null check.
        ClientVersion = clientVersion ?? string.Empty;
        ServiceVersion = serviceVersion ?? string.Empty;
        MissingFeatures = missingFeatures;
        _features = features;
    }

    public ServiceCompatibilityStatus Status { get; }
    public string ClientVersion { get; }
    /// <summary>Empty when the service did not say.</summary>
    public string ServiceVersion { get; }
    public IReadOnlyList<string> MissingFeatures { get; }

    /// <summary>The service answers but must not be used by this client. An absent service is not blocking.</summary>
    public bool IsBlocking => Status is ServiceCompatibilityStatus.ClientTooNew or ServiceCompatibilityStatus.Incompatible
        or ServiceCompatibilityStatus.MissingFeatures;

    /// <summary>
    /// A blocking result reports every feature as unsupported, even one the service lists.
    /// </summary>
    public bool IsFeatureSupported(string feature)
        => !IsBlocking && _features.Contains(feature, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// ServiceUnavailable is not blocking, yet with an empty feature list IsFeatureSupported still
    /// answers false for every feature.
    /// </summary>
    public static ServiceCompatibilityResult Unavailable(string clientVersion)
        => new(ServiceCompatibilityStatus.ServiceUnavailable, clientVersion, string.Empty, Array.Empty<string>(), Array.Empty<string>());

    /// <summary>A service that answers only an older protocol, or cannot report its capabilities.</summary>
    public static ServiceCompatibilityResult ServiceTooOldToQuery(string clientVersion)
        => new(ServiceCompatibilityStatus.Incompatible, clientVersion, string.Empty, Array.Empty<string>(), Array.Empty<string>());

    public static ServiceCompatibilityResult Evaluate(ServiceCapabilitiesDto capabilities, ServiceHealthDto? health, string clientVersion)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        // A non-empty version from health wins; otherwise the capabilities' value, even null, goes
        // to the constructor.
        var serviceVersion = !string.IsNullOrEmpty(health?.ServiceVersion) ? health.ServiceVersion : capabilities.ServiceVersion;
        var features = (IReadOnlyCollection<string>?)capabilities.Features ?? Array.Empty<string>();
        // When the service sends no command list, or an empty one, nothing counts as missing; a
        // list that lacks only RunSchedule gives missing = [RunSchedule].
        var missing = capabilities.SupportedCommands is { Count: > 0 } commands
            ? RequiredCommands.Where(c => !commands.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList()
            : new List<string>();

        ServiceCompatibilityStatus status;
        // The checks run in order, and a protocol mismatch wins over all the others. With both
        // revision constants at 8, a service reporting revision 7 is ClientTooNew and one
        // requiring at least 9 is Incompatible; only after that do missing commands give
        // MissingFeatures.
        if (capabilities.ProtocolVersion != ProtocolInfo.ProtocolVersion)
            status = ServiceCompatibilityStatus.Incompatible;
        else if (capabilities.ContractRevision < ProtocolInfo.MinimumCompatibleRevision)
            // The service predates what this client sends.
            status = ServiceCompatibilityStatus.ClientTooNew;
        else if (ProtocolInfo.ContractRevision < capabilities.MinimumCompatibleRevision)
            status = ServiceCompatibilityStatus.Incompatible;
        else if (missing.Count > 0)
            status = ServiceCompatibilityStatus.MissingFeatures;
        else
            status = ServiceCompatibilityStatus.Compatible;
        // The missing list is kept whatever the status, so ToLogString lists it even for an
        // Incompatible result.
        return new ServiceCompatibilityResult(status, clientVersion, serviceVersion, missing, features);
    }

    public string ToLogString()
        => $"service compatibility {Status} (client {ClientVersion}, service {(ServiceVersion.Length > 0 ? ServiceVersion : "unknown")})"
           + (MissingFeatures.Count > 0 ? "; missing: " + string.Join(", ", MissingFeatures) : string.Empty);
}
