using System;
using System.Linq;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls
{
    using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

    /// <summary>
    /// Writes a backup set's schedule via <see cref="Schedule.WriteTask"/>, logs failures and
    /// tells the user about them. Callers get a single <c>bool</c> back.
    /// </summary>
    internal static class ScheduleWriteTaskHelper
    {
        /// <summary>
        /// Writes <paramref name="backupSet"/>'s schedule to the service. On failure, logs the
        /// specific reason reported by <see cref="Schedule.ServiceRouter"/> and, when
        /// <paramref name="runInBackground"/> is <c>false</c>, shows a single message box with
        /// a failure-specific explanation. Returns <c>true</c> on success.
        /// </summary>
        /// <param name="backupSet">The plan whose schedule to write. Null returns <c>true</c>
        /// (nothing to do).</param>
        /// <param name="runInBackground"><c>true</c> suppresses the message box on failure.
        /// <c>false</c> surfaces the result to the user.</param>
        /// <param name="callerContext">Short caller tag for log traceability (e.g.
        /// <c>"LoadBackupSets"</c>).</param>
        /// <returns><c>true</c> on success, <c>false</c> on any sync failure.</returns>
        internal static bool TryWriteTask(BackupSet backupSet, bool runInBackground, string callerContext)
        {
            // A plan without a schedule has nothing to send, so it counts as success and callers
            // go on as if the write worked.
            Schedule schedule = backupSet?.Schedule;
            if (backupSet == null || schedule == null)
            {
                return true;
            }

            // Started before the write and not awaited, so the drive capture may still be running
            // when this method returns a result.
            CaptureHotplugDriveInBackground(backupSet);

            try
            {
                if (schedule.WriteTask(backupSet))
                {
                    return true;
                }

                // WriteTask returned false without throwing - inspect the router for the
                // specific reason so we surface the right message (vs the catch below).
                ScheduleSyncFailure failure = Schedule.ServiceRouter?.LastSyncFailure
                    ?? ScheduleSyncFailure.None;
                // The router can be null, in which case the failure reads as None and the user
                // sees the generic message with no detail block.
                string error = Schedule.ServiceRouter?.LastSyncError;

                Internals.Log?.Warning(
                    $"{callerContext}: schedule for backup set {backupSet.ID} was not saved to the service ({failure})"
                    + (error != null ? $": {error}" : string.Empty));

                // Background callers rely on the log entry alone, so no dialog ever blocks an
                // unattended run.
                if (!runInBackground)
                {
                    MessageBoxEx.Show(
                        BuildFailureMessage(failure, error),
                        Resources.Error,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }

                // A false return from WriteTask and an exception both give false; only the log
                // level and the message text tell them apart.
                return false;
            }
            catch (Exception exception)
            {
                // Logged as an error and not a warning, because the write threw instead of
                // reporting a known failure reason.
                Internals.Log?.Error($"{callerContext}: Failed to write schedule for backup set {backupSet.ID}: {exception.Message}");

                if (!runInBackground)
                {
                    MessageBoxEx.Show(
                        string.Format(Resources.Error_TaskSchedulerFailed, exception.Message),
                        Resources.Error,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }

                return false;
            }
        }

        /// <summary>
        /// Stores the hotplug destination drive identifier of the backup set. Runs off the UI
        /// thread so scheduling does not block on disk I/O.
        /// </summary>
        private static void CaptureHotplugDriveInBackground(BackupSet backupSet)
        {
            // Only hotplug plans that already have a plan need the destination drive recorded; all
            // others skip the background task.
            if (!backupSet.IsHotplug || !backupSet.HasBackupPlan)
            {
                return;
            }

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Settings are written only when the capture reports a change, which avoids a
                    // save when nothing changed.
                    if (backupSet.CaptureHotplugDriveIdentifier())
                    {
                        // Save the settings only when this backup set is part of the stored configuration.
                        if (MelsaRa.DiskImage.Shared.Configuration.SharedConfig.GlobalSettings.BackupSets
                                ?.ToList().Contains(backupSet) == true)
                        {
                            // Saving a plan that is not in the stored list would not persist it,
                            // so the membership check above comes first.
                            MelsaRa.DiskImage.Shared.Configuration.SharedConfig.GlobalSettings.Save();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failure here is only logged, because the schedule write has already gone
                    // ahead on the calling thread.
                    Internals.Log?.Warning(
                        $"ScheduleWriteTaskHelper: could not store the destination drive of backup set {backupSet.ID}: {exception.Message}");
                }
            });
        }

        /// <summary>
        /// Composes the user-facing message for a sync failure. Known failure classes get a
        /// specific explanation; anything else falls back to the generic message. A detail
        /// block is appended when the service supplied one.
        /// </summary>
        internal static string BuildFailureMessage(ScheduleSyncFailure failure, string error)
        {
            string baseMessage = failure switch
            {
                ScheduleSyncFailure.SourcesNotFound => Resources.Error_ScheduleSourcesNotFound,

                ScheduleSyncFailure.ServiceRejectedTask => Resources.Error_ScheduleServiceRefused,

                ScheduleSyncFailure.PipeOpenFailed => Resources.Error_ScheduleNotSent,
                _ => Resources.Error_ScheduleServiceSyncFailed
            };

            // Whitespace-only detail is treated as absent, so the message never ends with an empty
            // details block.
            return !string.IsNullOrWhiteSpace(error)
                ? baseMessage + System.Environment.NewLine + System.Environment.NewLine
                    + string.Format(Resources.Error_ScheduleSyncDetails, error)
                : baseMessage;
        }
    }
}
