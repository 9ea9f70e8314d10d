using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Communication;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.TrayApp.Logic;
using MelsaRa.DiskImage.TrayApp.UI.Dialogs;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using DImgResources = MelsaRa.DiskImage.Resources.Properties.Resources;
using TrayAppResources = MelsaRa.DiskImage.Resources.Properties.TrayApp;

namespace MelsaRa.DiskImage.TrayApp;

/// <summary>
/// The tray: a notification-area icon with its menu, and this window as the status flyout the icon
/// toggles. It starts the service monitor, the drive and settings watchers and the status pipe of the
/// main app, and shows what they report.
/// </summary>
public partial class MainWindow : Window
{
    internal static MainWindow? _mainWindow;

    private Forms.NotifyIcon? _notifyIcon;
    private Drawing.Icon? _baseIcon;
    /// <summary>One icon per status, drawn once and kept while the tray runs.</summary>
    private readonly Dictionary<TrayStatus, Drawing.Icon> _statusIcons = new();
    private readonly ShowMessageCommand _showCommand = new();
    private TrayServiceStatusMonitor? _monitor;
    private DriveWatcher? _driveWatcher;
    private readonly List<SettingsWatcher> _settingsWatchers = new();
    private bool _exiting;
    private bool _triggerInFlight;
    private bool _hotplugOpen;

    private bool _serviceAvailable;
    private TrayActivity _activity;
    private TrayOutcome _outcome;
    private bool _lastIncomplete;
    /// <summary>The current run was reported by the main app over the tray pipe, not by the service.</summary>
    private bool _appOperation;
    private string _description = string.Empty;
    private string _detail = string.Empty;
    private double _progress;
    private string _cancelText = TrayAppResources.Menu_CancelBackup;
    private Guid _backupSetId;
    private FullBackupReason? _fullBackupReason;
    private OperationStatus? _lastStatus;
    /// <summary>When the service last started a run of each plan, for the hotplug throttle.</summary>
    private readonly Dictionary<Guid, DateTime> _lastServiceRun = new();

    public MainWindow()
    {
        InitializeComponent();
    }

    public void Start(bool runInBackground, bool runBackupInBackground, Guid backupID)
    {
        _mainWindow = this;
        // The tray runs until its menu ends it; closing the flyout only hides it.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Application.Current.Exit += (_, _) => Cleanup();

        _baseIcon = LoadIcon();
        _notifyIcon = new Forms.NotifyIcon { Icon = _baseIcon, ContextMenuStrip = new Forms.ContextMenuStrip() };
        _notifyIcon.ContextMenuStrip.Opening += Menu_Opening;
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
                _showCommand.Execute(null);
        };
        _notifyIcon.Visible = true;
        UpdateTrayIcon();

        _monitor = new TrayServiceStatusMonitor(this);
        _ = _monitor.StartAsync();
        _driveWatcher = new DriveWatcher();
        _driveWatcher.Init();
        _settingsWatchers.Add(new SettingsWatcher(ReloadSettings, SharedConfig.GlobalSettings.GetConfigFilename(), false));
        _settingsWatchers.Add(new SettingsWatcher(ReloadSettings, BackupSet.RootFolder, true));
        new Server().Start(OnStatusMessage);

