/*
 * Declares the user32 calls and constants used to register, post and filter window messages and to
 * check whether a window is enabled.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
    public static class NativeMethods
    {
		public const int WM_ENDSESSION = 0x0016;
		public const int WM_KEYDOWN = 0x0100;
		public const int VK_F1 = 0x70;

		[DllImport("user32")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool IsWindowEnabled(IntPtr hwnd);

		/// <summary>
		/// The window handle that posts a message to all top-level windows.
		/// </summary>
		public const Int32 HWND_BROADCAST = 0xffff;

		[DllImport("user32")]
		public extern static bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

		/// <summary>
		/// Registering the same string in any process returns the same id, which is how separate
		/// processes agree on a message.
		/// </summary>
		[DllImport("user32", CharSet = CharSet.Unicode)]
		public extern static int RegisterWindowMessage(string message);

		public const uint MSGFLT_ALLOW = 1;

		/// <summary>
		/// SetLastError lets UipiMessageFilter read the Win32 error code after a refused call.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint message, uint action, IntPtr changeFilterStruct);
	}
}
