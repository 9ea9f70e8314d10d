// BackupPlanControl.When — the plan page's "when" choice: automatic or manual, run now and a forced full backup.

using System;
using System.Windows;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using DiskImageResources = MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.WinApp.UI.Backup;

public partial class BackupPlanControl
{
    /// <summary>
    /// Null until InitWhen runs for the shown set. Update restores it from the page state, and
    /// RunsNow is false while it is null.
    /// </summary>
    private WhenChoice? _when;
    /// <summary>
    /// The folder last given to the when choice. OnTargetMaybeChanged compares against it
    /// case-insensitively to spot a real change.
    /// </summary>
    private string? _lastWhenFolder;
    private bool _updatingSwitches; // Suppresses reentrancy while the page paints its state.

    // Per-page choices, saved per backup set in the page state.
    private bool _fullBackupChoice;
    /// <summary>
    /// Starts as running at once; Update overwrites it from the set's page state.
    /// </summary>
    private bool _runNowChoice = true;

    /// <summary>
    /// Whether the set's policy makes the next run incremental. UpdateSettings refreshes it.
    /// </summary>
    private bool _incrementalByPolicy;

    // Cached until the schedule is edited; unknown counts as running.
    private bool? _trayRunning;

    /// <summary>
    /// Automation needs an installed app outside WinRE with service scheduling available.
    /// </summary>
    private static bool CanAutomate =>
        SharedConfig.IsInstalledAndNotInWinRE && Schedule.IsServiceSchedulingAvailable;

    /// <summary>
    /// Separates "installed but no scheduling service" from the other cases, so the note can name
    /// the right cause.
    /// </summary>
    private static bool IsSchedulingUnavailableNoService =>
        SharedConfig.IsInstalledAndNotInWinRE && !Schedule.IsServiceSchedulingAvailable;

    private void InitWhen()
    {
        if (BackupSet is null)
        {
            return;
        }

        if (_when is null)
        {
            // Created once per backup set; a returning page keeps the choice made before.
            _when = new WhenChoice(BackupSet, CanAutomate, !_isNewPlan);
            var folder = CurrentTargetFolder;
            _lastWhenFolder = folder;
            // A new plan takes defaults based on whether the folder is on a disconnectable drive.
            // An existing plan only reacts to its destination when the page is interactive.
            if (_isNewPlan)
            {
                _when.ApplyDefault(IsExternalDrive(folder));
            }
            else if (IsInteractive)
            {
                _when.OnDestinationChanged(IsExternalDrive(folder),
                    BackupSet.IsFolderKnownNonHotplugTarget(folder));
            }

            // Stored in the page state at once, so the choice survives before SaveState runs.
            if (_states.TryGetValue(BackupSet, out var state))
            {
                state.When = _when;
            }
        }

        // Writes the run-now choice to the set before the controls are painted from it.
        ApplyRunNow();
        UpdateWhenUI();
    }

    // A new target folder may change the "when" answer and the history estimate.
    private void OnTargetMaybeChanged()
    {
        var folder = CurrentTargetFolder;
        // Reacts only on an interactive page that has a when choice and no open path dialog, and
        // only to a folder that really differs. For example, "D:\Backups" and "d:\backups" count
        // as the same folder.
        if (_when is not null && IsInteractive
            && !SelectTargetFileControl.IsPathDialogOpen
            && !string.Equals(folder, _lastWhenFolder, StringComparison.OrdinalIgnoreCase))
        {
            _lastWhenFolder = folder;
            _when.OnDestinationChanged(IsExternalDrive(folder),
                BackupSet.IsFolderKnownNonHotplugTarget(folder));
            ApplyRunNow();
            UpdateWhenUI();
            _ = RefreshHistoryAsync();
        }

        // The plan sentence is refreshed even when the folder did not change.
        UpdatePlanSentence();
    }

    private bool RunsNow => _when is not null && _runNowChoice;

    /// <summary>
    /// Offered only to a set that already ran, whose policy is incremental and that runs now. A
    /// plan's first run never shows the option.
    /// </summary>
    private bool CanForceFullBackup => HasBackupAlreadyRun && _incrementalByPolicy && RunsNow;

    /// <summary>
    /// The user's wish counts only while the option is offered. Unchecking run now removes its
    /// effect without forgetting the wish.
    /// </summary>
    private bool IsFullBackupForced => _fullBackupChoice && CanForceFullBackup;

    private void ApplyRunNow()
    {
        if (BackupSet is null || _when is null)
        {
            return;
        }

        // The run-now choice belongs to the page and is written to the backup set.
        BackupSet.RunImmediately = _runNowChoice;
    }

