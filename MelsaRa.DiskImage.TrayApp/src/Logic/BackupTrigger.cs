using MelsaRa.DiskImage.Client;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Threading.Tasks;

namespace MelsaRa.DiskImage.TrayApp.Logic
{
	/// <summary>
	/// The tray app's way of telling the backup service to run a backup set, used by
	/// both "Start now" and hotplug. The service is the single executor of the run.
	/// </summary>
	internal static class BackupTrigger
	{
		/// <summary>
		/// A new client for each call, so no connection state is shared between runs.
		/// </summary>
		private static DiskImageServiceClient CreateClient()
		{
			// 1s timeout: the tray app must never block for a noticeable time.
			return new DiskImageServiceClient(new NamedPipeTransport(connectTimeout: TimeSpan.FromSeconds(1)));
		}

		/// <summary>
		/// Tells the service to run a backup set. Never throws.
		///
		/// <paramref name="driveArrival"/> marks a hotplug run triggered by a drive arriving
		/// rather than by "Start now" or the schedule: it is forwarded to
		/// <see cref="MelsaRa.DiskImage.Client.DiskImageServiceClient.RunScheduleAsync"/>.
		/// Leave it false for every other trigger.
		/// </summary>
		public static async Task<(BackupTriggerResult Result, String? JobId)> RunAsync(Guid backupSetId, Boolean forceFull = false, Boolean driveArrival = false)
		{
			try
			{
				DiskImageServiceClient client = CreateClient();

				// No point going on when the service can not be reached.
				if (!await client.IsServiceAvailableAsync().ConfigureAwait(false))
				{
					Internals.Log?.Warning($"BackupTrigger: service unavailable; cannot run backup set {backupSetId}");
					return (BackupTriggerResult.ServiceUnavailable, null);
				}

				// Do not run a backup on a service that is not compatible with this app.
				MelsaRa.DiskImage.Contracts.Protocol.ServiceCompatibilityResult compatibility = await client.CheckCompatibilityAsync().ConfigureAwait(false);
				// Reported the same as the failed availability probe above, so callers cannot tell
				// which check failed.
				if (compatibility.Status == MelsaRa.DiskImage.Contracts.Enums.ServiceCompatibilityStatus.ServiceUnavailable)
				{
					// No follow-up can succeed for the same reason.
					Internals.Log?.Warning($"BackupTrigger: service did not answer the compatibility check; cannot run backup set {backupSetId}");
					return (BackupTriggerResult.ServiceUnavailable, null);
				}

				// A blocking incompatibility means the service was reached, so it is not
				// ServiceUnavailable.
				if (compatibility.IsBlocking)
				{
					Internals.Log?.Warning($"BackupTrigger: {compatibility.ToLogString()}; not running backup set {backupSetId}");
					// Not a transport failure, so it is reported as a failure.
					return (BackupTriggerResult.Failed, null);
				}

				// Written inside the delegate. It stays null if the call fails or the service
				// returns no job.
				String? jobId = null;
				ServiceCommandResult outcome = await ServiceCommandResults.RunAsync(
					async () =>
					{
						MelsaRa.DiskImage.Contracts.DTOs.JobDto? job = await client.RunScheduleAsync(backupSetId.ToString(), forceFull, driveArrival).ConfigureAwait(false);
						jobId = job?.Id;
					},
					ex => Internals.Log?.Warning($"BackupTrigger: the service did not run backup set {backupSetId}: {ex.Message}"))
					.ConfigureAwait(false);

				// Only a start is logged at Info. Failures are logged by the delegate passed
				// above.
				if (outcome == ServiceCommandResult.Success)
				{
					Internals.Log?.Info($"BackupTrigger: signalled service to run backup set {backupSetId}{(forceFull ? " as a full backup" : String.Empty)} (job {jobId ?? "unknown"})");
				}

				// An empty job id becomes null, so callers test only for null.
				return (ToTriggerResult(outcome), String.IsNullOrEmpty(jobId) ? null : jobId);
			}
			catch (Exception ex)
			{
				// This catch keeps the promise that RunAsync never throws, including when creating
				// the client fails.
				Internals.Log?.Error($"BackupTrigger: failed to signal the service for backup set {backupSetId}", ex);
				return (BackupTriggerResult.Failed, null);
			}
		}

		/// <summary>
		/// Any value not listed here maps to Failed, including values added to ServiceCommandResult
		/// later.
		/// </summary>
		internal static BackupTriggerResult ToTriggerResult(ServiceCommandResult result)
		{
			return result switch
			{
				ServiceCommandResult.Success => BackupTriggerResult.Started,
				ServiceCommandResult.Refused => BackupTriggerResult.Refused,
				ServiceCommandResult.NotScheduled => BackupTriggerResult.NotScheduled,
				ServiceCommandResult.Declined => BackupTriggerResult.Declined,
				ServiceCommandResult.Busy => BackupTriggerResult.Busy,
				_ => BackupTriggerResult.Failed
			};
		}
	}
}
