namespace MelsaRa.DiskImage.Shared.Logic.Recovery;

using MelsaRa.DiskImage.Contracts.Engine;

/// <summary>
/// Decides whether a recovery restart may run, or would collide with imaging work that is
/// already running in this process or in the service.
/// </summary>
public static class RecoveryRestartGuard
{
	/// <summary>
	/// Whether <paramref name="job"/> is an imaging job that is queued or running. Finished and
	/// cancelled jobs are excluded.
	/// </summary>
	public static bool IsImagingJob(EngineJob job)
	{
		// Only imaging job types in Queued or Running block; any other type or state does not.
		return job.Type is EngineJobType.Backup or EngineJobType.Restore or EngineJobType.Image
			&& job.State is EngineJobState.Queued or EngineJobState.Running;
	}

	/// <summary>
	/// The verdict.
	///
	/// <para><paramref name="serviceJobs"/> is <c>null</c> when the service's workload could not be
	/// established. That is not the same condition as "empty" and is reported apart.</para>
	/// </summary>
	public static RecoveryRestartBlock Evaluate(bool appOperationRunning, IReadOnlyList<EngineJob>? serviceJobs)
	{
		// Checked first, so a running app operation is reported even when the service state is
		// also unknown.
		if (appOperationRunning)
			return RecoveryRestartBlock.AppOperationRunning;

		// Unknown workload blocks the restart rather than being treated as idle.
		if (serviceJobs == null)
			return RecoveryRestartBlock.ServiceStateUnknown;

		return serviceJobs.Any(IsImagingJob)
			? RecoveryRestartBlock.ServiceImagingActive
			: RecoveryRestartBlock.None;
	}
}
