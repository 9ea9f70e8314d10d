using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaRa.DiskImage.Shared.Engine;

/// <summary>
/// Drives the imaging-engine initialisation on its own thread so the UI thread never blocks on it,
/// and a failure never crashes the host.
/// </summary>
public static class EngineInitRunner
{
    public const string DefaultThreadName = "DiskImage engine init";

    /// <summary>
    /// Starts a dedicated background thread (not from the thread pool)
    /// that executes <paramref name="initialize"/>, then completes <paramref name="ready"/> with
    /// success or the failure.
    ///
    /// A watchdog makes sure failure always surfaces: if init has not completed after
    /// <paramref name="watchdog"/>, the task faults with a <see cref="TimeoutException"/>, so a hung
    /// initialisation is treated as fatal instead of being left to hang forever. Pass a zero or
    /// infinite timeout to disable it.
    /// </summary>
    public static Thread Start(Action initialize, TaskCompletionSource ready, TimeSpan watchdog, string threadName = DefaultThreadName)
    {
        ArgumentNullException.ThrowIfNull(initialize);
        ArgumentNullException.ThrowIfNull(ready);

        // A dedicated thread keeps a long native initialisation from holding a pool thread.
        // IsBackground lets the process exit while it still runs.
        var thread = new Thread(() =>
        {
            try
            {
                initialize();
                // TrySet is used on both paths because the watchdog may already have faulted the
                // task.
                ready.TrySetResult();
            }
            catch (Exception ex)
            {
                ready.TrySetException(ex);
            }
        })
        { IsBackground = true, Name = threadName };

        thread.Start();

        // Zero, negative and MaxValue timeouts skip the watchdog, so a hang then never surfaces.
        if (watchdog > TimeSpan.Zero && watchdog < TimeSpan.MaxValue)
        {
            // The thread is not stopped on timeout. It keeps running; only the task is faulted.
            _ = Task.Delay(watchdog).ContinueWith(_ =>
            {
                if (ready.Task.IsCompleted)
                    return;
                var tex = new TimeoutException($"The imaging engine did not finish initialising within {watchdog.TotalSeconds:0} seconds " +
                    $"(thread '{threadName}' is still running). The engine is treated as unavailable.");
                // The log is written only when the watchdog actually completed the task. A result
                // that arrives later is ignored.
                if (ready.TrySetException(tex))
                    Logging.Internals.Log?.Error(tex.Message);
            }, TaskScheduler.Default);
        }

        return thread;
    }
}
