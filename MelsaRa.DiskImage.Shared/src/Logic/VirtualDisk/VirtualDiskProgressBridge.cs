using System;
using MelsaRa.DiskImage.EAL.Lib;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
	/// <summary>
	/// Synchronous {System.IProgress} forwarder: the reporting thread runs the handler directly,
	/// with no synchronisation-context marshalling - the handler itself must be thread-safe.
	/// </summary>
	public sealed class InlineProgress<T> : IProgress<T>
	{
		private readonly Action<T> _handler;

		public InlineProgress(Action<T> handler) => _handler = handler ?? throw new ArgumentNullException(nameof(handler));

		public void Report(T value) => _handler(value);
	}

	/// <summary>
	/// Bridge from the virtual-disk copy's progress reports to the
	/// {MelsaRa.DiskImage.EAL.Lib.DiskImageEAL} global status callbacks
	/// ({OnAllProgress} and the per-phase set) the app's progress UI already evaluates.
	/// </summary>
	public static class VirtualDiskProgressBridge
	{
		/// <summary>
		/// Announces the start of a virtual-disk imaging operation to every subscriber.
		/// Invoked once, in bracket with {#EndOperation}, around the full operation.
		/// </summary>
		public static void BeginOperation()
		=> Invoke(DiskImageEAL.OnStartEALGlobalProcessing, percent: 0, bytes: 0UL, variable: null);

		/// <summary>
		/// Announces the end of a virtual-disk imaging operation to every subscriber - the
		/// counterpart of {#BeginOperation}.
		/// </summary>
		public static void EndOperation()
		=> Invoke(DiskImageEAL.OnEndEALGlobalProcessing, percent: 0, bytes: 0UL, variable: null);

		/// <summary>
		/// The backup percentage also drives overall progress; the byte count goes only to the
		/// per-phase callback.
		/// </summary>
		public static void ReportBackup(int percent, ulong bytesProcessed, string sourceDevicePath)
		{
			Invoke(DiskImageEAL.OnProcessUsedSectors, percent, bytesProcessed, sourceDevicePath);
			Invoke(DiskImageEAL.OnAllProgress, percent, bytes: 0UL, variable: null);
		}

		/// <summary>
		/// Announces the start of the restore phase.
		/// </summary>
		public static void ReportRestoreStart(string targetDevicePath)
		=> Invoke(DiskImageEAL.OnStartImageRestore, percent: 0, bytes: 0UL, variable: targetDevicePath);

		public static void ReportRestore(int percent, ulong bytesProcessed, string targetDevicePath)
		{
			Invoke(DiskImageEAL.OnProcessImageRestore, percent, bytesProcessed, targetDevicePath);
			Invoke(DiskImageEAL.OnAllProgress, percent, bytes: 0UL, variable: null);
		}

		/// <summary>
		/// Reports progress of the validation pass.
		/// </summary>
		public static void ReportValidation(int percent)
		=> Invoke(DiskImageEAL.OnValidateImagefile, percent, bytes: 0UL, variable: null);

		/// <summary>
		/// Converts a percent reading back into cumulative bytes: totalBytes / 100 * percent,
		/// and exactly totalBytes at 100 percent.
		/// </summary>
		public static ulong BytesFromPercent(int percent, ulong totalBytes)
		{
			var clamped = Math.Clamp(percent, 0, 100);
			// Whole-percent steps of totalBytes / 100 lose the remainder, so 100 returns
			// totalBytes itself: for 1050 bytes 50 percent gives 500 and 100 percent 1050.
			return clamped == 100 ? totalBytes : (totalBytes / 100UL) * (ulong)clamped;
		}

		private static void Invoke(
			DiskImageEAL._OnCallback? callback,
			int percent,
			ulong bytes,
			string? variable)
		{
			// An unsubscribed callback is simply skipped.
			if (callback is null)
				return;

			try
			{
				// GlobalScope = true: these are per-phase/run callbacks, not per-engine object ones
				callback(new DiskImageEALStatus
				{
					Status = (ulong)Math.Clamp(percent, 0, 100),
					LargeValue = bytes,
					Variable = variable,
					GlobalScope = true,
				});
			}
			catch (Exception exception)
			{
				// A misbehaving subscriber must never abort the copy
				Log?.Warning(
					$"{nameof(VirtualDiskProgressBridge)}: status callback threw: {exception.Message}");
			}
		}
	}
}
