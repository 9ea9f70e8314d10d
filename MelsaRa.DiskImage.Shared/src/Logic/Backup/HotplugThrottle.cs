namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// The decision the hotplug wake-up rests on, pure and in one place so it is testable: has the delay
/// since the last job elapsed?
/// </summary>
public static class HotplugThrottle
{
	/// <summary>
	/// Whether <paramref name="delaySeconds"/> has passed since the more recent of
	/// <paramref name="lastBackup"/> and <paramref name="lastServiceRun"/>. <see langword="null"/> is a job
	/// that has never run, which has nothing to wait out.
	/// </summary>
	/// <remarks>
	/// The newer of the two is the clock. A scheduled run that starts while a hotplug wake-up is still
	/// waiting out its delay has already done the backup, so the wake-up sees it and steps back rather
	/// than starting a second one. A hotplug job takes the clock too, so back-to-back insertions
	/// respect the delay between themselves.
	/// </remarks>
	public static bool IsDelayElapsed(DateTime? lastBackup, DateTime? lastServiceRun, int delaySeconds, DateTime now)
	{
		DateTime? lastRun = lastBackup;
		// The later of the two times is the reference; either may be missing.
		if (lastServiceRun.HasValue && (lastRun is null || lastServiceRun.Value > lastRun.Value))
		{
			lastRun = lastServiceRun;
		}

		// A negative delay counts as none, and the comparison is strict: at exactly the delay's
		// end, it has not yet elapsed.
		return lastRun is null || lastRun.Value + TimeSpan.FromSeconds(Math.Max(0, delaySeconds)) < now;
	}
}
