using System;
using System.Security.Principal;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls
{
    using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

    /// <summary>
    /// Centralized helper class for handling scheduling operations.
    /// </summary>
    class SchedulingHelper
    {
        /// <summary>
        /// Edits an existing schedule for a backup set using the scheduling dialog.
        /// </summary>
        /// <param name="backupSet">The backup set to edit schedule for</param>
        /// <param name="source">Source identifier for logging (e.g., "UIExplorationBackupPage.OnClickModify")</param>
        /// <returns>True if the schedule was edited and written</returns>
        internal static bool EditScheduleForTask(BackupSet backupSet, string source)
        {
            if (backupSet == null)
            {
                return false;
            }

            // The dialog can also return false for portable mode, Fortress mode, a running plan or
            // a missing schedule, and all of those stop the edit here.
            if (!ShowScheduleDialog(backupSet, false))
            {
                return false;
            }

            if (ScheduleWriteTaskHelper.TryWriteTask(backupSet, App.RunInBackground, source))
            {
                // Settings are saved only after the service accepted the schedule, so a failed
                // write leaves the stored configuration as it was.
                SharedConfig.GlobalSettings.Save();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shows the full scheduling dialog for a backup set and updates the schedule.
        /// </summary>
        /// <param name="backupSet">The backup set to schedule</param>
        /// <param name="allowRunImmediately">Whether the dialog offers to run the backup immediately</param>
        /// <returns>True if the user confirmed changes, false if cancelled</returns>
        internal static bool ShowScheduleDialog(BackupSet backupSet, bool allowRunImmediately)
        {
            return ShowSchedulingDialog(backupSet, allowRunImmediately, SchedulingDialog.SchedulingDialogMode.Full);
        }

        /// <summary>
        /// Shows the scheduling dialog in schedule-only mode.
        /// </summary>
        /// <returns><c>true</c> if the user accepted, <c>false</c> on cancel.</returns>
        internal static bool ShowScheduleOnlyDialog(BackupSet backupSet)
        {
            return ShowSchedulingDialog(backupSet, allowRunImmediately: false, SchedulingDialog.SchedulingDialogMode.ScheduleOnly);
        }

        /// <summary>
        /// Shows the scheduling dialog in hotplug-only mode.
        /// </summary>
        /// <param name="backupSet">The plan being created / edited.</param>
        /// <param name="targetIsDisconnectable">Whether the destination is treated as removable.</param>
        /// <returns><c>true</c> if the user accepted, <c>false</c> on cancel.</returns>
        internal static bool ShowHotplugOnlyDialog(BackupSet backupSet, bool targetIsDisconnectable)
        {
            return ShowSchedulingDialog(backupSet, allowRunImmediately: false, SchedulingDialog.SchedulingDialogMode.HotplugOnly, targetIsDisconnectable);
        }

        /// <summary>
        /// Shared implementation behind the scheduling dialog entry points. Handles the
        /// portable / Fortress / running-plan shortcuts and forwards the mode to the dialog
        /// constructor; the dialog itself decides what's visible / editable.
        ///
        /// <para>The <paramref name="targetIsDisconnectableOverride"/> parameter, when set,
        /// replaces <see cref="BackupSet.IsTargetDisconnectable"/>.</para>
        /// </summary>
        private static bool ShowSchedulingDialog(BackupSet backupSet, bool allowRunImmediately,
            SchedulingDialog.SchedulingDialogMode mode, bool? targetIsDisconnectableOverride = null)
        {
            if (SharedConfig.IsPortable)
            {
                // Portable mode is the only refusal the user is told about; the later refusals
                // return false silently.
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Scheduling.NotAvailableDialog_Scheduling_Portable, Resources.ApplicationName,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return false;
            }
            if (SharedConfig.IsFortressMode)
            {
                return false;
            }

            if (backupSet == null)
            {
                return false;
            }

            // Do not change the schedule while the plan is running.
            if (MainWindow.Instance?.BlockIfPlanRunning(backupSet) == true)
            {
                return false;
            }

            // This creates the schedule when it is missing, so the dialog always edits a real
            // object, or the next check stops here.
            backupSet.CreateOrUpdateSchedule();

            if (backupSet.Schedule == null)
            {
                return false;
            }

            // For example, the hotplug-only entry point passes its own value, while the other
            // entry points leave the override null and use the plan's property.
            var targetIsDisconnectable = targetIsDisconnectableOverride ?? backupSet.IsTargetDisconnectable;

            SchedulingDialog scheduleDialog = new SchedulingDialog(backupSet.Schedule, backupSet.LastBackupDate,
                allowRunImmediately, backupSet.RunImmediately, targetIsDisconnectable, mode);

            // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or null)
            // leaves the plan as it was.
            if (scheduleDialog.ShowDialog() == true)
            {
                using (new WaitCursor())
                {
                    // A clone is stored, so the plan never shares a schedule object with the
                    // dialog once the dialog closes.
                    backupSet.Schedule = scheduleDialog.NewSchedule.Clone<Schedule>();
                    backupSet.RunImmediately = scheduleDialog.RunImmediately;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if the current user is a domain user (not a local machine user).
        /// </summary>
        internal static bool IsCurrentUserDomainUser
        {
            get
            {
                String[] userLogin = WindowsIdentity.GetCurrent().Name.Split('\\');
                return userLogin.Length == 2 && userLogin[0].ToUpper() != Environment.MachineName.ToUpper();
            }
        }

        /// <summary>
        /// Checks if the current user is a member of the Backup Operators group
        /// or may otherwise create scheduled tasks.
        /// </summary>
        internal static bool IsCurrentUserMemberOfBackupOperators
        {
            get
            {
                try
                {
                    WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    
                    WindowsPrincipal principal = new WindowsPrincipal(identity);

                    // Checked first through the built-in role; the SID check below looks up the
                    // same group by its well-known identifier.
                    if (principal.IsInRole(WindowsBuiltInRole.BackupOperator))
                    {
                        return true;
                    }
                    
                    // Backup Operators group SID: S-1-5-32-551 (BUILTIN\Backup Operators)
                    SecurityIdentifier backupOperatorsSid = new SecurityIdentifier("S-1-5-32-551"); // BUILTIN\Backup Operators
                    if (principal.IsInRole(backupOperatorsSid))
                    {
                        return true;
                    }

                    // Fallback: Administrators can also create tasks
                    if (CanCreateScheduledTasks())
                    {
                        return true;
                    }

                    return false;
                }
                catch
                {
                    // If the full check throws, the simplest role check is tried once more before
                    // giving up with false.
                    try
                    {
                        WindowsIdentity identity = WindowsIdentity.GetCurrent();
                        WindowsPrincipal principal = new WindowsPrincipal(identity);
                        return principal.IsInRole(WindowsBuiltInRole.BackupOperator);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Checks if the current user can create scheduled tasks.
        /// This checks for Backup Operators group membership or Administrator role.
        /// </summary>
        private static bool CanCreateScheduledTasks()
        {
            try
            {
                // Unlike the property above, this identity is disposed when the check ends.
                using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(currentIdentity);
                    
                    // Check if user is Administrator
                    if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        return true;
                    }

                    // Check group membership by SID
                    string[] groupSids = { "S-1-5-32-551", "S-1-5-32-544" }; // Backup Operators, Administrators

                    // Each SID is checked on its own, so a failure resolving one of them still
                    // lets the other be tried.
                    foreach (string sid in groupSids)
                    {
                        try
                        {
                            SecurityIdentifier securityIdentifier = new SecurityIdentifier(sid);
                            if (principal.IsInRole(securityIdentifier))
                            {
                                return true;
                            }
                        }
                        catch
                        {
                            // Continue to next SID if this one fails
                        }
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
