using MelsaRa.DiskImage.Shared.Configuration;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
	/// <summary>
	/// Cross-process broadcast that asks the already-running application instance to
	/// navigate to a page. The tray mode menu lives in a separate tray process that holds
	/// no in-process reference to the UI window, so the same singleton-instance broadcast
	/// channel <see cref="AbortMessage"/> uses is reused to reach the UI shell.
	/// </summary>
	public class TrayNavigationMessage
	{
		/// <summary>
		/// All five ids are registered together, so checking one for -1 covers all of them.
		/// </summary>
		private static int WindowsMessageShowBackups = -1;
		private static int WindowsMessageShowSettings = -1;
		private static int WindowsMessageShowTasks = -1;
		private static int WindowsMessageShowHome = -1;
		private static int WindowsMessageShowReports = -1;

		static TrayNavigationMessage()
		{
			RegisterMessages();
		}

		private static void RegisterMessages()
		{
			if (WindowsMessageShowBackups == -1)
			{
				// The names are keyed to the single-instance guid, so only windows of this
				// application react to them.
				string guid = SharedGlobals.WinAppSingleInstanceGuid.ToString();
				WindowsMessageShowBackups = NativeMethods.RegisterWindowMessage("WM_SHOW_BACKUPS_" + guid);
				WindowsMessageShowSettings = NativeMethods.RegisterWindowMessage("WM_SHOW_SETTINGS_" + guid);
				WindowsMessageShowTasks = NativeMethods.RegisterWindowMessage("WM_SHOW_TASKS_" + guid);
				WindowsMessageShowHome = NativeMethods.RegisterWindowMessage("WM_SHOW_HOME_" + guid);
				WindowsMessageShowReports = NativeMethods.RegisterWindowMessage("WM_SHOW_REPORTS_" + guid);
			}
		}

		public static void Send(NavigationTarget target)
		{
			try
			{
				RegisterMessages();
				// Any target without its own arm, including Backups, maps to the backups message.
				int msg = target switch
				{
					NavigationTarget.Settings => WindowsMessageShowSettings,
					NavigationTarget.Tasks => WindowsMessageShowTasks,
					NavigationTarget.Home => WindowsMessageShowHome,
					NavigationTarget.Reports => WindowsMessageShowReports,
					_ => WindowsMessageShowBackups,
				};
				NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, msg, IntPtr.Zero, IntPtr.Zero);
			}
			catch (Exception ex)
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("TrayNavigationMessage.Send", ex);
			}
		}

		public static IReadOnlyList<int> MessageIds
		{
			get
			{
				RegisterMessages();
				return [WindowsMessageShowBackups, WindowsMessageShowSettings, WindowsMessageShowTasks, WindowsMessageShowHome, WindowsMessageShowReports];
			}
		}

		// broadcasts do not cross the user interface privilege isolation boundary: a
		// non-elevated (backup mode) instance must allow the message explicitly
		public static void AllowThroughUipi(IntPtr hwnd) => UipiMessageFilter.Allow(hwnd, MessageIds);

		private Action<NavigationTarget>? _callback;

		/// <summary>
		/// Unlike AbortMessage, each call adds another hook, so repeated calls deliver every
		/// navigation more than once.
		/// </summary>
		public void Init(Window window, Action<NavigationTarget> callback)
		{
			_callback = callback;
			if (PresentationSource.FromVisual(window) is not HwndSource hwndSource)
				return;
			hwndSource.AddHook(NavigationMessageWindowProc);
			AllowThroughUipi(hwndSource.Handle);
		}

		private IntPtr NavigationMessageWindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
		{
			if (msg == WindowsMessageShowBackups)
			{ _callback?.Invoke(NavigationTarget.Backups); handled = true; }
			else if (msg == WindowsMessageShowSettings)
			{ _callback?.Invoke(NavigationTarget.Settings); handled = true; }
			else if (msg == WindowsMessageShowTasks)
			{ _callback?.Invoke(NavigationTarget.Tasks); handled = true; }
			else if (msg == WindowsMessageShowHome)
			{ _callback?.Invoke(NavigationTarget.Home); handled = true; }
			else if (msg == WindowsMessageShowReports)
			{ _callback?.Invoke(NavigationTarget.Reports); handled = true; }
			return IntPtr.Zero;
		}
	}
}
