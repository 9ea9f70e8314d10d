/*
 * Code-behind of the page for one backup task. It combines a header card, editable task rows, a
 * restore panel (a timeline of versions, a version strip and a content picker) and the run
 * history. Init and Refresh rebuild everything from the BackupSetViewModel in DataContext through
 * _Refresh, in a fixed order: rows, runs, strip, picker, buttons, lock. The timeline selection
 * sets _selectedRow, which drives the strip, the picker binding and the opening of second copies.
 * _pickerVersionId and _contentUnlockedFileId remember the picker's binding and the file whose
 * password was accepted; both are cleared whenever the source changes. Edits save the settings,
 * rewrite the schedule task and notify the main window, and ApplyRunningPlanLock disables editing
 * while the task's plan runs.
 */
using Microsoft.Win32;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups.Controls;
using MelsaRa.DiskImage.WinApp.UI.Restore.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Restore.Support;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.DiskImage.WinApp.UI.Tools;
using MelsaRa.DiskImage.WinApp.UI.Tools.Validate;
using MelsaRa.Shared.FileSystem;
using static MelsaRa.Shared.FileSystem.AbstractVolumes;
using MelsaRa.Shared.Lib.DiskControls.Dialogs;
using MelsaRa.Shared.Lib.DiskControls.RestoreFiles;
using MelsaRa.Shared.Lib.DiskControls.TaskDetail;
using MelsaRa.Shared.Lib.Base.Settings;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Res = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups;

public partial class ManageOneBackupControl : BaseControl
{
    /// <summary>
    /// Set once NavigationContext has chosen the picker's tab. Init clears it, so each entry into
    /// the page applies the intent once, while later rebinds keep the tab the user picked.
    /// </summary>
    private bool _navigationIntentTabApplied;
    /// <summary>
    /// Stored by Init and handed back through IsPreviousCancel, so the host knows how to treat its
    /// Previous button for this visit.
    /// </summary>
    private bool                                                        _IsPreviousCancel = false;

    /// <summary>
    /// Host hook for actions this page does not carry out itself. It receives EditSource with the
    /// set, RestorePC/RestoreDrives with a set-and-file tuple, RestoreFiles with a
    /// SelectedFilesRestoreRequest, and Backup with the set. Every call is null-conditional, so
    /// without a host handler those buttons do nothing.
    /// </summary>
    public Action<BackupSetEventEnum, Object?> ActionClickEventCallback { get; set; }
    /// <summary>
    /// Version to preselect on the next SelectInitialRow. Restores write the restored file's ID
    /// here, so returning to the page lands on it again. A stored password that fails, or the
    /// removal of that entry, clears it.
    /// </summary>
    public Guid?                               SelectedBackupFileID     { get; set; }

    /// <summary>
    /// Restore shows the version panel and picker; Tasks shows the task rows. It is read during
    /// each refresh and not observed, so a change only shows after the next Init or Refresh.
    /// </summary>
    public BackupTabViewMode ViewMode { get; set; }

    /// <summary>
    /// Computer and Drive open the picker on its Drives tab, File opens it on Files. Computer also
    /// relabels the Restore button and sends RestorePC instead of RestoreDrives.
    /// </summary>
    public RestoreNavigationContext NavigationContext { get; set; }

    /// <summary>
    /// What the locked picker tells the user. Every value except None selects a title, description
    /// and error flag in ApplyContentLock.
    /// </summary>
    enum ContentLockState
    {
        None,
        NeedsPassword,
        WrongPassword,
        CannotOpen
    }

    /// <summary>
    /// Outcome of the last password attempt. LockStateForLastFailure maps it onto the picker's lock
    /// state; Cancelled and None both end up as NeedsPassword.
    /// </summary>
    enum PasswordFailure
    {
        None,
        Cancelled,
        WrongPassword,
        CannotOpen
    }

    /// <summary>
    /// One row per backup file of the task, newest first. It is rebuilt by PopulateRestorePoints,
    /// and the timeline points carry these rows as their Tag.
    /// </summary>
    private readonly ObservableCollection<RestorePointRowViewModel>            _rows = new ObservableCollection<RestorePointRowViewModel>();
    /// <summary>
    /// Why history retention keeps each version. It is emptied at the start of every
    /// UpdateHistoryRows, so a task without history shows no "Kept" text.
    /// </summary>
    private          IReadOnlyDictionary<BackupFile, RetentionReason>          _keptReasons = new Dictionary<BackupFile, RetentionReason>();
    /// <summary>
    /// Versions the next run would remove. KeptText checks this set before _keptReasons, so a
    /// leaving version never shows a keep reason.
    /// </summary>
    private          HashSet<BackupFile>                                       _leavingSoon = new HashSet<BackupFile>();
    private          List<ReportFileViewModel>                                 _allRuns = new List<ReportFileViewModel>();
    /// <summary>
    /// Report per version file. _allRuns is walked oldest first, so a later report for the same
    /// file overwrites an earlier one and each version ends up with its newest run.
    /// </summary>
    private          Dictionary<BackupFile, ReportFileViewModel>               _reportsByVersion = new Dictionary<BackupFile, ReportFileViewModel>();
    /// <summary>
    /// Version the timeline has selected. It is null with no rows or no selected point, which hides
    /// the strip and the picker.
    /// </summary>
    private          RestorePointRowViewModel?                                 _selectedRow;
    /// <summary>
    /// Created on the first binding of a drive or computer task and then reused. Init(null) empties
    /// it on each rebind, and a VolumeCount of 0 tells LoadTabContent to fill it.
    /// </summary>
    private          ImageVolumeSelectionControl?                              _volumesView;
    private          DiskImageRestoreFileSource?                               _fileSource;
    /// <summary>
    /// ConfigureContentPicker runs on every refresh and selection; this flag keeps the picker's
    /// events from being subscribed more than once.
    /// </summary>
    private          bool                                                      _pickerWired;
    /// <summary>
    /// ID of the file whose password opened its content. Matching IDs skip the prompt. It is
    /// cleared whenever the row's source changes, because the cached unlock belongs to the previous
    /// file.
    /// </summary>
    private          Guid?                                                     _contentUnlockedFileId;
    /// <summary>
    /// ID of the version the picker is bound to. An equal ID makes ConfigureContentPicker return
    /// before rebinding; setting it to null forces a full rebind on the next call.
    /// </summary>
    private          Guid?                                                     _pickerVersionId;
    /// <summary>
    /// True between queuing the "nothing to restore" offer and its running at idle priority, so
    /// repeated Init calls queue only one offer.
    /// </summary>
    private          bool                                                      _runOfferPending;
    /// <summary>
    /// Task that already got the offer; the same task is never asked twice during this control's
    /// life.
    /// </summary>
    private          Guid?                                                     _runOfferedForSetId;
    /// <summary>
    /// True while a background password check runs. Prompt paths return false meanwhile, so no
    /// second check can start on top of the first.
    /// </summary>
    private          bool                                                      _passwordCheckInProgress;
    private          PasswordFailure                                           _lastPasswordFailure = PasswordFailure.None;

    public ManageOneBackupControl()
    {
        // Must come first: the handlers below use Timeline, which exists only after the XAML is
        // loaded.
        InitializeComponent();

        // Wired once for the control's lifetime, since the timeline belongs to this control; the
        // main window's events are wired per Loaded instead.
        Timeline.PointObjectSelected += Timeline_PointObjectSelected;

        // Re-subscribe on every Loaded and drop the handlers on Unloaded, so
        // the control stays collectible while a backup runs.
        Loaded += (_, _) =>
        {
            var main = WinApp.Main.MainWindow.Instance;
            if (main != null)
            {
                // Removing before adding keeps exactly one subscription when Loaded fires more
                // than once for the same instance.
                main.RunningOperationChanged -= OnRunningOperationChanged;
                main.RunningOperationChanged += OnRunningOperationChanged;
                main.RunningOperationProgress -= OnRunningOperationProgress;
                main.RunningOperationProgress += OnRunningOperationProgress;
            }
            // Also applied on load, because the plan may have started or stopped while the page
            // was unloaded and got no event.
            ApplyRunningPlanLock();
        };

        Unloaded += (_, _) =>
        {
            var main = WinApp.Main.MainWindow.Instance;
            if (main != null)
            {
                main.RunningOperationChanged -= OnRunningOperationChanged;
                main.RunningOperationProgress -= OnRunningOperationProgress;
            }
        };
    }

    public override bool IsFinishVisible()
    {
        // The host always shows Finish for this page.
        return true;
    }

    public override bool IsNextEnabled()
    {
        // Next is never disabled by this page.
        return true;
    }

    /// <summary>True while this task's plan runs.</summary>
    private bool IsPlanRunning => WinApp.Main.MainWindow.Instance?.IsPlanRunning(BackupSet) ?? false;

    /// <summary>Shows the "finish that plan first" message and returns true when THIS plan runs.</summary>
    private bool BlockIfPlanRunning() => WinApp.Main.MainWindow.Instance?.BlockIfPlanRunning(BackupSet) ?? false;

    private void OnRunningOperationChanged(object? sender, System.EventArgs e)
    {
        // The strip is rebuilt as well, because its Validate button also depends on IsPlanRunning.
        ApplyRunningPlanLock();
        UpdateVersionStrip();
    }

    /// <summary>
    /// Disables everything that would change THIS task while its plan runs and
    /// shows the running-plan notice.
    /// </summary>
    private void ApplyRunningPlanLock()
    {
        // Each control receives the same flag. SetLocked ignores a row whose ActionContent is not
        // a FrameworkElement, such as a row that currently has no button.
        bool locked = IsPlanRunning;
        SetLocked(FinishButton, locked);
        SetLocked(DeleteBackupButton, locked);
        SetLocked(TargetRow.ActionContent as FrameworkElement, locked);
        SetLocked(ScheduleRow.ActionContent as FrameworkElement, locked);
        SetLocked(SourceRow.ActionContent as FrameworkElement, locked);
        SetLocked(HistoryRow.ActionContent as FrameworkElement, locked);
        SetLocked(OptionsRow.ActionContent as FrameworkElement, locked);
        // While the password must be re-entered, its button stays live.
        if(BackupSet?.NeedsPasswordReentry != true)
        {
            SetLocked(EncryptionRow.ActionContent as FrameworkElement, locked);
        }
        // The version menu entries that change files or retention are locked with the rest.
        SetLocked(VersionMountItem, locked);
        SetLocked(VersionKeepItem, locked);
        SetLocked(VersionDeleteItem, locked);
        // The name row is made read-only rather than disabled, so the name stays readable.
        NameRow.IsValueEditable = !locked;
        RunningPlanNotice.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        // Also refreshes the progress row and its button, which depend on more than the lock flag.
        UpdateRunningPlanNotice();
    }

    private void OnRunningOperationProgress(object? sender, System.EventArgs e)
    {
        // Only the progress of the plan running here is mirrored.
        if(WinApp.Main.MainWindow.Instance?.IsPlanRunningHere(BackupSet) ?? false)
        {
            UpdateRunningPlanNotice();
        }
    }

    /// <summary>Fills the notice's progress row from the running plan — or
    /// collapses it once the plan is no longer running HERE.</summary>
    private void UpdateRunningPlanNotice()
    {
        // Progress numbers need the run to be mirrored here. The show-progress button also appears
        // when RunningPlanState knows the task's ID as running, so the user can reach the progress
        // window without numbers on this page.
        bool active = WinApp.Main.MainWindow.Instance?.IsPlanRunningHere(BackupSet) ?? false;
        RunningPlanNoticeProgressRow.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        RunningPlanNoticeShowProgressButton.Visibility
            = active || (BackupSet is { } set && RunningPlanState.IsRunning(set.ID))
                ? Visibility.Visible : Visibility.Collapsed;
        if(!active)
        {
            return;
        }
        var status = WinApp.Main.MainWindow.Instance?.RunningOperationStatus;
        // A missing status reads as 0. The value is clamped to 0..100 and the text is truncated,
        // so 99.7 fills the bar to 99.7 and reads "99 %".
        double percent = Math.Clamp(status?.PercentComplete ?? 0, 0, 100);
        RunningPlanNoticeAction.Text = status?.Action ?? string.Empty;
        RunningPlanNoticeProgress.Value = percent;
        RunningPlanNoticePercent.Text = string.Format(CultureInfo.CurrentCulture, "{0} %", (int)percent);
    }

    private void RunningPlanNoticeShowProgress_Click(object sender, RoutedEventArgs e)
    {
        // Hands over to the main window; nothing on this page changes.
        WinApp.Main.MainWindow.Instance?.BringProgressToForeground();
    }

    /// <summary>Disables the element and tells why on hover, also while it is disabled.</summary>
    private static void SetLocked(FrameworkElement? element, bool locked)
    {
        // A row without a button passes null and is skipped.
        if(element == null)
        {
            return;
        }
        element.IsEnabled = !locked;
        // Unlocking clears the tooltip, so an enabled control never shows the lock reason.
        element.ToolTip = locked ? Res.RunningPlan_Locked_Tooltip : null;
        // Set on every call because WPF hides tooltips of disabled elements by default; without it
        // the lock reason would not show.
        ToolTipService.SetShowOnDisabled(element, true);
    }

    /// <summary>
    /// Called by the host each time the page is shown. It resets the navigation-intent flag,
    /// rebuilds the page, and then may queue the backup offer, which runs later at idle priority.
    /// </summary>
    public void Init(bool isPreviousCancel = false)
    {
        _IsPreviousCancel = isPreviousCancel;
        _navigationIntentTabApplied = false;

        // Refresh does nothing until a BackupSetViewModel is the DataContext, so the host must set
        // that before calling Init.
        Refresh();

        OfferBackupRunWhenNothingToRestore();
    }

    public override bool IsPreviousCancel()
    {
        return _IsPreviousCancel;
    }

    private void Refresh()
    {
        // Without a task view model the page keeps whatever it showed last.
        if(DataContext is not BackupSetViewModel vm)
        {
            return;
        }

        // The view model is refreshed before _Refresh reads from the set; the schedule is updated
        // last.
        vm.Refresh();
        _Refresh(vm);
        vm.UpdateSchedule();
    }

    /// <summary>
    /// Each derived value yields null or false while there is no set, so callers do not need their
    /// own null checks.
    /// </summary>
    private BackupSet? BackupSet => (DataContext as BackupSetViewModel)?.BackupSet;
    private bool HasBackupFiles => BackupSet?.HasBackupFiles ?? false;
    private bool HasValidBackupFiles => BackupSet?.HasValidBackupFiles ?? false;

