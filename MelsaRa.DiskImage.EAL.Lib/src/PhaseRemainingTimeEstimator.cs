namespace MelsaRa.DiskImage.EAL.Lib;

/// <summary>
/// Estimates the time left in the running phase from its own 0-100 progress: the time taken so far,
/// scaled by the share still to do. Each BeginPhase starts a fresh estimate.
/// </summary>
public sealed class PhaseRemainingTimeEstimator
{
    /// <summary>
    /// Younger phases give no estimate, because their first readings swing too much.
    /// </summary>
    private static readonly TimeSpan MinimumElapsed = TimeSpan.FromSeconds(3);

    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private long _phaseStart;
    private long _lastReport;
    private double _percent;

    public PhaseRemainingTimeEstimator(TimeProvider clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        BeginPhase();
    }

    public void BeginPhase()
    {
        lock (_gate)
        {
            _phaseStart = _lastReport = _clock.GetTimestamp();
            _percent = 0;
        }
    }

    public void Report(double percent)
    {
        lock (_gate)
        {
            _percent = Math.Clamp(percent, 0, 100);
            _lastReport = _clock.GetTimestamp();
        }
    }

    /// <summary>
    /// Null while nothing is done yet or the phase is too young to know.
    /// </summary>
    public TimeSpan? Remaining
    {
        get
        {
            lock (_gate)
            {
                TimeSpan elapsed = _clock.GetElapsedTime(_phaseStart, _lastReport);
                if (_percent <= 0 || elapsed < MinimumElapsed)
                    return null;
                return TimeSpan.FromTicks((long)(elapsed.Ticks * (100 - _percent) / _percent));
            }
        }
    }

    public double? RemainingSeconds => Remaining?.TotalSeconds;
}
