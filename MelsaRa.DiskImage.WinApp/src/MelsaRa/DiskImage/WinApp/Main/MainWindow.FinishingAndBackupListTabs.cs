/*
 * Closes out a finished backup, restore or clone run and rebuilds the restore and tasks tabs of
 * the main window. FinishProcess logs the result, then on the UI dispatcher hands it to whichever
 * progress surface is active, decides whether to shut the computer down, saves settings, and in
 * background mode closes the window. Retention runs separately through ApplyRetentionPolicy, which
 * brackets the deletion pass with a per-plan running flag. The tab handlers share several fields
 * (_isManageBackupsTabAction, _activeWizardTab and the _activeRestore* fields): they are set when
 * a wizard starts from a tab, and ResetManageBackupsTabContent reads and then clears them to put
 * the page back.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Support;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.Shared.Logic.Hardware;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.DiskImage.WinApp.UI.Restore.Support;
using MelsaRa.DiskImage.WinApp.UI.Tools;
using MelsaRa.DiskImage.WinApp.UI.Tools.ConvertToVirtualDisk;
using MelsaRa.DiskImage.WinApp.UI.Tools.Validate;
using MelsaRa.License.ClientLib;
using MelsaRa.License.RegWizardLib;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.WinRE;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using Res = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.Main
{
    public partial class MainWindow
    {

        
        public void FinishProcess(TaskResult taskResult) {
            // Declared outside the try so the dispatcher lambda can report the total post-run time
            // when it closes the window in background mode.
            Stopwatch finishStopwatch;
            try
            {
                finishStopwatch = Stopwatch.StartNew();
                
                if (taskResult.Success)
                {
                    Logging.Internals.Log?.Info($"Task finished successfully: {taskResult}");
                }
                else if (taskResult.Cancelled)
                {
                    Logging.Internals.Log?.Info($"Task cancelled: {taskResult}");
                }
                else
                {
                    Logging.Internals.Log?.Error($"Task failed: {taskResult}");

                    // Only failed runs reach this branch; successful and cancelled runs never copy
                    // their logs.
                    if (SharedConfig.IsFortressMode)
                    {
                        Logging.Internals.Log?.Info("FortressMode: copying the session's log files next to the backup of the failed run");
                        var copied = FortressModeLoggingManager.CopyLogsAfterFailedRun(taskResult.Filename);
                        Logging.Internals.Log?.Info($"FortressMode: log files of the failed run copied: {copied}");
                    }
                }
                
                 if (StartParameters.RunBackupInBackground) {
                     Logging.Internals.Log?.Info("=== BACKGROUND MODE: Backup process finished ===");
                     Logging.Internals.Log?.Info($"Success: {taskResult.Success}");
                     Logging.Internals.Log?.Info($"Cancelled: {taskResult.Cancelled}");
                     Logging.Internals.Log?.Info($"Error: {taskResult.ErrorInformation ?? "None"}");
                 }

                // All UI work and the shutdown decision run synchronously on the dispatcher, so
                // FinishProcess returns only after the window has been updated or closed.
                this.Dispatcher.Invoke(() => {
                    var finishRunStopwatch = Stopwatch.StartNew();
                    // The cancel flag is read and reset before FinishRun, so a cancel request made
                    // during this run cannot carry over into the next one.
                    var cancelledByUser = _userCancelledRun;
                    _userCancelledRun = false;

                    // FinishRun is evaluated first, as an argument, so the progress surface is
                    // finished before the shutdown decision uses its success value together with
                    // the task result and the cancel flag.
                    App.ShutDownAfterProcess = MelsaRa.DiskImage.Shared.Logic.Status.PostRunShutdown.ShouldShutDown(FinishRun(taskResult), taskResult, cancelledByUser);
                    if (cancelledByUser && taskResult.Success) {
                        Logging.Internals.Log?.Info("The run was cancelled by the user after its result was settled; it completes, but does not shut down the computer");
                    }

                    Logging.Internals.Log?.Info($"FinishRun completed in {finishRunStopwatch.ElapsedMilliseconds}ms");

                    ShowCompletedOperationBand(taskResult);

                    // Cleared after the band is shown so that a later FinishProgressSurface call
                    // cannot route a new result to this run's progress control.
                    _progressControl = null;

                    finishRunStopwatch.Restart();
                    SharedConfig.GlobalSettings.Save(false);
                    Logging.Internals.Log?.Info($"GlobalSettings.Save completed in {finishRunStopwatch.ElapsedMilliseconds}ms");

                    // Shutdown wins over closing: a background run that ends in shutdown takes the
                    // first branch and never reaches CloseMainWindow. A cancelled result never
                    // shuts down.
                    if (!taskResult.Cancelled && App.ShutDownAfterProcess)
                    {
                        Logging.Internals.Log?.Info("Shutdown PC after finishing process");
                        Shutdown();
                    }
                    else if (StartParameters.RunBackupInBackground) {
                        Logging.Internals.Log?.Info($"Background mode: Closing main window after finishing process (total post-backup: {finishStopwatch.ElapsedMilliseconds}ms)");
                        CloseMainWindow(true);
                    }
                });
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Error while finishing the process: {ex}");
                if (StartParameters.RunBackupInBackground) {
                    try
                    {
                        this.Dispatcher.Invoke(() => CloseMainWindow(true));
                    }
                    catch (Exception closeEx)
                    {
                        Logging.Internals.Log?.Error($"Error while closing the main window: {closeEx}");
                    }
                }
            }
        }

        public void ApplyRetentionPolicy(TaskResult taskResult, BackupSet backupSet) {
            // The flag is set before the work and cleared in finally, so it is reset even if the
            // core method throws or returns early.
            SetRetentionRunning(backupSet.ID, true);
            try
            {
                ApplyRetentionPolicyCore(taskResult, backupSet);
            }
            finally
            {
                SetRetentionRunning(backupSet.ID, false);
            }
        }

        private void ApplyRetentionPolicyCore(TaskResult taskResult, BackupSet backupSet) {
            try {
                // No files are deleted after a failed backup, so a failed run never shrinks the
                // set of restorable backups.
                if (!taskResult.Success) {
                    Logging.Internals.Log?.Info("Retention policy cannot applied due to error during backup");
                    return;
                }

                // While the plan is open in the backup wizard the pass is handed off; the lambda
                // re-enters the public ApplyRetentionPolicy, so a deferred pass sets and clears
                // the running flag again when it runs.
                if (PlanEditSessions.DeferWhileEditing(backupSet.ID, "retention", () => ApplyRetentionPolicy(taskResult, backupSet))) {
                    Logging.Internals.Log?.Info($"Retention policy of '{backupSet.Description}' waits until its plan is no longer open in the backup wizard");
                    return;
                }

                if (!backupSet.HasRetentionPolicy) {
                    return;
                }

                var sw = Stopwatch.StartNew();

                // Runs before the plan is built, so the deletion plan is computed from the
                // de-duplicated file list.
                backupSet.RemoveDuplicateBackupFiles();

                RetentionPlan deletePlan = backupSet.BackupSettings.RetentionPolicy.GetDeletionPlan(backupSet, true);
                Logging.Internals.Log?.Info($"Retention policy: {deletePlan.Summary}");

                // The callbacks, in order: delete one file with the policy reason; before
                // deleting, drop any cached restore source for that file and log it; report a
                // successful deletion; log a failed one; log a file skipped because an earlier
                // deletion in its chain failed.
                var retentionResult = RetentionExecutor.Execute(deletePlan, file => file.Delete(BackupFile.DeletionReasonType.Policy, null), file => {
                    DiskImageRestoreFileSource.Invalidate(file);
                    Logging.Internals.Log?.Info("Backup file will be deleted: " + file.Filename);
                }, file => ReportDeletionOfBackupFile(file.Filename), file => Logging.Internals.Log?.Error("Error deleting backup file: " + file.Filename), file => Logging.Internals.Log?.Warning("Backup file kept because an earlier deletion in its chain failed: " + file.Filename));

                backupSet.MirrorRetentionRemovalsToSecondCopy();

                var removed = retentionResult.Deleted;
                var errors = retentionResult.Failed;

                // Settings are saved only when at least one file was actually removed; a pass
                // where everything failed or was skipped leaves the stored settings untouched.
                if (removed > 0) {
                    SharedConfig.GlobalSettings.Save(false);
                }
                
                Logging.Internals.Log?.Info($"Retention policy completed in {sw.ElapsedMilliseconds}ms " + $"({removed} deleted, {errors} failed, {retentionResult.Skipped} kept after a failure in their chain)");
            }
            catch { }
        }

        private bool FinishRun(TaskResult taskResult) {
            var operationSucceeded = FinishProgressSurface(taskResult);

            // Background runs skip the backup-list refresh, since their window is closed right
            // after finishing.
            if (!StartParameters.RunBackupInBackground) {
                BackupsChanged();
            }

            return operationSucceeded;
        }

        /// <summary>
        /// Exactly one surface receives the result, chosen in a fixed priority: a non-terminal
        /// _progress first, then _progressControl, then the restore, backup and clone controls. If
        /// both _progressControl and CreateBackupControl are set, only _progressControl is
        /// finished. When no surface exists, the result is false.
        /// </summary>
        private bool FinishProgressSurface(TaskResult taskResult) {
            if (_progress != null && !_progress.IsTerminal) {
                return _progress.FinishRun(taskResult);
            }

            if (_progressControl != null) {
                return _progressControl.FinishRun(taskResult);
            }

            if (CreateRestoreControl != null) {
                return CreateRestoreControl?.FinishRun(taskResult) ?? false;
            }

            if (CreateBackupControl != null) {
                return CreateBackupControl?.FinishRun(taskResult) ?? false;
            }

            if (CreateCloneControl != null) {
                return CreateCloneControl?.FinishRun(taskResult) ?? false;
            }

            return false;
        }

        private void ReportDeletionOfBackupFile(string backupFileName) {
            Logging.Internals.Log?.Info("Backup file deleted: " + backupFileName);

            // Forwards the notice to the backup control only when a backup wizard is open;
            // otherwise it is just logged.
            CreateBackupControl?.ReportDeletionOfBackupFile(backupFileName);
        }

            public void StartOperation(Operation operation) {
                    CreateBackupControl?.StartOperation(operation);
            }


        public void FinishOperation(OperationTaskResult operationTaskResult) {
                CreateBackupControl?.FinishOperation(operationTaskResult);

        }

        /// <summary>
        /// Puts the tab page back after a wizard started from it. The Tasks tab gets its refreshed
        /// list. The restore side uses, in order: a stored return action from HostRestoreOnPage,
        /// then the sub-tab control recorded by CreateRestoreSubTabCallback, and finally the
        /// restore overview.
        /// </summary>
        private void ResetManageBackupsTabContent() {
            _isManageBackupsTabAction = false;

            if (_activeWizardTab == BackupTabViewMode.Tasks) {
                TasksControl?.Refresh(false, false);
                TasksContentControl.Content = TasksControl;
            } else {
                if (_activeRestoreReturnToPage != null) {
                    _activeRestoreReturnToPage();
                } else if (_activeRestoreContentControl != null && _activeRestoreManageControl != null) {
                    _activeRestoreManageControl.Refresh(false, false);
                    _activeRestoreContentControl.Content = _activeRestoreManageControl;
                } else {
                    _restoreSectionOverview?.RefreshCards();
                    RestoreContentControl.Content = _restoreSectionOverview;
                }
            }

            // All hosting fields are cleared together so the next wizard run starts without a
            // stale target page.
            _activeWizardTab = null;
            _activeRestoreContentControl = null;
            _activeRestoreManageControl = null;
            _activeRestoreReturnToPage = null;
            RefreshToolbarForSelectedTab();
        }

        private void CancelManageBackupsTabAction() {
            // Dropping both wizard controls and resetting the workflow step first means
            // FinishProgressSurface no longer finds them once the page has been restored.
            CreateRestoreControl = null;
            CreateBackupControl = null;
            _shellState.CurrentWorkflow = AppWorkflow.None;
            _shellState.CurrentStep = WorkflowStep.None;
            ResetManageBackupsTabContent();
        }

        private void ResetAllRestoreSelections() {
            _restoreOverviewControl?.ResetRestoreSelection();
            _restoreFullSystemControl?.ResetRestoreSelection();
            _restoreDrivesPartitionsControl?.ResetRestoreSelection();
            _restoreFilesControl?.ResetRestoreSelection();
        }

        private bool IsHostingActiveRestoreWizard(ManageBackupsControl control) {
            // True only while a restore wizard started from this very control instance is on
            // screen; callers use it to avoid refreshing or replacing the wizard's content.
            return _isManageBackupsTabAction && _activeWizardTab == BackupTabViewMode.Restore && ReferenceEquals(_activeRestoreManageControl, control);
        }

        private void SelectManageBackups() {
            TabItem_Restore.IsSelected = true;
        }


        #region Restore
        private void InitRestoreTab() {
            // Created once and reused, so the callbacks are wired only on the first visit to the
            // tab.
            if (_restoreSectionOverview == null) {
                _restoreSectionOverview = new RestoreOverviewView { ViewAllBackupsCallback = () => {
                        TabItem_RestoreBackups.IsSelected = true;
                    }, RestorePointsCallback = OpenRestorePointsFromRestoreOverview, RestoreFilesCallback = RestoreFilesFromNewestBackup, RestoreEntirePCCallback = () => {
                        TabItem_RestoreFullSystem.IsSelected = true;
                    }, PrepareRecoveryCallback = () => {
                        ActionEventCallback(ActionEventEnum.Recovery);
                    }, RestartIntoRecoveryCallback = SharedConfig.IsFortressMode ? null : () => RestartIntoRecovery(), ImportBackupCallback = ImportBackupFromRestoreOverview };
            }

            // Cards are refreshed now and again once drive detection finishes, so they first show
            // what is known and later the full drive data.
            if (DashboardControl?.ViewModel != null) {
                _restoreSectionOverview.DataContext = DashboardControl.ViewModel;
                _restoreSectionOverview.RefreshCards();
                RefreshWhenDrivesReady(() => _restoreSectionOverview?.RefreshCards());
            }

            RestoreContentControl.Content = _restoreSectionOverview;
            RestoreContentControl.Description = PageDescriptions.ForRestore();
        }

        private void RefreshWhenDrivesReady(Action refresh) {
            // When drives are already ready nothing is scheduled, because the caller has just
            // refreshed.
            if (App.IsDrivesReady) {
                return;
            }

            // The refresh runs on the captured UI synchronization context and only if the drive
            // task completed normally; a faulted or cancelled task skips it.
            App.DrivesReady.ContinueWith(_ => refresh(), System.Threading.CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void InitRestoreBackupsTab() {
            if (_restoreOverviewControl != null) {
                // The second argument is false while this control hosts an active restore wizard,
                // so the refresh leaves the wizard's state in place.
                _restoreOverviewControl.Refresh(false, !IsHostingActiveRestoreWizard(_restoreOverviewControl));
            } else {
                _restoreOverviewControl = new ManageBackupsControl { IsTabMode = true, ViewMode = BackupTabViewMode.Restore, NavigationContext = RestoreNavigationContext.Manual, SetTitleCallback = SetTitle, SetToolbarActionsCallback = SetToolbarActions };
                _restoreOverviewControl.ActionClickEventCallback = CreateRestoreSubTabCallback(RestoreBackupsContentControl, _restoreOverviewControl);
                _restoreOverviewControl.Init();
            }

            // Content is not replaced while a wizard started here is on screen, so switching back
            // to the tab does not drop the running wizard.
            if (!IsHostingActiveRestoreWizard(_restoreOverviewControl)) {
                RestoreBackupsContentControl.Content = _restoreOverviewControl;
            }
        }

        private void OpenValidateDialog() {
            // Returns without opening the dialog while another operation is running.
            if (BlockIfOperationRunning()) {
                return;
            }

            // The scope stays entered for the whole modal dialog and is left when ShowDialog
            // returns or throws.
            using (ToolOperationScope.Enter()) {
                ValidateDialog validateDialog = new ValidateDialog(null);
                validateDialog.ShowDialog();
            }
        }

        private void OpenConvertToVirtualDiskDialog() {
            if (BlockIfOperationRunning()) {
                return;
            }

            using (ToolOperationScope.Enter()) {
                ConvertToVirtualDiskDialog dialog = new ConvertToVirtualDiskDialog(null);
                dialog.ShowDialog();
            }
        }

        private void ImportBackupFromRestoreOverview() {
            var importedBackupSets = ImportBackupsWithWizard();
            // An empty result, such as a cancelled import, leaves the current tab unchanged.
            if (importedBackupSets.Count == 0) {
                return;
            }

            TabItem_RestoreBackups.IsSelected = true;
            _restoreOverviewControl?.Refresh(false, true);
            // Only a single imported set is opened directly; with two or more the user picks from
            // the refreshed list.
            if (importedBackupSets.Count == 1) {
                _restoreOverviewControl?.BackupSetSelectedCallback(BackupSetEventEnum.Manage, new BackupSetViewModel(importedBackupSets[0]));
            }
        }

        private void OpenRestorePointsFromRestoreOverview(BackupSetViewModel backupSetViewModel) {
            TabItem_RestoreBackups.IsSelected = true;
            _restoreOverviewControl?.BackupSetSelectedCallback(BackupSetEventEnum.Manage, backupSetViewModel);
        }
        #endregion

        #region Tasks
        private void InitTasksTab() {
            if (TasksControl != null) {
                TasksControl.Refresh(false, false);
            } else {
                TasksControl = new ManageBackupsControl { IsTabMode = true, ViewMode = BackupTabViewMode.Tasks, ActionClickEventCallback = TasksTabClickEventCallback, SetTitleCallback = SetTitle, SetToolbarActionsCallback = SetToolbarActions };
                TasksControl.Init();
                TasksContentControl.Content = TasksControl;
            }
        }
        #endregion

        private void OpenRestore() {
            TabItem_RestoreBackups.IsSelected = true;
            if (TabItem_RestoreBackups.IsSelected) {
                var backupSetColl = SharedConfig.GlobalSettings?.BackupSets;
                if (backupSetColl == null)
                    return;

                BackupSet backupSet = null;
                int count = 0;

                // Counts sets that have at least one backup and stops at the second. With sets
                // holding 0, 3 and 5 backups the count reaches 2, so nothing is opened and the
                // user chooses from the list.
                foreach (var bs in backupSetColl) {
                    if ((bs.BackupFiles?.CountOfBackups ?? 0) > 0L) {
                        count++;
                        backupSet = bs;
                        if (count > 1)
                            break;
                    }
                }

                if (count == 1 && backupSet != null) {
                    _restoreOverviewControl?.BackupSetSelectedCallback(BackupSetEventEnum.Manage, new BackupSetViewModel(backupSet));
                }
            }
        }

        private async void BackupRestoreClickEventCallback(BackupSetEventEnum backupSetEventEnum, object obj) {
            // Every click waits for drive detection first; if it does not become ready, the click
            // is dropped.
            if (!await EnsureReadyAsync(App.DrivesReady))
                return;

            if (backupSetEventEnum is BackupSetEventEnum.Backup or BackupSetEventEnum.FullBackup or BackupSetEventEnum.BackupNow or BackupSetEventEnum.FullBackupNow) {
                if (obj is BackupSet backupSet) {
                    // The two flags follow from the event: FullBackupNow gives backupNow true and
                    // fullBackup true, Backup gives both false.
                    bool backupNow = backupSetEventEnum is BackupSetEventEnum.BackupNow or BackupSetEventEnum.FullBackupNow;
                    bool fullBackup = backupSetEventEnum is BackupSetEventEnum.FullBackup or BackupSetEventEnum.FullBackupNow;
                    RunExistingBackupFromDashboard(backupSet, backupNow, fullBackup);
                    return;
                }
            }

            // Restore requests from the dashboard register MainContentControl as the host page,
            // with a return action that puts the dashboard back and refreshes it.
            if (backupSetEventEnum is BackupSetEventEnum.RestorePC or BackupSetEventEnum.RestoreDrives or BackupSetEventEnum.RestoreFiles) {
                HostRestoreOnPage(MainContentControl, () => {
                    if (DashboardControl == null) {
                        return;
                    }

                    MainContentControl.Content = DashboardControl;
                    DashboardControl.Refresh(false, false);
                });
            }

            // Backup events whose object is not a BackupSet, and every other event, continue into
            // the shared tab handler as if they came from the restore tab.
            HandleBackupTabCallback(backupSetEventEnum, obj, BackupTabViewMode.Restore);
        }

        /// <summary>
        /// The restore wizard replaces the page content with its own control. Remember which control owns the
        /// page and give it back when the run is over, instead of leaving the page on a one-off wizard instance.
        /// </summary>
        private void HostRestoreOnPage(System.Windows.Controls.ContentControl contentControl, Action returnToPage) {
            _activeRestoreContentControl = contentControl;
            // No manage control is recorded here, so the reset uses only the return action.
            _activeRestoreManageControl = null;
            _activeRestoreReturnToPage = returnToPage;
        }


        private void RestoreTabClickEventCallback(BackupSetEventEnum backupSetEventEnum, object obj) {
            HandleBackupTabCallback(backupSetEventEnum, obj, BackupTabViewMode.Restore);
        }

        private Action<BackupSetEventEnum, object> CreateRestoreSubTabCallback(System.Windows.Controls.ContentControl contentControl, ManageBackupsControl manageControl) {
            // Each sub-tab gets its own closure recording which page and list started the wizard;
            // the return action is cleared so the reset refreshes that list and puts it back.
            return (backupSetEventEnum, obj) => {
                _activeRestoreContentControl = contentControl;
                _activeRestoreManageControl = manageControl;
                _activeRestoreReturnToPage = null;
                HandleBackupTabCallback(backupSetEventEnum, obj, BackupTabViewMode.Restore);
            };
        }

        private void TasksTabClickEventCallback(BackupSetEventEnum backupSetEventEnum, object obj) {
            HandleBackupTabCallback(backupSetEventEnum, obj, BackupTabViewMode.Tasks);
        }

        private async void HandleBackupTabCallback(BackupSetEventEnum backupSetEventEnum, object obj, BackupTabViewMode sourceTab) {
            // A Backup request without a concrete plan only switches to the Backup tab.
            if (backupSetEventEnum == BackupSetEventEnum.Backup && obj is not BackupSet) {
                TabItem_Backup.IsSelected = true;
                return;
            }

            // Only events that open a wizard wait for drive detection; cancel, delete and
            // create-plan events are handled at once.
            if (backupSetEventEnum is BackupSetEventEnum.Backup or BackupSetEventEnum.EditSource or BackupSetEventEnum.RestorePC or BackupSetEventEnum.RestoreDrives or BackupSetEventEnum.RestoreFiles) {
                if (!await EnsureReadyAsync(App.DrivesReady)) {
                    return;
                }
            }

            switch (backupSetEventEnum) {
                case BackupSetEventEnum.ManageOneBackupCancelled:
                case BackupSetEventEnum.ManageBackupListCancelled:
                    // A cancelled manage view refreshes the list of the tab it came from; on the
                    // restore side that is the sub-tab list recorded by the click closure, if any.
                    if (sourceTab == BackupTabViewMode.Tasks) {
                        TasksControl?.Refresh(false, true);
                    } else {
                        _activeRestoreManageControl?.Refresh(false, true);
                    }
                    break;

                    case BackupSetEventEnum.Backup:
                        // A plan that is already running is refused. A plan marked to run
                        // immediately goes on only if RefuseManualRunBeforeWizard returns false.
                        // The tab flags are set before the wizard starts so the reset knows which
                        // page to restore.
                        if (obj is BackupSet backupSet && !BlockIfPlanRunning(backupSet) && (!backupSet.RunImmediately || !RefuseManualRunBeforeWizard(backupSet))) {
                            _isManageBackupsTabAction = true;
                            _activeWizardTab = sourceTab;
                            RunExistingBackupAgain(backupSet, false, false);
                        }
                        break;

                case BackupSetEventEnum.EditSource:
                    if (obj is BackupSet editSource && !BlockIfPlanRunning(editSource)) {
                        // Editing the source switches off immediate running before the wizard
                        // opens, so the edited plan is not started right away.
                        editSource.RunImmediately = false;
                        _isManageBackupsTabAction = true;
                        _activeWizardTab = sourceTab;
                        RunExistingBackupAgain(editSource, false, true);
                    }
                    break;

                case BackupSetEventEnum.CreatePlan:
                    if (obj is BackupScope backupScope) {
                        switch (backupScope) {
                            case BackupScope.Drives:
                                TabItem_BackupDrivesPartitions.IsSelected = true;
                                break;
                            case BackupScope.Files:
                                TabItem_BackupFiles.IsSelected = true;
                                break;
                            // Any scope other than drives or files opens the entire-PC backup tab.
                            default:
                                TabItem_BackupEntirePC.IsSelected = true;
                                break;
                        }
                    }
                    break;

                case BackupSetEventEnum.RestorePC:
                case BackupSetEventEnum.RestoreDrives:
                case BackupSetEventEnum.RestoreFiles:
                    // When the named process runs more than once, the user is asked whether to go
                    // on; answering No stops the restore.
                    if (ProcessLookup.IsProcessRunningMoreThanOnce("JalbeVo") && MessageBoxEx.Show(Res.MainWindow_BackupRunningInBackground_Message, Res.MainWindow_BackupRunningInBackground_Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, false) == System.Windows.MessageBoxResult.No) {
                        return;
                    }

                    if (obj is Tuple<BackupSet, BackupFile> requested) {
                        // The resolved file may differ from the requested one; null means no
                        // usable source was found and the restore stops.
                        var restoreFile = await ResolveRestoreSourceAsync(requested.Item1, requested.Item2);
                        if (restoreFile == null) {
                            return;
                        }

                        var backupTuple = new Tuple<BackupSet, BackupFile>(requested.Item1, restoreFile);
                        if (!EnsureNetworkShareWithPrompt(backupTuple.Item2.Filename)) {
                            return;
                        }

                        // The third argument is true only for a file-level restore.
                        if (!await CheckRestorePasswordAsync(backupTuple.Item2, backupTuple.Item1, backupSetEventEnum == BackupSetEventEnum.RestoreFiles)) {
                            return;
                        }

                        _isManageBackupsTabAction = true;
                        _activeWizardTab = sourceTab;
                        // The file selection is kept only when the request carried one and the
                        // resolved file is the same instance that was requested; if another file
                        // was substituted, the restore runs without the earlier selection.
                        bool restoreSelectedFiles = requested is SelectedFilesRestoreRequest && ReferenceEquals(restoreFile, requested.Item2);
                        RunRestore(backupTuple.Item1, backupTuple.Item2, backupSetEventEnum, restoreSelectedFiles);
                    }
                    break;

                case BackupSetEventEnum.HasBeenDeleted:
                    // The dashboard is told first, then the list of the tab that raised the event
                    // is refreshed.
                    DashboardControl?.ManagedBackupWasDeleted();
                    if (sourceTab == BackupTabViewMode.Tasks) {
                        TasksControl?.Refresh(false, true);
                    } else {
                        _activeRestoreManageControl?.Refresh(false, true);
                    }
                    break;
            }
        }
    }
}
