using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap
{
    /// <summary>
    /// Which backup sets a restore wizard lists: full-system restore takes computer backups, drive
    /// restore every image backup, file restore file backups; the general lists take all.
    /// </summary>
    public static class RestoreNavigationContextFilter
    {
        public static bool Matches(BackupSetViewModel backupSetViewModel, RestoreNavigationContext context)
        {
            BackupScope? scope = backupSetViewModel?.BackupType;
            return context switch
            {
                RestoreNavigationContext.Computer => scope == BackupScope.Computer,
                RestoreNavigationContext.Drives => scope is BackupScope.Drives or BackupScope.Computer,
                RestoreNavigationContext.Files => scope == BackupScope.Files,
                _ => backupSetViewModel != null
            };
        }
    }
}
