/*
 * Wraps a Win32 power request. Acquire creates a request carrying the reason text, sets it as
 * system-required and hands back an IDisposable whose Dispose clears and closes it. A failure at
 * any step yields the same type over a zero handle, so callers can always dispose what they get.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.Service.Hosting;

/// <summary>
/// Keeps the computer from going to sleep while a job runs, through a system-required power
/// request that lives until the returned handle is disposed.
/// </summary>
public static class SystemSleepBlocker
{
    private const uint POWER_REQUEST_CONTEXT_VERSION = 0;
    private const uint POWER_REQUEST_CONTEXT_SIMPLE_STRING = 0x1;
    private const int PowerRequestSystemRequired = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct REASON_CONTEXT
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref REASON_CONTEXT context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(IntPtr request, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(IntPtr request, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Never throws: where no power request can be made, the job runs without one and a handle
    /// that does nothing is returned.
    /// </summary>
    public static IDisposable Acquire(string reason, ILogger logger)
    {
        try
        {
            var context = new REASON_CONTEXT
            {
                Version = POWER_REQUEST_CONTEXT_VERSION,
                Flags = POWER_REQUEST_CONTEXT_SIMPLE_STRING,
                SimpleReasonString = reason
            };
            IntPtr request = PowerCreateRequest(ref context);
            // Both a zero handle and -1 count as failure, so neither reaches PowerSetRequest or
            // the returned Request.
            if (request == IntPtr.Zero || request == new IntPtr(-1))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            if (!PowerSetRequest(request, PowerRequestSystemRequired))
            {
                // The error is read before CloseHandle, which is also declared with SetLastError
                // and would replace it.
                int error = Marshal.GetLastWin32Error();
                CloseHandle(request);
                throw new System.ComponentModel.Win32Exception(error);
            }
            return new Request(request);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not keep the computer awake for '{Reason}'", reason);
            // Callers get a disposable in every case, so a using block around the job needs no
            // null check.
            return new Request(IntPtr.Zero);
        }
    }

    private sealed class Request : IDisposable
    {
        private IntPtr _handle;

        public Request(IntPtr handle) => _handle = handle;

        public void Dispose()
        {
            // Swapping in zero atomically makes the clear-and-close run once, even if Dispose is
            // called twice or from two threads. The zero handle from a failed Acquire returns here
            // without any call.
            IntPtr handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
            if (handle == IntPtr.Zero)
                return;
            PowerClearRequest(handle, PowerRequestSystemRequired);
            CloseHandle(handle);
        }
    }
}
