using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards
{
    public enum BackupSetAvailability { Available, Unreachable, Unconfigured, Deleted }

    /// <summary>
    /// What a backup set card shows: name, target, state badges and the commands of the host
    /// screen. Values are read from the wrapped BackupSetViewModel when the card is built.
    /// </summary>
    public class BackupSetCardViewModel : ObservableObject
    {
        private BackupSetCardViewModel(BackupSetViewModel backupSetViewModel, BackupSetCardCommands commands)
        {
            BackupSetViewModel = backupSetViewModel;
            Commands = commands;
        }

        public static BackupSetCardViewModel FromBackupSet(BackupSetViewModel backupSetViewModel, BackupSetCardCommands commands)
            => new BackupSetCardViewModel(backupSetViewModel, commands);

        public BackupSetViewModel BackupSetViewModel { get; }

        public BackupSetCardCommands Commands { get; }

        private BackupSet BackupSet => BackupSetViewModel.BackupSet;

        public string TargetName => BackupSetViewModel.DisplayName;

        public string TargetDescription => BackupSet.TargetFolder ?? BackupSetViewModel.TargetDrive;

        public string DescriptionText => BackupSetViewModel.DisplaySource;

        public string StatusLine => string.Format("{0}: {1} · {2}: {3}",
            Properties.Resources.BackupSetCard_Block_LastRun, BackupSetViewModel.DisplayLastRun,
            Properties.Resources.BackupSetCard_Block_NextRun, BackupSetViewModel.DisplayNextRun);

        /// <summary>Tile of the backup's scope, as used by the dashboard.</summary>
        public string Icon => "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/" + BackupSetViewModel.BackupType switch
        {
            BackupScope.Computer => "pc-56.png",
            BackupScope.Files => "files-56.png",
            _ => "drive-56.png"
        };

        /// <summary>Null while the set has no backups yet.</summary>
        public BackupSetCardStatus? Status
        {
            get
            {
                if (RunningPlanState.IsRunning(BackupSet.ID))
                    return BackupSetCardStatus.Running;
                return BackupSetViewModel.WorstFileStatus switch
                {
                    StatusEnum.Error => BackupSetCardStatus.Error,
                    StatusEnum.Warning => BackupSetCardStatus.Warning,
                    StatusEnum.None => null,
                    _ => BackupSetCardStatus.Success
                };
            }
        }

        public string StatusText => Status switch
        {
            BackupSetCardStatus.Running => Properties.Resources.RestoreBackupSet_HealthBadge_Running,
            BackupSetCardStatus.Error => Properties.Resources.RestoreBackupSet_Status_Failed,
            BackupSetCardStatus.Warning => Properties.Resources.RestoreBackupSet_Status_Warnings,
            BackupSetCardStatus.Success => Properties.Resources.RestoreBackupSet_Status_Successful,
            _ => Properties.Resources.RestoreBackupSet_Status_NoBackups
        };

        public BackupSetAvailability Availability
        {
            get
            {
                if (BackupSet.TaskDeleted)
                    return BackupSetAvailability.Deleted;
                if (BackupSetViewModel.IsStorageDisconnected)
                    return BackupSetAvailability.Unreachable;
                return BackupSet.HasBackupPlan ? BackupSetAvailability.Available : BackupSetAvailability.Unconfigured;
            }
        }

        public string AvailabilityText => Availability switch
        {
            BackupSetAvailability.Deleted => Properties.Resources.ManageOneBackup_NoPlan_TaskDeleted,
            BackupSetAvailability.Unreachable => Properties.Resources.BackupSetCard_Status_NotReachable,
            BackupSetAvailability.Unconfigured => Properties.Resources.BackupDestination_NotConfigured,
            _ => Properties.Resources.RestoreOverview_Source_Available
        };

        /// <summary>A card can be restored from when it has restore points on a reachable destination.</summary>
        public bool IsAvailable => BackupSetViewModel.Count > 0 && !BackupSetViewModel.IsStorageDisconnected;

        /// <summary>Enabled, Missed (schedule needs attention), Cancelled (last run failed) or None.</summary>
        public string ScheduleState
        {
            get
            {
                if (BackupSet.Schedule?.TaskEnabled != true)
                    return "None";
                if (BackupSetViewModel.LastScheduledRunFailed)
                    return "Cancelled";
                return BackupSetViewModel.HasScheduleWarning ? "Missed" : "Enabled";
            }
        }

        public string ScheduleDescription => BackupSetViewModel.DisplayRecurrencePattern;
    }
}
