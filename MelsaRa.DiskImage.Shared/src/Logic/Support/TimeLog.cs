using System;
using System.Diagnostics;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// Wall-clock stopwatch for a running operation: elapsed time and duration in seconds.
/// </summary>
public class TimeLog
{
	/// <summary>
	/// Callback that returns the number of bytes copied so far.
	/// </summary>
	public Func<long>? GetByteCopiedCallback { get; set; }

	/// <summary>
	/// Callback that returns the total number of bytes to be copied.
	/// </summary>
	public Func<long>? GetTotalBytesToBeCopiedCallback { get; set; }

	private Stopwatch Stopwatch = new Stopwatch();

	/// <summary>
	/// Starts a new instance
	/// </summary>
	public TimeLog()
	{
		// The stopwatch is created stopped; this Reset changes nothing but keeps the state
		// explicit.
		Reset();
	}

	private void Reset()
	{
		this.Stopwatch?.Reset();
	}

	/// <summary>
	/// Start time logging, the method will Reset the existing log.
	/// </summary>
	public void Start()
	{
		// Both callbacks must be set before starting, though this class never calls them.
		if (this.GetByteCopiedCallback == null)
		{
			throw new Exception($"{nameof(this.GetByteCopiedCallback)} must not be null");
		}

		if (this.GetTotalBytesToBeCopiedCallback == null)
		{
			throw new Exception($"{nameof(this.GetTotalBytesToBeCopiedCallback)} must not be null");
		}

		// Start always discards earlier time; use Continue to resume after Stop.
		Reset();

		this.Stopwatch?.Start();
	}

	/// <summary>
	/// Stops the log.
	/// </summary>
	public void Stop()
	{
		this.Stopwatch?.Stop();
	}

	/// <summary>
	/// Continue a unfinished log, don't reset an existing one.
	/// </summary>
	public void Continue()
	{
		this.Stopwatch?.Start();
	}

	/// <summary>
	/// The duration (in seconds)
	/// </summary>
	public long DurationInSeconds => (long)Stopwatch.Elapsed.TotalSeconds;

	public TimeSpan Elapsed => Stopwatch.Elapsed;
}
