using System;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
	/// <summary>
	/// Serialises native virtual-disk imaging (VHD/VHDX, WIM) process-wide, and refuses rather
	/// than queueing: when the interlock is not obtained within {#AcquireTimeout}, another
	/// operation is in flight and the caller should report "busy".
	/// </summary>
	public static class MachineImagingGuard
	{
		public static readonly TimeSpan AcquireTimeout = TimeSpan.FromSeconds(2);

		/// <summary>
		/// Runs {paramref name="write"} inside the process-wide imaging interlock and returns
		/// {#true}; returns {#false} without running it when the lock is not obtained within
		/// {#AcquireTimeout}.
		///
		/// {paramref name="acquire"} exists for testing - production obtains
		/// {MelsaRa.DiskImage.EngineAdapter.MachineImagingInterlock.TryAcquire}.
		/// </summary>
		public static bool TryRun<T>(Func<T> write, out T? result,
		                             Func<TimeSpan, IDisposable?>? acquire = null)
		{
			ArgumentNullException.ThrowIfNull(write);
			// Default acquisition goes through the engine adapter's interlock with the fixed
			// two-second timeout.
			acquire ??= timeout => MelsaRa.DiskImage.EngineAdapter.MachineImagingInterlock.TryAcquire(timeout);

			// The lock is held until the method returns, so it also covers the whole write and is
			// released even if write throws.
			using var interlock = acquire(AcquireTimeout);
			if (interlock is null)
			{
				// On busy the writer never runs and the result is default.
				result = default;
				return false;
			}

			result = write();
			return true;
		}
	}
}
