/*
 * Queries Windows Terminal Services for the connect state of the current session. It returns false
 * only when the query succeeds, at least four bytes come back and the state differs from
 * WTSActive; every failure path returns true, so an unreadable state never blocks hotplug runs.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.TrayApp.Logic;

/// <summary>
/// Reports whether the current Windows session is active. Used by DriveWatcher to skip hotplug
/// runs while the session is not active.
/// </summary>
internal static class SessionConnection
{
  [DllImport("wtsapi32.dll", SetLastError = true)]
  private static extern bool WTSQuerySessionInformation(
      IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr buffer, out int bytesReturned);

  [DllImport("wtsapi32.dll")]
  private static extern void WTSFreeMemory(IntPtr memory);

  private const int WTS_CURRENT_SESSION = -1;

  private const int WTSConnectState = 8;

  private const int WTSActive = 0;

  public static bool IsActive
  {
    get
    {
      try
      {
        if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTSConnectState,
            out IntPtr buffer, out int bytesReturned))
        {
          return true;
        }

        try
        {
          if (bytesReturned >= sizeof(int))
            return Marshal.ReadInt32(buffer) == WTSActive;

          return true;
        }
        finally
        {
          // Runs only after a successful query, and also when reading the buffer throws.
          WTSFreeMemory(buffer);
        }
      }
      catch (Exception)
      {
        return true;
      }
    }
  }
}
