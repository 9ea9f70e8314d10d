using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Places a backup-model mutation on the owning (UI) thread.
/// A mutation returns only after it has run on the owner. Without a dispatcher, when already on the
/// owning thread, or once the dispatcher is shutting down, the action runs inline.
/// </summary>
public static class BackupModelSync
{
    /// <summary>
    /// How long a background mutation waits for the UI thread before giving up. A timeout is logged
    /// and rethrown instead of blocking the caller without bound.
    /// </summary>
    public static readonly TimeSpan OwnerWaitTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Runs <paramref name="mutation"/> through <see cref="Invoker"/>, by default on the owning (UI)
    /// thread, and waits for it to complete.
    ///
    /// The wait is bounded by <see cref="OwnerWaitTimeout"/>; a timeout throws <see cref="TimeoutException"/>.
    /// </summary>
    public static void Run(Action mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        Invoker(mutation);
    }

    private static void InvokeOnDispatcher(Action mutation)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs inline when there is no application, when the caller is already on the UI thread (a
        // blocking Invoke would wait on itself), or during shutdown, when the queue may never be
        // drained.
        if (dispatcher == null || dispatcher.CheckAccess() || dispatcher.HasShutdownStarted)
        {
            mutation();
            return;
        }

        try
        {
            // Blocks the caller for at most OwnerWaitTimeout. The call is a synchronous Invoke, so
            // the mutation has completed on the UI thread before this returns.
            dispatcher.Invoke(mutation, DispatcherPriority.Normal, CancellationToken.None, OwnerWaitTimeout);
        }
        catch (TimeoutException)
        {
            Log?.Error($"BackupModelSync: the UI thread did not run a backup-model change within {OwnerWaitTimeout.TotalSeconds:0} s; the change was not applied.");
            // Rethrown so the caller knows the change was not applied.
            throw;
        }
    }

    /// <summary>
    /// Transport seam — production marshals to the Dispatcher; it can be replaced to run the
    /// mutation another way.
    /// </summary>
    public static Action<Action> Invoker { get; set; } = InvokeOnDispatcher;
}
