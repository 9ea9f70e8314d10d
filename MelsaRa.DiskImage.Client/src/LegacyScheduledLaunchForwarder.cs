using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Client;

/// <summary>What became of a legacy launch handed to the service.</summary>
public sealed record LegacyLaunchResult(LegacyLaunchOutcome Outcome, string Detail)
{
    public bool Succeeded => Outcome == LegacyLaunchOutcome.Forwarded;
}

/// <summary>
/// Hands a scheduled-backup launch of an earlier version's Task Scheduler task to the service, which runs the
/// backup set as its own schedule.
/// </summary>
public static class LegacyScheduledLaunchForwarder
{
    /// <summary>Never throws for a service that is away or refuses; disposes <paramref name="client"/>.</summary>
    public static async Task<LegacyLaunchResult> ForwardAsync(IDiskImageServiceClient client, Guid backupSetId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        await using (client.ConfigureAwait(false))
        {
            var compatibility = await client.CheckCompatibilityAsync(cancellationToken).ConfigureAwait(false);
            if (compatibility.Status == ServiceCompatibilityStatus.ServiceUnavailable)
                return new(LegacyLaunchOutcome.ServiceUnavailable, "the service is not running.");
            if (compatibility.IsBlocking)
                return new(LegacyLaunchOutcome.IncompatibleService, compatibility.ToLogString());
            try
            {
                var job = await client.RunScheduleAsync(backupSetId.ToString(), cancellationToken).ConfigureAwait(false);
                return new(LegacyLaunchOutcome.Forwarded, $"the service started job {job?.Id ?? "unknown"} for backup set {backupSetId}.");
            }
            catch (DiskImageServiceException ex)
            {
                return new(LegacyLaunchOutcome.Refused, $"{ex.ErrorCode}: {ex.Message}");
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                return new(LegacyLaunchOutcome.ServiceUnavailable, ex.Message);
            }
        }
    }
}
