// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): native window hooks for the main windows.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions
{
    /// <summary>Keeps a maximized window inside the monitor's work area (the taskbar stays visible).</summary>
    public static class MaximizeWindow
    {
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int MONITOR_DEFAULTTONEAREST = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO { public POINT Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO { public int Size; public RECT Monitor, Work; public int Flags; }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);

        public static bool InitMaximizeWindow(this Window window)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            if (source == null)
                return false;
            source.AddHook(Hook);
            return true;
        }

        private static IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_GETMINMAXINFO)
                return IntPtr.Zero;
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
                return IntPtr.Zero;
            var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            mmi.MaxPosition.X = info.Work.Left - info.Monitor.Left;
            mmi.MaxPosition.Y = info.Work.Top - info.Monitor.Top;
            mmi.MaxSize.X = info.Work.Right - info.Work.Left;
            mmi.MaxSize.Y = info.Work.Bottom - info.Work.Top;
            Marshal.StructureToPtr(mmi, lParam, true);
            return IntPtr.Zero;
        }
    }

    /// <summary>A second start of the program broadcasts a message; the window that listens comes to the front.</summary>
    public static class SingleInstanceEx
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        private static int ShowMeMessage => RegisterWindowMessage("MelsaRa_ShowMe_" + AppDomain.CurrentDomain.FriendlyName);

        public static bool InitSingleInstance(this Window window)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            if (source == null)
                return false;
            int showMe = ShowMeMessage;
            source.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg == showMe && showMe != 0)
                {
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Show();
                    window.Activate();
                    handled = true;
                }
                return IntPtr.Zero;
            });
            return true;
        }

        /// <summary>Asks the running instance to show its window.</summary>
        public static void ShowRunningInstance() => PostMessage(HWND_BROADCAST, ShowMeMessage, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Snap layouts come from the native caption buttons, which these windows keep; nothing is to be hooked.</summary>
    public static class SnapLayoutEx
    {
        public static void InitSnapLayout(this Window window)
        {
        }
    }
}
