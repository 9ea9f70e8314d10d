/*
 * Holds one lazily created Win32 waitable timer. Arm sets it to an absolute UTC moment with resume
 * enabled and registers a one-shot thread-pool wait that invokes the callback when the timer
 * signals. Arm, Disarm and Dispose share one lock. A failure in Arm marks the timer unavailable
 * for the object's lifetime. Disarm cancels the timer but keeps the handle, while Dispose releases
 * it, so a later Arm creates a new one.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.DiskImage.Service.Hosting;

/// <summary>
/// A waitable timer that wakes the computer from sleep at the armed moment and then calls back,
/// so a due schedule runs even while the machine sleeps.
/// </summary>
public sealed class WakeTimer : IDisposable
{
    private const uint TIMER_ALL_ACCESS = 0x1F0003;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period,
        IntPtr completionRoutine, IntPtr argToCompletionRoutine, bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelWaitableTimer(SafeWaitHandle timer);

    private readonly ILogger _logger;
    private readonly Action _onFired;
    private readonly object _lock = new();
    private EventWaitHandle? _wait;
    private RegisteredWaitHandle? _registration;
    private bool _unavailable;
    private bool _policyChecked;

    public WakeTimer(ILogger logger, Action onFired)
    {
        _logger = logger;
        _onFired = onFired;
    }

    /// <summary>Sets the timer to wake the computer at <paramref name="wakeAtUtc"/>.</summary>
    public void Arm(DateTime wakeAtUtc)
    {
        lock (_lock)
        {
            if (_unavailable)
                return;
            try
            {
                if (_wait is null)
                {
                    SafeWaitHandle handle = CreateWaitableTimerExW(IntPtr.Zero, null, 0, TIMER_ALL_ACCESS);
                    if (handle.IsInvalid)
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    // The EventWaitHandle serves only as a WaitHandle over the timer handle, which
                    // the thread pool needs for registration.
                    _wait = new EventWaitHandle(false, EventResetMode.ManualReset) { SafeWaitHandle = handle };
                }

                // A positive due time is an absolute FILETIME in UTC. Forcing the kind to UTC
                // keeps ToFileTimeUtc from converting a Local-kind value, so the argument is taken
                // as UTC as given.
                long dueTime = DateTime.SpecifyKind(wakeAtUtc, DateTimeKind.Utc).ToFileTimeUtc();
                // Period 0 fires once, and resume asks the system to leave sleep when the timer is
                // due. Re-arming an existing timer replaces its due time.
                if (!SetWaitableTimer(_wait.SafeWaitHandle, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, resume: true))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                // The previous registration is removed first so only one callback is pending.
                // executeOnlyOnce ends the new one after the first signal.
                _registration?.Unregister(null);
                _registration = ThreadPool.RegisterWaitForSingleObject(_wait, (_, _) => _onFired(), null,
                    Timeout.Infinite, executeOnlyOnce: true);
                _logger.LogDebug("Wake timer armed for {WakeAtUtc:o}", wakeAtUtc);
                WarnIfWakeTimersDisabled();
            }
            catch (Exception ex)
            {
                // Without a wake timer, schedules still run while the computer is awake.
                _unavailable = true;
                _logger.LogWarning(ex, "The wake timer is not available; schedules run only while the computer is awake.");
            }
        }
    }

    public void Disarm()
    {
        lock (_lock)
        {
            _registration?.Unregister(null);
            _registration = null;
            if (_wait is not null)
                CancelWaitableTimer(_wait.SafeWaitHandle);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _registration?.Unregister(null);
            _registration = null;
            _wait?.Dispose();
            _wait = null;
        }
    }

    private void WarnIfWakeTimersDisabled()
    {
        // The policy is checked once per instance, on the first successful arm.
        if (_policyChecked)
            return;
        _policyChecked = true;
        if (WakeTimerPolicy.Read() == WakeTimerPolicy.WakeTimerState.Disabled)
            _logger.LogWarning("Wake timers are disabled in the active power plan; the computer is not woken for scheduled backups.");
    }
}
