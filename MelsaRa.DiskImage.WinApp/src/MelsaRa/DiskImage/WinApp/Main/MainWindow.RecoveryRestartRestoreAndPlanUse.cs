#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.EAL.Lib;
using Properties = MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.FileObjects;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.Recovery;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.WinApp.UI.Progress;
using MelsaRa.DiskImage.WinApp.UI.Reports;
using MelsaRa.DiskImage.WinApp.UI.Restore;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.Shared.FortressMode.Logic;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;

#endregion

namespace MelsaRa.DiskImage.WinApp.Main
{
    public partial class MainWindow
    {
        /// <summary>
        ///     Restarts into the Windows recovery environment. <paramref name="imagePath" /> (when given) restores
        ///     that image there; without it the machine just re-enters the environment.
        /// </summary>
        private bool RestartIntoRecovery(string? imagePath)
        {
            if (!CanRestartIntoRecovery())
            {
                MessageBoxEx.Show(Properties.Resources.RestartAndRestore_NotReady, "O&O DiskImage", MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Leads the user to the recovery action instead of going on, since the environment
                // is not ready.
                ActionEventCallback(ActionEventEnum.Recovery);
                return false;
            }

            // The first busy check runs before any confirmation text is built, so a refused
            // restart shows no warning about wiping the disk.
            if (!MayRestartIntoRecoveryNow(out var serviceStateUnknown))
                return false;

            var totalBlastWarning = imagePath == null
                ? Properties.Resources.RestartIntoRecovery_Confirm
                : string.Format(Properties.Resources.RestartAndRestore_Confirm, Path.GetFileName(imagePath));
            // When the service's job list could not be read, the warning is put in front of the
            // confirmation text so the user decides knowing that state.
            if (serviceStateUnknown)
                totalBlastWarning = Properties.Resources.RestartIntoRecovery_ServiceStateUnknown + Environment.NewLine + Environment.NewLine + totalBlastWarning;

            var environmentId = SharedConfig.GlobalSettings.ExclusiveModeIdentifier ?? string.Empty;
            var fortressParams = new FortressModeParameters
            {
                ExclusiveModeIdentifier = environmentId,
                ExclusiveModeVersion = SharedConfig.GlobalSettings.ExclusiveModeVersion,
                ProductName = "O&O DiskImage",
                FortressMode = Properties.Resources.FortressMode,
                ProductVersion = Assembly.GetEntryAssembly()?.GetName().ToString() ?? string.Empty,
                ProductShort = "VELMEBEX",
                BitLockerDataDrivesToSuspend = Array.Empty<char>()
            };

            // Install the marker write + rollback callbacks for the restore path.
            var fortressMessages = new FortressModeLifecycle.Messages
            {
                ArmFailed = Properties.Resources.RestartAndRestore_ArmFailed,
                PreparationFailed = Properties.Resources.RestartAndRestore_MarkerFailed,
                RestartFailed = Properties.Resources.RestartAndRestore_RestartFailed
            };

            // Raw, not wrapped in a background Task: the marker must be on disk before FortressMode returns the
            // decision to restart.
            Func<bool> totalBlastPreparation = imagePath == null
                ? null!
                : () => PendingRestore.TryWrite(imagePath, environmentId);

            // The rollback is passed only with an image path, paired with the marker write. A
            // plain re-entry has nothing to clean up.
            bool restarting = FortressModeLifecycle.ActivateFortressMode(fortressParams, totalBlastWarning, totalBlastPreparation,
                imagePath == null ? null! : PendingRestore.Clear, fortressMessages,

                // Confirmed once more before the restart; the busy check runs again right before it.
                information => DestructiveConfirmation.Confirm(information, "O&O DiskImage", MessageBoxImage.Question) &&
                               MayRestartIntoRecoveryNow(out _));

            // A restart called off at session end drops the pending restore again.
            if (restarting && imagePath != null)
                Shared.Base.RestartWatchdog.Arm(PendingRestore.Clear);
            return restarting;
        }

        /// <summary>
        ///     Refuses the restart while an operation runs in the app or a backup, restore or clone runs in the service.
        ///     <paramref name="serviceStateUnknown"/> tells that the service's job list could not be asked – the
        ///     restart is then still allowed.
        /// </summary>
        private bool MayRestartIntoRecoveryNow(out bool serviceStateUnknown)
        {
            serviceStateUnknown = false;

            // Local operations are refused first, with their own message shown by
            // BlockIfOperationRunning, before the service is asked.
            if (BlockIfOperationRunning())
            {
                Internals.Log?.Info("Restart into recovery refused: an operation is running in the app.");
                return false;
            }

            // Only a block reason other than None or ServiceJobsUnknown refuses the restart. An
            // unknown service state still allows it, and the caller is told through the out flag.
            switch (RecoveryRestartGuard.Evaluate(IsOperationRunning, TryGetActiveServiceJobs()))
            {
                case RecoveryRestartBlock.None:
                    return true;
                case RecoveryRestartBlock.ServiceJobsUnknown:
                    serviceStateUnknown = true;
                    return true;
                default:
                    Internals.Log?.Info("Restart into recovery refused: a backup, restore or clone is running.");
                    MessageBoxEx.Show(Properties.Resources.RestartIntoRecovery_OperationRunning, "O&O DiskImage",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
            }
        }

        /// <summary>
        ///     Puts the busy check onto the restart buttons of the shared dialogs: while a local operation or a job
        ///     of the service runs, the button gets no effect.
        /// </summary>
        private void ArmFortressModeRestartGuard()
        {
            if (!_fortressModeRestartGuardRegistered)
            {
                // Class handlers fire for every Button in the process, once per registration, so
                // the flag stops a second registration from running the guard twice.
                EventManager.RegisterClassHandler(
                    typeof(Button), ButtonBase.ClickEvent, new RoutedEventHandler(OnFortressModeDialogButtonClick));
                _fortressModeRestartGuardRegistered = true;
            }

            // Only the host is swapped on later calls. Clearing it turns the guard off without
            // taking the class handler away.
            _fortressModeRestartGuardHost = this;
        }

        private static void DisarmFortressModeRestartGuard() => _fortressModeRestartGuardHost = null;

        /// <summary>
        ///     Guards the OK button of the fortress mode dialog and the "restart now" button of the exclusive mode
        ///     dialog: the click is swallowed while the restart is not allowed.
        /// </summary>
        private static void OnFortressModeDialogButtonClick(object sender, RoutedEventArgs e)
        {
            var host = _fortressModeRestartGuardHost;
            // With no armed host every click passes through unchanged.
            if (host == null || sender is not Button button)
                return;

            switch (Window.GetWindow(button))
            {
                case MelsaRa.Shared.FortressMode.Dialogs.FortressModeDialog:
                    // Matched by element name, so only the dialog's OK button is guarded.
                    if (button.Name == "OKButton" && !host.MayStartFortressModeRestart())
                        e.Handled = true;
                    break;

                case MelsaRa.Shared.FortressMode.Dialogs.ExclusiveMode exclusiveMode:
                    bool serviceStateUnknown;
                    // Matched by the localized button text, so this guard depends on the dialog
                    // using that same resource string.
                    if (Equals(button.Content, MelsaRa.Shared.FortressMode.Properties.Resources.RestartSystemNow) &&
                        !host.MayRestartIntoRecoveryNow(out serviceStateUnknown))
                    {
                        e.Handled = true;
                        // A refused restart also closes the dialog, so the user is not left at a
                        // button that no longer works.
                        exclusiveMode.Close();
                    }

                    break;
            }
        }

        /// <summary>
        ///     The busy check before the restart; when the service's state could not be asked, the user confirms
        ///     once more.
        /// </summary>
        private bool MayStartFortressModeRestart()
        {
            if (!MayRestartIntoRecoveryNow(out var serviceStateUnknown))
                return false;

            // Asks again only when the service state is unknown. A known idle state restarts with
            // no extra prompt.
            return !serviceStateUnknown || DestructiveConfirmation.Confirm(Properties.Resources.RestartIntoRecovery_ServiceStateUnknown + Environment.NewLine + Environment.NewLine + Properties.Resources.RestartIntoRecovery_Confirm,
                "O&O DiskImage", MessageBoxImage.Question);
        }

        /// <summary>
        ///     The jobs the Windows service currently runs – null when the list could not be asked (no answer
        ///     from the service in time or an error).
        /// </summary>
        private static IReadOnlyList<EngineJob>? TryGetActiveServiceJobs()
        {
            // Direct mode has no service, so an empty list counts as known with nothing running.
            if (App.Engine.IsDirectMode)
                return Array.Empty<EngineJob>();

            var cancellation = new CancellationTokenSource();
            try
            {
                // Task.Run keeps the async call off the UI thread's synchronization context, so
                // the blocking Wait below cannot deadlock on it.
                var probe = Task.Run(() => App.Engine.GetActiveJobsAsync(cancellation.Token));
                if (probe.Wait(RecoveryRestartServiceQueryTimeout))
                    return probe.Result;

                // On timeout the query is cancelled and null reports the state as unknown. A late
                // answer is ignored.
                cancellation.Cancel();
                Internals.Log?.Warning($"Restart into recovery: the service did not list its jobs within {RecoveryRestartServiceQueryTimeout.TotalSeconds} s.");
                return null;
            }
            catch (Exception e)
            {
                // Any failure, including one wrapped in the AggregateException thrown by Wait,
                // gives null, so the restart is not blocked by an error.
                Internals.Log?.Warning("Restart into recovery: the service's jobs could not be listed: " + e.GetBaseException().Message);
                return null;
            }
        }

        private void SelectReports()
        {
            TabItem_Reports.IsSelected = true;
        }

        private void InitReportsTab()
        {
            // The control is built only once. Later visits refresh it, keeping its state and
            // content hookup.
            if (_reportsControl != null)
            {
                _reportsControl.Refresh();
            }
            else
            {
                _reportsControl = new ReportsControl
                {
                    SetTitleCallback = SetTitle,
                    SetToolbarActionsCallback = SetToolbarActions
                };

                _reportsControl.Init();
                ReportsContentControl.Content = _reportsControl;
            }

            SetToolbarActions(_reportsControl.GetToolbarActions());

            _reportsControl.Explanation = PageDescriptions.ForReports();
        }

        /// <summary>
        ///     Update file name, the file object (some statistics)
        /// </summary>
        /// <param name="filename">File name</param>
        /// <param name="fileSize">Size of the current file</param>
        /// <param name="filesRestored">Number of files restored so far</param>
        /// <param name="start">New file starts restore</param>
        public void UpdateStatusControlRestore(string filename, ulong fileSize, ulong filesRestored, bool start)
        {
            // The field is copied before the posted delegate runs, so the update goes to the
            // control current at the time of the call.
            var progressControl = _progressControl;
            Dispatcher.BeginInvoke(() => progressControl?.UpdateRestoreStatus(filename, fileSize, filesRestored, start));
        }

        #region Restore

        /// <summary>
        ///     Selects the restore tab with the most recent backup already chosen.
        /// </summary>
        private async void RestoreFilesFromNewestBackup()
        {
            if (!await EnsureReadyAsync(App.DrivesReady))
                return;

            TabItem_RestoreFiles.IsSelected = true;
            // Selecting can be refused, for example by a tab change handler. Nothing more is done
            // then.
            if (!TabItem_RestoreFiles.IsSelected)
                return;

            var newest = NewestBackupPicker.Pick(SharedConfig.GlobalSettings?.BackupSets);
            // No backup to pick leaves the restore tab open with nothing chosen.
            if (newest == null)
                return;

            _restoreFilesControl?.ActionClickEventCallback?.Invoke(BackupSetEventEnum.RestoreFiles,
                new Tuple<BackupSet, BackupFile>(newest.Value.Item1, newest.Value.Item2));
        }

        /// <summary>
        ///     Run restore for the selected backup set and details
        /// </summary>
        /// <param name="backupSet">The selected backup set instance</param>
        /// <param name="backupFile">The backup file to restore from</param>
        private void RunRestore(BackupSet backupSet, BackupFile backupFile, BackupSetEventEnum backupSetEventEnum,
            bool selectionHandedOver)
        {
            CreateRestoreControl = new CreateRestoreControl(backupSet, backupFile)
            {
                RestoreImageCallback = RestoreImageCallback,
                RestoreBackupCallback = RestoreFileBackupCallback,
                BlockIfOperationRunningCallback = BlockIfOperationRunning,
                MovePreviousCallback = CreateRestoreAborted,
                FinishedCallback = CreateRestoreFinished,
                SetTitleCallback = SetTitle
            };

            var restoreInitialized = CreateRestoreControl.Init(backupSetEventEnum, selectionHandedOver);
            if (restoreInitialized)
            {
                _shellState.CurrentWorkflow = AppWorkflow.RestoreBackup;
                _shellState.CurrentStep     = WorkflowStep.Initial;

                if (_isManageBackupsTabAction)
                {
                    HostWizardInActiveTab(CreateRestoreControl);
                }
                else
                {
                    SetMainContent(CreateRestoreControl);
                }
            }
        }

        /// <summary>
        ///     This callback either cancels or cleans up after the restore.
        /// </summary>
        /// <param name="cancelled"></param>
        private void CreateRestoreFinished(bool cancelled)
        {
            if (cancelled)
            {
                Cancel();
                return;
            }

            CleanupAfterRestore();
        }

        /// <summary>
        ///     Callback to be executed when the restore wizard aborts.
        /// </summary>
        private void CreateRestoreAborted()
        {
            CleanupAfterRestore();
        }

        /// <summary>
        ///     Clean up after restore, revert to home page.
        /// </summary>
        private void CleanupAfterRestore()
        {
            CreateRestoreControl = null;

            _shellState.CurrentWorkflow = AppWorkflow.None;
            _shellState.CurrentStep     = WorkflowStep.None;

            if (_isManageBackupsTabAction)
            {
                ResetManageBackupsTabContent();
                return;
            }

            ResetMainContent(false);
        }

        /// <summary>
        ///     Restores (selected) files from selected backup set (within selected backup drive) to selected target path.
        /// </summary>
        /// <param name="backupSet">Backup set selected</param>
        /// <param name="backupFileToRestore">The backup file to restore from</param>
        /// <param name="diskBackupDrives">
        ///     File object of selected backup drive (within selected
        ///     backup file) to restore the files from
        /// </param>
        /// <param name="selectedPath">Selected path to restore backup files into</param>
        private void RestoreFileBackupCallback(BackupSet backupSet, BackupFile backupFileToRestore, BackupFileObject? diskBackupDrives,
            string selectedPath, bool restoreAllFiles)
        {
            if (BlockIfOperationRunning())
            {
                return;
            }

            // If any of these is null, nothing happens and no progress view opens.
            if (null != backupFileToRestore && null != diskBackupDrives && null != selectedPath)
            {
                // The path is remembered only once the restore really starts.
                SharedConfig.UserSettings.LastRestorePath = selectedPath;
                OpenDirectRestoreProgressWindow(backupSet, backupFileToRestore);
                // Request for restore of given backup with given details
                var diskImageControlParameters = new DiskImageControlParameters
                {
                    DiskImageEAL = App.DiskImageEAL,
                    UpdateStats = UpdateStats,
                    PrepareRestoreProcess = PrepareDirectFileRestoreProcess,
                    UpdateStatusControlRestore = UpdateStatusControlRestore,
                    FinishProcess = FinishProcess
                };

                SharedGlobals.DiskImageControl.RestoreBackup(diskImageControlParameters, backupSet, backupFileToRestore,
                    diskBackupDrives, selectedPath, restoreAllFiles);
            }
        }

        /// <summary>
        ///     Restores drive from selected backup set, backup drive to selected target drive.
        /// </summary>
        /// <param name="backupSet">Backup set selected</param>
        /// <param name="backupFileToRestore">The backup file to restore from</param>
        /// <param name="linkageList">
        ///     A list of objects linking the backup drive to be restored and the target drive to restore
        ///     to
        /// </param>
        /// <param name="mappings">The volume mapping of the restore wizard</param>
        /// <param name="confirmedPairs">The number of confirmed pairs</param>
        private void RestoreImageCallback(BackupSet backupSet, BackupFile backupFileToRestore, TargetSourceLinkageList? linkageList,
            List<RestoreVolumeMappingDto> mappings, int confirmedPairs, string? virtualDiskTargetPath,
            PhysicalDiskSnapshot? confirmedVirtualDiskTarget)
        {
            if (null == backupFileToRestore)
                return;

            if (BlockIfOperationRunning())
                return;

            // VHD/VHDX backups are sector images of a whole disk: they are restored only onto a whole disk.
            if (backupFileToRestore.IsVirtualDisk)
            {
                if (string.IsNullOrEmpty(virtualDiskTargetPath))
                {
                    Internals.Log?.Error("RestoreImageCallback: VHD/VHDX restore without a whole-disk target: '" + backupFileToRestore.Filename + "'");
                    MessageBoxEx.Show(DiskImage.Resources.Properties.Errors.ENGINE_ERROR_VHD_VOLUME_RESTORE_UNSUPPORTED,
                        DiskImage.Resources.Properties.Resources.RestoreWizard_VirtualDiskWholeDiskOnly_Title, MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                OpenDirectRestoreProgressWindow(backupSet, backupFileToRestore);

                var virtualDiskRestoreParameters = new DiskImageControlParameters
                {
                    DiskImageEAL = App.DiskImageEAL,
                    UpdateStats = UpdateStats,
                    PrepareRestoreProcess = PrepareDirectRestoreProcess,
                    FinishProcess = FinishProcess
                };

                SharedGlobals.DiskImageControl.RestoreVirtualDiskToPhysicalDisk(virtualDiskRestoreParameters, backupSet, backupFileToRestore,
                    virtualDiskTargetPath, confirmedVirtualDiskTarget);
                return;
            }

            // When a service runs, drive restores go through it with the wizard's mappings, and
            // the linkage list is not needed.
            if (!App.Engine.IsDirectMode)
            {
                _ = StartRestoreViaServiceAsync(backupSet!, backupFileToRestore, mappings, confirmedPairs);
                return;
            }

            // In direct mode the linkage list is required. Without it the request is dropped with
            // no progress view.
            if (null == linkageList)
                return;

            OpenDirectRestoreProgressWindow(backupSet, backupFileToRestore);

            // Request for restore of given backup with given details
            var diskImageControlParameters = new DiskImageControlParameters
            {
                DiskImageEAL = App.DiskImageEAL,
                UpdateStats = UpdateStats,
                PrepareRestoreProcess = PrepareDirectRestoreProcess,
                FinishProcess = FinishProcess
            };

                SharedGlobals.DiskImageControl.RestoreImage(diskImageControlParameters, backupSet, backupFileToRestore, linkageList);
        }

        /// <summary>
        /// The shared progress view, opened for a restore run directly in the app process.
        /// </summary>
        private void OpenDirectRestoreProgressWindow(BackupSet backupSet, BackupFile backupFileToRestore)
        {
            // The previous operation's progress must not live on
            CloseFinishedProgress();

            // PlanId ties this view to the backup set, so RunningBackupSetId reports the plan as
            // busy until the view turns terminal.
            var operationProgressView = new OperationProgressView { SupportsDetach = false, PlanId = backupSet.ID };
            operationProgressView.ShowChrome();
            _progress = operationProgressView;
            _progressControl = operationProgressView.ProgressControl;
            // The handler captures operationProgressView rather than reading _progress, so a later
            // progress view replacing the field does not redirect these updates.
            _progressControl.StatusUpdated += (_, status) =>
            {
                UpdateOperationBand(status);
                operationProgressView.UpdateTaskbarProgress(status);
            };

            OpenProgress(operationProgressView, true);
            ShowOperationBand(string.IsNullOrWhiteSpace(backupFileToRestore.Filename) ? Title : backupFileToRestore.Filename);

            // Runs the wizard's non-cancelled finish path right after the progress view opens, so
            // the wizard is dropped and the shell state reset while the restore runs on. Callers
            // open this view only after their own early exits, so a refused or invalid request
            // leaves the wizard in place.
            CreateRestoreFinished(false);
            HookExternalAbort();
        }

        /// <summary>
        ///     Prepares initial setup for restore of a (selected) backup and for the restored instance
        /// </summary>
        /// <param name="backupSet">The selected backup set instance</param>
        /// <param name="backupFileToRestore">The backup file to restore from</param>
        /// <param name="estimatedSizeToProcess">
        ///     The estimated size of the data to process.
        /// </param>
        /// <param name="targetFolder">Comma separated list of the drive letters of the target drives</param>
        private void PrepareDirectRestoreProcess(BackupSet? backupSet, BackupFile backupFileToRestore, ulong estimatedSizeToProcess,
            string? targetFolder)
        {
            // The engine calls from a worker thread. Invoke is synchronous, so the progress is set
            // up before any status update arrives.
            Dispatcher.Invoke(() => _progressControl?.InitRestore(backupSet, backupFileToRestore, estimatedSizeToProcess,
                BackupSetEventEnum.RestoreDrives, targetFolder));
        }

        /// <summary>
        ///     Prepares initial setup for file restore of a (selected) backup and for the restored instance
        /// </summary>
        /// <param name="backupSet">The selected backup set instance</param>
        /// <param name="backupFileToRestore">The backup file to restore from</param>
        /// <param name="estimatedSizeToProcess">
        ///     The estimated size of the data to process.
        /// </param>
        /// <param name="targetFolder">Comma separated list of the drive letters of the target drives</param>
        private void PrepareDirectFileRestoreProcess(BackupSet? backupSet, BackupFile backupFileToRestore, ulong estimatedSizeToProcess,
            string? targetFolder)
        {
            Dispatcher.Invoke(() => _progressControl?.InitRestore(backupSet, backupFileToRestore, estimatedSizeToProcess,
                BackupSetEventEnum.RestoreFiles, targetFolder));
        }

        #endregion Restore

        #region Plan-Use in this process

        /// <summary>
        /// The plan currently in progress according to this process.
        /// </summary>
        public Guid? RunningBackupSetId
        {
            get
            {
                var progress = _progress;
                // A terminal view no longer counts as running. The plan being reconciled is the
                // fallback, so retention also leaves alone a plan that is only being detected.
                if (progress is { IsTerminal: false } && progress.PlanId is { } planId)
                    return planId;

                return _reconcilingPlanId;
            }
        }

        /// <summary>
        /// Raised when the plan currently in progress in this process changes (operation start/end).
        /// </summary>
        public event EventHandler RunningOperationChanged;

        /// <summary>
        /// Whether <paramref name="backupSet"/> is in use right now – by this process (RunningBackupSetId), by the
        /// service (RunningPlanState) or by a running retention.
        /// </summary>
        public bool IsPlanRunning(BackupSet backupSet)
        {
            // A null set is never reported as in use, so callers need no null check of their own.
            if (backupSet == null)
                return false;

            // This process is checked before the service. Either one alone makes the plan busy.
            if (RunningBackupSetId == backupSet.ID || RunningPlanState.IsInUseByService(backupSet))
                return true;

            // Retention marks can be set from other threads, so every access to the set goes
            // through this lock.
            lock (_retentionPlanIds)
                return _retentionPlanIds.Contains(backupSet.ID);
        }

        /// <summary>
        /// Whether the plan is in progress in THIS process.
        /// </summary>
        public bool IsPlanRunningHere(BackupSet backupSet)
            => backupSet != null && RunningBackupSetId == backupSet.ID;

        /// <summary>
        /// Marks the retention of a backup set as running or finished.
        /// </summary>
        private void SetRetentionRunning(Guid backupSetId, bool running)
        {
            bool changed;
            lock (_retentionPlanIds)
                changed = running ? _retentionPlanIds.Add(backupSetId) : _retentionPlanIds.Remove(backupSetId);
            if (changed)
                RaisePlanUseChanged(refreshCards: false);
        }

        /// <summary>
        /// Informs about a change of the application-wide "plan currently in use" state; the backup cards refresh
        /// on request.
        /// </summary>
        private void RaisePlanUseChanged(bool refreshCards)
            => Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                RunningOperationChanged?.Invoke(this, EventArgs.Empty);
                if (refreshCards)
                    BackupsChanged();
            });

        /// <summary>
        /// Shows the hint that the plan is in use – the affected operation must not intervene. Returns true if the
        /// plan is in use and the caller must stop.
        /// </summary>
        public bool BlockIfPlanRunning(BackupSet backupSet)
        {
            if (!IsPlanRunning(backupSet))
                return false;

            if (MessageBoxEx.Show(Properties.Resources.RunningPlan_Blocked_Message, Title, MessageBoxButton.OKCancel,
                    MessageBoxImage.Information) == MessageBoxResult.OK)
            {
                // OK only brings the running progress forward. Both answers block the caller.
                BringProgressToForeground();
            }

            return true;
        }

        /// <summary>
        /// An application-internal operation started or ended: the plan in progress may have changed – update the
        /// shared state and announce it.
        /// </summary>
        private void NotifyRunningPlanChanged()
        {
            var runningPlanId = RunningBackupSetId;
            // Only a real change is published. Repeated start or end calls raise no event and no
            // card refresh.
            if (runningPlanId == _reportedRunningPlanId)
                return;

            _reportedRunningPlanId = runningPlanId;
            // The shared state is written before the event is raised, so handlers read the new
            // value.
            RunningPlanState.BackupSetId = runningPlanId;
            RunningOperationChanged?.Invoke(this, EventArgs.Empty);
            Dispatcher.BeginInvoke(DispatcherPriority.Background, BackupsChanged);
        }

        /// <summary>
        /// The status of the running operation.
        /// </summary>
        public OperationStatus RunningOperationStatus { get; private set; }

        /// <summary>
        /// Raised when the status of the running operation changes.
        /// </summary>
        public event EventHandler RunningOperationProgress;

        private void ReportRunningOperationProgress(OperationStatus status)
        {
            RunningOperationStatus = status;
            RunningOperationProgress?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// Brings an operation already running in the service into the app; the plan counts as running while
        /// the reconciliation reads.
        /// </summary>
        private async Task ReconcileObservedRunAsync(Guid planId)
        {
            // Set before the first await, so a retention check that runs while detection reads
            // already sees the plan as running.
            _reconcilingPlanId = planId; // IsPlanRunning holds up the retention while detection reads
            try
            {
                await ReconcileServiceInitiatedBackupsAsync().ConfigureAwait(true);
            }
            finally
            {
                // Cleared only if it still names this plan. A newer reconciliation that started
                // meanwhile keeps its own mark.
                if (_reconcilingPlanId == planId)
                    _reconcilingPlanId = null;
                // Always runs, also after a failed reconciliation, so the shared state never stays
                // on a plan that ended.
                NotifyRunningPlanChanged();
            }
        }

        /// <summary>
        /// Connects the retry of the second copy to the service. Not in direct mode.
        /// </summary>
        private void RegisterSecondCopyRetry()
        {
            // Direct mode has no service to retry with, so the handler is left unset.
            if (App.Engine.IsDirectMode)
                return;
            SecondCopyRetry.Handler = RetrySecondCopyAsync;
        }

        /// <summary>
        /// Hands the removals in the cloud copy to the service. Not in direct mode.
        /// </summary>
        private void RegisterCloudCopyRemovals()
        {
            if (App.Engine.IsDirectMode)
                return;
            SecondCopyCloudRemovals.Handler = MirrorCloudCopyRemovalsAsync;
        }

        // Without a service that uploads to the cloud, the removed versions stay in the copy.
        private static async Task MirrorCloudCopyRemovalsAsync(BackupSet backupSet, RemoteDestinationDto remote,
            IReadOnlyList<string> names)
        {
            // Checked before the credential is stored, so nothing is handed over when the service
            // cannot upload.
            if (!App.ServiceUploadsToCloud)
            {
                Internals.Log?.Info($"Cloud copy of set {backupSet.ID}: the service does not upload to the cloud; {names.Count} version(s) retention removed stay in the copy");
                return;
            }

            // The share credential goes to the service before the removals it needs for the copy.
            await StoreSecondCopyShareCredentialAsync(backupSet).ConfigureAwait(false);
            await App.Engine.MirrorSecondCopyRemovalsAsync(remote, names, backupSet.ID.ToString()).ConfigureAwait(false);
            Internals.Log?.Info($"Cloud copy of set {backupSet.ID}: {names.Count} version(s) retention removed handed to the service for removal");
        }
    }
}
