using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskImage.Shared.Engine;

/// <summary>
/// Single point every action that needs the engine should pass through: it reports whether
/// initialisation is still pending and gives call sites the uniform "not ready yet" answer.
/// Deliberately not part of DirectEalEngine or EngineFactory, which cover the engine itself.
/// </summary>
public static class EngineReadiness
{
    /// <summary>How long a worker waits for the engine on its own thread before giving up.</summary>
    public static readonly TimeSpan BackgroundWait = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The task the host completes once engine initialisation has finished; null before it is
    /// handed over. A task rather than a bare flag, so anything can wait on it, on the
    /// dispatcher or on a thread of its own, without polling.
    /// </summary>
    private static volatile Task _initialization;

    /// <summary>Called once by the host right after it starts the engine thread.</summary>
    public static void Initializing(Task ready) => _initialization = ready;

    /// <summary>
    /// Before Initializing is called this reports ready, so nothing blocks when no engine thread
    /// was started. A failed or timed-out task stays not ready.
    /// </summary>
    public static bool IsReady => _initialization?.IsCompletedSuccessfully ?? true;

    /// <summary>
    /// Blocks until the engine is up and reports whether it is. Meant for a thread that is not
    /// the dispatcher: a failed initialisation or a timeout returns false. On the dispatcher it
    /// declines to wait at all, since that would freeze the UI.
    /// </summary>
    public static bool WaitUntilReady(TimeSpan timeout)
    {
        var init = _initialization;
        if (init == null || init.IsCompletedSuccessfully)
            return true;

        // A task that already failed returns false at once. The check on the dispatcher keeps the
        // UI thread from blocking.
        if (init.IsCompleted || Application.Current?.Dispatcher.CheckAccess() == true)
            return false;

        try
        {
            // False on timeout. A fault raised while waiting arrives as an AggregateException,
            // caught below.
            return init.Wait(timeout);
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    /// <summary>
    /// Puts the state back to "no engine pending", after which IsReady is true again.
    /// </summary>
    internal static void Reset() => _initialization = null;
}
