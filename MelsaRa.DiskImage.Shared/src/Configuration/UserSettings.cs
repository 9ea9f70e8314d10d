namespace MelsaRa.DiskImage.Shared.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using DiskImage.Shared.Logic.Info;
    using DiskImage.Shared.Logic.Storage;
    using DiskImage.Shared.Logic.Support;
    using Log = MelsaRa.Shared.Lib.Base.Logging;
    using MelsaRa.Shared.Lib.Base.Settings;
    using MelsaRa.Shared.Lib.UI.Controls;

    /// <summary>
    /// Per-user settings. They share the "Settings" XML root with the global settings but are a
    /// separate file.
    /// </summary>
    [Serializable]
    [XmlRoot("Settings")]
    public class UserSettings : Settings.CommonSettings
    {
        public const string SetupStepStartupMedia = "StartupMedia";
        public const string SetupStepSchedule = "Schedule";
        public const string SetupStepVerify = "Verify";

        public const string RecommendationSystemNotCovered = "Recommendation.SystemNotCovered";
        public const string RecommendationFortressMode = "Recommendation.FortressMode";
        public const string RecommendationStartupMedia = "Recommendation.StartupMedia";
        public const string RecommendationStale = "Recommendation.Stale";

        private string _WindowPosition = string.Empty;

        public string WindowPosition
        {
            // In fortress or BlueCon mode the position reads as empty and any writes are dropped,
            // so the stored value stays as it is.
            get => SharedConfig.IsFortressMode || SharedConfig.IsBlueCon ? string.Empty : _WindowPosition;
            set { if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon) _WindowPosition = value; }
        }
        public string Language { get; set; } = string.Empty;
        public SettingsBase.AppViewModeEnum AppViewMode { get; set; }

        public bool HasCompletedOnboarding { get; set; }

        public bool PostBackupNextStepsShown { get; set; }

        public bool AppCloseKeepsJobRunningNoticeShown { get; set; }

        /// <summary>
        /// Set to true when the user closes the dashboard setup checklist card.
        /// </summary>
        public bool SetupChecklistDismissed { get; set; }

        /// <summary>
        /// Step IDs the user explicitly skipped in the recovery setup flow.
        /// </summary>
        public List<string> SkippedSetupSteps { get; set; } = new List<string>();

        /// <summary>
        /// Set when the user dismisses the import wizard welcome step for good.
        /// </summary>
        public bool ImportWizardWelcomeDismissed { get; set; }

        public bool HasVerifiedBackupRestore { get; set; }

        /// <summary>
        /// Hint-throttle counter for the startup media next-steps hint.
        /// </summary>
        public int NextStepsHintShownStartupMedia { get; set; }

        /// <summary>
        /// Hint-throttle counter for the schedule next-steps hint.
        /// </summary>
        public int NextStepsHintShownSchedule { get; set; }

        /// <summary>
        /// Explicit path to the global config, used by the WinPE self-check where FortressMode is active on the boot medium but the normal path resolution is not possible.
        /// </summary>
        public string GlobalConfigPath { get; set; }

        private string _LastRestorePath;
        public string LastRestorePath
        {
            get
            {
                // The null check is covered by IsNullOrEmpty as well. Both null and empty fall
                // back to the default restore folder.
                if (_LastRestorePath == null || String.IsNullOrEmpty(_LastRestorePath))
                    return Configuration.SharedConfig.GetDefaultRestoreFolder();

                // A generic folder is regenerated on each read, so the value returned can differ
                // from the value that was stored.
                if (Configuration.SharedConfig.IsRestoreFolderGeneric(_LastRestorePath))
                    return RestoreFolderScheme.RefreshGeneratedFolder(_LastRestorePath);

                return _LastRestorePath;
            }
            set
            {
                _LastRestorePath = value;
            }
        }

        private string _RestoreTemplatePath;
        public string RestoreTemplatePath
        {
            get => string.IsNullOrEmpty(_RestoreTemplatePath) ? RestoreFolderScheme.DefaultPathTemplate : _RestoreTemplatePath;
            // Storing the default as null keeps it out of the file, so a later change to the
            // default takes effect. Reading an empty value gives the default back.
            set => _RestoreTemplatePath = value == RestoreFolderScheme.DefaultPathTemplate ? null : value;
        }

        private string _RestoreTemplateFolderName;
        public string RestoreTemplateFolderName
        {
            get => string.IsNullOrEmpty(_RestoreTemplateFolderName) ? RestoreFolderScheme.DefaultFolderNameTemplate : _RestoreTemplateFolderName;
            // Works the same way as RestoreTemplatePath: the default is kept as null and restored
            // when read.
            set => _RestoreTemplateFolderName = value == RestoreFolderScheme.DefaultFolderNameTemplate ? null : value;
        }

        public bool NavigationPaneCollapsed { get; set; }

        public bool BackupWizardShowAllOptions { get; set; }

        public bool ShowPartitionMap { get; set; }

        public bool NotifyOnJobResults { get; set; } = true;

        public bool RateSystemBackup { get; set; } = true;

        public bool DoNotCheckForProfessionalEdition { get; set; }

        public bool TrayAutostartEnabled { get; set; } = true;

        public BackupSettings BackupSettings { get; set; } = new BackupSettings();

        /// <summary>
        /// File and folder backup sources and their selected content. Persisted as a snapshot
        /// when the backup wizard closes; the main loaded settings object keeps the last
        /// snapshot while the wizard edits a separate clone collection.
        /// </summary>
        public FileFolderObjectCollection LastFileBackupSelection { get; set; } = new FileFolderObjectCollection();

        /// <summary>
        /// Both values are percentages. The warning level is expected to sit below the critical
        /// level, by default 85 and 90.
        /// </summary>
        public double FillLevelForWarningInPercent { get; set; } = 85;
        public double FillLevelForCriticalInPercent { get; set; } = 90;

        public string RecentSearchPath { get; set; } = string.Empty;

        /// <summary>
        /// Backup sets shown at the top of the backup sets area, in pinning order.
        /// Stored as the ID strings of the backup sets; order and membership are migrated on load.
        /// </summary>
        public List<string> PinnedBackupSets { get; set; } = new List<string>();

        /// <summary>
        /// Saved report files shown at the top of the report browser list, in pinning order.
        /// Stored as full report paths; order and membership are migrated on load, dropping
        /// reports that are deleted or moved.
        /// </summary>
        public List<string> PinnedReports { get; set; } = new List<string>();

        /// <summary>
        /// Column widths, order and sort state of the grid views, keyed by view name. Persisted
        /// when the user leaves a grid or closes the wizard/main window (see
        /// <see cref="GridColumnLayoutTracker"/>).
        /// </summary>
        public GridColumnLayoutStore ColumnLayout { get; set; } = new GridColumnLayoutStore();

        /// <summary>
        /// Group headers the user collapsed, stored as "&lt;list key&gt;:&lt;group key&gt;". State is
        /// only recorded on a real user toggle; expanding everything or filtering a group
        /// empty writes nothing.
        /// </summary>
        public List<string> CollapsedBackupGroups { get; set; } = new List<string>();

        public UserSettings() : base(SettingsTypeEnum.User) { }

        /// <summary>
        /// Whether the backup set is pinned to the top of the list.
        /// </summary>
        public bool IsBackupSetPinned(Guid id) => PinnedBackupSets.Contains(id.ToString());

        /// <summary>
        /// Pinning rank of a backup set: zero or greater for pinned sets, -1 when not pinned.
        /// Lower values sort first.
        /// </summary>
        public int GetBackupSetPinOrder(Guid id) => PinnedBackupSets.IndexOf(id.ToString());

        /// <summary>
        /// Pins or unpins a backup set. New pins go to the end of the pinned area.
        /// </summary>
        public void SetBackupSetPinned(Guid id, bool pinned)
        {
            var key = id.ToString();
            // Removing first and then adding keeps the entries unique and moves a re-pinned set to
            // the end. The key uses the default "D" format of the Guid.
            PinnedBackupSets.Remove(key);
            if (pinned)
                PinnedBackupSets.Add(key);
        }

        /// <summary>
        /// Whether the saved report is pinned to the top of the report list.
        /// </summary>
        public bool IsReportPinned(string reportPath) => reportPath != null && PinnedReports.Contains(reportPath);

        /// <summary>
        /// Pinning rank of a saved report: zero or greater for pinned reports, -1 when not
        /// pinned. Lower values sort first.
        /// </summary>
        public int GetReportPinOrder(string reportPath) => reportPath == null ? -1 : PinnedReports.IndexOf(reportPath);

        /// <summary>
        /// Pins or unpins a saved report. New pins go to the end of the pinned area.
        /// </summary>
        public void SetReportPinned(string reportPath, bool pinned)
        {
            // A null path is ignored, which matches the null handling in IsReportPinned and
            // GetReportPinOrder.
            if (reportPath == null)
                return;

            // Matching is exact and case-sensitive, so the same path written with different casing
            // pins as a separate entry.
            PinnedReports.Remove(reportPath);
            if (pinned)
                PinnedReports.Add(reportPath);
        }

        /// <summary>
        /// Whether the given group header of the given grid list is collapsed.
        /// </summary>
        public bool IsGroupCollapsed(string listKey, string groupKey)
        {
            return CollapsedBackupGroups.Contains(GroupStateKey(listKey, groupKey));
        }

        /// <summary>
        /// Records a user-initiated collapse change of one group header. Never call this for
        /// changes the application itself causes (expand all, collapse all, filtering).
        /// </summary>
        public void SetGroupCollapsed(string listKey, string groupKey, bool collapsed)
        {
            // Remove followed by Add keeps a single entry per key. Uncollapsing only removes the
            // key.
            var key = GroupStateKey(listKey, groupKey);
            CollapsedBackupGroups.Remove(key);
            if (collapsed)
                CollapsedBackupGroups.Add(key);
        }

        private static string GroupStateKey(string listKey, string groupKey)
        {
            // No escaping is done, so a listKey that contains ":" can produce the same key as a
            // different pair, e.g. ("a:b","c") and ("a","b:c") both give "a:b:c".
            return listKey + ":" + groupKey;
        }

        /// <summary>
        /// Whether a recovery setup step is marked as skipped.
        /// </summary>
        public bool IsSetupStepSkipped(string stepName)
        {
            // Matching is exact and case-sensitive. The SetupStep constants are the intended
            // values.
            return SkippedSetupSteps.Contains(stepName);
        }

        /// <summary>
        /// Marks a recovery setup step as skipped.
        /// </summary>
        public void SetSetupStepSkipped(string stepName)
        {
            // The Contains check prevents duplicates, which keeps the count returned by
            // ResetDismissedMessages accurate.
            if (!SkippedSetupSteps.Contains(stepName))
                SkippedSetupSteps.Add(stepName);
        }

        /// <summary>
        /// Resets every dismissed or skipped recovery guidance message so it shows again.
        /// Returns the number of messages that were restored.
        /// </summary>
        public int ResetDismissedMessages()
        {
            // The count is every skipped step plus one if the checklist was dismissed. For
            // example, two skipped steps and a dismissed checklist give 3.
            var count = SkippedSetupSteps.Count;
            SkippedSetupSteps.Clear();
            if (SetupChecklistDismissed)
            {
                SetupChecklistDismissed = false;
                count++;
            }

            return count;
        }

        public string LanguageCulture => SettingsBase.ConvertLangCodeToCulture(Language);

        public static UserSettings Load(string filename)
        {
            var userSettings = (UserSettings)(object)SettingsBase.Load(typeof(UserSettings), filename);
            if (userSettings != null)
            {
                // The fix-ups run before SaveState, so they become part of the baseline and do not
                // count as unsaved user changes on their own.
                userSettings.BackupSettings.ExcludedFileObjects.NormalizeFolderEntries();
                userSettings.BackupSettings.ForgetDefaultTemplates();
                userSettings.SaveState();
                // The exclusion migration runs after SaveState, so when it changes anything it
                // differs from the baseline and can be picked up by the next save.
                if (userSettings.BackupSettings.MigrateExclusionDefaults())
                    Log.Internals.Log?.Info("Default exclusions: removed the virtual-disk wildcards (*.vhd, *.vhdx, ...) from the defaults for new backups");
            }
            return userSettings;
        }
    }
}