    /// <summary>True once at least one restore point (version) was found.</summary>
    private bool HasAnyRestorePoint => BackupSet?.BackupFiles?.Any(f => !f.FileDeleted) == true;
    private RestorePointRowViewModel? SelectedRow => _selectedRow;

    /// <summary>The version panel shows in Restore mode.</summary>
    private bool ShowVersionSections => ViewMode == BackupTabViewMode.Restore;

    /// <summary>
    /// The task settings and run history show in Tasks mode, and whenever
    /// there is no restore point at all.
    /// </summary>
    private bool ShowTaskManagement => ViewMode == BackupTabViewMode.Tasks || !HasAnyRestorePoint;

    /// <summary>
    /// Order matters. PopulateRestorePoints fills _rows and selects a row before the strip, picker
    /// and buttons read SelectedRow. ApplyRunningPlanLock comes after the header, because the
    /// Update…Row methods create new row buttons that it must lock.
    /// </summary>
    private void _Refresh(BackupSetViewModel vm)
    {
        // The label depends on whether a valid backup already exists.
        FinishButton.Content = HasValidBackupFiles ? Res.Button_StartBackupAgain : Res.Button_StartBackup;

        // A throwing header binding must not blank the rest of the page.
        try
        {
            UpdateHeaderAndProperties(vm);
        }
        catch(Exception ex)
        {
            Logging.Internals.Log?.Error($"Failed to build the backup detail header for '{vm.DisplayName}': {ex}");
        }
        // The restore panel is built even when the header failed, so a broken header still leaves
        // the versions usable.
        PopulateRestorePoints(vm);
        PopulateRunHistory();
        UpdateVersionStrip();
        ConfigureContentPicker();
        UpdateActionButtonsVisibility();
        ApplyRunningPlanLock();

        // Shown only when valid backups exist but no valid base backup does; empty tasks never
        // show the banner.
        NoBaseBackupBanner.Visibility = HasValidBackupFiles && !vm.BackupSet.HasValidBaseBackup
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    // One stock picture per backup scope, cached.
    private static readonly Dictionary<string, ImageSource> HeaderPictures = new();

    private static ImageSource? HeaderPicture(BackupSet? set)
    {
        // Computer and Files get their own pictures. Drives, any other scope and a null set all
        // fall to the drive picture.
        string name = set?.BackupScope switch
                      {
                          BackupScope.Computer => "pc-56.png",
                          BackupScope.Files    => "files-56.png",
                          _                    => "drive-56.png"
                      };
        if(HeaderPictures.TryGetValue(name, out var cached))
        {
            return cached;
        }
        var image = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/{name}"));
        // Frozen before caching, which makes the bitmap immutable and usable from any thread.
        image.Freeze();
        HeaderPictures[name] = image;
        return image;
    }

    /// <summary>
    /// The header of the task page, then the task's rows: name, source,
    /// target, schedule, history, encryption and options.
    /// </summary>
    private void UpdateHeaderAndProperties(BackupSetViewModel vm)
    {
        BackupSet? set = vm.BackupSet;
        HeaderCard.Picture = HeaderPicture(set);
        HeaderCard.Title = vm.FileType;
        HeaderCard.Detail = vm.DisplaySource;
        HeaderCard.FootLabel = Res.BackupSetCard_Block_LastBackup;
        HeaderCard.FootValue = BuildLastBackupLine(vm, set);

        // The failure chip needs existing backup files, so a failed last run that produced no file
        // shows no chip.
        bool lastRunFailed = HasBackupFiles && set?.Schedule?.LastScheduledRunFailed == true;
        HeaderCard.FootChipText = lastRunFailed ? Res.BackupOverview_Summary_Failed : string.Empty;
        if(lastRunFailed)
        {
            // The tone is only set on failure; with an empty chip text the leftover tone has
            // nothing to color.
            HeaderCard.FootChipTone = PillTone.Error;
        }

        // Outside task management only the history data are refreshed, because the strip's "Kept"
        // text needs _keptReasons and _leavingSoon even while the rows are hidden.
        TaskScroller.Visibility = ShowTaskManagement ? Visibility.Visible : Visibility.Collapsed;
        if(!ShowTaskManagement)
        {
            UpdateHistoryRows();
            return;
        }

        NameRow.Label = Res.BackupDrivesControl_Name;
        NameRow.Value = vm.DisplayName;

        // A null set counts as having a plan, so the rows show rather than the no-plan note.
        bool hasPlan = set?.HasBackupPlan ?? true;
        TargetRow.Visibility = hasPlan ? Visibility.Visible : Visibility.Collapsed;
        ScheduleRow.Visibility = hasPlan ? Visibility.Visible : Visibility.Collapsed;
        HistoryRow.Visibility = hasPlan ? Visibility.Visible : Visibility.Collapsed;
        MethodRow.Visibility = hasPlan ? Visibility.Visible : Visibility.Collapsed;
        LeavingRow.Visibility = Visibility.Collapsed;
        EncryptionRow.Visibility = hasPlan ? Visibility.Visible : Visibility.Collapsed;
        OptionsRow.Visibility = hasPlan ? Visibility.Visible : Visibility.Collapsed;
        // Only Drives and Files tasks show a source row; every other scope hides it.
        // UpdateSourceRow later reads this visibility.
        SourceRow.Visibility = hasPlan &&
                               set?.BackupScope is BackupScope.Drives or BackupScope.Files
                                   ? Visibility.Visible : Visibility.Collapsed;
        // A resource reference, so a change of theme resources also updates the icon.
        SourceRow.SetResourceReference(TaskDetailRow.IconTemplateProperty,
                                       set?.BackupScope == BackupScope.Drives
                                           ? "Backup.SourceDrives":
                                        "Backup.SourceFiles");

        NoPlanNote.Visibility = hasPlan ? Visibility.Collapsed : Visibility.Visible;
        // Without a plan the method stops here, and the note tells an imported set apart from one
        // whose task was deleted.
        if(!hasPlan)
        {
            NoPlanNote.Text = set?.IsImported == true
                                  ? Res.ManageOneBackup_NoPlan_Imported
                                  : Res.ManageOneBackup_NoPlan_TaskDeleted;
            return;
        }

        // Must run after SourceRow.Visibility is set above, since UpdateSourceRow checks it.
        UpdateSourceRow(vm);
        string target = set?.TargetFolder ?? string.Empty;
        TargetRow.Label = Res.BackupOverview_Summary_Destination;
        TargetRow.Value = target;
        TargetRow.ValueToolTip = target;
        // Starts a background lookup whose result arrives later as the row's trailing text.
        UpdateFreeSpaceAsync(target);

        ScheduleRow.Label = Res.BackupSetCard_Block_Schedule;
        ScheduleRow.Value = FormatScheduleRowValue(vm);

        // Trailing ':' and ' ' are stripped from the shared resource before it serves as a label;
        // BuildLastBackupLine does the same and then adds its own ": ".
        EncryptionRow.Label = Res.ManageOneBackupControl_Encryption.TrimEnd(':', ' ');

        UpdateEncryptionRow();
        UpdateOptionsRow();
        UpdateHistoryRows();
    }

    private bool HasHistory
    {
        get
        {
            var set = BackupSet;
            // True only when the effective retention mode is History. The strip's Keep entry and
            // "Kept" text depend on it.
            return set != null
                   && set.BackupSettings.RetentionPolicy.EffectiveMode == RetentionMode.History;
        }
    }

    /// <summary>
    /// Fills the history and method rows with their change button and, for a
    /// history task, the versions that leave after the next run.
    /// </summary>
    private void UpdateHistoryRows()
    {
        var set = BackupSet;
        // Both maps are reset first, so every early return leaves empty maps rather than another
        // task's data.
        _keptReasons = new Dictionary<BackupFile, RetentionReason>();
        _leavingSoon = new HashSet<BackupFile>();
        if(set == null)
        {
            return;
        }

        var (frequency, keep) = HistoryOptions.Describe(set.BackupSettings);
        HistoryRow.Label = Res.ManageHistory_Row_Label;
        HistoryRow.Value = string.Format(Res.ManageHistory_Row_Value, frequency, keep);
        HistoryRow.ValueToolTip = HistoryRow.Value;

        MethodRow.Label = Res.ManageOneBackup_Method_Label;
        MethodRow.Value = HistoryOptions.MethodValueFor(set.BackupSettings, HistoryChoices.Of(set.BackupSettings));
        MethodRow.ValueToolTip = Res.ManageOneBackup_Method_Tooltip;

        // A new Change button is created on each call and replaces the old one, so the row never
        // holds two. Callers must run ApplyRunningPlanLock afterward to lock the new button.
        var change = new Button
        {
            Style = (Style)TryFindResource("AppSecondaryButtonStyle"),
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Res.ManageHistory_Change
        };
        change.SetResourceReference(MarginProperty, "LayoutButtonGapLeft");
        change.Click += HistoryChangeButton_Click;
        HistoryRow.ActionContent = change;

        // Non-history tasks, and tasks without a file list, stop here with empty maps and a hidden
        // leaving row.
        if(!HasHistory || set.BackupFiles == null)
        {
            LeavingRow.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            // Only the KeptReasons map of the history plan is kept.
            _keptReasons = RetentionPlanner.PlanHistory(set.BackupFiles,
                                                        set.BackupSettings.RetentionPolicy.GetHistoryRules())
                                           .KeptReasons;

            // The versions that would be removed by the next run, with its time.
            DateTime nextRun = set.Schedule?.NextScheduledRunTime
                               ?? DateTime.Now.AddDays(1);
            var leaving = RetentionPlanner.LeavingAfterNextRun(set, nextRun);
            _leavingSoon = new HashSet<BackupFile>(leaving);

            LeavingRow.Label = Res.ManageHistory_Leaving_Label;
            // Example: two leaving versions show the Many text with the count 2 and the time of
            // leaving[0]; one version shows the One text with its time.
            LeavingRow.Value = leaving.Count switch
                               {
                                   0 => Res.ManageHistory_Leaving_None,
                                   1 => string.Format(Res.ManageHistory_Leaving_One,
                                                      FormatVersionTime(leaving[0])),
                                   _ => string.Format(Res.ManageHistory_Leaving_Many,
                                                      leaving.Count, FormatVersionTime(leaving[0]))
                               };
            // Hidden while no valid backup files exist, even though the preview was computed.
            LeavingRow.Visibility = HasValidBackupFiles ? Visibility.Visible : Visibility.Collapsed;
        }
        catch(Exception ex)
        {
            // If only the leaving preview throws, _keptReasons may already hold the new plan, so
            // "Kept" texts can still show.
            Logging.Internals.Log?.Error($"Failed to preview the history of '{set.Description}': {ex}");
            LeavingRow.Visibility = Visibility.Collapsed;
        }
    }

    private static string FormatVersionTime(BackupFile file)
    {
        // Short date and time ("g") in the current culture; a file without a backup time falls
        // back to its file name.
        return file.BackupTime?.ToString("g", CultureInfo.CurrentCulture) ?? Path.GetFileName(file.Filename);
    }

    /// <summary>
    /// Leaving soon beats every reason. A file without an entry returns null, so no text is shown.
    /// Flags are tested in a fixed order, so a version kept as both Monthly and Daily reads as
    /// Monthly, and an entry with none of the listed flags reads as Required.
    /// </summary>
    private string? KeptText(BackupFile file)
    {
        if(_leavingSoon.Contains(file))
        {
            return Res.KeptReason_LeavingSoon;
        }
        if(!_keptReasons.TryGetValue(file, out var reason))
        {
            return null;
        }
        if(reason.HasFlag(RetentionReason.Pinned))
        {
            return Res.KeptReason_Pinned;
        }
        if(reason.HasFlag(RetentionReason.Yearly))
        {
            return Res.KeptReason_Yearly;
        }
        if(reason.HasFlag(RetentionReason.Monthly))
        {
            return Res.KeptReason_Monthly;
        }
        if(reason.HasFlag(RetentionReason.Weekly))
        {
            return Res.KeptReason_Weekly;
        }
        if(reason.HasFlag(RetentionReason.Daily))
        {
            return Res.KeptReason_Daily;
        }
        if(reason.HasFlag(RetentionReason.Newest))
        {
            return Res.KeptReason_Newest;
        }
        return Res.KeptReason_Required;
    }

    /// <summary>
    /// Opens the history dialog with an estimate of the inputs and applies the
    /// answer to the task.
    /// </summary>
    private async void HistoryChangeButton_Click(object sender, RoutedEventArgs e)
    {
        var set = BackupSet;
        if(set == null || BlockIfPlanRunning())
        {
            return;
        }

        HistoryInputs inputs;
        try
        {
            // The inputs are estimated off the dialog. If that fails, the dialog still opens with
            // HistoryInputs.For(set, null, null).
            inputs = await HistoryOptionsView.InputsForAsync(set, set.TargetFolder);
        }
        catch(Exception ex)
        {
            Logging.Internals.Log?.Error($"Failed to estimate the history of '{set.Description}': {ex}");
            inputs = HistoryInputs.For(set, null, null);
        }

        var dialog = new HistoryDialog(set.BackupSettings, inputs)
        {
            Owner = Window.GetWindow(this)
        };
        // The modal dialog may end with another task on the page, or with this task's plan
        // running; either cancels the apply, so the settings never land on the wrong or a busy
        // task.
        if(dialog.ShowDialog() != true || set != BackupSet || BlockIfPlanRunning())
        {
            return;
        }
        dialog.ApplyTo(set.BackupSettings);
        OnHistoryEdited(set);
    }

    private void VersionKeepItem_Click(object sender, RoutedEventArgs e)
    {
        // Needs a task, a selected version and no running plan.
        if(BackupSet is not { } set || SelectedRow?.File.BackupFile is not { } file || BlockIfPlanRunning())
        {
            return;
        }
        // Toggles the pin. KeptText ranks Pinned first among the keep reasons.
        file.IsPinned = !file.IsPinned;
        OnHistoryEdited(set);
    }

    /// <summary>
    /// Saves the new history setup and rewrites the schedule task, so the
    /// scheduled run uses it too.
    /// </summary>
    private void OnHistoryEdited(BackupSet set)
    {
        // Shared ending of history edits. It saves, rewrites the schedule task, rebuilds the
        // history rows before ApplyRunningPlanLock (which must lock the new button) and before the
        // strip (which reads the new maps), then tells the main window.
        SharedConfig.GlobalSettings.Save(false);
        ScheduleWriteTaskHelper.TryWriteTask(set, App.RunInBackground, nameof(ManageOneBackupControl));
        UpdateHistoryRows();
        ApplyRunningPlanLock();
        UpdateVersionStrip();
        WinApp.Main.MainWindow.Instance?.BackupsChanged();
    }

    /// <summary>
    /// The encryption row: on or off, with a button to set or change the
    /// password — or, when the password must be re-entered, a button for that.
    /// </summary>
    private void UpdateEncryptionRow()
    {
        var set = BackupSet;
        // The re-entry branch returns early. ApplyRunningPlanLock leaves this button enabled, so
        // the password can be entered even while the plan runs.
        if(set?.NeedsPasswordReentry == true)
        {
            EncryptionRow.Value = Res.ManageOneBackup_Encryption_PasswordMissing;
            EncryptionRow.ValueToolTip = Res.ManageOneBackup_Encryption_PasswordMissing_Tooltip;
            var enter = new Button
            {
                Style = (Style)TryFindResource("AppSecondaryButtonStyle"),
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = Res.ManageOneBackup_EnterPassword
            };
            enter.SetResourceReference(MarginProperty, "LayoutButtonGapLeft");
            enter.Click += EnterPasswordButton_Click;
            EncryptionRow.ActionContent = enter;
            return;
        }

        EncryptionRow.ValueToolTip = null;
        // On/Off reflects whether the task stores a password; the header's line uses
        // DescribeEncryption instead, which looks at the files.
        bool hasPassword = set?.SecurePassword != null;
        // File backups and .odi images can be encrypted.
        bool canBeEncrypted = set != null
                              && (set.IsBackupScopeFiles
                                  || (set.IsBackupScopeDrivesOrComputer
                                      && set.BackupSettings.ImageFormat == DiskImageEAL.ImageFormat.OODiskImage));
        EncryptionRow.Value = hasPassword ? MelsaRa.DiskImage.Resources.Properties.Settings.On : MelsaRa.DiskImage.Resources.Properties.Settings.Off;

        // Example: a drive task in another image format without a password gets no button, and the
        // same task with a password gets Change. The set must also allow encryption changes at
        // all.
        if((hasPassword || canBeEncrypted) && set?.CanChangeEncryption == true)
        {
            var button = new Button
            {
                Style = (Style)TryFindResource("AppSecondaryButtonStyle"),
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = hasPassword
                              ? Res.ManageOneBackup_ChangePassword
                              : Res.ManageOneBackup_SetPassword
            };
            button.SetResourceReference(MarginProperty, "LayoutButtonGapLeft");
            button.Click += ChangePasswordButton_Click;
            EncryptionRow.ActionContent = button;
        }
        else
        {
            EncryptionRow.ActionContent = null;
        }
    }

    private void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        var set = BackupSet;
        if(set == null || BlockIfPlanRunning())
        {
            return;
        }

        // The prompt presets nothing: the current password is a secure string.
        var dialog = new PasswordDialog(PasswordDialogMode.Regular);
        HelpProvider.SetHelpID(dialog, 216);
        // Cancelling keeps the current password.
        if(dialog.ShowDialog() != true)
        {
            return;
        }
        // Unlike EnterPasswordAsync, the new password is not checked against existing files.
        set.SecurePassword = dialog.SecurePassword;
        SharedConfig.GlobalSettings.Save(false);
        // The schedule task is rewritten, so scheduled runs get the new password.
        ScheduleWriteTaskHelper.TryWriteTask(set, App.RunInBackground, nameof(ManageOneBackupControl));
        UpdateEncryptionRow();
        ApplyRunningPlanLock();
    }

