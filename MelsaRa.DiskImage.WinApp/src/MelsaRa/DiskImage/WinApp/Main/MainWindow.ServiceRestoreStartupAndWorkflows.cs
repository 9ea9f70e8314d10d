/*
 * Starts disk-image restores through the engine service, picks up a restore job that is already
 * running when the app starts, builds and starts the main window, and tracks where the user is in
 * the backup, restore and clone wizards. A service restore checks its mappings and any running
 * operation, opens the progress view, asks for network credentials and builds the engine request.
 * It then starts the engine job and hands the job id to an OperationSession, whose Completed event
 * finishes the restore on the dispatcher. _serviceStartCancel, _serviceBackupJobId and
 * _currentSession/_currentSessionCts are shared between the start path, the session callback and
 * the cold-start reattach. Wizard position lives in _shellState, and SyncWorkflowStep refreshes
 * its step from the active workflow control before any decision that depends on it.
 */
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Licensing;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Communication;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.WinApp.Licensing;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Progress;
using MelsaRa.DiskImage.WinApp.UI.Recovery.Services;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using TabItemContentControl = MelsaRa.DiskImage.Shared.Controls.TabItemContentControl;
using AppToolbarControl = MelsaRa.DiskImage.Shared.Controls.AppToolbarControl;
namespace MelsaRa.DiskImage.WinApp.Main;
public partial class MainWindow : Window
{
    private readonly List<UIElement> _lockedNavigation = [];

    private readonly IRecoveryStateService _recoveryStateService = new RecoveryStateService();
    private readonly HashSet<Guid> _retentionPlanIds = [];

    // Serializes user-initiated start attempts against cancels that arrive before the engine job exists.
    private readonly ServiceStartCancelGate _serviceStartCancel = new();

    /// <summary>
    /// Holds the current section, workflow and step; the step is only trustworthy right after
    /// SyncWorkflowStep has refreshed it from the active control.
    /// </summary>
    private readonly MainShellState _shellState = new();

    private AbortMessage AbortMessage = new();

    private readonly TrayNavigationMessage _trayNavigation = new();

    /// <summary>
    /// Every exception, including the two validation throws below, lands in the catch, which
    /// reports a cancelled or failed TaskResult through CompleteServiceRestore, so callers never
    /// see an exception. Example: 2 mappings for 3 confirmed pairs throws the mismatch error and
    /// ends as Result -1 carrying that message.
    /// </summary>
    private async Task StartRestoreViaServiceAsync(
    BackupSet backupSet,
    BackupFile backupFileToRestore,
    List<RestoreVolumeMappingDto> mappings,
    int confirmedPairCount)
    {
        try
        {
            // Without any mapping the engine cannot restore anything; report it as a clear error.
            if (mappings.Count == 0)
            {
                throw new InvalidOperationException(DiskImage.Resources.Properties.Resources.ServiceRestore_NoMappings_Error);
            }

            // Every confirmed pair needs its own mapping, otherwise the engine rejects the restore.
            if (mappings.Count != confirmedPairCount)
            {
                throw new InvalidOperationException(string.Format(
                    DiskImage.Resources.Properties.Resources.ServiceRestore_TargetsMismatch_Error,
                    mappings.Count,
                    confirmedPairCount));
            }

            // The check for imaging elsewhere runs only when this window has no operation of its
            // own; a block here, or from BlockIfOperationRunning below, returns without reporting
            // any result.
            if (!IsOperationRunning && await BlockIfServiceImagingElsewhereAsync())
            {
                return;
            }

            if (BlockIfOperationRunning())
            {
                return;
            }

            // Synchronously, before any await — pre-start cancels are seen from here on.
            _serviceStartCancel.BeginStart();

            // Show the live-progress window before the engine request so the first status is
            // already attached.
            ShowServiceRestoreProgressWindow(backupSet, backupFileToRestore);

            CreateRestoreFinished(false);

            HookExternalAbort();

            // Ask for network credentials the same way the backup does.
            await EnsureServiceNetworkCredentialsAsync(backupFileToRestore.Filename);

            // Built only after the credential prompt has finished, so the request reflects
            // whatever that prompt resolved.
            EngineRestoreRequest request = BuildEngineRestoreRequest(backupSet, backupFileToRestore, mappings);

            // A cancel that arrived before the engine job was created.
            if (IsServiceStartCancelled("restore"))
            {
                // No engine job exists yet, so there is nothing to cancel on the service; only the
                // local cancelled result is reported.
                CompleteServiceRestore(CancelledBeforeStartResult(backupFileToRestore.Filename));
                return;
            }

            // _serviceBackupJobId also holds restore job ids; the session completion and the
            // cold-start reattach write the same field.
            EngineJob job = await App.Engine.StartRestoreAsync(request);
            _serviceBackupJobId = job.Id;

            Logging.Internals.Log?.Info($"Service restore started: jobId={job.Id}, image={backupFileToRestore.Filename}, targets={mappings.Count}");

            // A cancel click that landed while the await above was in flight.
            ForwardCancelRequestedDuringStart(job.Id);

            // Monitoring starts only after the job id is stored and any early cancel has been
            // forwarded.
            StartRestoreOperationSession(backupFileToRestore, job.Id);
        }
        catch (Exception ex)
        {
            // EndStart returning true is taken to mean a cancel was requested while starting, so
            // the exception is treated as a result of that cancel rather than as a failure.
            if (_serviceStartCancel.EndStart())
            {
                // The operation was already cancelled; report it as cancelled, not as failed.
                Logging.Internals.Log?.Warning("Service restore was cancelled while starting; the start failed: " + ex.Message);
                CompleteServiceRestore(CancelledBeforeStartResult(backupFileToRestore.Filename));
                return;
            }

            Logging.Internals.Log?.Error("Failed to start or monitor service restore", ex);
            // Result -1 with Cancelled false marks a failed start, and the exception message
            // becomes the error text shown for it.
            CompleteServiceRestore(new TaskResult
            {
                Result = -1,
                Cancelled = false,
                Filename = backupFileToRestore.Filename,
                ErrorInformation = ex.Message
            });
        }
    }

