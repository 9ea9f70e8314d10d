/*
 * Derives a ProtectionSetupState from the backup sets plus three flags the caller has already
 * worked out. Each of the four steps is judged on its own, so any mix of done and not-done steps
 * can come out.
 */
using System.Linq;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public static class ProtectionSetupEvaluator
    {
        public static ProtectionSetupState Evaluate(
            BackupSetCollection backupSets,
            bool startupMediaConfigured,
            bool fortressModeConfigured,
            bool restoreVerified)
        {
            var state = new ProtectionSetupState();
            
            // A set counts only if it holds at least one backup. A null BackupFiles makes the
            // comparison false, and a null collection makes both set checks false.
            state.HasFirstBackup = backupSets != null && backupSets.Any(bs => bs.BackupFiles?.CountOfBackups > 0);
            // Either of the two configuration flags is enough to satisfy the startup-media step.
            state.HasStartupMedia = startupMediaConfigured || fortressModeConfigured;
            state.HasAutomaticBackups = backupSets != null && backupSets.Any(bs => HasAutomation(bs));
            state.HasVerifiedRestore = restoreVerified;

            return state;
        }

        private static bool HasAutomation(MelsaRa.DiskImage.Shared.Logic.Backup.BackupSet backupSet)
        {
            // Without a backup plan or a schedule, nothing can run unattended.
            if (!backupSet.HasBackupPlan || backupSet.Schedule == null)
                return false;

            var schedule = backupSet.Schedule;

            if (schedule.IsHotplug || schedule.IsContinuous)
                return true;

            // A planned schedule that recurs counts as automatic, while a one-off plan falls
            // through to the TaskEnabled check.
            if (schedule.IsPlanned && schedule.Recurrence != Schedule.RecurrencePattern.Once)
                return true;

            return schedule.TaskEnabled;
        }
    }
}
