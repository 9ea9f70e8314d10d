using MelsaRa.DiskImage.Shared.Configuration;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Sanity gates for a manual backup run, decided before the run starts.
/// </summary>
public static class ManualBackupRunGuard
{
    /// <summary>
    /// Why a manual run is refused, or <see cref="ManualBackupRunRefusal.None"/>
    /// when the plan may start. A plan that still needs its password re-entered
    /// is refused.
    /// </summary>
    public static ManualBackupRunRefusal Check(BackupSet? backupSet)
    {
        // A null set is not refused here; it passes as None.
        if (backupSet?.NeedsPasswordReentry == true)
        {
            return ManualBackupRunRefusal.PasswordMissing;
        }
        return ManualBackupRunRefusal.None;
    }
}
