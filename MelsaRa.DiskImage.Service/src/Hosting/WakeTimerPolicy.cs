/*
 * Reads the active power scheme's "allow wake timers" value index through powrprof.dll and turns
 * it into a WakeTimerState. Read gets the active scheme GUID, reads the DC value when
 * SystemPowerStatus reports battery and the AC value otherwise, then maps indexes 0 to 2. A
 * failing return code, an unmapped index or any exception yields Unknown. The scheme buffer from
 * the API is released in the finally block on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MelsaRa.DiskImage.Service.Hosting;

/// <summary>
/// Reads the effective "Allow wake timers" setting for the GUID_SLEEP_SUBGROUP subgroup.
/// Uses powrprof.dll P/Invoke; no WMI, no PowerShell.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WakeTimerPolicy
{
    /// <summary>
    /// Unknown is 0, so a default instance means Unknown; each known member is its value index plus
    /// one.
    /// </summary>
    public enum WakeTimerState
    {
        Unknown = 0,
        Disabled = 1,
        Enabled = 2,
        ImportantOnly = 3
    }

    private static readonly Guid GUID_SLEEP_SUBGROUP =
        new("238C9FA8-0AAD-41ED-83F4-97BE242C8F20");

    private static readonly Guid GUID_ALLOW_RTC_WAKE =
        new("BD3B718A-0680-4D9D-8AB2-E1D2B4AC806D");

    private const uint ERROR_SUCCESS = 0;

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(
        nint userRootPowerKey,
        out nint activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(
        nint rootPowerKey,
        ref Guid schemeGuid,
        ref Guid subGroupOfPowerSettingsGuid,
        ref Guid powerSettingGuid,
        out uint acValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(
        nint rootPowerKey,
        ref Guid schemeGuid,
        ref Guid subGroupOfPowerSettingsGuid,
        ref Guid powerSettingGuid,
        out uint dcValueIndex);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Returns the effective wake-timer policy for the current power state.
    /// If plugged in: uses AC value. If on battery: uses DC value.
    /// Returns Unknown on any error.
    /// </summary>
    public static WakeTimerState Read()
    {
        // Starts at zero so the finally block can tell whether a buffer exists, even if the call
        // throws.
        nint activeSchemeGuidPtr = nint.Zero;
        try
        {
            uint hr = PowerGetActiveScheme(nint.Zero, out activeSchemeGuidPtr);
            if (hr != ERROR_SUCCESS || activeSchemeGuidPtr == nint.Zero)
                return WakeTimerState.Unknown;

            // The API hands back a pointer to a GUID, so it is copied out before the buffer is
            // freed.
            Guid schemeGuid = Marshal.PtrToStructure<Guid>(activeSchemeGuidPtr);
            // Copied into locals because static readonly fields cannot be passed as ref arguments
            // here.
            Guid subGroup = GUID_SLEEP_SUBGROUP;
            Guid setting = GUID_ALLOW_RTC_WAKE;

            bool onBattery = SystemPowerStatus.IsOnBattery();
            uint valueIndex;
            uint readResult = onBattery
                ? PowerReadDCValueIndex(nint.Zero, ref schemeGuid, ref subGroup, ref setting, out valueIndex)
                : PowerReadACValueIndex(nint.Zero, ref schemeGuid, ref subGroup, ref setting, out valueIndex);

            if (readResult != ERROR_SUCCESS)
                return WakeTimerState.Unknown;

            // For example, index 2 gives ImportantOnly, while 5 falls through to Unknown.
            return valueIndex switch
            {
                0 => WakeTimerState.Disabled,
                1 => WakeTimerState.Enabled,
                2 => WakeTimerState.ImportantOnly,
                _ => WakeTimerState.Unknown
            };
        }
        catch
        {
            return WakeTimerState.Unknown;
        }
        finally
        {
            // PowerGetActiveScheme allocates this buffer with LocalAlloc, so LocalFree is the
            // matching release.
            if (activeSchemeGuidPtr != nint.Zero)
                LocalFree(activeSchemeGuidPtr);
        }
    }
}