    private async void EnterPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        await EnterPasswordAsync();
    }

    /// <summary>
    /// Asks for the missing password, checks it against the backup files that
    /// are available and applies it to the task; a changed image format is
    /// confirmed first.
    /// </summary>
    /// <returns>True once the password is set.</returns>
    private async Task<bool> EnterPasswordAsync()
    {
        var set = BackupSet;
        // Nothing happens unless the task needs re-entry, and no second prompt opens while a check
        // is under way.
        if(set == null || !set.NeedsPasswordReentry || _passwordCheckInProgress)
        {
            return false;
        }

        // The image format changes: say so BEFORE asking.
        if(set.PasswordReentryRestoresImageFormat
            && MessageBoxEx.Show(
                string.Format(CultureInfo.CurrentCulture,
                              Res.ManageOneBackup_EnterPassword_RestoreFormat_Text,
                              BackupSetViewModel.GetImageFormatText(set.BackupSettings.ImageFormat)),
                Res.PasswordDialog_Title_Verify, MessageBoxButton.OKCancel,
                MessageBoxImage.Information)
            != MessageBoxResult.OK)
        {
            return false;
        }

        // With candidate files the dialog opens in VerifyFile mode and the answer is checked
        // against them; without candidates it opens in Regular mode with no check.
        var candidates = set.GetPasswordVerificationCandidates();
        var dialog = new PasswordDialog(candidates.Count > 0
                                            ? PasswordDialogMode.VerifyFile
                                            : PasswordDialogMode.Regular);
        HelpProvider.SetHelpID(dialog, 216);
        // A cancelled dialog or an empty password ends here.
        if(dialog.ShowDialog() != true || dialog.SecurePassword is not { Length: > 0 } password)
        {
            return false;
        }

        if(candidates.Count > 0)
        {
            // A wrong password stops the process. null means no file could be read, and the user
            // decides whether to keep the unverified password. Valid goes on.
            var check = await VerifyAgainstVersionsAsync(candidates, password);
            if(check == PasswordCheckResult.WrongPassword)
            {
                MessageBoxEx.Show(Res.ManageOneBackupControl_WrongPassword_Text,
                                  Res.ManageOneBackupControl_WrongPassword_Title,
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if(check == null
                && MessageBoxEx.Show(Res.ManageOneBackup_EnterPassword_Unverified_Text,
                                     Res.PasswordDialog_Title_Verify,
                                     MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }
        }

        // The awaits above let the page switch tasks, so the password only goes to the set the
        // prompt was for.
        if(set != BackupSet)
        {
            return false;
        }

        // The result says whether the image format was set back; it is used only in the log line.
        bool formatRestored = set.ApplyReenteredPassword(password);

        Logging.Internals.Log?.Info($"Backup set {set.ID}: password re-entered on the task page" +
                                    (formatRestored ? "; image format set back to Contoso DiskImage." : "."));
        SharedConfig.GlobalSettings.Save(false);
        ScheduleWriteTaskHelper.TryWriteTask(set, App.RunInBackground, nameof(ManageOneBackupControl));
        // The options row is rebuilt too, since it names the image format, which may have changed.
        UpdateEncryptionRow();
        UpdateOptionsRow();
        ApplyRunningPlanLock();
        WinApp.Main.MainWindow.Instance?.BackupsChanged();
        return true;
    }

    /// <summary>
    /// Checks the password against the candidate backup files of this task.
    /// </summary>
    /// <returns>The verdict of the first file that could be read, null when none could.</returns>
    private async Task<PasswordCheckResult?> VerifyAgainstVersionsAsync(IReadOnlyList<BackupFile> candidates,
                                                                        System.Security.SecureString password)
    {
        // File names are copied on the UI thread before the background loop starts.
        var filenames = candidates.Select(file => file.Filename).ToList();
        _passwordCheckInProgress = true;
        var oldCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Files are tried in order. Missing files are skipped, exceptions are logged and the
            // next file is tried, and other results also move on. Example: first missing, second
            // throws, third WrongPassword gives WrongPassword.
            return await Task.Run(() =>
                                  {
                                      foreach(string filename in filenames)
                                      {
                                          try
                                          {
                                              if(!NetworkAwareFile.Exists(filename))
                                              {
                                                  continue;
                                              }
                                              var check = AbstractVolumes.CheckPassword(filename, password);
                                              // ValidButUnreadable counts as valid here: the
                                              // password matched even though the content could not
                                              // be read.
                                              if(check is PasswordCheckResult.Valid
                                                          or PasswordCheckResult.ValidButUnreadable)
                                              {
                                                  // The cast gives the lambda a nullable result type,
                                                  // so the final "return null" compiles.
                                                  return (PasswordCheckResult?)PasswordCheckResult.Valid;
                                              }
                                              if(check == PasswordCheckResult.WrongPassword)
                                              {
                                                  return PasswordCheckResult.WrongPassword;
                                              }
                                          }
                                          catch(Exception ex)
                                          {
                                              Logging.Internals.Log?.Warning($"Password check against '{filename}' failed: {ex.Message}");
                                          }
                                      }
                                      // No readable copy.
                                      return null;
                                  });
        }
        finally
        {
            // Runs on every path, including exceptions, so the cursor and the busy flag are always
            // restored.
            Mouse.OverrideCursor = oldCursor;
            _passwordCheckInProgress = false;
        }
    }

    /// <summary>
    /// The source row shows the source of the backup, with a change button.
    /// </summary>
    private void UpdateSourceRow(BackupSetViewModel vm)
    {
        var set = vm.BackupSet;
        // A hidden source row also drops its button, so nothing clickable stays in a hidden row.
        if(set == null || SourceRow.Visibility != Visibility.Visible)
        {
            SourceRow.ActionContent = null;
            return;
        }

        SourceRow.Label = Res.ManageOneBackup_Source_Label;
        SourceRow.Value = vm.DisplaySource;
        // When a full backup is due after a source change, the trailing text says so and the
        // tooltip explains it instead of repeating the source.
        bool needsFull = set.NeedsFullAfterSourceChange;
        SourceRow.TrailingValue = needsFull ? Res.ManageOneBackup_Source_FullNext : string.Empty;
        SourceRow.ValueToolTip = needsFull ? Res.ManageOneBackup_Source_FullNext_Tooltip : vm.DisplaySource;

        var change = new Button
        {
            Style = (Style)TryFindResource("AppSecondaryButtonStyle"),
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Res.ManageHistory_Change
        };
        change.SetResourceReference(MarginProperty, "LayoutButtonGapLeft");
        change.Click += SourceChangeButton_Click;
        SourceRow.ActionContent = change;
    }

    /// <summary>
    /// Hands the source change over to the host.
    /// </summary>
    private void SourceChangeButton_Click(object sender, RoutedEventArgs e)
    {
        if(BackupSet == null)
        {
            return;
        }
        // The host receives the set and carries out the source edit itself.
        ActionClickEventCallback?.Invoke(BackupSetEventEnum.EditSource, BackupSet);
    }

    private void UpdateOptionsRow()
    {
        var set = BackupSet;
        if(set == null)
        {
            OptionsRow.ActionContent = null;
            return;
        }

        // Which format and which compression a task uses, where they are named.
        var settings = set.BackupSettings;
        // Example: a drive task in the native format yields format, compression and validation; a
        // drive task in another format yields format and validation; a files task yields
        // compression and validation.
        bool filesTask = set.IsBackupScopeFiles;
        bool otherFormat = !filesTask && settings.ImageFormat != DiskImageEAL.ImageFormat.OODiskImage;
        var parts = new List<string>();
        if(!filesTask)
        {
            parts.Add(BackupSetViewModel.GetImageFormatText(settings.ImageFormat));
        }
        if(!otherFormat)
        {
            var method = set.EffectiveCompression;
            // "No compression" has its own phrase instead of the compression type's text.
            parts.Add(method == DiskImageEAL.CompressionTypes.NonCompression
                          ? Res.ManageOneBackup_Options_NoCompression
                          : BackupSetViewModel.GetCompressionTypeText(method));
        }
        parts.Add(settings.ValidateBackups
                      ? Res.ManageOneBackup_Options_Validated
                      : Res.ManageOneBackup_Options_NotValidated);

        OptionsRow.Label = Res.ManageOneBackup_Options_Label;
        OptionsRow.Value = string.Join(Res.Home_Hero_Fact_Separator, parts);
        OptionsRow.ValueToolTip = Res.SummaryBackupControl_Card_BackupOptions_Subtitle;

        var change = new Button
        {
            Style = (Style)TryFindResource("AppSecondaryButtonStyle"),
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Res.ManageHistory_Change
        };
        change.SetResourceReference(MarginProperty, "LayoutButtonGapLeft");
        change.Click += OptionsChangeButton_Click;
        OptionsRow.ActionContent = change;
    }

    /// <summary>
    /// Opens the backup options and takes the dialog's new settings into this
    /// task and its schedule.
    /// </summary>
    private void OptionsChangeButton_Click(object sender, RoutedEventArgs e)
    {
        var set = BackupSet;
        if(set == null || BlockIfPlanRunning())
        {
            return;
        }

        // Read-only when the set locks its version options, so the dialog can still show them.
        var dialog = new BackupOptionsDialog(new BackupOptionsDialog.Parameter
                                             {
                                                 BackupSettings = set.BackupSettings,
                                                 IsFileBackup = set.IsBackupScopeFiles,
                                                 IsReadOnly = set.AreVersionOptionsLocked,
                                                 BackupJobName = set.Description
                                             });
        // Nothing is applied when the dialog is cancelled, nothing changed, or the page moved on
        // to another task.
        if(!dialog.ShowDialog(Window.GetWindow(this)) || !dialog.HaveSettingsChanged || set != BackupSet)
        {
            return;
        }

        // A clone, so the task does not share the dialog's settings object.
        set.BackupSettings = dialog.NewBackupSettings.Clone();
        dialog.PromoteToDefaultsIfRequested();
        // A changed image format removes a password the new one cannot carry.
        if(!set.IsBackupScopeFiles && set.BackupSettings.ImageFormat != DiskImageEAL.ImageFormat.OODiskImage)
        {
            set.TryRemovePassword();
        }
        // After saving, the schedule task, rows, lock and strip are refreshed in the same order as
        // OnHistoryEdited, plus the options and encryption rows that a format change affects.
        SharedConfig.GlobalSettings.Save(false);
        ScheduleWriteTaskHelper.TryWriteTask(set, App.RunInBackground, nameof(ManageOneBackupControl));
        UpdateOptionsRow();
        UpdateEncryptionRow();
        UpdateHistoryRows();
        ApplyRunningPlanLock();
        UpdateVersionStrip();
        WinApp.Main.MainWindow.Instance?.BackupsChanged();
    }

    /// <summary>
    /// "Last backup &lt;when&gt; · Encryption: Yes/No".
    /// </summary>
    private string BuildLastBackupLine(BackupSetViewModel vm, BackupSet? set)
    {
        // Without backup files the line reads "never"; the encryption part comes from the files,
        // not from the task password.
        string last = HasBackupFiles ? vm.DisplayLastRun : Res.BackupOverview_Summary_LastRun_Never;
        string encryption = Res.ManageOneBackupControl_Encryption.TrimEnd(':', ' ') + ": "
                            + DescribeEncryption(set);
        return last + Res.Home_Hero_Fact_Separator + encryption;
    }

    /// <summary>
    /// Free space of the destination volume, appended to the target value.
    /// Runs off the UI thread; unreachable targets simply show no figure.
    /// </summary>
    private void UpdateFreeSpaceAsync(string targetFolder)
    {
        // Cleared first, so a previous figure never stays while the new one is computed.
        TargetRow.TrailingValue = string.Empty;
        if(string.IsNullOrEmpty(targetFolder))
        {
            return;
        }
        // The folder this lookup is for; the continuation compares it with the target folder
        // current at that point.
        string token = targetFolder;
        _ = Task.Run(() =>
                     {
                         try
                         {
                             var drive = new DriveInfoEx(targetFolder).FSProperties;
                             // A null FSProperties compares false, as does a volume reporting no
                             // total size; both leave an empty figure. Unknown free bytes read as
                             // 0.
                             if(drive?.TotalBytes > 0)
                             {
                                 return string.Format(CultureInfo.CurrentCulture,
                                                      Res.BackupDestination_FreeSpace,
                                                      Converter.ConvertBytes((ulong)drive.Value.FreeBytes.GetValueOrDefault(), 2, true));
                             }
                         }
                         catch(Exception ex)
                         {
                             Logging.Internals.Log?.Debug($"Free space unavailable for '{targetFolder}': {ex.Message}");
                         }
                         return string.Empty;
                     })
              .ContinueWith(task =>
                            {
                                // Discarded if the user moved on to another task
                                // meanwhile, or to another destination.
                                if(task.IsFaulted || !string.Equals(BackupSet?.TargetFolder, token, StringComparison.OrdinalIgnoreCase))
                                {
                                    return;
                                }
                                TargetRow.TrailingValue = task.Result;
                            }, CancellationToken.None, TaskContinuationOptions.None,
                            TaskScheduler.FromCurrentSynchronizationContext());
    }

    private static string DescribeEncryption(BackupSet? set)
    {
        // Yes when any file of the task is encrypted; a null set or file list reads No.
        bool encrypted = set?.BackupFiles?.Any(f => f.IsEncrypted) == true;
        return encrypted ? Res.Button_Yes : Res.Button_No;
    }

    private void NameRow_ValueCommitted(object? sender, EventArgs e)
    {
        if(DataContext is not BackupSetViewModel vm || vm.BackupSet == null)
        {
            return;
        }

        // The name is trimmed before every comparison and before saving.
        string name = (NameRow.Value ?? string.Empty).Trim();
        if(string.IsNullOrEmpty(name) || name == vm.DisplayName || BlockIfPlanRunning())
        {
            // Empty, unchanged or blocked names put the shown name back, so the row never keeps
            // text that was not saved.
            NameRow.Value = vm.DisplayName;
            return;
        }

        vm.BackupSet.Rename(name);
        vm.BackupSet.Save(false);
        // The host's title is updated with the new name.
        SetTitleCallback?.Invoke(name, null, false);
        WinApp.Main.MainWindow.Instance?.BackupsChanged();
    }

    private void MoveBackupButton_Click(object sender, RoutedEventArgs e)
    {
        OnMoveBackup();
    }

    private void DeleteBackupButton_Click(object sender, RoutedEventArgs e)
    {
        OnDeleteBackupSet();
    }

    private void EditScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        if(DataContext is not BackupSetViewModel vm || vm.BackupSet == null)
        {
            return;
        }
        // Only a change reported by the editor refreshes the row and the main window.
        if(SchedulingHelper.EditScheduleForTask(vm.BackupSet, nameof(ManageOneBackupControl)))
        {
            vm.UpdateSchedule();
            ScheduleRow.Value = FormatScheduleRowValue(vm);
            WinApp.Main.MainWindow.Instance?.BackupsChanged();
        }
    }

    /// <summary>
    /// The schedule's own display string, with the state of a planned task
    /// added — paused, or flagged as not valid.
    /// </summary>
    private static string FormatScheduleRowValue(BackupSetViewModel vm)
    {
        // Example: a planned but disabled task adds the paused suffix, and an enabled task with an
        // invalid schedule adds " — " and the warning. Both cannot apply at once, since one needs
        // TaskEnabled false and the other true.
        string value = vm.DisplayRecurrencePattern;
        bool hasPlan = vm.BackupSet?.Schedule?.IsPlanned == true;
        if(hasPlan && !vm.BackupSet!.Schedule.TaskEnabled)
        {
            value += " " + Res.Schedule_PausedSuffix;
        }
        if(vm.BackupSet?.Schedule?.TaskEnabled == true && !vm.IsScheduleValid)
        {
            value += " — " + MelsaRa.DiskImage.Resources.Properties.Scheduling.ScheduledTask_Warning_Tooltip;
        }
        return value;
    }

    #region Restore panel (version list, content picker, commands)

    private void PopulateRestorePoints(BackupSetViewModel vm)
    {
        // Cleared first, so an early return leaves no rows from before.
        _rows.Clear();

        var set = vm.BackupSet;
        // Without a file list both the empty text and the section are set directly, and the
        // selection is not recomputed.
        if(set?.BackupFiles == null)
        {
            RestorePointsEmptyText.Visibility = Visibility.Visible;
            VersionSection.Visibility = Visibility.Collapsed;
            UpdateHeaderStatus();
            return;
        }

        // Each version its own entry, newest first.
        var orderedFiles = set.BackupFiles
                              .OrderByDescending(f => f.BackupTime ?? DateTime.MinValue)
                              .ToList();
        // One collection view model is shared by all row view models.
        var folderViewModels = new BackupFileCollectionViewModel(set, set.BackupFiles);
        var count = orderedFiles.Count;

        // Must run before the loop, since each row looks up its run in _reportsByVersion.
        LoadRuns(vm);

        for(int i = 0; i < count; i++)
        {
            var file = orderedFiles[i];
            var fileVm = new BackupFileViewModel(set, file, folderViewModels)
            {
                // Position in the task's file collection, counted from 1.
                Number = set.BackupFiles.IndexOf(file) + 1
            };

            bool isNewest = i == 0;
            bool isBaseBackup = !file.IsIncremental;
            bool isOldest = i == count - 1;
            bool isUnreachable = !file.IsPresumedAccessible;
            _reportsByVersion.TryGetValue(file, out var run);

            // The callbacks capture this row's fileVm; the view-report callback exists only for
            // versions with a run.
            _rows.Add(new RestorePointRowViewModel(fileVm, isNewest, isBaseBackup, isNewest, isOldest, isUnreachable,
                                                   new Action(async () => await OpenPropertiesAsync(fileVm)),
                                                   new Action(() => ValidateVersion(fileVm)),
                                                   runStatus: run?.ReportStatus,
                                                   viewReport: run != null
                                                       ? new Action(() => OpenRunReport(run, fileVm))
                                                       : null));
        }

        bool hasVersions = count > 0;
        bool show = hasVersions && ShowVersionSections;
        // In Restore mode with no versions the empty text shows; in Tasks mode neither part shows.
        RestorePointsEmptyText.Visibility = ShowVersionSections && !hasVersions
                                                ? Visibility.Visible : Visibility.Collapsed;
        VersionSection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        // The timeline is filled before SelectInitialRow, which selects through the timeline's
        // points.
        UpdateHeaderStatus();
        PopulateTimeline();
        SelectInitialRow();
    }

    private void PopulateTimeline()
    {
        var points = new List<RestoreTimelineControl.TimePoint>(_rows.Count);
        foreach(var row in _rows)
        {
            // Rows without a backup time get no point and so cannot be picked on the timeline.
            var time = row.File.BackupTime ?? DateTime.MinValue;
            if(time == DateTime.MinValue)
            {
                continue;
            }
            points.Add(new RestoreTimelineControl.TimePoint
                       {
                           ResolveStamp = time,
                           DisplayTime = time,
                           IsAvailable = !row.IsUnavailable,
                           UnavailableHint = row.IsUnavailable ? row.UnavailableHint : null,
                           // Carries the row straight to the selection: two
                           // backups may share a timestamp.
                           Tag = row
                       });
        }
        Timeline.SetPoints(points);
    }

    private void ValidateVersion(BackupFileViewModel fileVm)
    {
        // Blocked while the main window reports any operation running, not only this task's plan.
        if(WinApp.Main.MainWindow.Instance?.BlockIfOperationRunning() == true)
        {
            return;
        }
        // The tool scope spans the modal dialog only.
        using(ToolOperationScope.Enter())
        {
            var dialog = new ValidateDialog(fileVm.BackupFile);
            dialog.ShowDialog();
        }

        // The rows are rebuilt afterward, so the version's check state is read again.
        if(DataContext is BackupSetViewModel vm)
        {
            PopulateRestorePoints(vm);
        }
    }

    private void SelectInitialRow()
    {
        // With no rows the selection is cleared and the strip hides.
        if(_rows.Count == 0)
        {
            _selectedRow = null;
            UpdateVersionStrip();
            return;
        }

        if(SelectedBackupFileID != null)
        {
            var match = _rows.FirstOrDefault(r => r.File.BackupFile.ID == SelectedBackupFileID);
            // raiseEvent false keeps Timeline_PointObjectSelected from running; _Refresh
            // configures the picker and buttons right after. A match the timeline cannot select
            // (no timestamp) falls through to the default below.
            if(match != null && Timeline.SelectPointByTag(match, raiseEvent: false))
            {
                _selectedRow = match;
                UpdateVersionStrip();
                _ = EnsureSourceAsync(_selectedRow);
                return;
            }
        }

        // Falls back to whatever the timeline selected after SetPoints; a null selection hides the
        // strip.
        _selectedRow = Timeline.SelectedPoint?.Tag as RestorePointRowViewModel;
        UpdateVersionStrip();
        _ = EnsureSourceAsync(_selectedRow);
    }

    /// <summary>
    /// Shows the selected version in the strip, the picker and the buttons.
    /// </summary>
    private void Timeline_PointObjectSelected(RestoreTimelineControl.TimePoint point)
    {
        // The picker is configured before the buttons, because the buttons read the picker's lock
        // state and tab.
        _selectedRow = point.Tag as RestorePointRowViewModel;
        UpdateVersionStrip();
        ConfigureContentPicker();
        UpdateActionButtonsVisibility();
        // Not awaited; when the copy opens, EnsureSourceAsync refreshes the page itself if this
        // row is still selected.
        _ = EnsureSourceAsync(_selectedRow);
    }

    /// <summary>
    /// Opens the second place copy of a row that restores from it, and rebinds
    /// the picker to it once it is open.
    /// </summary>
    private async Task EnsureSourceAsync(RestorePointRowViewModel? row)
    {
        var set = BackupSet;
        // Only rows that restore from the second copy, have no copy yet and have no failed attempt
        // go on.
        if(row == null || set == null || !row.RestoresFromSecondCopy
           || row.CopyFile != null || row.CopyOpenFailed)
        {
            return;
        }
        // Not downloaded yet — the download starts from the button of this version.
        if(row.IsCloudCopy && row.DownloadFolder == null)
        {
            return;
        }
        // Values are read on the UI thread before Task.Run.
        var version = row.File.BackupFile;
        string? downloaded = row.DownloadFolder;
        var copy = await Task.Run(() =>
                                  {
                                      try
                                      {
                                          return SecondCopyLocator.OpenCopy(set, version, downloaded);
                                      }
                                      catch(Exception ex)
                                      {
                                          Logging.Internals.Log?.Warning(
                                              $"Second copy of '{version.Filename}' could not be opened: {ex.Message}");
                                          return null;
                                      }
                                  });
        row.CopyFile = copy;
        // Only retried after a change of the user.
        row.CopyOpenFailed = copy == null;
        // A result for a row that is no longer selected is stored on that row only; the page is
        // left alone.
        if(SelectedRow == row)
        {
            _pickerVersionId = null;   // rebind the picker to the resolved copy
            _contentUnlockedFileId = null;
            UpdateVersionStrip();
            ConfigureContentPicker();
            UpdateActionButtonsVisibility();
        }
    }

    private string CloudCopyText(RestorePointRowViewModel row)
    {
        // The remote name is preferred, then the second copy folder, then an empty string.
        string remote = BackupSet?.SecondCopy.RemoteName ?? BackupSet?.SecondCopy.TargetFolder ?? string.Empty;
        // Three states in priority: downloading with progress, downloaded with its folder, or
        // still in the cloud (only there, or chosen as the source).
        if(row.Downloading != null)
        {
            return string.Format(CultureInfo.CurrentCulture,
                                 Res.ManageOneBackup_Version_CloudCopy_Downloading,
                                 remote, row.DownloadProgressText);
        }
        if(row.DownloadFolder != null)
        {
            return string.Format(CultureInfo.CurrentCulture,
                                 Res.ManageOneBackup_Version_CloudCopy_Downloaded, row.DownloadFolder);
        }
        return string.Format(CultureInfo.CurrentCulture,
                             row.OnlyInSecondCopy
                                 ? Res.ManageOneBackup_Version_CloudCopy_Only
                                 : Res.ManageOneBackup_Version_CloudCopy_Chosen, remote);
    }

    /// <summary>
    /// Downloads the files of the selected version from the cloud — or stops
    /// the download running. Progress is shown in the version strip; the
    /// restore then works from the chosen folder.
    /// </summary>
    private async void VersionCloudDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedRow;
        // The same button cancels a running download.
        if(row is { Downloading: { } running })
        {
            running.Cancel();
            return;
        }
        // An already downloaded version starts nothing.
        if(row == null || BackupSet is not { } set || row.DownloadFolder != null)
        {
            return;
        }

        var version = row.File.BackupFile;
        string? chosen = FileDialogs.BrowseForFolder(set.TargetFolder ?? string.Empty);
        if(string.IsNullOrWhiteSpace(chosen))
        {
            return;
        }

        CloudCopyDownload.Plan plan;
        try
        {
            // The plan is computed off the UI thread; any failure is logged and shown, and nothing
            // starts.
            plan = await Task.Run(() => CloudCopyDownload.PlanFor(set, version, chosen));
        }
        catch(Exception ex)
        {
            Logging.Internals.Log?.Warning($"Cloud copy of '{version.Filename}': cannot plan the download: {ex.Message}");
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture,
                                            Res.ManageOneBackup_Version_CloudCopy_Failed, ex.Message),
                              Res.ManageOneBackup_Version_CloudCopy_Download,
                              MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        long? freeBytes = FreeBytes(chosen);
        // The check requires 1 % above the missing bytes: for 2,000,000 missing bytes, 2,019,999
        // free refuses and 2,020,000 proceeds. When free space is unknown (a network path or an
        // error) the check is skipped.
        if(freeBytes is { } free && free < plan.MissingBytes + plan.MissingBytes / 100)
        {
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture,
                                            Res.ManageOneBackup_Version_CloudCopy_NoSpace,
                                            Converter.ConvertBytes(plan.MissingBytes, 2, true),
                                            Converter.ConvertBytes(free, 2, true)),
                              Res.ManageOneBackup_Version_CloudCopy_Download,
                              MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disposed when the method ends; the finally below clears row.Downloading before that.
        using var cancel = new CancellationTokenSource();
        row.Downloading = cancel;
        row.DownloadProgressText = "0 %";
        UpdateVersionStrip();
        long lastShown = 0;
        try
        {
            var files = await Task.Run(() => CloudCopyDownload.Run(set, plan, chosen, (done, total) =>
            {
                // Updates at most every 500 ms, but the last callback (done equals total) always
                // passes. lastShown starts at 0 ticks, year 1, so the first callback passes too.
                // Example: done 3 of total 8 shows "37 %"; a total of 0 shows "100 %".
                if(DateTime.UtcNow - new DateTime(lastShown) < TimeSpan.FromMilliseconds(500) && done < total)
                {
                    return;
                }
                lastShown = DateTime.UtcNow.Ticks;
                string text = string.Format(CultureInfo.CurrentCulture, "{0} %",
                                            total > 0 ? (int)(done * 100 / total) : 100);
                // The progress arrives on a worker thread; the row's text is set on the UI thread
                // and the strip is redrawn only while this row is selected.
                Dispatcher.BeginInvoke(() =>
                {
                    row.DownloadProgressText = text;
                    if(SelectedRow == row)
                    {
                        UpdateVersionStrip();
                    }
                });
            }, cancel.Token));
            row.DownloadFolder = chosen;
            // Joined over what this version has already downloaded, so a second
            // download into another folder leaves nothing behind unremoved.
            row.DownloadedFiles = row.DownloadedFiles.Concat(files).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Reset, so EnsureSourceAsync below tries to open the downloaded copy.
            row.CopyOpenFailed = false;
            Logging.Internals.Log?.Info($"Cloud copy of '{version.Filename}': downloaded to '{chosen}' for a restore ({files.Count} file(s)).");
        }
        catch(OperationCanceledException)
        {
            // A cancel only logs; DownloadFolder stays null, so the version still counts as not
            // downloaded.
            Logging.Internals.Log?.Info($"Cloud copy of '{version.Filename}': the download was stopped.");
        }
        catch(Exception ex)
        {
            Logging.Internals.Log?.Warning($"Cloud copy of '{version.Filename}': the download failed: {ex.Message}");
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture,
                                            Res.ManageOneBackup_Version_CloudCopy_Failed, ex.Message),
                              Res.ManageOneBackup_Version_CloudCopy_Download,
                              MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            row.Downloading = null;
        }

        if(SelectedRow == row)
        {
            UpdateVersionStrip();
            UpdateActionButtonsVisibility();
        }
        // Runs after every outcome; for a cloud row still without a download folder,
        // EnsureSourceAsync does nothing.
        await EnsureSourceAsync(row);
    }

    private void VersionRemoveDownloadItem_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedRow;
        // Needs a downloaded folder and no running download.
        if(row is not { DownloadFolder: { } folder, Downloading: null })
        {
            return;
        }

        // Files that could not be removed are listed, but the row is reset anyway and goes back to
        // the undownloaded cloud state.
        var notRemoved = CloudCopyDownload.Remove(folder, row.DownloadedFiles);
        if(notRemoved.Count > 0)
        {
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture,
                                            Res.ManageOneBackup_Version_CloudCopy_RemoveFailed,
                                            string.Join(Environment.NewLine, notRemoved)),
                              Res.ManageOneBackup_Version_CloudCopy_RemoveDownload,
                              MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        row.DownloadedFiles = [];
        row.DownloadFolder = null;
        row.CopyFile = null;
        row.CopyOpenFailed = false;
        // Both caches are cleared, so the picker rebinds to the version's current source.
        _pickerVersionId = null;
        _contentUnlockedFileId = null;
        UpdateVersionStrip();
        ConfigureContentPicker();
        UpdateActionButtonsVisibility();
    }

    /// <summary>Free bytes of the drive holding <paramref name="folder"/> — null when not a local drive.</summary>
    private static long? FreeBytes(string folder)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(folder));
            // UNC roots such as \\server\share return null, as does any exception, which skips the
            // space check in the download handler.
            if(string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return null;
            }
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Switches a version's restore to its second place copy and back.
    /// </summary>
    private async void VersionSourceItem_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedRow;
        // Only rows that offer a choice of source can switch.
        if(row == null || !row.CanChooseSource)
        {
            return;
        }
        row.UseSecondCopy = !row.UseSecondCopy;
        row.CopyOpenFailed = false;
        // The failure flag is reset and the picker rebound, then the chosen copy is opened if
        // needed.
        _pickerVersionId = null;   // rebind the picker to the source actually used
        _contentUnlockedFileId = null;
        UpdateVersionStrip();
        ConfigureContentPicker();
        UpdateActionButtonsVisibility();
        await EnsureSourceAsync(row);
    }

    /// <summary>
    /// All report files of the task, oldest first, and the version each one
    /// belongs to.
    /// </summary>
    private void LoadRuns(BackupSetViewModel vm)
    {
        _allRuns = new ReportFileCollectionViewModel(vm.BackupSet)
                   .OrderBy(r => r.ReportCreatedTime)
                   .ToList();
        _reportsByVersion = new();
        foreach(var run in _allRuns)
        {
            // Reports without an owning file stay only in _allRuns and appear in the run history
            // instead.
            var owner = run.ResolveOwningBackupFile();
            if(owner != null)
            {
                _reportsByVersion[owner] = run;
            }
        }
    }

    private void PopulateRunHistory()
    {
        var rows = new List<RunHistoryRowViewModel>();
        // Runs that belong to a version show through its strip and are left out here.
        var matched = new HashSet<ReportFileViewModel>(_reportsByVersion.Values);
        // Only unmatched backup reports that have a creation time are listed, newest first.
        foreach(var (report, date) in _allRuns
                                      .Where(r => !matched.Contains(r))
                                      .Where(r => r.ReportFile.IsBackupReport)
                                      .Select(r => (r, r.ReportCreatedTime))
                                      .Where(x => x.Item2.HasValue)
                                      .OrderByDescending(x => x.Item2))
        {
            var status = report.ReportStatus;
            rows.Add(new RunHistoryRowViewModel
                     {
                         When = date,
                         WhenText = ScheduleViewModel.DisplayLastRun(date),
                         StatusText = status switch
                                      {
                                          StatusEnum.Error => Res.Activity_Status_Failed,
                                          StatusEnum.Warning => Res.Activity_Status_Warning,
                                          _ => Res.Activity_Status_Succeeded
                                      },
                         Status = status,
                         // Opens THIS run's report, even when it no longer
                         // names one of the task's version files.
                         OpenCommand = new Main.Support.RelayCommand(_ => OpenRunReport(report))
                     });
        }

        RunHistoryList.ItemsSource = rows;
        // The section hides when no run qualifies.
        RunHistorySection.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The header line of the restore panel: the task's name and its number
    /// of restorable versions.
    /// </summary>
    public void UpdateHeaderStatus()
    {
        // The set's restorable versions are preferred; without a set the row count is used.
        // Example: 1 gives the singular text, and 0 gives the plural text with 0.
        int count = (DataContext as BackupSetViewModel)?.BackupSet?.GetRestorableVersions()?.Count ?? _rows.Count;
        string countText = count == 1
                               ? Res.Restore_Status_RestorePointCount_1
                               : string.Format(Res.Restore_Status_RestorePointCount_N, count);

        string taskName = (DataContext as BackupSetViewModel)?.DisplayName ?? string.Empty;
        string line = string.IsNullOrWhiteSpace(taskName)
                          ? countText
                          : taskName + Res.Home_Hero_Fact_Separator + countText;

        // The line is handed to the main window; this page does not show it itself.
        WinApp.Main.MainWindow.Instance?.UpdateBackupStats(line, null);
    }

    /// <summary>
    /// The version strip between the timeline and the picker: how the version
    /// was created, its size, its run, its file and where it comes from —
    /// then the buttons and menu entries for it.
    /// </summary>
    private void UpdateVersionStrip()
    {
        var row = SelectedRow;
        // Hidden outside Restore mode or without a selection.
        if(row == null || !ShowVersionSections)
        {
            VersionSection.Visibility = Visibility.Collapsed;
            return;
        }

        VersionSection.Visibility = Visibility.Visible;
        // A base backup adds the base-image badge to its strategy text.
        VersionTypeText.Text = row.IsBaseBackup
                                   ? $"{row.File.BackupStrategyShort} ({Res.ManageOneBackup_Badge_BaseImage})"
                                   : row.File.BackupStrategyShort ?? string.Empty;
        VersionSizeText.Text = Converter.ConvertBytes(row.File.Size, 2, true) ?? string.Empty;

        VersionCheckedText.Text = row.CheckedText;
        VersionCheckedText.Foreground = (Brush)TryFindResource(row.IsChecked
                                                                   ? "StatusSuccessBrush"
                                                                   : "TextMutedBrush");

        // Mount appears only for accessible image or virtual disk files, and never when
        // SharedConfig.IsFortressMode is set.
        VersionMountItem.Visibility = !SharedConfig.IsFortressMode
                                      && row.File.BackupFile is { } mountable
                                      && (mountable.IsImage || mountable.IsVirtualDisk)
                                      && mountable.IsPresumedAccessible
                                          ? Visibility.Visible : Visibility.Collapsed;

        VersionRunStatusText.Text = row.HasRunStatus ? row.RunStatusText : string.Empty;
        // Failed runs are red, warnings amber, and everything else uses the success color.
        VersionRunStatusText.Foreground = (Brush)TryFindResource(row.IsRunFailed
                                                                     ? "StatusErrorBrush"
                                                                     : row.IsRunWarning
                                                                         ? "StatusWarningBrush"
                                                                         : "StatusSuccessBrush");
        VersionFileNameText.Text = row.File.DisplayName ?? string.Empty;
        VersionFileNameText.ToolTip = row.File.DisplayPath;

        VersionUnavailableText.Text = row.UnavailableHint;
        VersionUnavailableText.Visibility = string.IsNullOrEmpty(row.UnavailableHint) ? Visibility.Collapsed : Visibility.Visible;
        VersionUnavailableText.Foreground = (Brush)TryFindResource(row.IsGone
                                                                       ? "TextSecondaryBrush"
                                                                       : "StatusWarningBrush");

        // Which place this version comes from.
        if(row.RestoresFromSecondCopy)
        {
            string copyFolder = BackupSet?.SecondCopy.TargetFolder ?? string.Empty;
            VersionUnavailableText.Text = row.CopyOpenFailed
                                              ? string.Format(Res.ManageOneBackup_Version_SecondCopy_OpenFailed,
                                                              row.DownloadFolder ?? copyFolder)
                                              : row.IsCloudCopy
                                                  ? CloudCopyText(row)
                                                  : string.Format(row.OnlyInSecondCopy
                                                                      ? Res.ManageOneBackup_Version_FromSecondCopy_Only
                                                                      : Res.ManageOneBackup_Version_FromSecondCopy_Chosen, copyFolder);
            VersionUnavailableText.Visibility = Visibility.Visible;
            VersionUnavailableText.Foreground = (Brush)TryFindResource(row.OnlyInSecondCopy || row.CopyOpenFailed
                                                                           ? "StatusWarningBrush"
                                                                           : "TextSecondaryBrush");
        }

        // Download appears only in Restore mode for rows that need one; while a download runs, the
        // same button reads Cancel.
        VersionCloudDownloadButton.Visibility = ViewMode == BackupTabViewMode.Restore
                                                && row.NeedsDownload
                                                    ? Visibility.Visible : Visibility.Collapsed;
        VersionCloudDownloadButton.Content = row.Downloading != null
                                                 ? Res.ManageOneBackup_Version_CloudCopy_Cancel
                                                 : Res.ManageOneBackup_Version_CloudCopy_Download;

        // Needs recorded downloaded files and no running download.
        VersionRemoveDownloadItem.Visibility = row.DownloadedFiles.Count > 0 && row.Downloading == null
                                                   ? Visibility.Visible : Visibility.Collapsed;

        VersionSourceItem.Visibility = ViewMode == BackupTabViewMode.Restore && row.CanChooseSource
                                           ? Visibility.Visible : Visibility.Collapsed;
        // The menu text names the source the click switches to.
        VersionSourceItem.Header = row.UseSecondCopy
                                       ? Res.ManageOneBackup_Version_UseOwnFile
                                       : Res.ManageOneBackup_Version_UseSecondCopy;

        // "Kept: …" where the retention history keeps the version — and the
        // "Keep"/"Stop keeping" entry that changes it. Versions deleted on disk
        // are gone on their own, nothing to keep and nothing to change.
        var file = row.IsGone ? null : row.File.BackupFile;
        string? kept = HasHistory && file != null ? KeptText(file) : null;
        VersionKeptText.Text = kept ?? string.Empty;
        VersionKeptText.Visibility = string.IsNullOrEmpty(kept) ? Visibility.Collapsed : Visibility.Visible;
        // Keep appears only for history tasks; its text follows the pin state.
        VersionKeepItem.Visibility = HasHistory && file != null ? Visibility.Visible : Visibility.Collapsed;
        VersionKeepItem.Header = file?.IsPinned == true ? Res.Version_StopKeeping : Res.Version_Keep;

        VersionReportItem.Visibility = row.HasValidReport ? Visibility.Visible : Visibility.Collapsed;

        // Operations against the target folder wait while a task writes there.
        bool planRunning = IsPlanRunning;
        // Validate is disabled while the plan runs, and the lock tooltip shows only when the
        // version could otherwise run operations.
        VersionValidateButton.IsEnabled = row.CanRunOperations && !planRunning;
        VersionValidateButton.ToolTip = row.CanRunOperations && planRunning
                                            ? Res.RunningPlan_Locked_Tooltip : null;
        ToolTipService.SetShowOnDisabled(VersionValidateButton, true);
        VersionPropertiesItem.IsEnabled = row.CanShowProperties;

        // A version whose files are already gone only has its entry removed.
        VersionDeleteItem.Header = row.CanRemoveEntry
                                       ? Res.ManageOneBackup_Version_RemoveEntry
                                       : Res.Button_Delete;
    }

    private void VersionMoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's own context menu below it on a left click.
        if(sender is Button button && button.ContextMenu != null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void VersionReportButton_Click(object sender, RoutedEventArgs e)
    {
        if(SelectedRow is { } row)
        {
            OpenViewReport(row.File);
        }
    }

    private void VersionValidateButton_Click(object sender, RoutedEventArgs e)
    {
        if(SelectedRow is { } row)
        {
            ValidateVersion(row.File);
        }
    }

    private void VersionMountButton_Click(object sender, RoutedEventArgs e)
    {
        if(SelectedRow is { } row && !BlockIfPlanRunning())
        {
            WinApp.Main.MainWindow.Instance?.MountOneBackupFile(true, row.File.BackupFile);
            // The button states are refreshed after mounting, since the Unmount entry depends on
            // mounted drives.
            UpdateActionButtonsVisibility();
        }
    }

    private void VersionUnmountButton_Click(object sender, RoutedEventArgs e)
    {
        // Blocked while the main window reports its engine busy.
        if(WinApp.Main.MainWindow.Instance?.BlockIfInProcessEngineBusy() == true)
        {
            return;
        }
        var unmount = new MelsaRa.DiskImage.WinApp.UI.Tools.UnmountImage.UnmountImageDialog
                      {
                          Owner = Window.GetWindow(this)
                      };
        unmount.ShowDialog();
        // Disks are rescanned only after a confirmed unmount; the Unmount entry is refreshed in
        // any case.
        if(unmount.DialogResult == true)
        {
            using(new WaitCursor())
            {
                ((App)Application.Current).RescanDisks();
            }
        }
        UpdateActionButtonsVisibility();
    }

    private async void VersionPropertiesButton_Click(object sender, RoutedEventArgs e)
    {
        if(SelectedRow is { } row)
        {
            await OpenPropertiesAsync(row.File);
        }
    }

    /// <summary>
    /// Shows the content picker for the selected version in Restore mode and
    /// binds it to the version's source file — locked while an encrypted file
    /// backup still needs its password.
    /// </summary>
    private void ConfigureContentPicker()
    {
        var row = SelectedRow;
        var chosen = row?.SourceFile;
        // The picker shows only in Restore mode for an available selected row with a source file.
        bool show = ViewMode == BackupTabViewMode.Restore
                    && row != null
                    && !row.IsUnavailable
                    && chosen != null;
        ContentPicker.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if(!show || row == null || chosen == null)
        {
            return;
        }

        if(!_pickerWired)
        {
            // Wired once; the selection handler keeps the Restore button in step with the picker.
            ContentPicker.DrivesTabHeader = Res.Nav_DrivesPartitions;
            ContentPicker.UnlockButtonText = Res.PasswordDialog_Title_Verify;
            ContentPicker.UnlockRequested += ContentPicker_UnlockRequested;
            ContentPicker.SecondaryActionRequested += ContentPicker_SecondaryActionRequested;
            ContentPicker.SelectedTabChanged += ContentPicker_SelectedTabChanged;
            ContentPicker.SelectionChanged += (_, _) => UpdateActionButtonsVisibility();
            _pickerWired = true;
        }

        if(BackupSet?.IsBackupScopeFiles == true)
        {
            // File backups have no drives side at all.
            ContentPicker.DrivesTabContent = null;
        }
        else if(_volumesView == null)
        {
            // Created on the first drive-capable binding, and the remembered tab is applied at
            // that moment only.
            _volumesView = new ImageVolumeSelectionControl();
            ContentPicker.DrivesTabContent = _volumesView;
            ContentPicker.ClearSelectionText = MelsaRa.Shared.Lib.DiskControls.Properties.Resources.FileRestoreSelection_Unselect;
            ContentPicker.ApplyRememberedTab();
        }

        if(!_navigationIntentTabApplied)
        {
            _navigationIntentTabApplied = true;
            switch(NavigationContext)
            {
                // The when clause guards both patterns, so file backups never get the Drives tab.
                // Other contexts keep the picker's current tab.
                case RestoreNavigationContext.Computer or RestoreNavigationContext.Drive when BackupSet?.IsBackupScopeFiles != true:
                    ContentPicker.SelectedTab = MelsaRa.Shared.Lib.DiskControls.RestoreFiles.RestoreFilesTab.Drives;
                    break;
                case RestoreNavigationContext.File:
                    ContentPicker.SelectedTab = MelsaRa.Shared.Lib.DiskControls.RestoreFiles.RestoreFilesTab.Files;
                    break;
            }
        }

        // The picker is bound to this version already — nothing to re-bind.
        if(_pickerVersionId == row.File.BackupFile.ID)
        {
            return;
        }
        _pickerVersionId = row.File.BackupFile.ID;

        // Leftover volumes and source of the previous version are dropped before the new binding.
        _volumesView?.Init(null);
        _fileSource = null;

        // Only encrypted file backups start locked. Encrypted images open unlocked, and their
        // password is asked for when the Files tab loads in LoadTabContent.
        if(chosen.IsEncrypted && chosen.IsFileBackup)
        {
            ApplyContentLock(ContentLockState.NeedsPassword);
        }
        else
        {
            ApplyContentLock(ContentLockState.None);
        }

        // A locked picker binds only after a successful unlock in ContentPicker_UnlockRequested.
        if(!ContentPicker.IsLocked)
        {
            BindFileSource(row);
            LoadTabContent();
        }
    }

    private void BindFileSource(RestorePointRowViewModel row)
    {
        // The row's source file is preferred, falling back to its version file; GetOrCreate reuses
        // a source per file until ReleaseVersionImage invalidates it.
        _fileSource = DiskImageRestoreFileSource.GetOrCreate(row.SourceFile ?? row.File.BackupFile);
        ContentPicker.Initialize(_fileSource, row.File.DisplayName ?? string.Empty, false);
    }

    /// <summary>Asks for the password of the selected version and, once it
    /// opens the content, unlocks and loads the picker.</summary>
    private async void ContentPicker_UnlockRequested(object? sender, EventArgs e)
    {
        var row = SelectedRow;
        if(row == null)
        {
            return;
        }
        // On failure the lock text reflects why: wrong password, cannot open, or still needs one
        // after a cancel.
        if(!await EnsureContentUnlockedAsync(row.SourceFile ?? row.File.BackupFile))
        {
            ApplyContentLock(LockStateForLastFailure());
            UpdateActionButtonsVisibility();
            return;
        }
        ApplyContentLock(ContentLockState.None);
        BindFileSource(row);
        LoadTabContent();
        UpdateActionButtonsVisibility();
    }

    private void ContentPicker_SecondaryActionRequested(object? sender, EventArgs e)
    {
        // The secondary action offers the Drives tab; the drives side loads without any password
        // check.
        ApplyContentLock(ContentLockState.None);
        ContentPicker.SelectedTab = MelsaRa.Shared.Lib.DiskControls.RestoreFiles.RestoreFilesTab.Drives;
        LoadTabContent();
        UpdateActionButtonsVisibility();
    }

    /// <summary>
    /// Text, action label and error state of the picker for one lock situation.
    /// </summary>
    private void ApplyContentLock(ContentLockState state)
    {
        // None clears the lock and the secondary action at once.
        if(state == ContentLockState.None)
        {
            ContentPicker.IsLocked = false;
            ContentPicker.LockedIsError = false;
            ContentPicker.SecondaryActionText = string.Empty;
            return;
        }

        switch(state)
        {
            case ContentLockState.WrongPassword:
                ContentPicker.LockedTitle = Res.Restore_ContentBlocked_Title;
                ContentPicker.LockedDescription = Res.Restore_ContentBlocked_WrongPassword_Text;
                ContentPicker.LockedIsError = true;
                break;
            case ContentLockState.CannotOpen:
                ContentPicker.LockedTitle = Res.Restore_ContentBlocked_Title;
                ContentPicker.LockedDescription = Res.Restore_ContentBlocked_CannotOpen_Text;
                ContentPicker.LockedIsError = true;
                break;
            // NeedsPassword and any other value get the plain, non-error lock texts.
            default:
                ContentPicker.LockedTitle = Res.Restore_ContentLocked_Title;
                ContentPicker.LockedDescription = Res.Restore_ContentLocked_Text;
                ContentPicker.LockedIsError = false;
                break;
        }
        // File backups have no drives side, so they get no secondary action.
        ContentPicker.SecondaryActionText = BackupSet?.IsBackupScopeFiles == true
                                                ? string.Empty
                                                : Res.Nav_DrivesPartitions;
        ContentPicker.IsLocked = true;
    }

    private ContentLockState LockStateForLastFailure()
    {
        // Cancelled and None fall to NeedsPassword, so the picker asks again.
        return _lastPasswordFailure switch
               {
                   PasswordFailure.WrongPassword => ContentLockState.WrongPassword,
                   PasswordFailure.CannotOpen => ContentLockState.CannotOpen,
                   _ => ContentLockState.NeedsPassword
               };
    }

    /// <summary>
    /// Asks for the password until the image behind <paramref name="backupFile"/>
    /// can be opened, and remembers the answer for that file.
    /// </summary>
    private async Task<bool> EnsureContentUnlockedAsync(BackupFile backupFile)
    {
        _lastPasswordFailure = PasswordFailure.None;
        // An unknown chain encryption is learned off the UI thread first; when that returns true,
        // the encryption, history and strip are redrawn.
        if(backupFile.IsChainEncryptionUnknown
            && await Task.Run(backupFile.TryLearnChainEncryption))
        {
            UpdateEncryptionRow();
            UpdateHistoryRows();
            UpdateVersionStrip();
        }
        // An unencrypted chain needs no password.
        if(!backupFile.IsAnyParentBackupEncrypted)
        {
            return true;
        }

        // Cached success for this file skips the prompt.
        if(_contentUnlockedFileId == backupFile.ID)
        {
            return true;
        }

        // A request during a running check fails instead of prompting twice.
        if(_passwordCheckInProgress)
        {
            return false;
        }

        // A password already stored for the task is tried first.
        var stored = BackupSet?.RestoreSecurePassword;
        if(stored is { Length: > 0 })
        {
            // Only Valid counts here, because the content must be readable; ValidButUnreadable
            // goes on to the prompt.
            bool okay = await ValidatePasswordAsync(backupFile.Filename, stored) == PasswordCheckResult.Valid;
            if(okay)
            {
                _contentUnlockedFileId = backupFile.ID;
                _lastPasswordFailure = PasswordFailure.None;
                return true;
            }
            // After a failed stored password, the preselection is dropped and the password map
            // refreshes in the background without being awaited; the user is then prompted.
            SelectedBackupFileID = null;
            Logging.Internals.Log?.Debug($"Backup set {BackupSet.ID}: the password on the task page did not open '{backupFile.Filename}' — refreshing the password map and asking again.");
            _ = Task.Run(BackupSet.RefreshBackupFileContents);
        }

        // The prompt requires readable content, matching the picker's need to list files.
        if(await CheckForPasswordAsync(backupFile, requireReadableContent: true))
        {
            _contentUnlockedFileId = backupFile.ID;
            return true;
        }
        return false;
    }

    private async Task UnlockFileTabsAsync(RestorePointRowViewModel row)
    {
        bool okay = await EnsureContentUnlockedAsync(row.SourceFile ?? row.File.BackupFile);
        // If the selection changed while waiting, the result is dropped.
        if(SelectedRow != row)
        {
            return;
        }
        if(okay)
        {
            ContentPicker.BeginLoad();
            return;
        }
        ApplyContentLock(LockStateForLastFailure());
        UpdateActionButtonsVisibility();
    }

    private void ContentPicker_SelectedTabChanged(object? sender, EventArgs e)
    {
        LoadTabContent();
        UpdateActionButtonsVisibility();
    }

    /// <summary>
    /// Loads the content of the selected tab for the selected version.
    /// </summary>
    private void LoadTabContent()
    {
        var row = SelectedRow;
        var chosenVersion = row?.SourceFile;
        if(row == null || chosenVersion == null)
        {
            return;
        }

        // A locked picker loads nothing; the unlock path calls this again.
        if(ContentPicker.IsLocked)
        {
            return;
        }

        // Drives side — only once per version.
        if(ContentPicker.SelectedTab == MelsaRa.Shared.Lib.DiskControls.RestoreFiles.RestoreFilesTab.Drives)
        {
            // A VolumeCount of 0 means not loaded for this version yet, since
            // ConfigureContentPicker empties the view on rebinds. A version without volume
            // information loads null.
            if(_volumesView != null && _volumesView.VolumeCount == 0)
            {
                var volumes = chosenVersion.BackedUpVolumesInFile;
                _volumesView.Init(volumes != null ? new DiskImagePartitionCollectionViewModel(volumes, false) : null);
            }
            return;
        }

        // Files side: a chain with a password goes through the password check
        // first, so the loader never mounts a container without a password.
        if(chosenVersion.IsAnyParentBackupEncrypted && _contentUnlockedFileId != chosenVersion.ID)
        {
            _ = UnlockFileTabsAsync(row);
            return;
        }

        // Unencrypted or already unlocked versions load right away.
        ContentPicker.BeginLoad();
    }

    /// <summary>
    /// The page's buttons: Restore, Start backup, Unmount and Delete, each
    /// shown and enabled on its own facts.
    /// </summary>
    private void UpdateActionButtonsVisibility()
    {
        // The host's buttons are updated first.
        UpdateButtonsCallback?.Invoke();

        var chosen = SelectedRow?.SourceFile;
        // Restoring needs an accessible source that exists, is not deleted, and has a restorable
        // base.
        bool selectionMade = chosen is { IsPresumedAccessible: true }
                             && CanRestoreFile(chosen)
                             && HasRestorableBase(chosen);
        bool restorableBase = selectionMade;
        bool canRestore = selectionMade && restorableBase;

        bool drivesSide = IsRestoringDrives;
        // Example: the Drives tab in Computer context reads as the computer restore title, and the
        // Files tab always reads as the files restore.
        RestoreButton.Content = drivesSide
                                    ? (NavigationContext == RestoreNavigationContext.Computer
                                           ? Res.SummaryRestoreControl_Computer_Title
                                           : Res.ManageOneBackup_Action_RestoreDrives)
                                    : Res.ManageOneBackup_Action_RestoreFiles;
        // The files side also needs at least one selected item; a locked picker disables Restore
        // on both sides.
        RestoreButton.IsEnabled = canRestore && !ContentPicker.IsLocked
                                  && (drivesSide || ContentPicker.AtLeastOneSelected);
        UpdateSelectionSummary(drivesSide);

        // The Unmount entry follows whether any drive is mounted, not just this version.
        bool anyMounted = SharedGlobals.DiskImageControl.AnyDriveMounted;
        VersionUnmountItem.Header = MelsaRa.DiskImage.Resources.Properties.Tools.UnmountImage_Title;
        VersionUnmountItem.Visibility = anyMounted ? Visibility.Visible : Visibility.Collapsed;

        bool restoreMode = ViewMode == BackupTabViewMode.Restore;
        RestoreButton.Visibility = restoreMode && HasBackupFiles ? Visibility.Visible : Visibility.Collapsed;
        // A backup plan without anything to restore yet: the next step is to back up.
        bool hasPlan = BackupSet?.HasBackupPlan ?? true;
        // Start backup shows in Tasks mode, or in Restore mode while nothing can be restored, and
        // only for tasks with a plan.
        FinishButton.Visibility = hasPlan && (!restoreMode || !HasAnyRestorePoint)
                                      ? Visibility.Visible : Visibility.Collapsed;
        DeleteBackupButton.Visibility = ShowTaskManagement ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// File backups always restore files, whatever the picker's tab.
    /// </summary>
    private bool IsRestoringDrives =>
        BackupSet?.IsBackupScopeFiles != true
        && ContentPicker.SelectedTab == MelsaRa.Shared.Lib.DiskControls.RestoreFiles.RestoreFilesTab.Drives;

    /// <summary>
    /// On the Drives tab the picker's selection line names the drives and
    /// their total size; the Files tab keeps its own line.
    /// </summary>
    private void UpdateSelectionSummary(bool drivesSide)
    {
        if(!drivesSide)
        {
            // A null override gives the Files tab back its own line.
            ContentPicker.SetSelectionSummaryOverride(null, null);
            return;
        }

        // The size stays empty until volumes are loaded.
        string size = _volumesView is { VolumeCount: > 0 }
                          ? Converter.ConvertBytes(_volumesView.TotalSize, 2, true) ?? string.Empty
                          : string.Empty;
        ContentPicker.SetSelectionSummaryOverride(Res.Nav_DrivesPartitions, size);
    }
    /// <summary>
    /// The entry must exist on disk and not be marked deleted.
    /// </summary>
    private static bool CanRestoreFile(BackupFile file) => file.FileExists && !file.FileDeleted;

    /// <summary>
    /// Whether a restorable base is reachable for a restore point: the task's
    /// base for its own files, the second place copy's for a copy.
    /// </summary>
    private bool HasRestorableBase(BackupFile file)
    {
        if(!file.IsFromSecondCopy)
        {
            return BackupSet?.HasValidBaseBackup ?? false;
        }
        // A copy without a SecondCopyOf reference is not restorable.
        return file.SecondCopyOf?.CanRestoreFromSecondCopy == true;
    }

    #endregion  // Restore panel (version list, content picker, commands)

    #region Task management

    private void OnMoveBackup()
    {
        if(BackupSet == null || BlockIfPlanRunning())
        {
            return;
        }
        string? newFolder = FileDialogs.BrowseForFolder(null);
        // A cancelled browse or the current folder ends here.
        if(string.IsNullOrEmpty(newFolder) || newFolder == BackupSet.TargetFolder)
        {
            return;
        }

        // Captured for the maintenance lambda, which runs after further UI steps.
        var backupSet = BackupSet;
        // Counts existing files whose DeletionReason is DeleteMeNot, for the confirmation text.
        int count = backupSet.BackupFiles?.Count(f => f is { FileExists: true, DeletionReason: BackupFile.DeletionReasonType.DeleteMeNot }) ?? 0;
        string confirm = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_Confirm_Text,
                                        count,
                                        Converter.ConvertBytes(backupSet.SizeOfAllBackups, 2, true),
                                        backupSet.TargetFolder ?? backupSet.LastBackupFolder ?? string.Empty,
                                        newFolder);
        if(!DestructiveConfirmation.Confirm(confirm, MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_Confirm_Title))
        {
            return;
        }

        // The move runs inside the maintenance dialog, which supplies progress and a cancellation
        // token.
        var result = BackupMaintenanceDialog.Run(Window.GetWindow(this),
                                                 MelsaRa.DiskImage.Resources.Properties.Resources.BackupMaintenance_Move_Title,
                                                 (progress, token) => backupSet.MoveAllBackupFiles(newFolder,
                                                                                                   progress: progress,
                                                                                                   token: token),
                                                 folder: backupSet.TargetFolder);
        switch(result)
        {
            case BackupSet.MoveResult.Cancelled:
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.BackupMaintenance_Move_Cancelled_Text,
                                  MelsaRa.DiskImage.Resources.Properties.Resources.BackupMaintenance_Move_Cancelled_Title,
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                break;
            case BackupSet.MoveResult.NoSpaceAvailable:
                ShowMoveNoSpaceMessage(BackupSet, newFolder);
                break;
            case BackupSet.MoveResult.FilenameAlreadyExist:
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_FilenameAlreadyExists_Text,
                                  MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_FilenameAlreadyExists_Title,
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                break;
            case BackupSet.MoveResult.FolderIsSameAsTargetFolder:
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_SameAsTarget_Text,
                                  MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_SameAsTarget_Title,
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
            case BackupSet.MoveResult.ErrorLoadingJob:
            case BackupSet.MoveResult.UnknownError:
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_OperationCancelled_Text,
                                  MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_OperationCancelled_Title,
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                break;
            // Any result not listed above is treated as success.
            default:
                SharedConfig.GlobalSettings.Save(false);
                // The schedule task follows the new target folder.
                ScheduleWriteTaskHelper.TryWriteTask(backupSet, App.RunInBackground, nameof(ManageOneBackupControl));
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_OperationSucceeded_Text,
                                  MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_OperationSucceeded_Title,
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                // Files are at the new location now.
                if(BackupSet?.BackupFiles != null)
                {
                    // Cached sources point at the old paths, so each one is invalidated and the
                    // picker is rebound on Refresh.
                    foreach(var file in BackupSet.BackupFiles)
                    {
                        DiskImageRestoreFileSource.Invalidate(file);
                    }
                }
                _pickerVersionId = null;
                WinApp.Main.MainWindow.Instance?.BackupsChanged();
                Refresh();
                break;
        }
    }

    private static void ShowMoveNoSpaceMessage(BackupSet backupSet, string folder)
    {
        try
        {
            // Both a rounded and a plain byte figure are shown for free and needed space; any
            // failure to get them shows the invalid drive path message.
            ulong needed = backupSet.GetSpaceRequiredToMove(folder);
            var drive = new DriveInfoEx(folder);
            MessageBoxEx.Show(string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_NotEnoughSpaceAvailable_Text,
                                            Converter.ConvertBytes(drive.AvailableFreeSpace, 2, true),
                                            Converter.ConvertBytesPlain(drive.AvailableFreeSpace, true),
                                            Converter.ConvertBytes(needed, 2, true),
                                            Converter.ConvertBytesPlain(needed, true)),
                              MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_Move_NotEnoughSpaceAvailable_Title,
                              MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch(Exception)
        {
            MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.Error_InvalidDrivePath_Text,
                              MelsaRa.DiskImage.Resources.Properties.Resources.Error_InvalidDrivePath_Title,
                              MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void VersionDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        OnDeleteRestorePoint();
    }

    /// <summary>
    /// Releases whatever the page still holds of the version's image: the
    /// picker's source when the version is on display, and the cached source.
    /// </summary>
    private void ReleaseVersionImage(BackupFile file)
    {
        // Only a version currently bound to the picker drops its source and volumes.
        if(_pickerVersionId == file.ID)
        {
            _fileSource = null;
            _pickerVersionId = null;
            _volumesView?.Init(null);
        }
        // The cached source is invalidated whether or not the version was on display.
        DiskImageRestoreFileSource.Invalidate(file);
    }

    /// <summary>
    /// Removes ONE restore point: its files (with a confirmation), plus the
    /// versions that depend on it. Never the task.
    /// </summary>
    private void OnDeleteRestorePoint()
    {
        if(BackupSet == null || SelectedRow == null || BlockIfPlanRunning())
        {
            return;
        }
        var backupFile = SelectedRow.File.BackupFile;

        bool isStale;
        bool fileExists;
        // The two probes run under a wait cursor, and their results decide the path below.
        using(new WaitCursor())
        {
            isStale = backupFile.IsEntryStale;
            fileExists = backupFile.FileExists;
        }
        // A stale entry goes to entry removal instead of file deletion.
        if(isStale)
        {
            RemoveRestorePointEntry(backupFile);
            return;
        }
        // Files that cannot be reached are not deleted; the user is told they are offline.
        if(!fileExists)
        {
            MessageBoxEx.Show(Res.ManageOneBackup_Version_Offline,
                              Res.ManageOneBackup_Version_NotReachable_Title,
                              MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Versions that depend on this one are named in an extra confirmation.
        if(backupFile.HasDependingAndNotDeletedBackups)
        {
            if(!DestructiveConfirmation.Confirm(Res.ManageOneBackupControl_DeleteDependingBackups_Text,
                                                Res.ManageOneBackupControl_DeleteDependingBackups_Title))
            {
                return;
            }
        }

        // The version's files and its own report.
        var deletionRequest = new BackupSet.DeletionRequest
                              {
                                  DeleteBackups = backupFile.FileExists,
                                  DeleteReports = backupFile.Report?.IsValid == true
                              };
        if(!deletionRequest.AnythingToDelete)
        {
            return;
        }
        var deleteDialog = new DeleteBackupDialog(1, deletionRequest) { Owner = Window.GetWindow(this) };
        if(deleteDialog.ShowDialog() != true || deleteDialog.WhatShallBeDeleted is not { AnythingToDelete: true } deleteOptions)
        {
            return;
        }
        // Deleting the backup files is confirmed once more.
        if(deleteOptions.DeleteBackups
           && !DestructiveConfirmation.Confirm(
               Res.ManageOneBackupControl_DeleteExistingBackups_Msg,
               Res.ManageOneBackupControl_DeleteExistingBackups_Title))
        {
            return;
        }

        using(new WaitCursor())
        {
            // The page lets go of the version's image before its files are deleted.
            ReleaseVersionImage(backupFile);
        }

        bool deleted = BackupMaintenanceDialog.Run(Window.GetWindow(this),
                                                   Res.BackupMaintenance_Delete_Title,
                                                   (progress, _) =>
                                                   {
                                                       // A single step, so the dialog shows the file name
                                                       // and a full bar.
                                                       progress.Report(new BackupMaintenanceProgress
                                                                       {
                                                                           CurrentStep = 1,
                                                                           TotalSteps = 1,
                                                                           CurrentItem = Path.GetFileName(backupFile.Filename)
                                                                       });
                                                       return backupFile.Delete(BackupFile.DeletionReasonType.DeletedByEndUser,
                                                                                deleteOptions);
                                                   },
                                                   showExplorerButtonOnFailure: false);
        if(!deleted)
        {
            MessageBoxEx.Show(Res.ManageOneBackupControl_DeleteBackup_Error_Text,
                              Res.ManageOneBackupControl_DeleteBackup_Error_Title,
                              MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // On success the settings are saved and the page rebuilt with the picker unbound.
        SharedConfig.GlobalSettings.Save(false);
        WinApp.Main.MainWindow.Instance?.BackupsChanged();
        _pickerVersionId = null;
        Refresh();
    }

    /// <summary>
    /// Removes the entry of a version whose files are already gone.
    /// </summary>
    private void RemoveRestorePointEntry(BackupFile backupFile)
    {
        if(BackupSet == null)
        {
            return;
        }
        if(!DestructiveConfirmation.Confirm(Res.ManageOneBackup_Version_RemoveEntry_Text,
                                            Res.ManageOneBackup_Version_RemoveEntry_Title))
        {
            return;
        }
        bool removed;
        using(new WaitCursor())
        {
            // The image is released before the entry is removed from the set.
            ReleaseVersionImage(backupFile);
            removed = BackupSet.RemoveBackupFileEntry(backupFile);
        }

        if(!removed)
        {
            MessageBoxEx.Show(Res.ManageOneBackup_Version_RemoveEntry_Error_Text,
                              Res.ManageOneBackup_Version_RemoveEntry_Error_Title,
                              MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        WinApp.Main.MainWindow.Instance?.BackupsChanged();
        // The preselection is cleared if it pointed at the removed entry.
        if(SelectedBackupFileID == backupFile.ID)
        {
            SelectedBackupFileID = null;
        }
        _pickerVersionId = null;
        Refresh();
    }

    private void OnDeleteBackupSet()
    {
        if(BackupSet == null || BlockIfPlanRunning())
        {
            return;
        }

        // Built from the current state: backups only when an undeleted file exists, and the
        // scheduled task flag only when the task is enabled.
        var deletionRequest = new BackupSet.DeletionRequest
                              {
                                  DeleteBackups = BackupSet.BackupFiles?.Any(f => !f.FileDeleted) == true,
                                  DeleteReports = BackupSet.Reports.Count > 0,
                                  DeleteTask = true,
                                  HasScheduledTask = BackupSet.Schedule?.TaskEnabled == true
                              };
        var deleteDialog = new DeleteBackupDialog(1, deletionRequest) { Owner = Window.GetWindow(this) };
        if(deleteDialog.ShowDialog() != true || deleteDialog.WhatShallBeDeleted == null)
        {
            return;
        }

        using(new MelsaRa.Shared.Lib.UI.Support.WaitCursor())
        {
            // Images are released only when backup files will be deleted.
            if(deleteDialog.WhatShallBeDeleted.DeleteBackups && BackupSet.BackupFiles != null)
            {
                foreach(var file in BackupSet.BackupFiles)
                {
                    ReleaseVersionImage(file);
                }
            }
        }

        var deletionRequestForTask = deleteDialog.WhatShallBeDeleted;
        // Captured, because later awaits of the dialog could change the page's set.
        var setBeingDeleted = BackupSet;
        var result = BackupMaintenanceDialog.Run(Window.GetWindow(this),
                                                 Res.BackupMaintenance_Delete_Title,
                                                 (progress, token) => BackupSetDeletion.Delete(deletionRequestForTask, setBeingDeleted, progress, token),
                                                 folder: setBeingDeleted.TargetFolder);
        // A missing folder asks whether to retry with ForgetVersionsInMissingFolders; No ends the
        // deletion.
        if(result == BackupMaintenanceResult.FolderMissing)
        {
            if(MessageBoxEx.Show(setBeingDeleted.LastDeletionFailure ?? Res.ManageOneBackup_Version_Offline,
                                 Res.ManageOneBackup_DeleteFiles_FolderMissing_Title,
                                 MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            deletionRequestForTask.ForgetVersionsInMissingFolders = true;
            result = BackupMaintenanceDialog.Run(Window.GetWindow(this),
                                                 Res.BackupMaintenance_Delete_Title,
                                                 (progress, token) => BackupSetDeletion.Delete(deletionRequestForTask, setBeingDeleted, progress, token),
                                                 folder: setBeingDeleted.TargetFolder);
        }
        // Cancelled and unreachable results may leave part of the work done, so the page is
        // rebuilt.
        if(result == BackupMaintenanceResult.Cancelled)
        {
            MessageBoxEx.Show(Res.BackupMaintenance_Delete_Cancelled_Text,
                              Res.BackupMaintenance_Delete_Cancelled_Title,
                              MessageBoxButton.OK, MessageBoxImage.Information);
            WinApp.Main.MainWindow.Instance?.BackupsChanged();
            _pickerVersionId = null;
            Refresh();
            return;
        }
        if(result == BackupMaintenanceResult.FilesUnreachable)
        {
            MessageBoxEx.Show(Res.ManageOneBackup_Version_Offline,
                              Res.ManageOneBackup_Version_NotReachable_Title,
                              MessageBoxButton.OK, MessageBoxImage.Information);
            WinApp.Main.MainWindow.Instance?.BackupsChanged();
            _pickerVersionId = null;
            Refresh();
            return;
        }
        // Kept files show the failure text and leave the page as it is.
        if(result == BackupMaintenanceResult.FilesKept)
        {
            MessageBoxEx.Show(setBeingDeleted.LastDeletionFailure ?? Res.BackupSetManageControl_DeleteBackup_Error_Text,
                              Res.BackupSetManageControl_DeleteBackup_Error_Title,
                              MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBoxEx.Show(Res.BackupSetManageControl_DeleteBackup_Success_Text,
                          Res.BackupSetManageControl_DeleteBackup_Success_Title,
                          MessageBoxButton.OK, MessageBoxImage.Information);
        WinApp.Main.MainWindow.Instance?.BackupsChanged();
        // A deleted task sends the host back; otherwise the page is rebuilt.
        if(deletionRequestForTask.DeleteTask)
        {
            MovePreviousCallback?.Invoke();
        }
        else
        {
            _pickerVersionId = null;
            Refresh();
        }
    }

    private async Task OnPropertiesAsync()
    {
        if(DataContext is not BackupSetViewModel vm)
        {
            return;
        }

        var selectedRow = SelectedRow;
        BackupFileViewModel? fileVm = selectedRow?.File;
        // Without a selection, the first file of the task is used.
        if(fileVm == null && vm.BackupSet?.BackupFiles is { Count: > 0 } files)
        {
            fileVm = new BackupFileViewModel(vm.BackupSet, files[0], null);
        }

        // Readable content is not required for the info dialog.
        if(fileVm == null || !await CheckForPasswordAsync(fileVm.BackupFile, false))
        {
            return;
        }

        try
        {
            var dialog = new RestoreInfoDialog(vm.BackupSet!, fileVm, true);
            dialog.ShowDialog();
        }
        catch(System.TypeInitializationException ex)
        {
            Logging.Internals.Log?.Error($"EAL initialization failed while opening backup set info: {ex.InnerException?.Message ?? ex.Message}");
            MessageBoxEx.Show(Res.ShowContent_EALInitFailed_Msg, Res.ShowContent_EALInitFailed_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedRow;
        if(row == null)
        {
            return;
        }

        if(IsRestoringDrives)
        {
            // The row's source file is preferred for both kinds of restore.
            await InvokeRestoreDrivesAsync(row.SourceFile ?? row.File.BackupFile);
        }
        else
        {
            await InvokeRestoreFilesAsync(row.SourceFile ?? row.File.BackupFile);
        }
    }

    /// <summary>
    /// Hands a drive or computer restore of <paramref name="file"/> to the
    /// host. Asks for the password first when the chain is locked.
    /// </summary>
    private async Task InvokeRestoreDrivesAsync(BackupFile file)
    {
        if(BackupSet == null || !HasRestorableBase(file) || !CanRestoreFile(file))
        {
            return;
        }

        // Drive restores need only a valid password, not readable file content.
        if(!await CheckForPasswordAsync(file, requireReadableContent: false))
        {
            return;
        }

        // Remembered, so coming back to the page selects this version.
        SelectedBackupFileID = file.ID;
        var restoreEvent = NavigationContext == RestoreNavigationContext.Computer
                               ? BackupSetEventEnum.RestorePC
                               : BackupSetEventEnum.RestoreDrives;
        ActionClickEventCallback?.Invoke(restoreEvent, new Tuple<BackupSet?, BackupFile?>(BackupSet, file));
    }

    private async Task InvokeRestoreFilesAsync(BackupFile file)
    {
        if(BackupSet == null || !HasRestorableBase(file) || !CanRestoreFile(file))
        {
            return;
        }

        // File restores need unlocked, readable content; an earlier unlock of the same file skips
        // the prompt.
        if(!await EnsureContentUnlockedAsync(file))
        {
            return;
        }

        SelectedBackupFileID = file.ID;
        ActionClickEventCallback?.Invoke(BackupSetEventEnum.RestoreFiles,
                                          new SelectedFilesRestoreRequest(BackupSet, file));
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        StartBackupRun();
    }

    /// <summary>
    /// Starts the backup; a missing password is asked for first, and a refusal
    /// ends the start.
    /// </summary>
    private async void StartBackupRun()
    {
        if(BackupSet == null || BlockIfPlanRunning())
        {
            return;
        }

        // Only the PasswordMissing refusal is handled here; after a successful re-entry the run
        // continues.
        if(ManualBackupRunGuard.Check(BackupSet) == ManualBackupRunRefusal.PasswordMissing)
        {
            var set = BackupSet;
            string question = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                            Res.BackupRun_PasswordMissing_EnterNow_Text,
                                            new BackupSetViewModel(set).DisplayName);
            if(MessageBoxEx.Show(question, Res.BackupRun_PasswordMissing_Title,
                                 MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes
                || !await EnterPasswordAsync())
            {
                return;
            }
            // The awaited prompt may end with another task on the page, and then nothing starts.
            if(set != BackupSet)
            {
                return;
            }
        }

        // RunImmediately is set before the host receives the Backup event.
        BackupSet.RunImmediately = true;
        ActionClickEventCallback?.Invoke(BackupSetEventEnum.Backup, BackupSet);
    }

    /// <summary>
    /// Offers a backup run when the task has nothing to restore yet. Asked once
    /// per task; the ordinary flow continues when the answer is no.
    /// </summary>
    private void OfferBackupRunWhenNothingToRestore()
    {
        // Skips tasks with restore points, an offer already queued, or a task already asked.
        if(BackupSet == null || HasAnyRestorePoint || _runOfferPending || _runOfferedForSetId == BackupSet.ID)
        {
            return;
        }
        _runOfferPending = true;

        // Once the page is idle — and only when it is visible.
        Dispatcher.BeginInvoke(() =>
        {
            // When it finally runs, the offer checks again that the page is visible and still has
            // nothing to restore.
            _runOfferPending = false;
            if(!IsVisible || BackupSet == null || HasAnyRestorePoint)
            {
                return;
            }
            _runOfferedForSetId = BackupSet.ID;

            var answer = MessageBoxEx.Show(Res.BackupSetCard_Unavailable_NoRestorePoints,
                                           Res.BackupSetCard_Unavailable_Title,
                                           MessageBoxButton.YesNo, MessageBoxImage.Question);
            if(answer == MessageBoxResult.Yes)
            {
                StartBackupRun();
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Shows the backup info of a version: its report when it has a valid one,
    /// the task's data otherwise.
    /// </summary>
    private async Task OpenRestoreInfoDialog(BackupFileViewModel fileVm)
    {
        if(BackupSet == null || BackupSet.BackupFiles == null)
        {
            return;
        }

        if(!await CheckForPasswordAsync(fileVm.BackupFile, requireReadableContent: false))
        {
            return;
        }

        try
        {
            var backupFile = fileVm.BackupFile;
            var report = backupFile.Report;
            // A valid report opens the report-based dialog; otherwise the task's data are shown.
            var dialog = report != null && report.IsValid
                             ? new RestoreInfoDialog(report, fileVm, true)
                             : new RestoreInfoDialog(BackupSet, fileVm, true);
            dialog.ShowDialog();
        }
        catch(System.TypeInitializationException ex)
        {
            Logging.Internals.Log?.Error($"EAL initialization failed while opening backup info: {ex.InnerException?.Message ?? ex.Message}");
            MessageBoxEx.Show(Res.ShowContent_EALInitFailed_Msg, Res.ShowContent_EALInitFailed_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows the report of one run.
    /// </summary>
    private void OpenRunReport(ReportFileViewModel run, BackupFileViewModel? fileVm = null)
    {
        // Invalid reports do not open.
        if(run.ReportFile.IsValid == false)
        {
            return;
        }
        // The file view model may be null for runs listed without a version.
        var dialog = new RestoreInfoDialog(run.ReportFile, fileVm, run, true, true);
        dialog.ShowDialog();
        if(dialog.ReportWasDeleted && DataContext is BackupSetViewModel vm)
        {
            // A deleted report's run is gone — the rows must not keep it.
            PopulateRestorePoints(vm);
            PopulateRunHistory();
        }
    }

    private void OpenViewReport(BackupFileViewModel fileVm)
    {
        var backupFile = fileVm.BackupFile;
        // Only a version with a valid report opens it.
        if(backupFile.Report?.IsValid != true)
        {
            return;
        }
        var vm = DataContext as BackupSetViewModel;
        var reportVm = new ReportFileViewModel(backupFile.Report, vm);
        var dialog = new RestoreInfoDialog(backupFile.Report, fileVm, reportVm, true, true);
        dialog.ShowDialog();
        if(dialog.ReportWasDeleted)
        {
            // A deleted report rebuilds the whole page.
            Refresh();
        }
    }

    private async Task OpenPropertiesAsync(BackupFileViewModel fileVm)
    {
        if(BackupSet == null)
        {
            return;
        }

        // Properties need only a valid password, not readable content.
        if(!await CheckForPasswordAsync(fileVm.BackupFile, requireReadableContent: false))
        {
            return;
        }

        try
        {
            var dialog = new RestoreInfoDialog(BackupSet, fileVm, true);
            dialog.ShowDialog();
        }
        catch(System.TypeInitializationException ex)
        {
            Logging.Internals.Log?.Error($"EAL initialization failed while opening backup properties: {ex.InnerException?.Message ?? ex.Message}");
            MessageBoxEx.Show(Res.ShowContent_EALInitFailed_Msg, Res.ShowContent_EALInitFailed_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Prompts for the password when the files are password protected and
    /// checks that it opens the image. Stores it on the task for reuse.
    /// </summary>
    /// <param name="requireReadableContent">Restore and Load need readable content;
    /// Backup Info and Properties do not.</param>
    private async Task<bool> CheckForPasswordAsync(BackupFile backupFile, bool requireReadableContent = true)
    {
        if(BackupSet == null)
        {
            return false;
        }

        // Reset first, so an early true never reports an old failure.
        _lastPasswordFailure = PasswordFailure.None;

        // Same chain-encryption learning as EnsureContentUnlockedAsync.
        if(backupFile.IsChainEncryptionUnknown
            && (await Task.Run(backupFile.TryLearnChainEncryption)))
        {
            UpdateEncryptionRow();
            UpdateHistoryRows();
            UpdateVersionStrip();
        }
        if(!backupFile.IsAnyParentBackupEncrypted)
        {
            _lastPasswordFailure = PasswordFailure.None;
            return true;
        }
        if(_passwordCheckInProgress)
        {
            return false;
        }

        // Always prompts, unlike EnsureContentUnlockedAsync, which tries the stored password
        // first. The answer, or null on cancel, replaces the task's restore password.
        BackupSet.RestoreSecurePassword = GetPassword();
        if(!BackupSet.HasRestorePassword || BackupSet.RestoreSecurePassword == null)
        {
            _lastPasswordFailure = PasswordFailure.Cancelled;
            return false;
        }

        // The password must open this file's own container.
        var okay = await ValidatePasswordAsync(backupFile.Filename, BackupSet.RestoreSecurePassword);
        if(okay == PasswordCheckResult.Valid)
        {
            _lastPasswordFailure = PasswordFailure.None;
            return true;
        }
        // Example: Properties with ValidButUnreadable returns true, while a files restore with the
        // same result reports CannotOpen.
        if(okay == PasswordCheckResult.ValidButUnreadable && !requireReadableContent)
        {
            _lastPasswordFailure = PasswordFailure.None;
            return true;
        }

        bool passwordWasWrong = okay == PasswordCheckResult.WrongPassword;
        // Any result other than WrongPassword counts as CannotOpen.
        _lastPasswordFailure = passwordWasWrong ? PasswordFailure.WrongPassword : PasswordFailure.CannotOpen;
        MessageBoxEx.Show(passwordWasWrong
                              ? Res.ManageOneBackupControl_WrongPassword_Text
                              : Res.ManageOneBackupControl_CannotOpen_Text,
                          passwordWasWrong
                              ? Res.ManageOneBackupControl_WrongPassword_Title
                              : Res.ManageOneBackupControl_CannotOpen_Title,
                          MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
    }

    /// <summary>
    /// Checks the password against a version's image off the UI thread, with
    /// a wait cursor.
    /// </summary>
    private async Task<PasswordCheckResult> ValidatePasswordAsync(string filename, System.Security.SecureString password)
    {
        // Same busy flag and cursor handling as VerifyAgainstVersionsAsync; the finally restores
        // both on every path.
        _passwordCheckInProgress = true;
        var oldCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            return await Task.Run(() => AbstractVolumes.CheckPassword(filename, password));
        }
        finally
        {
            Mouse.OverrideCursor = oldCursor;
            _passwordCheckInProgress = false;
        }
    }

    private System.Security.SecureString? GetPassword()
    {
        // VerifyFile mode; cancelling returns null.
        var dialog = new PasswordDialog(PasswordDialogMode.VerifyFile);
        HelpProvider.SetHelpID(dialog, 216);
        return dialog.ShowDialog() == true ? dialog.SecurePassword : null;
    }

    #endregion  // Task management

}