    /// <summary>
    /// Replaces any finished progress view with a fresh restore view for the plan, routes its
    /// status into the operation band and opens it; the cold-start reattach passes false so the
    /// window is not pulled to the front.
    /// </summary>
    private void ShowServiceRestoreProgressWindow(BackupSet backupSet, BackupFile backupFileToRestore, bool bringToForeground = true)
    {
        CloseFinishedProgress();

        ulong imageSize = 0;
        // The size only seeds the progress view; a missing or unreadable image leaves it at 0
        // instead of stopping the restore.
        try { imageSize = (ulong)new FileInfo(backupFileToRestore.Filename).Length; } catch { }
        OperationProgressView opView = new() { PlanId = backupSet.ID };
        opView.InitRestore(backupSet, backupFileToRestore, imageSize);
        _progress = opView;
        _progressControl = opView.ProgressControl;
        _progressControl.StatusUpdated += (_, s) => UpdateOperationBand(s);

        OpenProgress(opView, bringToForeground);
        // The band uses the set's description, falling back to the window title when that is null,
        // empty or whitespace.
        ShowOperationBand(string.IsNullOrWhiteSpace(backupSet?.Description) ? Title : backupSet.Description);
    }

    /// <summary>
    /// Create a fresh operation session for a restore job and register it as the current one.
    /// </summary>
    private void StartRestoreOperationSession(BackupFile backupFileToRestore, string jobId)
    {
        // The previous session's token is cancelled and disposed before being replaced, so an
        // older session's RunAsync is told to stop.
        _currentSessionCts?.Cancel();
        _currentSessionCts?.Dispose();
        CancellationTokenSource cts = new();

        OperationSession session = new(App.Engine, jobId, OperationKind.Restore);
        session.StatusChanged += (_, s) => UpdateProgressControl(s);
        session.Completed += async (_, outcome) =>
        {
            // A completion from a session that a later call replaced is ignored, so it cannot
            // clear the newer job id or report an outcome on its behalf.
            if (!ReferenceEquals(_currentSession, session))
                return; // superseded by another operation

            // Cleared before the outcome is processed, because the job is no longer running on the
            // engine.
            _serviceBackupJobId = null;
            // The completion clears the session, reports the outcome and acknowledges the job.
            await await Dispatcher.InvokeAsync(() => CompleteServiceRestoreAsync(session, backupFileToRestore, outcome));
        };

        // The session is registered before RunAsync starts, so even an immediate Completed event
        // passes the ReferenceEquals check above.
        _currentSession = session;
        _currentSessionCts = cts;
        // The task is discarded; progress and the outcome arrive only through StatusChanged and
        // Completed.
        _ = session.RunAsync(cts.Token);
    }

