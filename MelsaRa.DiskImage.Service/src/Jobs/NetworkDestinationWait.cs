using System.ComponentModel;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Connecting a network share that may still be waking up (a NAS in standby): the connection is
/// tried again with growing pauses until it succeeds, fails for a reason waiting cannot cure, or
/// the time budget is spent.
/// </summary>
public static class NetworkDestinationWait
{
    /// <summary>How long a run waits for its share by default.</summary>
    public static readonly TimeSpan DefaultBudget = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Win32 errors of a share that is not reachable yet: bad network path or name, network
    /// unreachable or busy, host unreachable, timeouts.
    /// </summary>
    private static readonly HashSet<int> PassingErrors = [51, 53, 54, 59, 64, 67, 121, 1222, 1231, 1232, 1225, 1311];

    /// <summary>
    /// Calls <paramref name="tryConnect"/> until it returns 0 or a lasting error, or until the
    /// budget is spent; returns the last result. <paramref name="onRetry"/> hears of each pause
    /// (attempt number, error, pause).
    /// </summary>
    public static int Connect(Func<int> tryConnect, TimeSpan budget, CancellationToken cancellationToken,
        Action<int, int, TimeSpan>? onRetry = null)
    {
        DateTime deadline = DateTime.UtcNow + budget;
        TimeSpan delay = FirstDelay;
        for (int attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int error = tryConnect();
            if (error == 0 || !IsWorthWaitingFor(error))
                return error;

            TimeSpan left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
                return error;
            TimeSpan pause = delay < left ? delay : left;
            onRetry?.Invoke(attempt, error, pause);
            if (cancellationToken.WaitHandle.WaitOne(pause))
                cancellationToken.ThrowIfCancellationRequested();
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxDelay.Ticks));
        }
    }

    /// <summary>Whether waiting may cure the error: a share that is not reachable yet.</summary>
    public static bool IsWorthWaitingFor(int error) => PassingErrors.Contains(error);

    public static string Describe(int error) => error switch
    {
        0 => "connected",
        -1 => "no credential is stored for the share",
        -2 => "not a network share",
        _ => $"{new Win32Exception(error).Message} (error {error})"
    };
}
