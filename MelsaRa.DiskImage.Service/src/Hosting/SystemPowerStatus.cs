using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.Service.Hosting;

/// <summary>
/// Whether the computer runs on battery, from GetSystemPowerStatus.
/// </summary>
public static class SystemPowerStatus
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
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    /// <summary>True only when the AC line is reported offline; unknown counts as mains power.</summary>
    public static bool IsOnBattery()
    {
        try
        {
            return GetSystemPowerStatus(out SYSTEM_POWER_STATUS status) && status.ACLineStatus == 0;
        }
        catch
        {
            return false;
        }
    }
}
