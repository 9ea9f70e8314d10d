// Stand-in for the maker's MelsaRa.Shared.Lib (not available): Explorer, power and exit-code helpers.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Support
{
    public static class BrowseFolder
    {
        /// <summary>Shows a folder in Explorer, or the folder of a file with the file selected.</summary>
        public static void Open(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return;
                var info = File.Exists(path)
                    ? new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + path } }
                    : new ProcessStartInfo("explorer.exe") { ArgumentList = { path } };
                Process.Start(info)?.Dispose();
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Explorer could not show " + path, ex);
            }
        }
    }

    public static class PowerStatus
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte SystemStatusFlag;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

        /// <summary>Whether the machine has a battery (BatteryFlag 128 = no system battery, 255 = unknown).</summary>
        public static bool HasBattery()
        {
            try
            {
                return GetSystemPowerStatus(out SYSTEM_POWER_STATUS status) && status.BatteryFlag != 128 && status.BatteryFlag != 255;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class NativeConsoleProcessExitCode
    {
        /// <summary>The exit status as a POSIX shell sees it: the low byte of the code.</summary>
        public static int ToPosixStatus(int exitCode) => exitCode & 0xFF;
    }
}
