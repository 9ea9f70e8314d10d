/*
 * Main application window logic for closing the app, keyboard and mouse back-navigation, and
 * switching between tabs. Closing runs through `Window_Closing`: it may cancel a running
 * operation, saves settings, then either closes for a restart, shuts down or restarts in Fortress
 * Mode, or shows one-time notices before closing. A tab change goes through
 * `MainTabControl_SelectionChanged`. It may snap back to the previous tab when an operation locks
 * navigation or the user refuses to leave a workflow. It then cancels or resets tab actions and
 * updates `_shellState`. Tab content is set up only after an engine or drive readiness task
 * succeeds. `_suppressSelectionChanged`, `_navigationConfirmed` and `_previouslySelectedTab` carry
 * state between the handler's re-entrant calls.
 */
using Microsoft.Win32;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Client.Adapter.EngineAdapter;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.WinApp.Licensing;
using MelsaRa.DiskImage.WinApp.UI;
using MelsaRa.DiskImage.WinApp.UI.Backup;
using MelsaRa.DiskImage.WinApp.UI.Clone;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.WinApp.UI.Onboarding;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Progress;
using MelsaRa.DiskImage.WinApp.UI.Recovery;
using MelsaRa.DiskImage.WinApp.UI.Reports;
using MelsaRa.DiskImage.WinApp.UI.Restore;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.DiskImage.WinApp.UI.Tools;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;
using MelsaRa.Shared.FortressMode.Logic;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.Shared.FileSystem.Support;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Res = MelsaRa.DiskImage.Resources.Properties.Resources;
using BreadcrumbItem = MelsaRa.DiskImage.WinApp.UI.Controls.BreadcrumbItem;

namespace MelsaRa.DiskImage.WinApp.Main
{
  public partial class MainWindow : Window
  {

    private static FieldInfo _menuDropAlignmentField;

    /// <summary>
    /// Set around selection changes made by code, so the handler called again by WPF returns at
    /// once instead of running the leave-confirmation logic again.
    /// </summary>
    private bool _suppressSelectionChanged = false;
    /// <summary>
    /// Set after the user agrees to leave a workflow, so that the re-selection of the target tab
    /// skips the confirmation check once; reset when a change is fully handled.
    /// </summary>
    private bool _navigationConfirmed = false;
    /// <summary>
    /// Last tab the handler accepted; it is reselected when a workflow must not be left.
    /// </summary>
    private TabItem _previouslySelectedTab = null;

    private UI.Backup.CreateBackupControl _createBackupControl;

    /// <summary>
    /// Replacing the control with a different instance first discards the old control's unsaved
    /// changes; assigning the same instance, or assigning when none was set, just stores the value.
    /// </summary>
    private UI.Backup.CreateBackupControl CreateBackupControl
    {
      get => _createBackupControl;
      set
      {
        if (_createBackupControl != null && _createBackupControl != value)
          _createBackupControl.DiscardUnsavedChanges();
        _createBackupControl = value;
      }
    }
    private BackupScope? _activeBackupScope = null;
    private BackupsOverviewView _backupsOverviewView;
    private ManageOneBackupControl _backupTabManageControl;
    /// <summary>
    /// While true, leaving the backup and clone/migrate tab groups cancels the backup action.
    /// </summary>
    private bool _isBackupTabAction = false;

    public static MainWindow Instance { get; private set; }

