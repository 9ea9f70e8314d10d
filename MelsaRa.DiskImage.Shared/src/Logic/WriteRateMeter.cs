using System;
using System.Collections.Generic;

namespace MelsaRa.DiskImage.Shared.Logic
{
	/// <summary>
	/// Turns successive "bytes written so far" samples into a throughput rate.
	///
	/// A reading is the byte delta divided by the time between the newest sample and the oldest
	/// one kept within {#DefaultWindow}, once that span is at least one second.
	/// </summary>
	public sealed class WriteRateMeter
	{
		public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(5);

		static readonly TimeSpan MinimumSpan = TimeSpan.FromSeconds(1);

		readonly TimeSpan _window;
		readonly List<(DateTime At, long Bytes)> _samples = new();
		bool _sawSample;
		DateTime _lastAt;
		long _lastBytes;
		long _writtenWhileGrowing;
		TimeSpan _timeGrowing;

		public WriteRateMeter()
		: this(DefaultWindow)
		{
		}

		public WriteRateMeter(TimeSpan window)
		{
			// Windows shorter than one second are raised to one second, since no rate is produced
			// below that span anyway.
			_window = window < MinimumSpan ? MinimumSpan : window;
		}

		/// <summary>Bytes per second over the most recent span that allows a meaningful rate.</summary>
		public ulong Current { get; private set; }

		/// <summary>
		/// Bytes per second over the whole run, counting only the time in which the counter was
		/// actually growing.
		///
		/// 0 until the counter has grown for at least one second.
		/// </summary>
		public ulong Average
		=> _timeGrowing < MinimumSpan
			? 0UL
			: (ulong)(_writtenWhileGrowing / _timeGrowing.TotalSeconds);

		/// <summary>
		/// Records the writer's current "bytes written" counter at a point in time.
		/// </summary>
		public void Add(DateTime at, long bytes)
		{
			// Samples that are not strictly later than the previous one are ignored, keeping time
			// deltas positive.
			if (_sawSample && at <= _lastAt)
				return;

			// A counter that moves backwards starts a new operation
			if (_sawSample && bytes < _lastBytes)
				_samples.Clear();
			else if (_sawSample && bytes > _lastBytes)
			{
				// Only growing intervals enter the average, so stalls do not dilute it: 100 MB
				// over 4 s growing plus 6 s idle averages 25 MB/s.
				_writtenWhileGrowing += bytes - _lastBytes;
				_timeGrowing += at - _lastAt;
			}

			_sawSample = true;
			_lastAt = at;
			_lastBytes = bytes;
			_samples.Add((at, bytes));

			// drop samples older than the window, keeping at least two
			var cutoff = at - _window;
			// The oldest sample is dropped only once the second one is also outside the window, so
			// the span always reaches back to the window edge.
			while (_samples.Count > 2 && _samples[1].At <= cutoff)
				_samples.RemoveAt(0);

			var (fromAt, fromBytes) = _samples[0];
			var elapsed = at - fromAt;

			// Below one second Current keeps its previous value; a flat or shrinking span reads 0,
			// e.g. 50 MB gained over 5 s gives 10 MB/s.
			if (elapsed >= MinimumSpan)
				Current = bytes > fromBytes
					? (ulong)((bytes - fromBytes) / elapsed.TotalSeconds)
					: 0UL;
		}
	}
}