    /// <summary>
    /// Single exit for service restores that end before or at start, all routed through
    /// FinishProcess.
    /// </summary>
    private void CompleteServiceRestore(TaskResult taskResult)
    {
        FinishProcess(taskResult);
    }

    /// <summary>
    /// Used when the app starts while the engine is already restoring: it rebuilds the set and file
    /// from the job, reopens progress without taking focus and resumes monitoring. If either part
    /// cannot be rebuilt, only a warning is logged and this window does not monitor the job.
    /// </summary>
    private void ReattachRunningRestoreJob(EngineJob job)
    {
        (BackupSet backupSet, BackupFile backupFile) = ReconstructFromJob(job);
        if (backupSet is null || backupFile is null)
        {
            Logging.Internals.Log?.Warning("Cold-start reattach: cannot reconstruct running restore job " + job.Id + ".");
            return;
        }

        Logging.Internals.Log?.Info("Cold-start: reattaching running restore job " + job.Id + ".");
        ShowServiceRestoreProgressWindow(backupSet, backupFile, false);
        _serviceBackupJobId = job.Id;
        StartRestoreOperationSession(backupFile, job.Id);
    }

    private static EngineRestoreRequest BuildEngineRestoreRequest(
       BackupSet backupSet,
       BackupFile backupFileToRestore,
       List<RestoreVolumeMappingDto> mappings)
    {
        // Restores always target the given mappings, never the original location, skip
        // verification and overwrite existing data. A null backupSet yields empty BackupSetId and
        // BackupSetName entries, a null Description and no password; otherwise the secure password
        // becomes a plain string only when the set declares one.
        return new EngineRestoreRequest
        {
            // A mapped-drive image path is handed to the engine as a UNC path.
            ImagePath = NetworkDrivePathResolver.ResolveMappedDriveToUnc(backupFileToRestore.Filename) ?? backupFileToRestore.Filename,
            RestoreToOriginalLocation = false,
            VerifyBeforeRestore = false,
            OverwriteExisting = true,
            Description = backupSet?.Comments,
            ContextMetadata = new Dictionary<string, string>
            {
                ["BackupSetId"] = backupSet?.ID.ToString() ?? string.Empty,
                ["BackupSetName"] = backupSet?.Description ?? string.Empty,
                ["OperationKind"] = "Restore",
                ["Destination"] = backupFileToRestore.Filename
            },
            Mappings = mappings,
            Password = backupSet != null && backupSet.HasRestorePassword
                ? SecureStringEx.ConvertToString(backupSet.RestoreSecurePassword)
                : null
        };
    }

    /// <summary>
    /// Shows a discard hint only for a workflow that was configured but never started; initial,
    /// running, completed or untouched wizards produce no hint. Every workflow other than restore
    /// or clone gets the backup wording.
    /// </summary>
    private void NoteWizardDiscardForHint()
    {
        if (!_shellState.HasActiveWorkflow)
        {
            return;
        }

        // The step is refreshed first, since the stored step may predate the user's latest edits.
        SyncWorkflowStep();
        if (_shellState.CurrentStep != WorkflowStep.Configured)
        {
            return;
        }

        string message = _shellState.CurrentWorkflow switch
        {
            AppWorkflow.RestoreBackup => DiskImage.Resources.Properties.Resources.ShellHint_RestoreSetupDiscarded,
            AppWorkflow.CloneDisk => DiskImage.Resources.Properties.Resources.ShellHint_CloneSetupDiscarded,
            _ => DiskImage.Resources.Properties.Resources.ShellHint_BackupSetupDiscarded,
        };

        ShowShellHint(message);
    }