    /// <summary>
    /// The held-back plan is withdrawn first. In background runs nothing else is saved. Window
    /// placement is skipped in Fortress Mode, and it is only written when it differs from the
    /// stored value, so an unchanged position causes no save.
    /// </summary>
    private void SaveSettings()
    {
      CreateBackupControl?.WithdrawHeldBackPlan();

      if (!StartParameters.RunBackupInBackground && !SharedConfig.IsFortressMode)
      {
        string placement = MainWindowEx.GetPlacement(this);
        // A null placement leaves the stored position as it was.
        if (placement != null && SharedConfig.UserSettings.WindowPosition != placement)
        {
          SharedConfig.UserSettings.WindowPosition = placement;
          SharedConfig.UserSettings.Save();
        }
      }

      if (!StartParameters.RunBackupInBackground)
      {
        // When a create-backup control exists, the global save is passed in as a callback, so it
        // runs through that control's own plan-saving step.
        if (CreateBackupControl != null)
          CreateBackupControl.SaveWithPlanAsSaved(() => SharedConfig.GlobalSettings.Save());
        else
          SharedConfig.GlobalSettings.Save();
      }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // A relaunch after an error skips every prompt below and only tries to cancel, save and
      // close.
      if (App.IsRelaunchingAfterError)
      {
        CloseForRelaunchAfterError();
        return;
      }

      // The property pattern matches only when a progress view exists, cannot detach, has not
      // finished and has no cancel pending. If the user declines to cancel, the close is stopped
      // before any settings are saved.
      if (_progress is { SupportsDetach: false, IsTerminal: false, CancelRequested: false })
      {
        if (_progress.ProgressControl.AskUserForCancel())
          Cancel();
        else
        {
          e.Cancel = true;
          return;
        }
      }

      // Settings are saved before every exit path below, including the Fortress Mode prompt whose
      // default case still cancels the close.
      SaveSettings();

      if (App.ShutDownAfterProcess)
      {
        CloseProgressWindowForAppExit();
        return;
      }

      // In Fortress Mode the user must pick restart or shutdown. Any other answer cancels the
      // close, and the window stays open.
      if (SharedConfig.IsFortressMode)
      {
        switch (FortressModeExit.AskUserForRestartOrShutdown())
        {
          case FortressModeExit.ExitAction.Restart:
            CloseProgressWindowForAppExit();
            Restart();
            return;
          case FortressModeExit.ExitAction.Shutdown:
            CloseProgressWindowForAppExit();
            Shutdown();
            return;
          default:
            e.Cancel = true;
            return;
        }
      }

      if (ForceClose || App.RunInBackground)
      {
        CloseProgressWindowForAppExit();
        return;
      }

      // The notice appears only while a session is running. The flag is saved before the message
      // box opens, so the notice is shown at most once.
      if (_currentSession != null && !SharedConfig.UserSettings.AppCloseKeepsJobRunningNoticeShown)
      {
        SharedConfig.UserSettings.AppCloseKeepsJobRunningNoticeShown = true;
        SharedConfig.UserSettings.Save();
        MessageBoxEx.Show(Res.AppClose_JobKeepsRunning_Msg, Res.AppClose_JobKeepsRunning_Title,
                          MessageBoxButton.OK, MessageBoxImage.Information, false);
      }

      // The registration wizard is shown before the progress window closes, and the live-update
      // check runs after it.
      _appLicensing.ShowRegWizardOnCloseOrMinimize();
      CloseProgressWindowForAppExit();
      _appLicensing.CheckForLiveUpdateAfterExit();
    }

    /// <summary>
    /// Each phase has its own try block, so a failure while cancelling or saving still lets the
    /// progress window close. Errors are only logged as warnings, and logging is skipped when no
    /// log exists.
    /// </summary>
    private void CloseForRelaunchAfterError()
    {
      try
      {
        if (_progress is { SupportsDetach: false, IsTerminal: false, CancelRequested: false })
          Cancel();
        SaveSettings();
      }
      catch (Exception ex)
      {
        Internals.Log?.Warning("Closing for the restart after an error: " + ex.Message);
      }

      try
      {
        CloseProgressWindowForAppExit();
      }
      catch (Exception ex)
      {
        Internals.Log?.Warning("Closing the progress window for the restart after an error: " + ex.Message);
      }
    }

    /// <summary>
    /// A null progress view is tolerated; the operation band is hidden in either case.
    /// </summary>
    private void CloseProgressWindowForAppExit()
    {
      _progress?.ForceClose();
      HideOperationBand();
    }

    /// <summary>
    /// Escape runs the active tab content's back command. It does nothing when the event is already
    /// handled, when focus is in a text or password box (Escape stays with the field), or when the
    /// command cannot execute. The event is marked handled before the command runs.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Handled || e.Key != Key.Escape)
        return;

      if (Keyboard.FocusedElement is TextBoxBase or PasswordBox)
        return;

