/*
 * Lets one process ask other running instances to cancel. SendAbortMessage broadcasts a registered
 * window message to all top-level windows, and a window hooked through Init runs the stored cancel
 * callback when that message arrives. The message id is registered once per process from a name
 * built on a shared GUID and kept in a static field that every instance uses, so sender and
 * receiver get the same id as long as they share that GUID. If Init runs before the window has an
 * HwndSource, it only stores the callback.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
	public class AbortMessage
	{
		/// <summary>
		/// -1 means the message is not registered yet; RegisterMessage replaces it with the real id
		/// on first use.
		/// </summary>
		private static int WindowsMessageAbort = -1;
		public static Guid ProductGuid => SharedGlobals.AbortMessageGuid;
		public Action? CancelCallback;

		public AbortMessage()
		{
			RegisterMessage();
		}
		private static void RegisterMessage()
		{
			if(WindowsMessageAbort == -1)
			WindowsMessageAbort = NativeMethods.RegisterWindowMessage("WM_ABORT_" + ProductGuid.ToString());
		}
		public static IReadOnlyList<int> MessageIds
		{
			get
			{
				RegisterMessage();
				// Registering first means callers never get the -1 placeholder, which
				// UipiMessageFilter.Allow would skip as negative.
				return [WindowsMessageAbort];
			}
		}

		// broadcasts do not cross the user interface privilege isolation boundary: a
		// non-elevated (backup mode) instance must allow the message explicitly
		public static void AllowThroughUipi(IntPtr hwnd)
		{
			UipiMessageFilter.Allow(hwnd, MessageIds);
		}

		public void DeInitialize()
		{
			MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("AbortMessage.DeInitialize");
		}

		public void SendAbortMessage()
		{
			try
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("AbortMessage: PostMessage");
				// The post is fire-and-forget, so no reply or delivery result comes back.
				NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, WindowsMessageAbort, IntPtr.Zero, IntPtr.Zero);
			}
			catch (Exception ex)
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("AbortMessage", ex);
			}
		}

		private HwndSource? _hookedSource;

		public void Init(Window window, Action cancelCallback)
		{
			// The callback is replaced even when the source is already hooked, so a repeated call
			// changes what runs without adding a second hook.
			CancelCallback = cancelCallback;
			// Hook each distinct HwndSource exactly once.
			if (PresentationSource.FromVisual(window) is not HwndSource hwndSource ||
				ReferenceEquals(hwndSource, _hookedSource))
				return;

			_hookedSource = hwndSource;
			hwndSource.AddHook(AbortMessageWindowProc);
			AllowThroughUipi(hwndSource.Handle);
		}

		private IntPtr AbortMessageWindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
		{
			Window window = (Window)HwndSource.FromHwnd(hwnd).RootVisual;
			// Only the abort message is marked handled; every other message goes on to the
			// window's normal processing.
			handled = CheckForAbortMessage(window, msg);
			return IntPtr.Zero;
		}

		public bool CheckForAbortMessage(Window window, int msg)
		{
			if (msg != WindowsMessageAbort)
				return false;
			CancelCallback?.Invoke();
			return true;
		}

	}
}