    private void UpdateWhenUI()
    {
        if (BackupSet is null || _when is null)
        {
            return;
        }

        var canAutomate = CanAutomate;
        var automatic = _when.Answer == WhenAnswer.Automatic;
        // The flag keeps the click and changed handlers from acting while the controls are set
        // from the state.
        _updatingSwitches = true;
        try
        {
            WhenAutomatic.IsEnabled = canAutomate;
            WhenAutomatic.IsChecked = automatic;
            WhenManual.IsChecked = !automatic;
            RunNowCheck.IsChecked = _runNowChoice;
            FullBackupCheck.IsChecked = _fullBackupChoice;
        }
        finally
        {
            _updatingSwitches = false;
        }

        // First-run wording while the plan has not run yet.
        RunNowText.Text = HasBackupAlreadyRun
            ? DiskImageResources.Resources.When_RunNow
            : DiskImageResources.Resources.When_RunFirstNow;
        // Visibility follows CanForceFullBackup. ApplyFullBackupChoice then recomputes the
        // incremental flag, because an option that is not offered forces nothing.
        FullBackupCheck.Visibility =
            CanForceFullBackup ? Visibility.Visible : Visibility.Collapsed;
        ApplyFullBackupChoice();

        // Only an automatic answer shows the choice's own summary, naming the destination.
        WhenSummaryText.Text = automatic
            ? _when.Summary(DestinationDisplayName)
            : DiskImageResources.Resources.When_Manual_Description;
        EditScheduleButton.Visibility =
            automatic && canAutomate ? Visibility.Visible : Visibility.Collapsed;

        // A plan that runs when its disk is plugged in needs the tray application.
        TrayNotRunningText.Visibility =
            automatic && canAutomate && BackupSet.IsHotplug && !IsTrayRunning()
                ? Visibility.Visible
                : Visibility.Collapsed;

        // The no-service text takes precedence. Any other reason automation is off gets the
        // not-installed text.
        if (IsSchedulingUnavailableNoService)
        {
            SchedulingUnavailableText.Text = DiskImageResources.Scheduling.SchedulingUnavailable_NoService;
            SchedulingUnavailableText.Visibility = Visibility.Visible;
        }
        else if (!canAutomate)
        {
            SchedulingUnavailableText.Text = DiskImageResources.Scheduling.SchedulingUnavailable_NotInstalled;
            SchedulingUnavailableText.Visibility = Visibility.Visible;
        }
        else
        {
            SchedulingUnavailableText.Visibility = Visibility.Collapsed;
        }
    }

    private bool IsTrayRunning()
    {
        // The process lookup runs once and is cached until an automatic click or a schedule edit
        // clears it.
        if (_trayRunning is null)
        {
            try
            {
                _trayRunning = System.Diagnostics.Process
                                   .GetProcessesByName("JalbeVoTray").Length > 0;
            }
            catch
            {
                // Any failure counts as running, so no note is shown.
                _trayRunning = true; // Unknown: no note.
            }
        }

        return _trayRunning.Value;
    }

    /// <summary>
    /// The shared refresh after every change to the when answer or the schedule.
    /// </summary>
    private void OnWhenChanged()
    {
        ApplyRunNow();
        UpdateWhenUI();
        UpdatePlanSentence();
        UpdateButtonsCallback?.Invoke();
    }

    private void WhenAutomatic_Click(object sender, RoutedEventArgs e)
    {
        if (_updatingSwitches || _when is null)
        {
            return;
        }

        _trayRunning = null; // The tray may have started since.
        // Choose is told whether the current folder is on a disconnectable drive.
        _when.Choose(WhenAnswer.Automatic, IsExternalDrive(CurrentTargetFolder));
        OnWhenChanged();
    }

    private void WhenManual_Click(object sender, RoutedEventArgs e)
    {
        if (_updatingSwitches || _when is null)
        {
            return;
        }

        _when.Choose(WhenAnswer.Manual, IsExternalDrive(CurrentTargetFolder));
        OnWhenChanged();
    }

    private void EditScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        if (BackupSet is null || _when is null)
        {
            return;
        }

        // Recurrence before the dialog, or None when the set has no schedule.
        var before = BackupSet.Schedule?.Recurrence ?? Schedule.RecurrencePattern.None;

        // A cancelled dialog restores the previous recurrence; the run-now choice stays the page's.
        var before1 = BackupSet.RunImmediately;
        // Hotplug plans get the plugged-in dialog. Its flag is true when the folder is external or
        // the plan is already hotplug.
        var changed = BackupSet.IsHotplug
            ? SchedulingHelper.ShowHotplugOnlyDialog(BackupSet, IsExternalDrive(CurrentTargetFolder) || BackupSet.IsHotplug)
            : SchedulingHelper.ShowScheduleOnlyDialog(BackupSet);

        // Either dialog may change RunImmediately, so it is restored whatever the outcome.
        BackupSet.RunImmediately = before1;
        if (changed)
        {
            // A change marks the choice as edited. Otherwise the earlier recurrence is written
            // back if a schedule exists.
            _when.MarkEdited();
        }
        else if (BackupSet.Schedule is not null)
        {
            BackupSet.Schedule.Recurrence = before;
        }

        // Cleared because the tray may have been started from the dialog.
        _trayRunning = null;
        OnWhenChanged();
    }

    private void RunNowCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingSwitches || BackupSet is null)
        {
            return;
        }

        // A null state counts as unchecked; the set and the controls then follow it.
        _runNowChoice = RunNowCheck.IsChecked ?? false;
        ApplyRunNow();
        UpdateWhenUI();
        UpdateButtonsCallback?.Invoke();
    }

    private void FullBackupCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingSwitches || BackupSet is null)
        {
            return;
        }

        // The wish is stored per page and applied to the new file right away.
        _fullBackupChoice = FullBackupCheck.IsChecked ?? false;
        ApplyFullBackupChoice();
    }

    private void ApplyFullBackupChoice()
    {
        // A forced full backup makes this run non-incremental.
        if (NewBackupFile is not null && BackupSet is not null)
        {
            // Same formula as in UpdateSettings. For example, an incremental policy with a forced
            // full backup gives false.
            NewBackupFile.IsIncremental = _incrementalByPolicy && !IsFullBackupForced;
        }

        // The size line depends on the incremental flag.
        UpdateMinimumSizeRequired();
    }

    private void UpdatePlanSentence()
    {
        if (BackupSet is null)
        {
            return;
        }

        try
        {
            // Any failure is logged by its message and leaves the sentence empty.
            PlanSentenceText.Text = PlanSentence.For(BackupSet, DestinationDisplayName);
        }
        catch (Exception ex)
        {
            Internals.Log?.Error("BackupPlanControl: plan sentence failed: " + ex.Message);
            PlanSentenceText.Text = string.Empty;
        }
    }
}