      ICommand backCommand = GetActiveTabItemContentControl()?.BackCommand;
      if (backCommand == null || !backCommand.CanExecute(null))
        return;

      e.Handled = true;
      backCommand.Execute(null);
    }

    /// <summary>
    /// The first extra mouse button goes back one step in the active wizard, if there is one.
    /// </summary>
    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.XButton1 == MouseButtonState.Pressed)
      {
        e.Handled = true;
        WizardNavigation.ActiveInstance?.InvokePreviousClick();
      }
    }

    private void Footer_SettingsClicked(object sender, EventArgs e)
    {
      ActionEventCallback(ActionEventEnum.Settings);
    }

    private void Footer_AboutClicked(object sender, EventArgs e)
    {
      ActionEventCallback(ActionEventEnum.About);
    }

    private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // SelectionChanged is a bubbling routed event, so selectors nested inside the tabs also
      // raise it here; only changes of the main tab control itself are handled.
      if (e.Source != MainTabControl)
        return;
      if (_suppressSelectionChanged)
        return;

      TabItem selectedTab = MainTabControl.SelectedItem as TabItem;
      // While an operation locks navigation, any other tab snaps back to the operation tab. That
      // selection calls the handler again, which then takes the normal path.
      if (IsNavigationLockedByOperation && selectedTab != TabItem_Operation)
      {
        TabItem_Operation.IsSelected = true;
        return;
      }

      // Confirmation is needed only when a workflow is active, a previous tab is known, the tab
      // really changes, and this change was not already confirmed. The workflow step is synced
      // first, so `RequiresConfirmationToLeave` reflects the current step.
      if (!_navigationConfirmed && _shellState.HasActiveWorkflow && _previouslySelectedTab != null &&
          selectedTab != _previouslySelectedTab)
      {
        SyncWorkflowStep();
        if (_shellState.RequiresConfirmationToLeave)
        {
          // The previous tab is reselected while the user is asked, so the old page stays visible
          // during the prompt.
          _suppressSelectionChanged = true;
          _previouslySelectedTab.IsSelected = true;
          _suppressSelectionChanged = false;
          if (!CanLeaveCurrentWorkflow())
          {
            _suppressSelectionChanged = true;
            MainTabControl.SelectedItem = _previouslySelectedTab;
            _suppressSelectionChanged = false;
            _navigationConfirmed = false;
            return;
          }
          // After confirmation the target tab is selected again. That nested call passes the check
          // because of the flag and does the remaining work, so this call returns.
          _navigationConfirmed = true;
          selectedTab.IsSelected = true;
          return;
        }
      }

      _navigationConfirmed = false;
      _previouslySelectedTab = selectedTab;
      AppSection? section = GetSectionForSelectedTab();

      // The backup action is cancelled when the new tab is outside both the backup and
      // clone/migrate groups. It is also cancelled when a backup tab is selected while a workflow
      // is active. A discard hint is noted before each cancel.
      if (_isBackupTabAction && !IsBackupChildSelected() && !IsCloneMigrateChildSelected())
      {
        NoteWizardDiscardForHint();
        CancelBackupTabAction();
      }
      else if (_isBackupTabAction && IsBackupChildSelected() && _shellState.HasActiveWorkflow)
      {
        NoteWizardDiscardForHint();
        CancelBackupTabAction();
      }

      // The manage-backups action ends when leaving the restore tabs and the tasks tab, or when
      // moving to a restore tab that does not host the active restore wizard. Otherwise the
      // restore lists and selections reset once the restore group is left, and the task list
      // resets once the tasks tab is left.
      if (_isManageBackupsTabAction && !IsRestoreChildSelected() && !TabItem_Tasks.IsSelected)
      {
        NoteWizardDiscardForHint();
        CancelManageBackupsTabAction();
      }
      else if (_isManageBackupsTabAction && IsRestoreChildSelected() && _activeRestoreContentControl != null &&
               !IsTargetTabHostingActiveWizard(selectedTab))
      {
        NoteWizardDiscardForHint();
        CancelManageBackupsTabAction();
      }
      else
      {
        if (!IsRestoreChildSelected())
        {
          _restoreOverviewControl?.ResetToListStage();
          ResetAllRestoreSelections();
        }
        if (!TabItem_Tasks.IsSelected)
          TasksControl?.ResetToListStage();
      }

      // A real section change clears the transient workflow controls and resets the workflow and
      // step. Tabs with no section keep the current section unchanged.
      if (section.HasValue && section.Value != _shellState.CurrentSection)
      {
        NoteWizardDiscardForHint();
        ClearTransientWorkflowControls(section.Value);
        _shellState.CurrentWorkflow = AppWorkflow.None;
        _shellState.CurrentStep = WorkflowStep.None;
      }
      if (section.HasValue)
        _shellState.CurrentSection = section.Value;

      // Content is set up before the toolbar, breadcrumb and operation band are refreshed.
      InitializeSelectedTabContentWhenReady();
      RefreshToolbarForSelectedTab();
      UpdateBreadcrumb();
      UpdateOperationBandVisibility();
    }

    /// <summary>
    /// With no gate, or a gate that already succeeded, content is set up at once. Otherwise the
    /// async path waits; a gate that already failed also goes that way, so its error is reported.
    /// </summary>
    private void InitializeSelectedTabContentWhenReady()
    {
      Task readinessGate = GetReadinessGateForSelectedTab();
      if (readinessGate == null || readinessGate.IsCompletedSuccessfully)
      {
        InitializeSelectedTabContent();
        return;
      }
      _ = InitializeSelectedTabContentWhenReadyAsync(readinessGate);
    }

    private void InitializeSelectedTabContent()
    {
      if (TabItem_Backup.IsSelected)
        InitBackupTab();
      else if (TabItem_BackupEntirePC.IsSelected)
        InitBackupEntirePcTab();
      else if (TabItem_BackupDrivesPartitions.IsSelected)
        InitBackupDrivesPartitionsTab();
      else if (TabItem_BackupFiles.IsSelected)
        InitBackupFilesTab();
      else if (TabItem_CloneMigrate.IsSelected)
        InitCloneMigrateOverviewTab();
      else if (TabItem_Clone.IsSelected)
        InitCloneTab();
      else if (TabItem_Restore.IsSelected)
        InitRestoreTab();
      else if (TabItem_RestoreBackups.IsSelected)
        InitRestoreBackupsTab();
      else if (TabItem_RestoreFullSystem.IsSelected)
        InitRestoreFullSystemTab();
      else if (TabItem_RestoreDrivesPartitions.IsSelected)
        InitRestoreDrivesPartitionsTab();
      else if (TabItem_RestoreFiles.IsSelected)
        InitRestoreFilesTab();
      else if (TabItem_Tasks.IsSelected)
        InitTasksTab();
      else if (TabItem_Reports.IsSelected)
        InitReportsTab();
      else if (TabItem_Recovery.IsSelected)
        InitRecoveryOverviewTab();
      else if (TabItem_Tools.IsSelected)
        InitToolsTab();
      else if (TabItem_BackupDestinations.IsSelected)
        InitBackupDestinationsTab();
      else if (TabItem_BackupUtilities.IsSelected)
        InitBackupUtilitiesTab();
      else if (TabItem_RestoreUtilities.IsSelected)
        InitRestoreUtilitiesTab();
      else if (TabItem_Start.IsSelected)
        RestoreOverviewToolbar();
    }

    /// <summary>
    /// Start and Operation need no gate. Overview, list, task and report tabs wait for the engine;
    /// every other tab waits for the drives. For example, `TabItem_Clone` returns `DrivesReady`.
    /// </summary>
    private Task GetReadinessGateForSelectedTab()
    {
      if (TabItem_Start.IsSelected || TabItem_Operation.IsSelected)
        return null;

      if (TabItem_CloneMigrate.IsSelected || TabItem_Restore.IsSelected || TabItem_RestoreBackups.IsSelected ||
          TabItem_Tasks.IsSelected || TabItem_Reports.IsSelected)
        return App.EngineReady;

      return App.DrivesReady;
    }

    /// <summary>
    /// If readiness fails and onboarding was completed this session, the completed flag is cleared
    /// and saved. The Start tab is then selected, and since it has no gate, that selection sets up
    /// without waiting.
    /// </summary>
    private async Task InitializeSelectedTabContentWhenReadyAsync(Task readinessGate)
    {
      if (!await EnsureReadyAsync(readinessGate))
      {
        if (OnboardingCompletedThisSession && SharedConfig.UserSettings.HasCompletedOnboarding)
        {
          SharedConfig.UserSettings.HasCompletedOnboarding = false;
          SharedConfig.UserSettings.Save();
        }
        TabItem_Start.IsSelected = true;
        return;
      }
      InitializeSelectedTabContent();
    }

    /// <summary>
    /// The busy overlay is shown only when the task has not already succeeded. `finally` hides it
    /// on both success and failure. A faulted or cancelled task throws on await; the error is
    /// logged and shown, and the method returns false.
    /// </summary>
    private async Task<bool> EnsureReadyAsync(Task readyTask)
    {
      if (readyTask.IsCompletedSuccessfully)
        return true;

      ShowEngineBusy(true);
      try
      {
        await readyTask;
        return true;
      }
      catch (Exception ex)
      {
        Internals.Log?.Error("DiskImage engine is not available", ex);
        MessageBoxEx.Show(string.Format(Res.Startup_BackupEngineNotAvailable_Msg, UserFacingError.Describe(ex)),
                          Res.Startup_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
        return false;
      }
      finally
      {
        ShowEngineBusy(false);
      }
    }

    private void ShowEngineBusy(bool show)
    {
      EngineBusyOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private bool IsBackupChildSelected()
    {
      return TabItem_Backup.IsSelected || TabItem_BackupEntirePC.IsSelected ||
             TabItem_BackupDrivesPartitions.IsSelected || TabItem_BackupFiles.IsSelected;
    }

    private bool IsRestoreChildSelected()
    {
      return TabItem_Restore.IsSelected || TabItem_RestoreBackups.IsSelected || TabItem_RestoreFullSystem.IsSelected ||
             TabItem_RestoreDrivesPartitions.IsSelected || TabItem_RestoreFiles.IsSelected;
    }

    private bool IsCloneMigrateChildSelected()
    {
      return TabItem_CloneMigrate.IsSelected || TabItem_Clone.IsSelected;
    }

    private bool IsRecoveryChildSelected()
    {
      return TabItem_Recovery.IsSelected;
    }

    /// <summary>
    /// Each restore tab is matched to its own content control. The result is true only when that
    /// control hosts the active restore wizard. For example, the files tab with
    /// `FileRestoreContentControl` active gives true; any tab with no active wizard gives false.
    /// </summary>
    private bool IsTargetTabHostingActiveWizard(TabItem tab)
    {
      if (_activeRestoreContentControl == null || tab == null)
        return false;

      if (tab == TabItem_RestoreBackups)
        return _activeRestoreContentControl == RestoreBackupsContentControl;
      if (tab == TabItem_RestoreFullSystem)
        return _activeRestoreContentControl == FullSystemRestoreContentControl;
      if (tab == TabItem_RestoreDrivesPartitions)
        return _activeRestoreContentControl == DrivePartitionRestoreContentControl;
      if (tab == TabItem_RestoreFiles)
        return _activeRestoreContentControl == FileRestoreContentControl;
      return tab == TabItem_Restore && _activeRestoreContentControl == RestoreContentControl;
    }

    /// <summary>
    /// The Start tab has no toolbar. The backup overview (when no backup action is open),
    /// clone/migrate and recovery tabs get fixed titles. Other tabs refresh the toolbar of the
    /// first `BaseControl` found in a `ContentControl` of their panel. Tabs whose content is not a
    /// `Panel` change nothing.
    /// </summary>
    private void RefreshToolbarForSelectedTab()
    {
      if (TabItem_Start.IsSelected)
        return;

      if (TabItem_Backup.IsSelected && !_isBackupTabAction)
      {
        SetTitle(Res.Dashboard_Title, PageDescriptions.ForBackup(), false);
        return;
      }
      if (TabItem_CloneMigrate.IsSelected)
      {
        SetTitle(Res.CloneMigrateOverview_Title, Res.CloneMigrateOverview_Explanation, false);
        return;
      }
      if (TabItem_Recovery.IsSelected)
      {
        SetTitle(Res.RecoveryOverview_Title, Res.RecoveryOverview_Explanation, false);
        return;
      }

      if (MainTabControl.SelectedItem is TabItem { Content: Panel panel })
      {
        foreach (UIElement child in panel.Children)
        {
          if (child is ContentControl { Content: BaseControl baseControl })
          {
            baseControl.RefreshToolbar();
            return;
          }
        }
      }
    }

    /// <summary>
    /// Selecting the Start tab goes through the selection handler like a user click.
    /// </summary>
    internal void SelectDefaultNavigation()
    {
      TabItem_Start.IsSelected = true;
    }

    private List<BreadcrumbItem> _lastBreadcrumb;
    private UI.Clone.CreateCloneControl CreateCloneControl;
    private bool ForceClose = false;
    private bool _isClosing = false;
    private DashboardControl DashboardControl;
    private AboutDialog AboutDialog;
    private Guid? InstalledProductCode;
    private bool _waitingForAllDrives = false;
    private UI.ManageBackups.ManageBackupsControl TasksControl;
    private bool _isManageBackupsTabAction = false;
    private BackupTabViewMode? _activeWizardTab;
    private ContentControl _activeRestoreContentControl;
    private ManageBackupsControl _activeRestoreManageControl;
    private System.Action _activeRestoreReturnToPage;
    private RestoreOverviewView _restoreSectionOverview;
    private ManageBackupsControl _restoreOverviewControl;
    private ManageBackupsControl _restoreFullSystemControl;
    private ManageBackupsControl _restoreDrivesPartitionsControl;
    private ManageBackupsControl _restoreFilesControl;
    private UI.Clone.CloneMigrateTabControl _cloneMigrateTabControl;
    private CloneMigrateOverviewControl _cloneMigrateOverviewControl;
    private BackupDestinationsControl _backupDestinationsControl;
    private TabItem _operationOriginTab;
    private bool _operationPageShowPending;
    private RecoveryOverviewControl _recoveryOverviewControl;
    private static MainWindow _fortressModeRestartGuardHost;
    private static bool _fortressModeRestartGuardRegistered;
    private ReportsControl _reportsControl;
    private UI.Restore.CreateRestoreControl CreateRestoreControl;
    private Guid? _reconcilingPlanId = null;
    private Guid? _reportedRunningPlanId = null;
    private string _serviceBackupJobId = null;
    private string _serviceCancelRequestedJobId = null;
    private OperationSession _currentSession = null;
    private CancellationTokenSource _currentSessionCts = null;
    private OperationProgressView _progress = null;
    private BackupAndRestoreProgressControl _progressControl;
    private bool _operationBandCompleted = false;
    /// <summary>
    /// Volatile, so a write from one thread is seen by reads on other threads without extra
    /// locking.
    /// </summary>
    private volatile bool _userCancelledRun = false;
    private ServiceRunReportSynchronizer _serviceRunReportSynchronizer;
    private ScheduleStatusCache _firstScheduleStatusWatched;
    /// <summary>
    /// Volatile for the same reason as `_userCancelledRun`.
    /// </summary>
    private volatile string _observedServiceRunJobId;
    private UI.Tools.ToolsControl ToolsControl;
    private UtilitiesView _backupUtilitiesView;
    private UtilitiesView _restoreUtilitiesView;
    private DispatcherTimer _shellHintTimer;

    private AppLicensing _appLicensing;

    private ResDictSwitch ResDictSwitch;
    /// <summary>
    /// WPF pack URI for resource dictionaries embedded in the shared assembly; the folder ends with
    /// a slash so file names can be appended.
    /// </summary>
    private const string DictionariesPath = "pack://application:,,,/MelsaRa.DiskImage.Shared;component/Resources/Dictionaries/";
    private const string RegWizardDictionariesPath = "pack://application:,,,/MelsaRa.License.RegWizardLib;component/UIElements/ResourceDictionaries/";

    private bool _navCollapseInitialized = false;

    private OnboardingControl _onboardingControl;
  }
}
