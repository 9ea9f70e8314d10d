/*
 * Sorts backup sets into manual, scheduled or automatic task kinds based on their schedule, and
 * checks a kind against a task type filter. A filter value other than the three specific ones lets
 * every kind through.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;

namespace MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets
{
    public static class TaskClassification
    {
        /// <summary>
        /// The checks run in order: a null set, a null schedule or a disabled task gives Manual
        /// before hotplug is looked at. So a disabled hotplug schedule counts as Manual, an enabled
        /// non-hotplug one as Scheduled, and an enabled hotplug one as Automatic.
        /// </summary>
        public static TaskScheduleKind Classify(BackupSet? backupSet)
        {
            Schedule? schedule = backupSet?.Schedule;
            if (schedule == null || !schedule.TaskEnabled)
                return TaskScheduleKind.Manual;
            if (!schedule.IsHotplug)
                return TaskScheduleKind.Scheduled;
            return TaskScheduleKind.Automatic;
        }

        public static bool Matches(TaskTypeFilter filter, TaskScheduleKind kind)
        {
            switch (filter)
            {
                case TaskTypeFilter.Scheduled: return kind == TaskScheduleKind.Scheduled;
                case TaskTypeFilter.Manual:    return kind == TaskScheduleKind.Manual;
                case TaskTypeFilter.Automatic: return kind == TaskScheduleKind.Automatic;
                default:                       return true;
            }
        }
    }
}
