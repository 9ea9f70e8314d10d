using System;
using System.Collections.Generic;

namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
	/// <summary>
	/// Allows selected window messages through User Interface Privilege Isolation (UIPI).
	/// Broadcasts do not cross the privilege boundary: an unelevated instance must call
	/// ChangeWindowMessageFilterEx to accept messages sent by a differently-elevated
	/// instance. The call is a no-op when sender and receiver have equal integrity, so it
	/// is always safe to apply.
	/// </summary>
	public static class UipiMessageFilter
	{
		/// <summary>
		/// The filter step used to allow a message, injectable so the behavior can be
		/// unit-tested without touching the real window.
		/// </summary>
		public static Func<IntPtr, uint, bool> Filter { get; set; } = DefaultFilter;

		/// <summary>
		/// MSGFLT_ALLOW with no extra info structure allows the message for this one window only.
		/// </summary>
		private static bool DefaultFilter(IntPtr hwnd, uint message) =>
			NativeMethods.ChangeWindowMessageFilterEx(hwnd, message, NativeMethods.MSGFLT_ALLOW, IntPtr.Zero);

		/// <summary>
		/// Allows the given window message ids through UIPI for the window. Returns the
		/// number of messages that were allowed; negative ids and an invalid window
		/// handle are ignored.
		/// </summary>
		public static int Allow(IntPtr hwnd, IEnumerable<int> messageIds)
		{
			// A zero handle has no window to filter, so nothing is allowed.
			if (hwnd == IntPtr.Zero)
				return 0;

			int allowed = 0;
			foreach (int id in messageIds)
			{
				// Negative ids are the -1 marker for a message that was never registered.
				if (id < 0)
					continue;
				try
				{
					// A refusal or an exception is logged per id and does not stop the remaining
					// ids.
					if (Filter(hwnd, (uint)id))
					{
						allowed++;
					}
					else
					{
						MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug(
							$"UipiMessageFilter: ChangeWindowMessageFilterEx refused message 0x{id:X} (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
					}
				}
				catch (Exception ex)
				{
					MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"UipiMessageFilter: allowing message 0x{id:X} failed: {ex.Message}");
				}
			}
			return allowed;
		}
	}
}