        if (runBackupInBackground)
            RunBackup(backupID, false);
        else if (!runInBackground)
            ToggleStatusControlWindowVisibility();
    }

    private void Cleanup()
    {
        Server.Stop();
        _monitor?.Dispose();
        _driveWatcher?.Dispose();
        foreach (SettingsWatcher watcher in _settingsWatchers)
            watcher.Dispose();
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
        _mainWindow = null;
    }

    private void ReloadSettings()
    {
        if (!SharedConfig.Load(force: true))
            Internals.Log?.Warning("Tray: the changed settings could not be loaded.");
        UpdateTrayIcon();
    }

    //---------------------------------------------------------------------
    // Backups started from the tray

    /// <summary>
    /// Asks with a countdown whether to back up the plan whose drive was just plugged in, then has the
    /// service run it.
    /// </summary>
    public void RunHotplug(BackupSet backupSet)
    {
        // One prompt at a time; while a run is on, the arrival is left alone.
        if (_hotplugOpen || _triggerInFlight || _monitor?.HasActiveOperation == true)
            return;

        HotplugDialog dialog = new(backupSet) { Title = TrayAppResources.HotplugWindow_Title };
        _hotplugOpen = true;
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            _hotplugOpen = false;
        }

        if (!dialog.RunBackup)
        {
            ShowNotStarted(BackupTriggerResult.Declined);
            return;
        }

        // A run of the plan that started while the countdown ran has done the backup already.
        int delay = backupSet.Schedule?.HotplugStartDelay ?? 0;
        DateTime? lastServiceRun = _lastServiceRun.TryGetValue(backupSet.ID, out DateTime started) ? started : null;
        if (!HotplugThrottle.IsDelayElapsed(backupSet.LastBackupDate, lastServiceRun, delay, DateTime.Now))
        {
            Internals.Log?.Info($"Tray: backup set {backupSet.ID} ran within the last {delay} s; the drive arrival starts no second run.");
            return;
        }

        RunBackup(backupSet.ID, false, driveArrival: true);
    }

    private async void RunBackup(Guid backupSetId, bool forceFull, bool driveArrival = false)
    {
        BackupTriggerResult result = BackupTriggerResult.Busy;
        string? jobId = null;
        // A tracked run, or another attempt still on its way, makes this one moot.
        if (!_triggerInFlight && _monitor?.HasActiveOperation != true)
        {
            _triggerInFlight = true;
            try
            {
                (result, jobId) = await BackupTrigger.RunAsync(backupSetId, forceFull, driveArrival);
            }
            finally
            {
                _triggerInFlight = false;
            }
        }

        if (result != BackupTriggerResult.Started)
            ShowNotStarted(result);
        else if (jobId != null && _monitor != null)
            await _monitor.WatchStartedJobAsync(jobId);
    }

    private void ShowNotStarted(BackupTriggerResult result)
    {
        string text = result switch
        {
            BackupTriggerResult.Busy => TrayAppResources.Toast_NotStarted_Busy,
            BackupTriggerResult.Declined => TrayAppResources.Toast_NotStarted_Declined,
            BackupTriggerResult.NotScheduled => TrayAppResources.Toast_NotStarted_NotScheduled,
            BackupTriggerResult.Refused => TrayAppResources.Toast_NotStarted_Refused,
            BackupTriggerResult.Failed => TrayAppResources.Toast_NotStarted_Failed,
            BackupTriggerResult.ServiceUnavailable => TrayAppResources.Menu_ServiceUnavailable,
            _ => TrayAppResources.Toast_NotStarted_Text,
        };
        ShowToast(TrayAppResources.Toast_NotStarted_Title, text, Forms.ToolTipIcon.Warning);
    }

    private async void CancelOperation()
    {
        if (_appOperation)
        {
            // The main app runs it and cancels on the abort broadcast.
            new AbortMessage().SendAbortMessage();
            return;
        }

        string? jobId = _monitor?.ActiveJobId;
        ServiceCommandResult result = jobId == null
            ? ServiceCommandResult.NoLongerApplicable
            : await _monitor!.CancelActiveOperationAsync(jobId);
        string? message = result switch
        {
            ServiceCommandResult.Success => null,
            ServiceCommandResult.NoLongerApplicable => TrayAppResources.MsgBox_CancelAlreadyFinished,
            ServiceCommandResult.Refused => TrayAppResources.MsgBox_CancelRefused,
            _ => TrayAppResources.MsgBox_CancelFailed,
        };
        if (message != null)
            MessageBoxEx.Show(message, TrayAppResources.MsgBox_CancelNotDone_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
    }

    private void ExitApp()
    {
        if (MessageBoxEx.Show(TrayAppResources.MsgBox_ExitApp, TrayAppResources.MsgBox_ExitApp_Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question, false) != MessageBoxResult.Yes)
            return;

        _exiting = true;
        ((App)Application.Current).SafeShutdown();
    }

    //---------------------------------------------------------------------
    // What the service monitor reports (on the UI thread)

    public void OnServiceAvailabilityChanged(bool available)
    {
        _serviceAvailable = available;
        // Show how runs ended that finished while the service could not be asked.
        if (available)
            _monitor?.RequestCatchUp();
        // Without the service its run can't be followed: it ends as not confirmed.
        else if (TrayStatusModel.EndsWithService(_activity, _appOperation))
            Finish(TrayStatusModel.OutcomeOf(EngineJobState.Unknown, false, false), true);
        UpdateTrayIcon();
    }

    public void OnServiceStatusIdle()
    {
        // A run the main app reports keeps showing.
        if (!_appOperation)
            _activity = TrayActivity.None;
        UpdateTrayIcon();
    }

    public void OnServiceStatusStarted(OperationKind kind, string description, Guid backupSetId, FullBackupReason? fullBackupReason)
    {
        BeginRun(string.IsNullOrEmpty(description) ? PlanName(backupSetId) : description, backupSetId);
        _fullBackupReason = fullBackupReason;
        _cancelText = kind switch
        {
            OperationKind.Clone => TrayAppResources.Flyout_CancelClone,
            OperationKind.Restore => TrayAppResources.Flyout_CancelRestore,
            _ => TrayAppResources.Menu_CancelBackup,
        };
        UpdateTrayIcon();
    }

    public void OnServiceStatusProgress(OperationStatus status)
    {
        _lastStatus = status;
        _activity = TrayStatusModel.ActivityOf(status.State, status.IsRunning);
        _progress = status.PercentComplete;
        _detail = status.ItemName ?? status.Phase ?? string.Empty;
        if (_backupSetId != Guid.Empty && status.StartedAtUtc is DateTime started)
            _lastServiceRun[_backupSetId] = started.ToLocalTime();
        UpdateTrayIcon();
    }

    public void OnServiceStatusFinished(OperationStatus status, bool confirmed)
    {
        _lastStatus = status;
        Finish(TrayStatusModel.OutcomeOf(status.State, status.CompletedWithWarnings, confirmed),
            !confirmed || status.State == EngineJobState.Cancelled);
    }

    //---------------------------------------------------------------------
    // What the main app reports over the tray pipe (on the UI thread)

    private void OnStatusMessage(StatusMessage message)
    {
        // While the monitor follows a session, the service reports that run; the main app's first report of a run begins it.
        if (!TrayStatusModel.TakesReport(message.IsUpdateStatus ? message.Status : null, _appOperation, _monitor?.HasActiveOperation == true))
            return;
        if (message.IsStart || !_appOperation)
        {
            BeginRun(PlanName(message.BackupID), message.BackupID);
            _appOperation = true;
            _cancelText = TrayAppResources.Menu_CancelBackup;
        }
        if (message.IsUpdateProgress)
        {
            _activity = TrayActivity.Running;
            _progress = message.Progress;
        }
        else if (message.IsUpdateText)
        {
            _detail = message.Text;
        }
        else if (message.IsUpdateStatus)
        {
            switch (message.Status)
            {
                case ProgressEnum.Ready or ProgressEnum.Initializing:
                    _appOperation = false;
                    _activity = TrayActivity.None;
                    break;
                case ProgressEnum.Succeeded or ProgressEnum.Finished:
                    Finish(TrayOutcome.Success, false);
                    return;
                case ProgressEnum.FinishedWithErrors:
                    Finish(TrayOutcome.Warning, false);
                    return;
                case ProgressEnum.Failed:
                    Finish(TrayOutcome.Error, false);
                    return;
                case ProgressEnum.Aborted or ProgressEnum.Cancelled:
                    Finish(TrayOutcome.Warning, true);
                    return;
                default:
                    _appOperation = true;
                    _activity = TrayActivity.Running;
                    _cancelText = message.Status switch
                    {
                        ProgressEnum.Clone => TrayAppResources.Flyout_CancelClone,
                        ProgressEnum.RestoreImage or ProgressEnum.RestoreBackup => TrayAppResources.Flyout_CancelRestore,
                        _ => TrayAppResources.Menu_CancelBackup,
                    };
                    break;
            }
        }
        UpdateTrayIcon();
    }

    private void BeginRun(string description, Guid backupSetId)
    {
        _appOperation = false;
        _activity = TrayActivity.Starting;
        _description = description;
        _backupSetId = backupSetId;
        _detail = string.Empty;
        _progress = 0;
        _fullBackupReason = null;
        _lastStatus = null;
    }

    private void Finish(TrayOutcome outcome, bool incomplete)
    {
        _activity = TrayActivity.None;
        _appOperation = false;
        _outcome = outcome;
        _lastIncomplete = incomplete;

        // A run that did not finish ends without a toast; the menu tells it.
        if (!incomplete)
        {
            bool named = !string.IsNullOrEmpty(_description);
            (string text, Forms.ToolTipIcon icon) = outcome switch
            {
                TrayOutcome.Success => (named ? string.Format(CultureInfo.CurrentCulture, TrayAppResources.Toast_Completed_Template, _description)
                    : TrayAppResources.Toast_Completed_Generic, Forms.ToolTipIcon.Info),
                TrayOutcome.Warning => (named ? string.Format(CultureInfo.CurrentCulture, TrayAppResources.Toast_Warning_Template, _description)
                    : TrayAppResources.Toast_Warning_Generic, Forms.ToolTipIcon.Warning),
                _ => (named ? string.Format(CultureInfo.CurrentCulture, TrayAppResources.Toast_Failed_Template, _description)
                    : TrayAppResources.Toast_Failed_Generic, Forms.ToolTipIcon.Error),
            };
            ShowToast(SharedGlobals.TrayAppName, text, icon);
        }
        UpdateTrayIcon();
    }

    private static string PlanName(Guid backupSetId)
    {
        BackupSet? backupSet = SharedConfig.GlobalSettings.BackupSets?.Find(b => b.ID == backupSetId);
        return backupSet == null ? string.Empty : new BackupSetViewModel(backupSet).DisplayName;
    }

    //---------------------------------------------------------------------
    // Icon, menu and flyout

    private static Drawing.Icon LoadIcon()
    {
        using Stream stream = Application.GetResourceStream(new Uri(SharedGlobals.TrayAppIcon)).Stream;
        return new Drawing.Icon(stream, Forms.SystemInformation.SmallIconSize);
    }

    /// <summary>The base icon with the status's overlay in its lower right quarter.</summary>
    private Drawing.Icon? IconFor(TrayStatus status)
    {
        Uri? overlay = TrayStatusOverlay.For(status);
        if (overlay == null || _baseIcon == null)
            return _baseIcon;
        if (_statusIcons.TryGetValue(status, out Drawing.Icon? icon))
            return icon;

        try
        {
            using Stream stream = Application.GetResourceStream(overlay).Stream;
            using Drawing.Image image = Drawing.Image.FromStream(stream);
            using Drawing.Bitmap bitmap = _baseIcon.ToBitmap();
            using (Drawing.Graphics graphics = Drawing.Graphics.FromImage(bitmap))
                graphics.DrawImage(image, bitmap.Width / 2, bitmap.Height / 2, bitmap.Width / 2, bitmap.Height / 2);
            icon = Drawing.Icon.FromHandle(bitmap.GetHicon());
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Tray: the overlay {overlay} could not be drawn: {ex.Message}");
            icon = _baseIcon;
        }
        _statusIcons[status] = icon;
        return icon;
    }

    /// <summary>The state in one line for the menu's head and the tooltip; null when there is nothing to tell.</summary>
    private string? StatusLine()
    {
        if (_activity == TrayActivity.Waiting)
            return TrayAppResources.Menu_WaitingForDestination;
        if (_activity != TrayActivity.None)
            return string.Format(CultureInfo.CurrentCulture, TrayAppResources.StatusText_Template, _description) + $" ({_progress:0} %)";
        if (!_serviceAvailable)
            return TrayAppResources.Menu_ServiceUnavailable;
        if (_lastIncomplete)
            return TrayAppResources.Menu_LastOperationIncomplete;
        if (_outcome == TrayOutcome.Error)
            return TrayAppResources.Menu_LastOperationFailed;
        return null;
    }

    private void UpdateTrayIcon()
    {
        List<BackupSet> plans = SharedConfig.GlobalSettings.BackupSets?.ToList() ?? new();
        TrayStatus status = TrayStatusModel.Resolve(_serviceAvailable, _activity, _outcome,
            plans.Any(p => p.Schedule?.IsPlanned == true), plans.Any(p => p.IsHotplug));

        if (_notifyIcon != null)
        {
            _notifyIcon.Icon = IconFor(status);
            string text = SharedGlobals.TrayAppName + Environment.NewLine + (StatusLine() ?? TrayAppResources.StatusText_Default);
            // The notification area takes at most 127 characters.
            _notifyIcon.Text = text.Length > 127 ? text[..127] : text;
        }

        if (IsVisible)
            ShowState();
    }

    private void ShowToast(string title, string text, Forms.ToolTipIcon icon)
    {
        _notifyIcon?.ShowBalloonTip(5000, title, text, icon);
    }

    private void Menu_Opening(object? sender, CancelEventArgs e)
    {
        Forms.ToolStripItemCollection items = _notifyIcon!.ContextMenuStrip!.Items;
        items.Clear();

        string? status = StatusLine();
        if (status != null)
        {
            items.Add(new Forms.ToolStripMenuItem(status) { Enabled = false });
            items.Add(new Forms.ToolStripSeparator());
        }

        items.Add(TrayAppResources.Menu_OpenApp, null, (_, _) => AppManagement.OpenApp());

        Forms.ToolStripMenuItem backupNow = new(TrayAppResources.Menu_BackupNow);
        Forms.ToolStripMenuItem fullBackupNow = new(TrayAppResources.Menu_FullBackupNow);
        foreach (BackupSet backupSet in SharedConfig.GlobalSettings.BackupSets?.ToList() ?? new())
        {
            Guid id = backupSet.ID;
            string name = new BackupSetViewModel(backupSet).DisplayName;
            backupNow.DropDownItems.Add(name, null, (_, _) => RunBackup(id, false));
            fullBackupNow.DropDownItems.Add(name, null, (_, _) => RunBackup(id, true));
        }
        backupNow.Enabled = fullBackupNow.Enabled = _serviceAvailable && backupNow.DropDownItems.Count > 0;
        items.Add(backupNow);
        items.Add(fullBackupNow);
        items.Add(new Forms.ToolStripMenuItem(_cancelText, null, (_, _) => CancelOperation())
        {
            Enabled = _activity != TrayActivity.None
        });

        items.Add(new Forms.ToolStripSeparator());
        items.Add(TrayAppResources.Menu_BrowseBackups, null, (_, _) => AppManagement.OpenAppAtBackups());
        items.Add(TrayAppResources.Menu_ViewAll, null, (_, _) => AppManagement.OpenAppAtTasks());
        items.Add(TrayAppResources.Menu_Settings, null, (_, _) => AppManagement.OpenAppAtSettings());
        items.Add(new Forms.ToolStripSeparator());
        items.Add(DImgResources.Menu_Exit, null, (_, _) => ExitApp());

        // An empty strip opens cancelled; it has its items now.
        e.Cancel = false;
    }

    public void ToggleStatusControlWindowVisibility()
    {
        if (IsVisible)
        {
            Hide();
            return;
        }

        ShowState();
        Show();
        // Above the notification area, in the lower right corner of the work area.
        Rect workArea = SystemParameters.WorkArea;
        Left = workArea.Right - ActualWidth - 12;
        Top = workArea.Bottom - ActualHeight - 12;
        Activate();
        _monitor?.RequestRefresh();
    }

    /// <summary>Fills the flyout from the current state.</summary>
    private void ShowState()
    {
        bool running = _activity != TrayActivity.None;
        TitleText.Text = string.IsNullOrEmpty(_description)
            ? TrayAppResources.StatusText_Default
            : string.Format(CultureInfo.CurrentCulture, TrayAppResources.StatusText_Template, _description);
        DetailText.Text = running ? _detail
            : _outcome == TrayOutcome.Error && !_lastIncomplete ? TrayAppResources.Flyout_ErrorDetailsInReport
            : StatusLine() ?? string.Empty;
        ProgressBar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        ProgressBar.Value = _progress;

        List<string> metrics = new();
        OperationStatus? status = _lastStatus;
        if (status != null)
        {
            if (status.BytesProcessed > 0)
                metrics.Add(TrayAppResources.Flyout_Metric_Processed + ": " + Converter.ConvertBytes(status.BytesProcessed));
            if (running && status.SpeedBytesPerSecond > 0)
                metrics.Add(TrayAppResources.Flyout_Metric_Speed + ": "
                    + string.Format(CultureInfo.CurrentCulture, TrayAppResources.Flyout_SpeedTemplate, Converter.ConvertBytes(status.SpeedBytesPerSecond)));
            if (running && status.EtaSeconds is long eta && TimeLogConverter.HasEstimation(eta))
                metrics.Add(TrayAppResources.Flyout_Metric_Remaining + ": " + TimeLogConverter.GetTimeString(eta));
            if (TimeLogConverter.HasEstimation(status.ElapsedSeconds))
                metrics.Add(TrayAppResources.Flyout_Metric_Duration + ": " + TimeLogConverter.GetTimeString(status.ElapsedSeconds));
            if (!running && status.CompletedAtUtc is DateTime completed)
                metrics.Add(TrayAppResources.Flyout_Metric_FinishedAt + ": " + completed.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        }
        string? reason = ReportCreator.MapFullBackupReason(_fullBackupReason);
        if (reason != null)
            metrics.Add(TrayAppResources.Flyout_FullBackupReason + ": " + reason);
        MetricsText.Text = string.Join(Environment.NewLine, metrics);
        MetricsText.Visibility = metrics.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        ViewReportButton.Content = TrayAppResources.Flyout_ViewReport;
        ViewReportButton.Visibility = !running && _outcome != TrayOutcome.None ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Content = _cancelText;
        CancelButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ViewReportButton_Click(object sender, RoutedEventArgs e)
    {
        AppManagement.OpenAppAtReports();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CancelOperation();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Closing the flyout hides it; the tray ends through its menu.
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
