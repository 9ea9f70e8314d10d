/*
 * Sets up the main window's backup tab and starts backup runs, which run either inside the app or
 * through the service. Dashboard callbacks wired in InitBackupTab lead to
 * RunExistingBackupFromDashboard. That method checks its guards and then builds a
 * CreateBackupControl wizard, whose start callback hands the run to StartBackupWhenFreeAsync.
 * StartBackupNow picks between an in-process run and a service run by the engine mode. The fields
 * _progress, _progressControl, CreateBackupControl, _activeBackupScope and _shellState are shared
 * across these steps. The _isManageBackupsTabAction and _isBackupTabAction flags decide which page
 * is reset once a wizard ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Backup;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.WinApp.UI.Progress;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using static MelsaRa.Shared.FileSystem.AbstractVolumes;
using BreadcrumbItem = MelsaRa.DiskImage.WinApp.UI.Controls.BreadcrumbItem;
using Res = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.Main
{
    /// <summary>
    /// Members of the main window that its other parts call: navigation, the backup workflow and
    /// the start of a backup run.
    /// </summary>
    public partial class MainWindow
    {
        // WM_HELP: sent by Windows for F1 and the caption help button.
        private const int WindowsMessageShowHelp = 0x0053;

        private static readonly string[] StyleDictionaries = { DictionariesPath, RegWizardDictionariesPath };
        private static readonly Duration ShellHintFade = new(TimeSpan.FromMilliseconds(250));
        private static readonly TimeSpan ShellHintDuration = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan SecondCopyRetryPollInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan RecoveryRestartServiceQueryTimeout = TimeSpan.FromSeconds(5);

        // Set once the drives left over from a timed-out enumeration are all read; the next
        // activation of the window shows them.
        private volatile bool _dirty;

        /// <summary>The plan of the page on screen, or null.</summary>
        private BackupSet SelectedBackupSet =>
            ((GetActiveTabItemContentControl()?.Content as FrameworkElement)?.DataContext as BackupSetViewModel)?.BackupSet;

        /// <summary>
        /// The flag is cleared before ShowAllDrives runs. If it is set again during that call, the
        /// drives are shown again at the next activation.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (_dirty)
            {
                _dirty = false;
                ShowAllDrives();
            }
        }

        /// <summary>
        /// Waits for the first drive read and then for the complete drive list; false when either
        /// gives up.
        /// </summary>
        private async Task<bool> AwaitFirstDiskSnapshotReadAsync()
        {
            // When the first drive read gives up, this returns false at once and the busy
            // indicator is never shown.
            if (!await EnsureReadyAsync(App.DrivesReady))
                return false;

            // The busy indicator covers only the wait for the full drive list, and the finally
            // block clears it even when the wait throws.
            ShowEngineBusy(true);
            try
            {
                return await App.DriveListReader.WaitForAllDrivesAsync(App.DriveListReadWait);
            }
            finally
            {
                ShowEngineBusy(false);
            }
        }

        #region Breadcrumb

        private static BreadcrumbItem Crumb(string text, ICommand command, bool isCurrent)
            => new BreadcrumbItem(text, command, isCurrent);

        /// <summary>
        /// Hands the trail of the selected tab to its page; the last clickable crumb is the page's
        /// back command.
        /// </summary>
        private void UpdateBreadcrumb()
        {
            // Nothing happens when no tab content is active or the selected item is not a side
            // navigation tab.
            var host = GetActiveTabItemContentControl();
            if (host == null || MainTabControl.SelectedItem is not SideNavigationTabItem selected)
                return;

            List<BreadcrumbItem> items = BuildBreadcrumb(selected);
            // The back command is the command of the last crumb that has one. When no crumb has a
            // command it becomes null, so the page offers no back action.
            host.BackCommand = items.LastOrDefault(item => item.Command != null)?.Command;
            // An equal trail leaves the bound list instance unchanged, but _lastBreadcrumb always
            // takes the new list.
            if (!BreadcrumbEquals(host.Breadcrumb as List<BreadcrumbItem>, items))
                host.Breadcrumb = items;
            _lastBreadcrumb = items;
        }

        private void OnTabItemContentChanged(object sender, RoutedEventArgs e)
        {
            // The routed event can come from the content control of any tab, and only the active
            // one rebuilds the trail.
            if (ReferenceEquals(e.OriginalSource, GetActiveTabItemContentControl()))
                UpdateBreadcrumb();
        }

        #endregion

        private void HelpInitialize()
        {
            // Before the window has a handle, source is null and neither message hook is added, so
            // this only works once the handle exists.
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source?.AddHook(ShowHelp_WindowProc);
            source?.AddHook(SessionEnding_WindowProc);
        }

        internal void ShowOperationPageFor(OperationProgressView view)
        {
            // Only the view that is current in _progress can bring the operation page forward.
            // Requests from an older view are ignored.
            if (ReferenceEquals(_progress, view))
                ShowOperationPage(restoreWindow: true);
        }

        internal void LeaveOperationPageFor(OperationProgressView view)
        {
            // The page is also left when no view is current.
            if (ReferenceEquals(_progress, view) || _progress == null)
                LeaveOperationPage();
        }

        private void NavigateToManageBackupSetFromDashboard(BackupSetViewModel backupSetViewModel, bool isTaskView)
        {
            if (!isTaskView)
            {
                // Outside the task view, the dashboard opens the plan in place and the trail is
                // rebuilt for the new page.
                DashboardControl?.ManageOneBackupSet(backupSetViewModel);
                UpdateBreadcrumb();
                return;
            }

            TabItem_Tasks.IsSelected = true;
            // The selection is read back because a handler of the selection change can keep the
            // tab from being selected. In that case the tasks page gets no manage request.
            if (TabItem_Tasks.IsSelected)
                TasksControl?.BackupSetSelectedCallback(BackupSetEventEnum.Manage, backupSetViewModel);
        }

        #region Backup

        private void InitBackupTab()
        {
            // The view and its callbacks are created once and reused on every later call. Its
            // "back up now" callback never asks for a full backup.
            _backupsOverviewView ??= new BackupsOverviewView
            {
                ActionEventCallback = NavigateDashboardAction,
                ViewAllTasksCallback = () => TabItem_Tasks.IsSelected = true,
                ManageBackupSetCallback = vm => NavigateToManageBackupSetFromDashboard(vm, true),
                BackupNowCallback = (vm, startImmediately) => RunExistingBackupFromDashboard(vm.BackupSet, startImmediately, false),
                OpenBackupDestinationsCallback = () => TabItem_BackupDestinations.IsSelected = true
            };

            // Without a dashboard view model, the cards keep whatever data context they had.
            // Otherwise they refresh now and again once the drives are ready.
            if (DashboardControl?.ViewModel != null)
            {
                _backupsOverviewView.DataContext = DashboardControl.ViewModel;
                _backupsOverviewView.RefreshCards();
                RefreshWhenDrivesReady(() => _backupsOverviewView?.RefreshCards());
            }

            // A wizard started from this tab keeps the page until it ends.
            if (!_isBackupTabAction)
                BackupTabContentControl.Content = _backupsOverviewView;
            BackupTabContentControl.Description = PageDescriptions.ForBackup();
        }

        /// <summary>A new plan is set up on the tab of its scope, as the tasks page's "new plan" menu does.</summary>
        private void CreateNewBackup(BackupScope backupScope) => TasksTabClickEventCallback(BackupSetEventEnum.CreatePlan, backupScope);

        /// <summary>The wizard's start: the run waits for a free engine.</summary>
        private void StartBackup(BackupSet backupSet, BackupFile newBackupFile)
        {
            // Without a file from the wizard, the set creates a new backup file.
            _ = StartBackupWhenFreeAsync(backupSet, newBackupFile ?? backupSet.CreateNewBackupFile());
        }

        private void StartBackupNow(BackupSet backupSet, BackupFile newBackupFile)
        {
            // Direct mode runs the backup in this process. Otherwise the service runs it, and that
            // task is not awaited.
            if (App.Engine.IsDirectMode)
                StartDirectBackup(backupSet, newBackupFile);
            else
                _ = StartBackupViaServiceAsync(backupSet, newBackupFile);
        }

        /// <summary>The backup in the app process, with the shared progress view.</summary>
        private void StartDirectBackup(BackupSet backupSet, BackupFile newBackupFile)
        {
            // The view is stored in _progress before OpenProgress so that ShowOperationPageFor and
            // LeaveOperationPageFor accept it as current.
            CloseFinishedProgress();

            var view = new OperationProgressView { SupportsDetach = false, PlanId = backupSet.ID };
            view.InitBackup(backupSet, newBackupFile);
            _progress = view;
            _progressControl = view.ProgressControl;
            // Each status update feeds both the operation band and the taskbar progress of this
            // view.
            _progressControl.StatusUpdated += (_, status) =>
            {
                UpdateOperationBand(status);
                view.UpdateTaskbarProgress(status);
            };

            OpenProgress(view, true);
            ShowOperationBand(string.IsNullOrWhiteSpace(backupSet.Description) ? Title : backupSet.Description);
            // The wizard state is cleared as soon as the progress is open, so the run continues
            // without its wizard.
            CreateBackupFinished(false);
            HookExternalAbort();

            // The engine callbacks that touch the progress control go through Dispatcher.Invoke,
            // which runs them on the UI thread and blocks the caller until they finish. They do
            // nothing once _progressControl is null.
            var parameters = new DiskImageControlParameters
            {
                DiskImageEAL = App.DiskImageEAL,
                UpdateStats = UpdateStats,
                PrepareBackupProcess = (set, file) => Dispatcher.Invoke(() => _progressControl?.InitBackup(set, file)),
                StartOperation = StartOperation,
                FinishOperation = FinishOperation,
                ApplyRetentionPolicy = ApplyRetentionPolicy,
                IncrementalFallbackToFull = (_, result) => Dispatcher.Invoke(() => _progressControl?.ApplyIncrementalFallbackToFull(result)),
                FinishProcess = FinishProcess
            };
            SharedGlobals.DiskImageControl.StartBackup(parameters, backupSet, newBackupFile, false);
        }

        internal void CreateBackupFinished(bool cancelled)
        {
            // A cancelled wizard goes through Cancel instead of the page reset below.
            if (cancelled)
            {
                Cancel();
                return;
            }

            CleanupAfterBackup();
        }

        private void CreateBackupCancelled()
        {
            CleanupAfterBackup();
        }

        private void CleanupAfterBackup()
        {
            CreateBackupControl = null;
            _activeBackupScope = null;
            _shellState.CurrentWorkflow = AppWorkflow.None;
            _shellState.CurrentStep = WorkflowStep.None;

            // The manage-backups flag is checked before the backup-tab flag. When neither flag is
            // set, the main content is reset.
            if (_isManageBackupsTabAction)
            {
                ResetManageBackupsTabContent();
                return;
            }

            if (_isBackupTabAction)
            {
                ResetBackupTabContent();
                return;
            }

            ResetMainContent(false);
        }

        /// <summary>Leaving the backup or clone tabs drops the wizard started there.</summary>
        private void CancelBackupTabAction()
        {
            // Unlike ResetBackupTabContent, this also drops the clone wizard and does not rebuild
            // the overview.
            _isBackupTabAction = false;
            CreateBackupControl = null;
            CreateCloneControl = null;
            _activeBackupScope = null;
            _shellState.CurrentWorkflow = AppWorkflow.None;
            _shellState.CurrentStep = WorkflowStep.None;
            ClearBackupSubTabContent();
            _cloneMigrateTabControl?.SetContent(null);
        }

        /// <summary>Back to the backup overview once a wizard of the backup tabs has ended.</summary>
        private void ResetBackupTabContent()
        {
            // The flag is cleared before InitBackupTab, because InitBackupTab puts the overview
            // back only while the flag is false.
            _isBackupTabAction = false;
            ClearBackupSubTabContent();
            InitBackupTab();
            // When a child tab of the backup tab is selected, the selection moves up to the backup
            // tab itself.
            if (!TabItem_Backup.IsSelected && IsBackupChildSelected())
                TabItem_Backup.IsSelected = true;
            RefreshToolbarForSelectedTab();
        }

        private void ClearBackupSubTabContent()
        {
            EntirePcBackupContentControl.Content = null;
            DrivePartitionBackupContentControl.Content = null;
            FileBackupContentControl.Content = null;
            // Content that is already an overview view is left as it is.
            if (BackupTabContentControl.Content is not BackupsOverviewView)
                BackupTabContentControl.Content = _backupsOverviewView;
        }

        /// <summary>
        /// Opens an existing plan in the wizard; <paramref name="runNow"/> runs it at once after the
        /// plan page's checks.
        /// </summary>
        private void RunExistingBackupAgain(BackupSet backupSet, bool runNow, bool startAtSourceSelection)
        {
            CreateBackupControl = new CreateBackupControl(backupSet, CreateBackupControl.RunTypeEnum.RunBackup)
            {
                StartBackupCallback = StartBackup,
                MovePreviousCallback = CreateBackupCancelled,
                FinishedCallback = CreateBackupFinished,
                SetTitleCallback = SetTitle,
                StartAtSourceSelection = startAtSourceSelection,
                StartsUnattended = runNow
            };
            // Init runs before the wizard is hosted. The unattended run starts only after the
            // wizard is on screen and the workflow state is set.
            CreateBackupControl.Init();

            _shellState.CurrentWorkflow = AppWorkflow.RunBackup;
            _shellState.CurrentStep = WorkflowStep.Initial;
            _activeBackupScope = backupSet.BackupScope;

            // A wizard started from the manage-backups tab stays in that tab. Otherwise it
            // replaces the main content.
            if (_isManageBackupsTabAction)
                HostWizardInActiveTab(CreateBackupControl);
            else
                SetMainContent(CreateBackupControl);

            if (runNow)
                CreateBackupControl.RunConfiguredBackupNow();
        }

        private void RunExistingBackupFromDashboard(BackupSet backupSet, bool backupNow, bool fullBackup)
        {
            // The guards run in order and stop at the first hit: a null set, a plan that is
            // already running, then a refused manual run.
            if (backupSet == null || BlockIfPlanRunning(backupSet) || RefuseManualRunBeforeWizard(backupSet))
                return;

            // The plan page takes the full backup request from the set.
            backupSet.RunFullBackupOnce = fullBackup;
            RunExistingBackupAgain(backupSet, backupNow, false);
        }

        /// <summary>True (after telling the user) when the plan may not be run by hand now.</summary>
        private bool RefuseManualRunBeforeWizard(BackupSet backupSet)
        {
            // Any refusal other than None shows the missing-password message, whatever the kind of
            // refusal.
            if (ManualBackupRunGuard.Check(backupSet) == ManualBackupRunRefusal.None)
                return false;

            // The run-at-once request is dropped, so the plan does not start unattended later.
            backupSet.RunImmediately = false;
            MessageBoxEx.Show(Res.BackupRun_PasswordMissing_Text, Res.BackupRun_PasswordMissing_Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        /// <summary>A run that could not start now stays with its wizard, marked as held back.</summary>
        private void HoldBackRun(BackupSet backupSet)
        {
            Internals.Log?.Info($"Backup of '{backupSet.Description}' held back: another operation is running.");
            // Reference equality ensures only the wizard that holds this very set is marked. A run
            // held back for another set only leaves the log entry.
            if (ReferenceEquals(CreateBackupControl?.BackupSet, backupSet))
                CreateBackupControl.RunHeldBack();
        }

        #endregion

        #region Start operations

        /// <summary>A restore handed over at the start opens the restore wizard for its file.</summary>
        private Task StartRunAsync(BackupSet backupSet, BackupFile backupFile, int operation, bool runInBackground,
            bool restoreAll, string startupFilename, bool selectionHandedOver)
        {
            // Without a file name there is nothing to open, and a completed task is returned.
            if (string.IsNullOrEmpty(backupFile?.Filename))
                return Task.CompletedTask;

            var item = LoadOrImportBackupFile(backupFile.Filename, true);
            // The set that belongs to the loaded file takes precedence over the one passed in.
            // When the file cannot be loaded, nothing is started.
            if (item != null)
                RunRestore(item.Value.BackupSet ?? backupSet, item.Value.BackupFile, BackupSetEventEnum.RestoreDrives, selectionHandedOver);
            return Task.CompletedTask;
        }

        private Task ShowUnsupportedTaskModeAsync(int operation)
        {
            Internals.Log?.Warning($"Start operation {operation} is not supported; nothing is started.");
            return Task.CompletedTask;
        }

        private Task TryStartCloneOperationAsync()
        {
            TabItem_Clone.IsSelected = true;
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// The password check runs on the thread pool so the UI thread is not blocked.
        /// </summary>
        private static Task<PasswordCheckResult> CheckRestorePasswordAsync(string filename, SecureString password)
            => Task.Run(() => CheckPassword(filename, password));

        /// <summary>A password the engine accepts is enough, unless the content has to be readable too.</summary>
        private static bool ShouldAcceptPasswordCheck(PasswordCheckResult result, bool requireReadableContent)
            => result == PasswordCheckResult.Valid || !requireReadableContent && result == PasswordCheckResult.ValidButUnreadable;

        private void UpdateProgressControl(OperationStatus status)
        {
            UpdateOperationBand(status);
            // The band is updated even when no progress view is current.
            _progress?.ApplyServiceProgress(status);
        }
    }
}
