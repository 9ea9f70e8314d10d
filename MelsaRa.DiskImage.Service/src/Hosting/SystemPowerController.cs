/*
 * Performs the post-backup power action through Win32. Shutdown first enables the shutdown
 * privilege on the process token and then asks the system to power off, while sleep and hibernate
 * go straight to SetSuspendState. Perform never throws, and the outcome, including the Win32 error
 * code of a failed call, is only logged.
 */
using System.Runtime.InteropServices;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Hosting;

/// <summary>
/// Carries out a post-backup power action: shut down, sleep or hibernate.
/// </summary>
public static class SystemPowerController
{
    private const uint EWX_SHUTDOWN = 0x00000001;
    private const uint EWX_POWEROFF = 0x00000008;
    private const uint EWX_FORCEIFHUNG = 0x00000010;
    private const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint SE_PRIVILEGE_ENABLED = 0x00000002;

    /// <summary>
    /// Pack = 4 mirrors the native layout, where the locally unique identifier is two 32-bit
    /// fields: Luid sits at offset 4 right after the count, not at 8 where default alignment of a
    /// long would put it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ExitWindowsEx(uint flags, uint reason);

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValueW(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState,
        uint bufferLength, IntPtr previousState, IntPtr returnLength);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    public static void Perform(SchedulePowerAction action, ILogger logger)
    {
        try
        {
            // In the shutdown case the && means ExitWindowsEx is called only once the privilege is
            // enabled. Any other action value does nothing and counts as done, so it is logged as
            // carried out.
            bool done = action switch
            {
                SchedulePowerAction.Shutdown => EnableShutdownPrivilege()
                    && ExitWindowsEx(EWX_SHUTDOWN | EWX_POWEROFF | EWX_FORCEIFHUNG, SHTDN_REASON_FLAG_PLANNED),
                SchedulePowerAction.Sleep => SetSuspendState(false, false, false),
                SchedulePowerAction.Hibernate => SetSuspendState(true, false, false),
                _ => true
            };
            // The error read here comes from the last failed call declared with SetLastError.
            // CloseHandle in EnableShutdownPrivilege is declared without it, so it leaves that
            // value in place.
            if (!done)
                logger.LogError("The post-backup power action {Action} failed (error {Error})", action, Marshal.GetLastWin32Error());
            else
                logger.LogInformation("Post-backup power action {Action} carried out", action);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "The post-backup power action {Action} could not be carried out", action);
        }
    }

    private static bool EnableShutdownPrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token))
            return false;
        try
        {
            var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
            return LookupPrivilegeValueW(null, "SeShutdownPrivilege", out privileges.Luid)
                && AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