    // Timer-driven inline hint line. A second hint while one is showing just resets the timer.
    internal void ShowShellHint(string message)
    {
        // Fades the bar in from whatever opacity it currently has, so a hint that arrives during a
        // fade-out comes back smoothly.
        ShellHintText.Text = message;
        ShellHintBar.Visibility = Visibility.Visible;
        ShellHintBar.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, ShellHintFade));

        // Created once and reused for every later hint.
        _shellHintTimer ??= new DispatcherTimer { Interval = ShellHintDuration };
        // Removing before adding keeps exactly one Tick handler no matter how often hints are
        // shown.
        _shellHintTimer.Tick -= ShellHintTimer_Tick;
        _shellHintTimer.Tick += ShellHintTimer_Tick;
        // Stop then Start restarts the countdown, so the bar stays up for the full duration after
        // the latest message.
        _shellHintTimer.Stop();
        _shellHintTimer.Start();
    }

    /// <summary>
    /// Runs once per hint: the timer is stopped, and the bar is collapsed only after the fade-out
    /// completes, so it does not vanish abruptly.
    /// </summary>
    private void ShellHintTimer_Tick(object sender, EventArgs e)
    {
        _shellHintTimer?.Stop();
        DoubleAnimation fade = new(0, ShellHintFade);
        fade.Completed += (_, _) => ShellHintBar.Visibility = Visibility.Collapsed;
        ShellHintBar.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    public MainShellState ShellState => _shellState;

    /// <summary>
    /// Whether the current workflow may be left. A running operation asks the user first and
    /// is cancelled on confirmation.
    /// </summary>
    private bool CanLeaveCurrentWorkflow()
    {
        // With no active workflow there is nothing to lose, so leaving is always allowed.
        if (!_shellState.HasActiveWorkflow)
        {
            return true;
        }

        // Only a running operation needs confirmation; configured, completed or initial wizards
        // may be left without asking.
        SyncWorkflowStep();
        if (_shellState.CurrentStep != WorkflowStep.Running)
        {
            return true;
        }

        string title = GetCancelOperationTitle();
        // Any answer other than Yes keeps the user in the workflow.
        if (MessageBoxEx.Show(GetCancelOperationMessage(), title, MessageBoxButton.YesNo, MessageBoxImage.Warning, false) != MessageBoxResult.Yes)
        {
            return false;
        }

        // The cancel is requested but not awaited, and true is returned even when no control is
        // present to cancel.
        GetActiveWorkflowControl()?.TryCancelWorkflow();
        return true;
    }

    /// <summary>
    /// Derives the step from the control's flags in priority order: completed, then running, then
    /// unsaved changes, then initial step. For example, a control that reports both
    /// IsOperationRunning and HasUnsavedChanges becomes Running. With no control, or none of the
    /// flags set, the step is None.
    /// </summary>
    private void SyncWorkflowStep()
    {
        IMainWorkflowControl? control = GetActiveWorkflowControl();
        if (control is null)
        {
            _shellState.CurrentStep = WorkflowStep.None;
            return;
        }

        if (control.IsOperationCompleted)
        {
            _shellState.CurrentStep = WorkflowStep.Completed;
            return;
        }

        if (control.IsOperationRunning)
        {
            _shellState.CurrentStep = WorkflowStep.Running;
            return;
        }

        if (control.HasUnsavedChanges)
        {
            _shellState.CurrentStep = WorkflowStep.Configured;
            return;
        }

        if (control.IsAtInitialStep)
        {
            _shellState.CurrentStep = WorkflowStep.Initial;
            return;
        }

        _shellState.CurrentStep = WorkflowStep.None;
    }

    public MainWindow()
    {
        Instance = this;

        // Trial banner
        TrialBarHost.Attach();

        // The toolbar's static logo settings are assigned before InitializeComponent builds the
        // controls.
        InitCompanyLogo();
        InitializeComponent();

        // Catches ContentChangedEvent raised by any tab content control inside the window.
        AddHandler(TabItemContentControl.ContentChangedEvent, new RoutedEventHandler(OnTabItemContentChanged));

        IsVisibleChanged += OnMainWindowVisibleChanged;

        _appLicensing = new AppLicensing(this, RefreshLicense);

        // set application title
        Title = _appLicensing.ApplicationTitle;

        // set application icon
        Icon = ImageConvert.PathToBitmapFrame(SharedGlobals.ApplicationIcon);

        // and hide immemdiatlly
        Hide();
        SetToolbarEnabled(false);
        // Private static SystemParameters field looked up by reflection; if it is not found, the
        // cached field stays null and menu alignment is left as the system sets it.
        _menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.Static | BindingFlags.NonPublic);
        EnsureStandardPopupAlignment();
        // Alignment and theme are re-applied on every system parameter change, since the system
        // can switch menu alignment back at any time.
        SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

        ToggleResourceSheme();
    }

    /// <summary>
    /// Handed to AppLicensing in the constructor; controls that do not exist yet are null and are
    /// skipped.
    /// </summary>
    private void RefreshLicense()
    {
        DashboardControl?.RefreshLicense();
        ToolsControl?.RefreshLicense();
        _cloneMigrateOverviewControl?.RefreshLicense();
    }

    private void SetToolbarEnabled(bool enabled)
    {
    }

    // Set app toolbar logo
    private static void InitCompanyLogo()
    {
        //Define the template keys for the IconButton
        AppToolbarControl.CompanyLogoTemplateKey = SharedGlobals.CompanyLogoPath;


        //Is the company logo enabled? set by user
        AppToolbarControl.IsCompanyLogoEnabled = SharedGlobals.ShowToolbarLogo;

        AppToolbarControl.CompanyLogoClicked += (_, _) => SharedGlobals.OpenHomePage();
    }

    /// <summary>
    /// When the system reports right-aligned menu drops, writes false into the cached private field
    /// so popups open with standard alignment.
    /// </summary>
    private static void EnsureStandardPopupAlignment()
    {
        if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField != null)
        {
            _menuDropAlignmentField.SetValue(null, false);
        }
    }

    private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        EnsureStandardPopupAlignment();
        ToggleResourceSheme();
    }

    /// <summary>
    /// Start app
    /// </summary>
    public void Start()
    {
        // Foreground mode sets up licensing state, content, navigation and onboarding before the
        // window is shown. Background mode skips all of that, keeps the window minimized and
        // hidden, and calls PrepareMainWindowAsync itself.
        Logging.Internals.Log?.Info("Starting main application");

        // What is app startet in background?
        if (StartParameters.RunApplicationInBackground)
        {
            Logging.Internals.Log?.Info("Application started in the background");
        }

        if (StartParameters.RunBackupInBackground)
        {
            Logging.Internals.Log?.Info($"Application shall run backup with ID: {StartParameters.BackupID}");
        }

        if (!StartParameters.RunApplicationInBackground)
        {
            _appLicensing.ApplyOptimisticStartupState();
            RepaintOnFirstScheduleStatus();
            ResetMainContent(false);
            InitializeNavigation();
            ShowOnboardingIfNeeded();
        }

        ShowWindow(!StartParameters.RunApplicationInBackground);

        // If in background mode (System Tray app), we delayed full initialization on OnContentRendered
        // So we need to manually trigger it now that we are ready
        if (StartParameters.RunApplicationInBackground)
        {
            Logging.Internals.Log?.Info("Background mode: Manually triggering initialization");
            PrepareMainWindowAsync();
        }
    }

    /// <summary>
    /// RestoreWindow lifts a minimized state before the window is shown and activated.
    /// </summary>
    private void ShowWindow(bool show)
    {
        if (show)
        {
            Logging.Internals.Log?.Debug("Show main window");
            SystemCommands.RestoreWindow(this);
            Show();
            Activate();
            return;
        }

        Logging.Internals.Log?.Debug("Hide main window");

        WindowState = WindowState.Minimized;
        Hide();
    }

    /// <summary>
    /// InitNavigationCollapse guards itself against repeats, and the file association step returns
    /// early for portable, ValnoLio and Fortress Mode setups.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        InitMenu();

        InitFileAssociation();

        InitNavigationCollapse();

        InitRecoveryNavigationVisibility();
    }

    /// <summary>Recovery is hidden in Fortress Mode and ValnoLio.</summary>
    private void InitRecoveryNavigationVisibility()
    {
        if (!RecoveryPreparationAvailable)
        {
            TabItem_Recovery.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Recovery preparation is available outside Fortress Mode and ValnoLio only.
    /// </summary>
    internal static bool RecoveryPreparationAvailable =>
        !SharedConfig.IsFortressMode && !SharedConfig.IsValnoLio;

    private void InitMenu()
    {
    }

    /// <summary>
    /// The flag keeps the collapse handler from being attached more than once if Loaded fires
    /// again.
    /// </summary>
    private void InitNavigationCollapse()
    {
        if (_navCollapseInitialized)
        {
            return;
        }

        _navCollapseInitialized = true;
        // The saved state is applied before the handler is attached, so restoring it does not
        // trigger a save.
        MainTabControl.IsCollapsed = SharedConfig.UserSettings.NavigationPaneCollapsed;
        MainTabControl.IsCollapsedChanged += (_, _) =>
        {
            // Persist immediately — the user may quit right after toggling.
            SharedConfig.UserSettings.NavigationPaneCollapsed = MainTabControl.IsCollapsed;
            SharedConfig.UserSettings.Save(false);
        };
    }

    /// <summary>
    /// Registers both image extensions against this executable with a /FILE: argument, but only
    /// where they are not already registered.
    /// </summary>
    private void InitFileAssociation()
    {
        // skip for portable apps
        if (SharedConfig.IsPortable || SharedConfig.IsValnoLio || SharedConfig.IsFortressMode)
        {
            return;
        }

        // File association
        if (Product.ExecutablePath == null)
        {
            return;
        }

        // For backup set file
        FileAssociationManager imageAssociation = new("JalbeVo_OMG", ".omg", Product.ExecutablePath, "/FILE:");
        // Set by either registration, so Explorer is told at most once, even when both extensions
        // change.
        bool notify = false;

        if (!imageAssociation.IsAssociated)
        {
            imageAssociation.Associate();
            notify = true;
        }

        // For backup file
        FileAssociationManager fileBackupAssociation = new("JalbeVo_OBK", ".obk", Product.ExecutablePath, "/FILE:");

        if (!fileBackupAssociation.IsAssociated)
        {
            fileBackupAssociation.Associate();
            notify = true;
        }

        // Undo old legacy associations (upgrade path).
        LegacyStateMigration.RemoveLegacyFileAssociations();

        // Only newly written associations trigger the Explorer refresh; the legacy cleanup alone
        // does not.
        if (notify)
        {
            FileAssociationManager.NotifyExplorer();
        }
    }

    /// <summary>
    /// After the process has be initialzied, prepare the main window
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        // Close the splash screen (if it exists)
        ((App)Application.Current).CloseSplashScreen();

        // Window preparation is started first, and navigation from the command line is queued
        // after it.
        PrepareMainWindowAsync();

        NavigateFromStartupParameters();
    }

    /// <summary>Opens the tab requested on the command line (e.g. "/Backups"). Deferred to a
    /// low-priority dispatch.</summary>
    private void NavigateFromStartupParameters()
    {
        // Settings wins over Tasks, Tasks over Reports, and Backups is the fallback; ShowSettings
        // and ShowTasks both set opens Settings.
        if (!StartParameters.ShowBackups && !StartParameters.ShowSettings && !StartParameters.ShowTasks && !StartParameters.ShowReports)
        {
            return;
        }

        NavigationTarget target = StartParameters.ShowSettings
            ? NavigationTarget.Settings
            : StartParameters.ShowTasks
                ? NavigationTarget.Tasks
                : StartParameters.ShowReports
                    ? NavigationTarget.Reports
                    : NavigationTarget.Backups;
        // ApplicationIdle priority waits until pending dispatcher work, such as layout and
        // rendering, has run.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => NavigateToTarget(target));
    }

    /// <summary>
    /// Transition the wizard to a new workflow. Returns false if leaving the current
    /// workflow was declined — caller should abort.
    /// </summary>
    private bool StartWorkflow(AppSection section, AppWorkflow workflow)
    {
        // Re-entering the same workflow keeps its controls; only a switch to a different workflow
        // asks about a running operation and discards the half-built controls. In every accepted
        // case the step resets to Initial.
        if (_shellState.HasActiveWorkflow && _shellState.CurrentWorkflow != workflow)
        {
            if (!CanLeaveCurrentWorkflow())
            {
                return false;
            }

            // Drop the half-built controls so a returning user lands on a fresh wizard.
            NoteWizardDiscardForHint();
            // Runs after the hint is noted, because the hint reads the controls this call clears.
            ClearTransientWorkflowControls();
        }

        _shellState.CurrentSection = section;
        _shellState.CurrentWorkflow = workflow;
        _shellState.CurrentStep = WorkflowStep.Initial;
        return true;
    }

    /// <summary>
    /// Drops every wizard control and resets workflow and step before the section moves to
    /// returnSection.
    /// </summary>
    private void CompleteCurrentWorkflow(AppSection returnSection)
    {
        _shellState.CurrentWorkflow = AppWorkflow.None;
        _shellState.CurrentStep = WorkflowStep.None;
        ClearTransientWorkflowControls();
        _shellState.CurrentSection = returnSection;
    }

    /// <summary>
    /// exceptSection keeps that one section's control; null clears all three, and the backup branch
    /// also drops its scope and sub-tab content.
    /// </summary>
    private void ClearTransientWorkflowControls(AppSection? exceptSection = null)
    {
        if (exceptSection is not AppSection.Backup)
        {
            CreateBackupControl = null;
            _activeBackupScope = null;
            ClearBackupSubTabContent();
        }

        if (exceptSection is not AppSection.Restore)
        {
            CreateRestoreControl = null;
        }

        if (exceptSection is not AppSection.Clone)
        {
            CreateCloneControl = null;
        }
    }

    /// <summary>
    /// A new adapter wraps the matching control on every call, and CreateBackup and RunBackup share
    /// the backup control. Returns null when no workflow is active or its control has been cleared.
    /// </summary>
    private IMainWorkflowControl? GetActiveWorkflowControl()
    {
        return _shellState.CurrentWorkflow switch
        {
            AppWorkflow.CreateBackup or AppWorkflow.RunBackup =>
                CreateBackupControl is not null ? new BackupWorkflowAdapter(CreateBackupControl) : null,
            AppWorkflow.RestoreBackup =>
                CreateRestoreControl is not null ? new RestoreWorkflowAdapter(CreateRestoreControl) : null,
            AppWorkflow.CloneDisk =>
                CreateCloneControl is not null ? new CloneWorkflowAdapter(CreateCloneControl) : null,
            _ => null
        };
    }

    /// <summary>
    /// Restore and clone have their own wording; every other workflow, None included, falls back to
    /// the backup wording.
    /// </summary>
    private string GetCancelOperationTitle()
    {
        return _shellState.CurrentWorkflow switch
        {
            AppWorkflow.RestoreBackup => DiskImage.Resources.Properties.Resources.ProgressControl_Restore_Cancel_AreYouSure_Title,
            AppWorkflow.CloneDisk => DiskImage.Resources.Properties.Resources.ProgressControl_Clone_Cancel_AreYouSure_Title,
            _ => DiskImage.Resources.Properties.Resources.ProgressControl_Backup_Cancel_AreYouSure_Title
        };
    }

    /// <summary>
    /// Uses the same workflow mapping as the title above, so title and message always match.
    /// </summary>
    private string GetCancelOperationMessage()
    {
        return _shellState.CurrentWorkflow switch
        {
            AppWorkflow.RestoreBackup => DiskImage.Resources.Properties.Resources.ProgressControl_Restore_Cancel_AreYouSure,
            AppWorkflow.CloneDisk => DiskImage.Resources.Properties.Resources.ProgressControl_Clone_Cancel_AreYouSure,
            _ => DiskImage.Resources.Properties.Resources.ProgressControl_Backup_Cancel_AreYouSure
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: backup children and the backup tab map
    /// to Backup, clone children to Clone, and so on. Returns null if no known tab is selected.
    /// </summary>
    private AppSection? GetSectionForSelectedTab()
    {
        if (TabItem_Start.IsSelected)
        {
            return AppSection.Dashboard;
        }

        if (IsBackupChildSelected() || TabItem_Backup.IsSelected)
        {
            return AppSection.Backup;
        }

        if (IsCloneMigrateChildSelected())
        {
            return AppSection.Clone;
        }

        if (IsRestoreChildSelected() || TabItem_Restore.IsSelected)
        {
            return AppSection.Restore;
        }

        if (TabItem_Tasks.IsSelected)
        {
            return AppSection.Tasks;
        }

        if (TabItem_Tools.IsSelected)
        {
            return AppSection.Tools;
        }

        if (TabItem_BackupDestinations.IsSelected)
        {
            return AppSection.BackupDestinations;
        }

        if (TabItem_Reports.IsSelected)
        {
            return AppSection.Reports;
        }

        if (IsRecoveryChildSelected())
        {
            return AppSection.Recovery;
        }

        return null;
    }
}
