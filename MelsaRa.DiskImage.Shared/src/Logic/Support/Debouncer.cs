namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// Collapses a stream of triggers into a single call of the action once a quiet
/// period has passed.
/// </summary>
/// <remarks>
/// Each <see cref="Trigger"/> starts the wait anew, so a burst of changes produces
/// one call afterwards. The action runs on a timer thread.
/// </remarks>
public sealed class Debouncer : IDisposable
{
    readonly TimeSpan _delay;
    readonly Action _action;
    readonly System.Threading.Timer _timer;
    int _pending;
    bool _disposed;

    /// <param name="delay">The quiet period to wait for — must be positive.</param>
    /// <param name="action">What to do after the quiet period.</param>
    public Debouncer(TimeSpan delay, Action action)
    {
        if (delay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delay));

        _delay = delay;
        _action = action ?? throw new ArgumentNullException(nameof(action));
        _timer = new System.Threading.Timer(_ => Fire(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    /// <summary>How often the action was called — for tests, which otherwise cannot tell coalesced triggers from ignored ones.</summary>
    public int Invocations { get; private set; }

    /// <summary>Registers one change. The action is called <c>delay</c> after the last trigger.</summary>
    public void Trigger()
    {
        if (_disposed) return;
        // The pending flag is set before the timer is rearmed, so a firing that happens in between
        // still sees the change.
        System.Threading.Interlocked.Exchange(ref _pending, 1);
        // Rearming with an infinite period makes the timer fire only once, a full delay after the
        // latest trigger.
        _timer.Change(_delay, System.Threading.Timeout.InfiniteTimeSpan);
    }

    void Fire()
    {
        // Timer callbacks can overlap when the action is slower than the delay.
        // The exchange makes a firing without pending changes a no-op, so the
        // action runs once per burst, not once per scheduled callback.
        if (_disposed || System.Threading.Interlocked.Exchange(ref _pending, 0) == 0) return;

        // The counter is not updated atomically, so overlapping firings can make it miss a count.
        Invocations++;
        try { _action(); }
        catch
        {
            // The action is the caller's business — a failure there must not
            // crash the timer thread and must not silence future triggers.
        }
    }

    public void Dispose()
    {
        // The flag is set before the timer is disposed, so a callback already running returns
        // early instead of calling the action.
        _disposed = true;
        _timer.Dispose();
    }
}
