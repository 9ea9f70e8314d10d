// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): saves and restores a window's placement as text.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public static class WindowPlacement
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT
        {
            public int length, flags, showCmd;
            public POINT minPosition, maxPosition;
            public RECT normalPosition;
        }

        private const int SW_SHOWNORMAL = 1, SW_SHOWMINIMIZED = 2, SW_SHOWMAXIMIZED = 3;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        /// <summary>Text "showCmd,left,top,right,bottom" of the window's normal position, or null.</summary>
        public static string GetPlacementList(IntPtr hwnd)
        {
            var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            if (hwnd == IntPtr.Zero || !GetWindowPlacement(hwnd, ref wp))
                return null;
            var r = wp.normalPosition;
            return string.Join(",", new[] { wp.showCmd, r.Left, r.Top, r.Right, r.Bottom }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Applies a text from GetPlacementList; a minimized state is only kept when minimizeWindow is set.</summary>
        public static void SetPlacementList(IntPtr hwnd, string placementList, bool minimizeWindow)
        {
            if (hwnd == IntPtr.Zero || string.IsNullOrWhiteSpace(placementList))
                return;
            string[] parts = placementList.Split(',');
            if (parts.Length != 5)
                return;
            var v = new int[5];
            for (int i = 0; i < 5; i++)
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i]))
                    return;
            int showCmd = v[0];
            if (showCmd == SW_SHOWMINIMIZED && !minimizeWindow)
                showCmd = SW_SHOWNORMAL;
            var wp = new WINDOWPLACEMENT
            {
                length = Marshal.SizeOf<WINDOWPLACEMENT>(),
                showCmd = showCmd == SW_SHOWMAXIMIZED || showCmd == SW_SHOWMINIMIZED ? showCmd : SW_SHOWNORMAL,
                normalPosition = new RECT { Left = v[1], Top = v[2], Right = v[3], Bottom = v[4] }
            };
            SetWindowPlacement(hwnd, ref wp);
        }

        /// <summary>Shrinks and moves the window so that it lies inside the work area of the primary screen.</summary>
        public static void FitToWorkArea(Window window)
        {
            if (window == null || window.WindowState != WindowState.Normal)
                return;
            Rect area = SystemParameters.WorkArea;
            if (window.Width > area.Width) window.Width = area.Width;
            if (window.Height > area.Height) window.Height = area.Height;
            if (double.IsNaN(window.Left) || window.Left < area.Left) window.Left = area.Left;
            if (double.IsNaN(window.Top) || window.Top < area.Top) window.Top = area.Top;
            if (window.Left + window.ActualWidth > area.Right) window.Left = Math.Max(area.Left, area.Right - window.ActualWidth);
            if (window.Top + window.ActualHeight > area.Bottom) window.Top = Math.Max(area.Top, area.Bottom - window.ActualHeight);
        }
    }
}
