using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Configuration.Settings
{
    /// <summary>
    /// Which versions of a backup plan are kept: all, a fixed number, or a history of days, weeks,
    /// months and years. Older settings only carried <see cref="Enabled"/> and <see cref="MaxBackupsToRetain"/>.
    /// </summary>
    [Serializable]
    public class RetentionPolicy
    {
        public bool Enabled { get; set; }

        public int MaxBackupsToRetain { get; set; } = 10;

        public RetentionMode Mode { get; set; } = RetentionMode.KeepAllBackups;

        public HistoryPreset HistoryPreset { get; set; } = HistoryPreset.Month;

        public int KeepDaily { get; set; } = HistoryRetentionRules.ForPreset(HistoryPreset.Month).KeepDaily;
        public int KeepWeekly { get; set; } = HistoryRetentionRules.ForPreset(HistoryPreset.Month).KeepWeekly;
        public int KeepMonthly { get; set; } = HistoryRetentionRules.ForPreset(HistoryPreset.Month).KeepMonthly;
        public int KeepYearly { get; set; } = HistoryRetentionRules.ForPreset(HistoryPreset.Month).KeepYearly;
        public int KeepNewestAtLeast { get; set; } = HistoryRetentionRules.ForPreset(HistoryPreset.Month).KeepNewestAtLeast;

        /// <summary>
        /// The mode in effect: an enabled limit written by an older version without a mode counts as
        /// <see cref="RetentionMode.FixedNumber"/>.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public RetentionMode EffectiveMode
            => Mode == RetentionMode.KeepAllBackups && Enabled && MaxBackupsToRetain > 0 ? RetentionMode.FixedNumber : Mode;

        /// <summary>The history rules: those of the preset, or the stored counts for a custom history.</summary>
        public HistoryRetentionRules GetHistoryRules()
        {
            return HistoryPreset == HistoryPreset.Custom
                ? new HistoryRetentionRules(KeepDaily, KeepWeekly, KeepMonthly, KeepYearly, KeepNewestAtLeast).Normalized()
                : HistoryRetentionRules.ForPreset(HistoryPreset);
        }

        /// <summary>The versions of <paramref name="backupSet"/> this policy deletes now.</summary>
        public RetentionPlan GetDeletionPlan(BackupSet backupSet, bool useLiveCheck = true)
        {
            return RetentionPlanner.Plan(backupSet, useLiveCheck);
        }

        public RetentionPolicy Clone()
        {
            return (RetentionPolicy)MemberwiseClone();
        }
    }
}
