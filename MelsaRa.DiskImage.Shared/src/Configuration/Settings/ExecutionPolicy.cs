using MelsaRa.DiskImage.Contracts.Retention;

namespace MelsaRa.DiskImage.Shared.Configuration.Settings
{
    /// <summary>
    /// When a chained backup plan writes a full backup: derived from the history it keeps, on a
    /// fixed cadence, or after a number of change backups.
    /// </summary>
    [Serializable]
    public class ExecutionPolicy
    {
        /// <summary>The cadence follows the retention: see <see cref="GetEffectiveCadence"/>.</summary>
        public bool FullCadenceAutomatic { get; set; } = true;

        public FullBackupCadence FullCadence { get; set; } = FullBackupCadence.EveryMonth;

        public bool FullEveryNIncrementalEnabled { get; set; }

        public int FullEveryNIncrementalCount { get; set; } = 5;

        /// <summary>Whether the cadence is the one the history rules of <paramref name="retention"/> call for.</summary>
        public bool IsDerivedFrom(RetentionPolicy retention)
        {
            return FullCadenceAutomatic && retention?.EffectiveMode == RetentionMode.History;
        }

        /// <summary>
        /// The cadence in effect: derived from the history rules while automatic, otherwise every N change
        /// backups when that is on, else the stored cadence. Automatic outside history mode is monthly.
        /// </summary>
        public FullBackupCadence GetEffectiveCadence(RetentionPolicy retention)
        {
            if (FullCadenceAutomatic)
            {
                return IsDerivedFrom(retention) ? retention.GetHistoryRules().DerivedFullBackupCadence : FullBackupCadence.EveryMonth;
            }

            return FullEveryNIncrementalEnabled ? FullBackupCadence.EveryNIncrementals : FullCadence;
        }

        public ExecutionPolicy Clone()
        {
            return (ExecutionPolicy)MemberwiseClone();
        }
    }
}
