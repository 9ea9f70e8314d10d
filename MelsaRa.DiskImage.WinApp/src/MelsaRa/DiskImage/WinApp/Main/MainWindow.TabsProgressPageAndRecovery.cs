/*
 * Routes toolbar and dashboard actions to tabs, wizards and dialogs, and builds each tab's content
 * the first time that tab is entered, reusing or refreshing it afterwards. It hosts a running
 * operation's progress view either on the window's operation tab or in a separate progress window.
 * While a non-detachable operation owns the window, it locks tab and tools navigation. It also
 * runs Fortress Mode setup and removal, startup media creation and restart into recovery for the
 * recovery page. Across these paths, the current progress view in _progress, the shell state, the
 * list of locked elements and the tab to return to are shared, so their updates must stay in step.
 */
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Contracts;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.WinApp.UI.Recovery.Services;
using MelsaRa.DiskImage.WinApp.UI.Settings;
using MelsaRa.DiskImage.WinApp.UI.Progress;
using MelsaRa.Shared.FortressMode.Logic;
using MelsaRa.DiskImage.WinApp.UI.Restore;
using SDC = System.Diagnostics;
using MelsaRa.Shared.WinRE;
using System.Runtime.InteropServices;
using MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap;
using MelsaRa.DiskImage.Resources.Properties;
using Microsoft.Win32;
using MelsaRa.DiskImage.WinApp.UI.Backup;
using MelsaRa.DiskImage.WinApp.UI.Clone;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.BackupDestinations.Services;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace MelsaRa.DiskImage.WinApp.Main
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The ContentControl currently hosting restore content for the active tab.
        /// </summary>
        private ContentControl ActiveTabContentControl => _activeWizardTab switch
        {
            BackupTabViewMode.Tasks => TasksContentControl,
            _ => _activeRestoreContentControl ?? RestoreContentControl
        };

        /// <summary>
        /// Hosts a backup/restore wizard in the currently active tab.
        /// </summary>
        private void HostWizardInActiveTab(Control wizard)
        {
            // ActiveTabContentControl resolves to the tasks host in tasks view mode, and otherwise
            // to the active restore host, falling back to RestoreContentControl, so the wizard
            // replaces whatever list that host showed.
            ActiveTabContentControl.Content = wizard;
            // Toolbar actions are cleared with null because the content that supplied them has
            // just been replaced.
            SetToolbarActions(null);
        }

        /// <summary>
        /// Maps each toolbar event to a tab selection, a wizard start or a dialog. An event with no
        /// case does nothing. Recovery-related cases do nothing while RecoveryPreparationAvailable
        /// is false.
        /// </summary>
        public void ActionEventCallback(ActionEventEnum toolbarEvent)
        {
            switch (toolbarEvent)
            {
                case ActionEventEnum.ManageBackups:
                    SelectManageBackups();
                    break;

                case ActionEventEnum.ViewAllBackupsDrivesPartitions:
                    TabItem_RestoreDrivesPartitions.IsSelected = true;
                    break;

                case ActionEventEnum.CreatePCBackup:
                    CreateNewBackup(BackupScope.Computer);
                    break;

                case ActionEventEnum.CreateDrivesBackup:
                    CreateNewBackup(BackupScope.Drives);
                    break;

                case ActionEventEnum.CreateFilesBackup:
                    CreateNewBackup(BackupScope.Files);
                    break;

                case ActionEventEnum.CloneDisks:
                    CreateNewClone();
                    break;

                case ActionEventEnum.CloneMigrate:
                    TabItem_CloneMigrate.IsSelected = true;
                    break;

                case ActionEventEnum.CreateBootMedium:
                    if (RecoveryPreparationAvailable)
                        LaunchStartupMediaCreation();
                    break;

                case ActionEventEnum.FortressMode:
                    if (RecoveryPreparationAvailable)
                        StartFortressMode();
                    break;

                case ActionEventEnum.StartupMedia:
                // Both startup media and recovery events lead to the same recovery tab.
                case ActionEventEnum.Recovery:
                    if (RecoveryPreparationAvailable)
                        TabItem_Recovery.IsSelected = true;
                    break;

                case ActionEventEnum.Tasks:
                    TabItem_Tasks.IsSelected = true;
                    break;

                case ActionEventEnum.ValidateBackup:
                    OpenValidateDialog();
                    // BackupsChanged runs after the validate dialog call returns, so backup views
                    // are refreshed with whatever the dialog produced.
                    BackupsChanged();
                    break;

                case ActionEventEnum.Restore:
                    OpenRestore();
                    break;

                case ActionEventEnum.Tools:
                    SelectTools();
                    break;

                case ActionEventEnum.Settings:
                    // Null sender and arguments are passed because no UI event originated this
                    // call.
                    OpenSettingsDialog(null, null);
                    break;

                case ActionEventEnum.LogViewer:
                    OpenLogViewerDialog();
                    break;

                case ActionEventEnum.About:
                    OpenAboutDialog();
                    break;
            }
        }

        /// <summary>
        /// Продуктовый маршрут кнопок дашборда.
        /// Действия, не вошедшие в основные кнопки, делегируются прежнему ActionEventCallback.
        /// </summary>
        private void NavigateDashboardAction(ActionEventEnum action)
        {
            // For the four create and clone actions, the dashboard selects the matching tab,
            // letting the tab's own initialisation build the wizard, instead of calling
            // CreateNewBackup or CreateNewClone. For example, CreatePCBackup selects
            // TabItem_BackupEntirePC here, whereas ActionEventCallback would call
            // CreateNewBackup(BackupScope.Computer).
            switch (action)
            {
                case ActionEventEnum.CreatePCBackup:
                    TabItem_BackupEntirePC.IsSelected = true;
                    return;
                case ActionEventEnum.CreateDrivesBackup:
                    TabItem_BackupDrivesPartitions.IsSelected = true;
                    return;
                case ActionEventEnum.CreateFilesBackup:
                    TabItem_BackupFiles.IsSelected = true;
                    return;
                case ActionEventEnum.CloneDisks:
                    TabItem_Clone.IsSelected = true;
                    return;
                default:
                    ActionEventCallback(action);
                    return;
            }
        }

        /// <summary>
        /// Shows the FortressModeControl dialog with the current settings and callbacks.
        /// </summary>
        public void StartFortressMode()
        {
            // stagingFolder stays null when staging throws; a failure only logs a warning and does
            // not stop the dialog, and the possibly-null value still reaches GetSettingsFiles and
            // DeleteSettingsStagingFolder.
            string? stagingFolder = null;
            try
            {
                stagingFolder = SharedConfig.CreateSettingsStagingFolder();
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning($"StartFortressMode: staging settings files failed ({ex.Message}) — the environment is prepared without an embedded license.");
            }

            // Identifier and version come from global settings so the dialog starts from any
            // existing setup, and SaveSettingsCallback writes new values back. ProductVersion uses
            // the entry assembly's full name, or an empty string when there is no entry assembly.
            FortressModeParameters exclusiveModeParameter = new()
            {
                SaveSettingsCallback = SaveSettingsCallback,

                ExclusiveModeIdentifier = SharedConfig.GlobalSettings.ExclusiveModeIdentifier,
                ExclusiveModeVersion = SharedConfig.GlobalSettings.ExclusiveModeVersion,

                ProductVersion = Assembly.GetEntryAssembly()?.GetName().ToString() ?? string.Empty,
                ProductName = MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName,

                FortressMode = MelsaRa.DiskImage.Resources.Properties.Resources.FortressMode,
                BootEntryDescription = SharedGlobals.ApplicationNameFull,
                ProductShort = "VELMEBEX",
                REProductStartPath = "x:\\VELMEBEX\\JalbeVo.EXE",
                ProductGlobalDataDirectory = "Northwind\\Northwind DiskImage",
                RecoveryMenuOnAbnormalExit = true,
                ExitHint = "Log files: X:\\VELMEBEX or ProgramData\\Northwind\\Northwind DiskImage\\Logs on the Windows drive.",
                HelpID = 220,
                BitLockerDataDrivesToSuspend = Array.Empty<char>(),
                AdditionalProgramFiles = SharedConfig.GetSettingsFiles(stagingFolder)
            };

            // The guard is armed before the dialog and disarmed in finally, together with deleting
            // the staging folder, so both happen even if ShowDialog throws.
            ArmFortressModeRestartGuard();
            try
            {
                FortressModeControl.ShowDialog(exclusiveModeParameter);
            }
            finally
            {
                DisarmFortressModeRestartGuard();
                SharedConfig.DeleteSettingsStagingFolder(stagingFolder);
            }
        }

        /// <summary>
        /// Called through the parameters object: it copies the identifier and version back into
        /// global settings and stamps the recovery state as updated now.
        /// </summary>
        private void SaveSettingsCallback(FortressModeParameters fortressModeParameters)
        {
            SharedConfig.GlobalSettings.ExclusiveModeIdentifier = fortressModeParameters.ExclusiveModeIdentifier;
            SharedConfig.GlobalSettings.ExclusiveModeVersion = fortressModeParameters.ExclusiveModeVersion;
            _recoveryStateService.MarkFortressModeUpdatedNow();
        }

        /// <summary>
        /// Builds a backup set that runs immediately, wires the wizard's callbacks and calls Init
        /// before hosting it. It then sets the shell state to Backup, CreateBackup and Initial and
        /// records the scope. Each call replaces the shared CreateBackupControl, so the most
        /// recently initialised backup tab owns it.
        /// </summary>
        private void StartBackupInTab(BackupScope backupScope, ContentControl targetContentControl)
        {
            BackupSet backupSet = new()
            {
                BackupScope = backupScope,
                RunImmediately = true
            };

            CreateBackupControl = new CreateBackupControl(backupSet, CreateBackupControl.RunTypeEnum.CreateBackup)
            {
                StartBackupCallback = StartBackup,
                MovePreviousCallback = CreateBackupCancelled,
                FinishedCallback = CreateBackupFinished,
                SetTitleCallback = SetTitle
            };
            CreateBackupControl.Init();

            _isBackupTabAction = true;
            _shellState.CurrentSection = AppSection.Backup;
            _shellState.CurrentWorkflow = AppWorkflow.CreateBackup;
            _shellState.CurrentStep = WorkflowStep.Initial;
            _activeBackupScope = backupScope;
            targetContentControl.Content = CreateBackupControl;
        }

        private void InitBackupEntirePcTab()
        {
            // A tab that already hosts a backup wizard keeps it, so reselecting the tab does not
            // reset the user's progress.
            if (EntirePcBackupContentControl.Content is UI.Backup.CreateBackupControl)
                return;

            // An entire-PC backup needs the complete drive list; if it is not yet complete, the
            // start is deferred until all drives are read.
            if (App.IsDriveListComplete)
            {
                StartBackupInTab(BackupScope.Computer, EntirePcBackupContentControl);
            }
            else
            {
                // Both callbacks run later, so each re-checks that this tab is still selected. The
                // start callback also re-checks that no wizard was hosted meanwhile, which
                // prevents a second wizard or one on a tab the user has left.
                WhenAllDrivesReadAsync(ExecuteWhenAllDrivesRead, OnDrivesNotAppropriate);

                void ExecuteWhenAllDrivesRead()
                {
                    if (TabItem_BackupEntirePC.IsSelected && EntirePcBackupContentControl.Content is not UI.Backup.CreateBackupControl)
                        StartBackupInTab(BackupScope.Computer, EntirePcBackupContentControl);
                }

                void OnDrivesNotAppropriate()
                {
                    // When the drives are unsuitable, a user still on this tab is sent back to the
                    // backup tab.
                    if (TabItem_BackupEntirePC.IsSelected)
                        TabItem_Backup.IsSelected = true;
                }
            }
        }

        private void InitBackupDrivesPartitionsTab()
        {
            // Drive and file backups do not wait for the drive list, unlike the entire-PC tab.
            if (DrivePartitionBackupContentControl.Content is not UI.Backup.CreateBackupControl)
            {
                StartBackupInTab(BackupScope.Drives, DrivePartitionBackupContentControl);
            }
        }

        private void InitBackupFilesTab()
        {
            if (FileBackupContentControl.Content is not UI.Backup.CreateBackupControl)
            {
                StartBackupInTab(BackupScope.Files, FileBackupContentControl);
            }
        }

        private void InitCloneMigrateOverviewTab()
        {
            // The overview control is created once and reused. Later entries only refresh its
            // license state, and its two buttons just select the clone or entire-PC backup tab.
            if (_cloneMigrateOverviewControl == null)
            {
                _cloneMigrateOverviewControl = new MelsaRa.DiskImage.WinApp.UI.Clone.CloneMigrateOverviewControl
                {
                    StartCloneCallback = () =>
                    {
                        TabItem_Clone.IsSelected = true;
                    },
                    StartBackupCallback = () =>
                    {
                        TabItem_BackupEntirePC.IsSelected = true;
                    }
                };
            }
            else
            {
                _cloneMigrateOverviewControl.RefreshLicense();
            }

            CloneMigrateOverviewContentControl.Content = _cloneMigrateOverviewControl;
            // The description is reassigned on every entry, so it reflects the current state.
            CloneMigrateOverviewContentControl.Description = PageDescriptions.ForClone();
        }

        private void InitCloneTab()
        {
            // An existing clone wizard is re-initialised, and the shell state reset, only when no
            // clone is running, so a running clone's view is left intact.
            if (CreateCloneControl != null)
            {
                if (!CreateCloneControl.IsCloneRunning)
                {
                    CreateCloneControl.Init();
                    _isBackupTabAction = true;
                    _shellState.CurrentSection = AppSection.Clone;
                    _shellState.CurrentWorkflow = AppWorkflow.CloneDisk;
                    _shellState.CurrentStep = WorkflowStep.Initial;
                }

                return;
            }

            // In trial mode no clone control is created, so each entry shows the premium dialog
            // again and returns to the clone/migrate overview.
            if (SharedConfig.IsTrial)
            {
                PremiumDialog.Create().ShowDialog();
                TabItem_CloneMigrate.IsSelected = true;
                return;
            }

            // The wrapper is created once and reused, and the new clone wizard is placed inside it
            // before the wrapper is hosted.
            _cloneMigrateTabControl ??= new CloneMigrateTabControl();

            CreateCloneControl = new CreateCloneControl
            {
                StartCloneCallback = StartClone,
                BlockIfOperationRunningCallback = BlockIfOperationRunning,
                MovePreviousCallback = CreateCloneCancelled,
                FinishedCallback = CreateCloneFinished,
                SetTitleCallback = SetTitle
            };
            CreateCloneControl.Init();

            _isBackupTabAction = true;
            _shellState.CurrentSection = AppSection.Clone;
            _shellState.CurrentWorkflow = AppWorkflow.CloneDisk;
            _shellState.CurrentStep = WorkflowStep.Initial;
            _cloneMigrateTabControl.SetContent(CreateCloneControl);
            CloneMigrateContentControl.Content = _cloneMigrateTabControl;
        }

        private void InitRestoreFullSystemTab()
        {
            // Each restore tab's list control is built once. On re-entry it is refreshed, and the
            // second argument is false while that tab hosts an active restore wizard.
            if (_restoreFullSystemControl != null)
            {
                _restoreFullSystemControl.Refresh(false, !IsHostingActiveRestoreWizard(_restoreFullSystemControl));
                return;
            }

            _restoreFullSystemControl = new ManageBackupsControl
            {
                IsTabMode = true,
                ViewMode = BackupTabViewMode.Restore,
                NavigationContext = RestoreNavigationContext.FullSystem,
                SetTitleCallback = SetTitle,
                SetToolbarActionsCallback = SetToolbarActions
            };
            // The callback is assigned after construction because CreateRestoreSubTabCallback
            // takes the control itself, which cannot be referenced inside its own initializer.
            // Init then runs before the control is hosted.
            _restoreFullSystemControl.ActionClickEventCallback = CreateRestoreSubTabCallback(FullSystemRestoreContentControl, _restoreFullSystemControl);
            _restoreFullSystemControl.Init();
            FullSystemRestoreContentControl.Content = _restoreFullSystemControl;
        }

        /// <summary>
        /// Follows the same pattern as the full-system restore tab, using the drives context and
        /// its own content host.
        /// </summary>
        private void InitRestoreDrivesPartitionsTab()
        {
            if (_restoreDrivesPartitionsControl != null)
            {
                _restoreDrivesPartitionsControl.Refresh(false, !IsHostingActiveRestoreWizard(_restoreDrivesPartitionsControl));
                return;
            }

            _restoreDrivesPartitionsControl = new ManageBackupsControl
            {
                IsTabMode = true,
                ViewMode = BackupTabViewMode.Restore,
                NavigationContext = RestoreNavigationContext.Drives,
                SetTitleCallback = SetTitle,
                SetToolbarActionsCallback = SetToolbarActions
            };
            _restoreDrivesPartitionsControl.ActionClickEventCallback = CreateRestoreSubTabCallback(DrivePartitionRestoreContentControl, _restoreDrivesPartitionsControl);
            _restoreDrivesPartitionsControl.Init();
            DrivePartitionRestoreContentControl.Content = _restoreDrivesPartitionsControl;
        }

        /// <summary>
        /// Follows the same pattern as the full-system restore tab, using the files context and its
        /// own content host.
        /// </summary>
        private void InitRestoreFilesTab()
        {
            if (_restoreFilesControl != null)
            {
                _restoreFilesControl.Refresh(false, !IsHostingActiveRestoreWizard(_restoreFilesControl));
                return;
            }

            _restoreFilesControl = new ManageBackupsControl
            {
                IsTabMode = true,
                ViewMode = BackupTabViewMode.Restore,
                NavigationContext = RestoreNavigationContext.Files,
                SetTitleCallback = SetTitle,
                SetToolbarActionsCallback = SetToolbarActions
            };
            _restoreFilesControl.ActionClickEventCallback = CreateRestoreSubTabCallback(FileRestoreContentControl, _restoreFilesControl);
            _restoreFilesControl.Init();
            FileRestoreContentControl.Content = _restoreFilesControl;
        }

        private void InitBackupDestinationsTab()
        {
            if (_backupDestinationsControl == null)
            {
                // The destinations control is created once with its own service and environment.
                // Its change event triggers BackupsChanged so that backup views stay in step, and
                // later entries only refresh it.
                _backupDestinationsControl = new BackupDestinationsControl(
                    new BackupDestinationService(),
                    new BackupDestinationEnvironment());
                _backupDestinationsControl.DestinationsChanged += (_, _) => BackupsChanged();
                BackupDestinationsHost.Content = _backupDestinationsControl;
            }
            else
            {
                _backupDestinationsControl.Refresh();
            }
        }

        internal void InitializeNavigation()
        {
            SelectDefaultNavigation();
        }

        // === Active-operation page (MainWindow as operation shell) ===

        private void CloseFinishedProgress()
        {
            // The field is cleared before ForceClose, so any handler reacting to the close already
            // sees no current progress view.
            if (_progress == null)
                return;

            OperationProgressView view = _progress;
            _progress = null;
            view.ForceClose();
        }

        private void OpenProgress(OperationProgressView view, bool bringToForeground = true)
        {
            // Handlers are attached before hosting, so closing and run end are seen whichever host
            // shows the view. Run end re-evaluates the lock because the view may then be terminal.
            view.Closed += (_, _) => OnProgressClosed(view);
            view.RunEnded += (_, _) => UpdateOperationNavigationLock();

            // A visible main window hosts the view on its operation page; the host is constructed
            // only for its effect on the view and the window. Otherwise a separate progress window
            // opens.
            if (IsVisible)
            {
                new OperationPageHost(this, view);

                if (bringToForeground)
                {
                    // While the deferred show is pending, IsNavigationLockedByOperation stays
                    // false. At background priority the page is shown only if this view is still
                    // the current one; the window is restored only in Fortress mode for a terminal
                    // view, and otherwise only the band visibility is updated.
                    _operationPageShowPending = true;
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        _operationPageShowPending = false;
                        if (_progress == view)
                            ShowOperationPage(restoreWindow: SharedConfig.IsFortressMode && view.IsTerminal);
                        else
                            UpdateOperationBandVisibility();
                    }));
                }
            }
            else
            {
                ProgressWindow window = new(view);
                window.Open(this, bringToForeground);
            }
        }

        private void OnMainWindowVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the window becomes visible while progress lives in a separate window, adoption
            // is queued rather than run inside the visibility change.
            if (IsVisible && _progress?.Host is ProgressWindow)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(AdoptProgressWindow));
        }

        private void AdoptProgressWindow()
        {
            // The conditions are re-checked because visibility or the current view may have
            // changed before the queued call ran.
            if (!IsVisible || _progress is not { } view || view.Host is not ProgressWindow window)
                return;

            // Foreground state and the old taskbar info are captured before the view is released
            // from its window.
            bool wasInForeground = window.IsInForeground;
            TaskbarItemInfo? oldTaskbar = view.Taskbar;

            window.ReleaseView();
            new OperationPageHost(this, view);

            // If the new host gave the view a different taskbar object, the old progress state and
            // value are copied over so the taskbar bar does not reset.
            if (oldTaskbar != null && view.Taskbar != null && !ReferenceEquals(oldTaskbar, view.Taskbar))
            {
                view.Taskbar.ProgressState = oldTaskbar.ProgressState;
                view.Taskbar.ProgressValue = oldTaskbar.ProgressValue;
            }

            // The operation page is brought forward only if the progress window had been in the
            // foreground.
            if (wasInForeground)
                ShowOperationPage(restoreWindow: false);

            UpdateOperationNavigationLock();
            UpdateOperationBandVisibility();
        }

        private void ShowOperationAlreadyRunning()
        {
            // When a wizard is active and progress sits on the operation page, only an
            // informational message is shown, and the wizard is kept. Otherwise, OK in the
            // OK/Cancel prompt brings the progress to the front.
            if (_shellState.HasActiveWorkflow && _progress?.Host is OperationPageHost)
            {
                MessageBoxEx.Show(Tools.Operation_AlreadyRunning_WizardKept,
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (MessageBoxEx.Show(Tools.Operation_AlreadyRunning,
                    Title, MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
            {
                BringProgressToForeground();
            }
        }

        private void ShowOperationPage(bool restoreWindow)
        {
            // The window is un-minimised, shown and activated. Topmost is then set and immediately
            // cleared, which raises the window above others without leaving it always on top.
            if (restoreWindow)
            {
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                if (!IsVisible)
                    Show();
                Activate();
                Topmost = true;
                Topmost = false;
            }

            // The origin tab is recorded only when switching to the operation tab, so repeated
            // calls never overwrite it with the operation tab itself.
            if (!TabItem_Operation.IsSelected)
            {
                _operationOriginTab = MainTabControl.SelectedItem as TabItem;
                TabItem_Operation.IsSelected = true;
            }

            UpdateOperationNavigationLock();
            UpdateOperationBandVisibility();
        }

        private void LeaveOperationPage()
        {
            if (!TabItem_Operation.IsSelected)
                return;

            // Leaving returns to the recorded origin tab, or to the start tab when there is none
            // or when it was the operation tab.
            TabItem target = _operationOriginTab != null && _operationOriginTab != TabItem_Operation
                ? _operationOriginTab
                : TabItem_Start;
            _operationOriginTab = null;

            target.IsSelected = true;
            UpdateOperationBandVisibility();
        }

        /// <summary>
        /// Navigation (tabs/tools) is locked while a non-detachable operation owns the
        /// window (wizards and Fortress Mode runs).
        /// </summary>
        private bool IsNavigationLockedByOperation
        {
            get
            {
                // The lock holds only for a non-detachable, non-terminal view hosted on the
                // operation page with no show pending. For example, a detachable operation or a
                // view still in a separate window never locks navigation.
                return _progress is { SupportsDetach: false, IsTerminal: false } &&
                       _progress.Host is OperationPageHost &&
                       !_operationPageShowPending;
            }
        }

        private void UpdateOperationNavigationLock()
        {
            bool shouldLock = IsNavigationLockedByOperation;
            // A non-empty list means navigation is currently locked, so the method returns when
            // the state already matches and repeated calls have no effect.
            if (shouldLock == (_lockedNavigation.Count > 0))
                return;

            if (shouldLock)
            {
                // Only tabs that are enabled now are collected, with the operation tab excluded,
                // so elements disabled for other reasons stay disabled after unlocking.
                foreach (object? item in MainTabControl.Items)
                {
                    if (item is TabItem tab && tab.IsEnabled && tab != TabItem_Operation)
                        _lockedNavigation.Add(tab);
                }
                if (ToolsDockPanel.IsEnabled)
                    _lockedNavigation.Add(ToolsDockPanel);

                foreach (UIElement element in _lockedNavigation)
                    element.IsEnabled = false;
            }
            else
            {
                // Exactly the elements this method disabled are re-enabled, then the list is
                // cleared to mark the unlocked state.
                foreach (UIElement element in _lockedNavigation)
                    element.IsEnabled = true;
                _lockedNavigation.Clear();
            }
        }

        private void InitRecoveryOverviewTab()
        {
            // The recovery page control is built once with its callbacks and refreshed on every
            // entry. The restart callback discards the boolean result.
            _recoveryOverviewControl ??= new MelsaRa.DiskImage.WinApp.UI.Recovery.RecoveryOverviewControl(_recoveryStateService)
            {
                ConfigureFortressModeCallback = ConfigureFortressModeFromRecovery,
                RemoveFortressModeCallback = DeactivateFortressModeFromRecovery,
                CreateStartupMediaCallback = CreateStartupMediaFromRecovery,
                RestartIntoRecoveryCallback = () => RestartIntoRecovery()
            };

            _recoveryOverviewControl.Refresh();
            RecoveryOverviewContentControl.Content = _recoveryOverviewControl;
            RecoveryOverviewContentControl.Description = PageDescriptions.ForRecovery();
        }

        private void ConfigureFortressModeFromRecovery()
        {
            // The refresh runs after StartFortressMode returns, so the page shows anything saved
            // through SaveSettingsCallback.
            StartFortressMode();
            RefreshRecoveryPage();
        }

        private void RefreshRecoveryPage()
        {
            _recoveryOverviewControl?.Refresh();
            RecoveryOverviewContentControl.Description = PageDescriptions.ForRecovery();
        }

        private void DeactivateFortressModeFromRecovery()
        {
            // The install path falls back to a payload directory lookup. If both are null,
            // string.Format inserts an empty string.
            string? installedTo = _recoveryStateService.GetFortressModeState().InstallPath
                ?? WinRE.GetProductPayloadDirectory("VELMEBEX");

            string message = string.Format(
                MelsaRa.DiskImage.Resources.Properties.Resources.FortressModeOverview_Deactivate_Confirm,
                installedTo);

            if (MessageBoxEx.Show(message, MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Actions are disabled while removal runs on a worker thread. State and UI updates
            // return to the UI thread through Dispatcher.Invoke.
            _recoveryOverviewControl?.SetActionsEnabled(false);

            Task.Run(() =>
            {
                bool removed = UI.Recovery.Services.FortressModeRemoval.Remove();

                Dispatcher.Invoke(() =>
                {
                    // The stored state is cleared even when removal failed, and the failure is
                    // reported only by the warning that follows.
                    _recoveryStateService.ClearFortressModeState();
                    _recoveryOverviewControl?.SetActionsEnabled(true);
                    RefreshRecoveryPage();

                    if (!removed)
                    {
                        MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.FortressModeOverview_Deactivate_Failed,
                            MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                });
            });
        }

        private void CreateStartupMediaFromRecovery()
        {
            LaunchStartupMediaCreation();
        }

        /// <summary>
        /// Starts startup media creation and records a successful result on the recovery page.
        /// </summary>
        public bool LaunchStartupMediaCreation()
        {
            // Only a successful result is recorded and refreshed on the recovery page; the return
            // value is whatever CreateBootMedium returns.
            return CreateBootMedium(result =>
            {
                if (!result.Success)
                    return;

                _recoveryStateService.RecordStartupMediaCreated(result.MediaType, result.Target);
                RefreshRecoveryPage();
            });
        }

        public bool CanRestartIntoRecovery()
        {
            // Stale Fortress Mode state is refreshed before it is read. A restart is possible only
            // when the state is Available and an identifier is stored.
            _recoveryStateService.RefreshFortressModeStateIfStale();

            return _recoveryStateService.GetFortressModeState().Status == Shared.Recovery.RecoveryStatus.Available
                && !string.IsNullOrWhiteSpace(SharedConfig.GlobalSettings.ExclusiveModeIdentifier);
        }

        public bool RestartIntoRecoveryAndRestore(string imagePath)
        {
            // The image must exist before any restart, and a missing or blank path shows a warning
            // and returns false.
            if (string.IsNullOrWhiteSpace(imagePath) || !System.IO.File.Exists(imagePath))
            {
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.RestartAndRestore_ImageMissing,
                    "Northwind DiskImage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return RestartIntoRecovery(imagePath);
        }

        public bool RestartIntoRecovery()
        {
            // A null image path means restarting into recovery without a restore image.
            return RestartIntoRecovery(null);
        }
    }
}
