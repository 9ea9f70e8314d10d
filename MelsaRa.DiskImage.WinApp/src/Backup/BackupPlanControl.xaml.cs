/*
 * Fills and drives a wizard page that plans a backup for one backup set at a time. Update takes a
 * set and its new backup file, restores the set's page state and refreshes the source summary,
 * target, second copy, when, history, validation and password areas in a fixed order. Choices for
 * each set live in a reference-keyed dictionary, and SaveState writes them back before another set
 * is shown. The destination list and the source topology are built off the UI thread; a result
 * that is stale on return is dropped. Target changes flow through UpdateButtons, and Commit writes
 * name, folder, password removal and the scheduled task into the set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Help;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;
using MelsaRa.Shared.Lib.DiskControls.Dialogs;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.WinApp.UI.Dialogs;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.BackupDestinations.Services;
using DiskImageResources = MelsaRa.DiskImage.Resources.Properties;
using Path = System.IO.Path;

namespace MelsaRa.DiskImage.WinApp.UI.Backup;

public partial class BackupPlanControl : BaseControl
{
    /// <summary>
    /// The set currently shown. A set that differs by reference counts as a new fill, not a
    /// refresh.
    /// </summary>
    private BackupSet? _shownFor;
    private bool _isNewPlan;
    /// <summary>
    /// The proposed description for the set, used to tell a typed description apart from the
    /// proposal.
    /// </summary>
    private string LastDescription = null!;
    /// <summary>
    /// True while the page writes the description box itself, so the change handler ignores it.
    /// </summary>
    private bool _settingDescription;
    /// <summary>
    /// The path the target control held after the last fill by the page. If the control still shows
    /// it, the user has not edited it, and UpdateTargetPath may refill it.
    /// </summary>
    private string? _lastFilename;
    /// <summary>
    /// Root of the destination picked from the list. It steers template changes and
    /// PersistTargetDestination.
    /// </summary>
    private string? _chosenDestinationRoot;
    /// <summary>
    /// Last known source readiness. RefreshSource re-estimates only when this turns from false to
    /// true.
    /// </summary>
    private bool _sourceWasReady = true;

    // Topology of the chosen source vs. every disk a destination could live on —
    // what both the drive placement column on each destination and the per-destination
    // suitability are computed from.
    private BackupSourceTopology? _sourceTopology;
    /// <summary>
    /// The target folder last checked against the second copy's folder, so each folder is checked
    /// once.
    /// </summary>
    private string? _secondCopyClashCheckedFolder;
    /// <summary>
    /// True from early in Update until ShowSecondCopyClashOnEntry, so target changes during the
    /// fill raise no clash message.
    /// </summary>
    private bool _fillingPage;

    private BackupSet BackupSet { get; set; }
    private BackupFile NewBackupFile { get; set; }

    // Advances with every list build: a probe that finishes after the backup set changed must not overwrite its successor's list.
    private int _destinationGeneration;

    /// <summary>
    /// False suppresses destination-driven when changes and the clash messages.
    /// </summary>
    public bool IsInteractive { get; set; } = true;

    public override bool IsFinishVisible() { return true; }
    public override bool IsNextVisible() { return false; }
    /// <summary>
    /// Shows cancel instead of previous when there is no previous page.
    /// </summary>
    public override bool IsPreviousCancel() { return !HasPreviousPage; }

    public override bool IsNextEnabled()
    {
        // Next needs a new file, a valid target, a stored password if the box is checked and a
        // ready source (no callback counts as ready). The second copy must also lie outside the
        // primary folder.
        return NewBackupFile != null && SelectTargetFileControl.IsValid
            && (!IsPasswordUsed || BackupSet?.SecurePassword != null)
            && (IsSourceReady?.Invoke() ?? true)
            && !SecondCopyControl.IsInPrimaryFolder;
    }

    public Func<bool> IsSourceReady { get; set; }

    public void RefreshSource()
    {
        if (BackupSet is null)
        {
            return;
        }

        // Status, size line and sentence all depend on the source, so each is refreshed.
        SelectTargetFileControl.UpdateStatus(RequiredSpaceAtTarget);
        UpdateMinimumSizeRequired();
        UpdatePlanSentence();

        var sourceReady = IsSourceReady?.Invoke() ?? true;
        // The history estimate reruns only when the source has just become ready.
        if (sourceReady && !_sourceWasReady)
        {
            _ = RefreshHistoryAsync();
        }

        _sourceWasReady = sourceReady;
    }

    public void EnsureInitialized(BackupSet backupSet, BackupFile newBackupFile, bool isNewPlan)
    {
        // Repeated calls for the set already shown do nothing; Update refreshes unconditionally.
        if (!ReferenceEquals(_shownFor, backupSet))
        {
            Update(backupSet, newBackupFile, isNewPlan);
        }
    }

    public bool HasPreviousPage { get; set; }

    /// <summary>
    /// Choices kept for one backup set while the page shows another; Update restores them on
    /// return.
    /// </summary>
    private sealed class PlanPageState
    {
        public WhenChoice When;
        public bool PasswordUsed;
        /// <summary>
        /// Defaults to true, as the page field does, but Update seeds it from the set's
        /// RunImmediately.
        /// </summary>
        public bool RunNowChoice = true;
        public bool FullBackupChoice;

        public bool HistoryChosenByUser;
        public bool HistoryNeedsDefault;

        /// <summary>
        /// The description as PlanPageDescription.Typed derives it from the box and the proposal.
        /// PlanPageDescription.Shown prefers it over the proposal.
        /// </summary>
        public string? TypedDescription;
    }

    // Each backup set shown on this page keeps its own page state.
    private readonly Dictionary<BackupSet, PlanPageState> _states = new(ReferenceEqualityComparer.Instance);

    // ReSharper disable once MemberCanBePrivate.Global
    public Action CreateSeparateTaskCallback { get; set; }

    public Action ChangeSourceCallback { get; set; }

    public BackupPlanControl()
    {
        InitializeComponent();

        // The target control calls UpdateButtons on its own changes, which runs this page's whole
        // target-change chain.
        SelectTargetFileControl.UpdateButtonsCallback = UpdateButtons;
        SelectTargetFileControl.DestinationChosen += SelectTargetFileControl_DestinationChosen;
        // The file name template link opens the settings dialog on its file-names section.
        SelectTargetFileControl.ManageFileNameTemplatesRequested += (s, e) =>
            OpenSettingsDialog("backup.filenames");
        SelectTargetFileControl.DestinationNoticeLinkClicked +=
            SelectTargetFileControl_DestinationNoticeLinkClicked;
        SelectTargetFileControl.PathDialogOpening += SelectTargetFileControl_PathDialogOpening;
        SelectTargetFileControl.PathDialogClosed += SelectTargetFileControl_PathDialogClosed;
        SelectTargetFileControl.AddDestinationRequested +=
            SelectTargetFileControl_AddDestinationRequested;
        // The second copy asks for the target folder each time, so it always sees the current one.
        SecondCopyControl.CurrentTargetFolderProvider = () => CurrentTargetFolder;
        SelectTargetFileControl.BrowseForFolderHandler =
            current => FileDialogs.BrowseForFolder(current);
        SelectTargetFileControl.UsedByBackupsProbe = BackupDestinationService.GetUsedByBackupsUnder;
        // Uses whatever topology is current when called; it stays null until the first destination
        // list is built.
        SelectTargetFileControl.SameDiskWithSourceProbe = path =>
            DestinationSuitabilityEvaluator.IsSameDiskAsSource(
                path, _sourceTopology, DiskExtentsProbe.GetPhysicalDiskNumbers);

        // The subtitle names the second copy only while its card is visible.
        SecondCopyControl.IsVisibleChanged += (_, _) => UpdateMoreOptionsSubtitle();
        // Any second copy change refreshes the buttons, since Next depends on it.
        SecondCopyControl.Changed += (_, _) => UpdateButtonsCallback?.Invoke();
    }

    /// <summary>
    /// Only valid backup files count; a missing set or file list means not run.
    /// </summary>
    private bool HasBackupAlreadyRun => BackupSet?.BackupFiles?.HasValidBackupFiles ?? false;

    private string? CurrentTargetFolder
    {
        get
        {
            // "C:\Backups\pc.img" gives "C:\Backups". A root such as "D:\" gives null, and so do
            // an empty path and a path GetDirectoryName rejects.
            var path = CurrentTargetPath;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            try
            {
                return Path.GetDirectoryName(path);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The control's path wins; the new file's filename is used only while the control is empty.
    /// </summary>
    private string? CurrentTargetPath =>
        !string.IsNullOrEmpty(SelectTargetFileControl.Path)
            ? SelectTargetFileControl.Path
            : NewBackupFile?.Filename;

    private ulong? RequiredSpaceAtTarget => BackupSet?.GetMinimumSpaceRequired(CurrentTargetPath);

    public void Update(BackupSet backupSet, BackupFile newBackupFile, bool isNewPlan)
    {
        // Leaving one set for another first saves the old set's choices.
        if (_shownFor is not null && !ReferenceEquals(_shownFor, backupSet))
        {
            SaveState(_shownFor);
        }

        // Also true on the very first Update, when nothing has been shown yet.
        var firstFill = !ReferenceEquals(_shownFor, backupSet);
        var stateCreated = !_states.TryGetValue(backupSet, out var state);
        if (stateCreated)
        {
            // A new state is seeded from the set: whether a password is stored, RunImmediately and
            // RunFullBackupOnce.
            state = new PlanPageState
            {
                PasswordUsed = backupSet.SecurePassword is not null,
                RunNowChoice = backupSet.RunImmediately,
                FullBackupChoice = backupSet.RunFullBackupOnce
            };
            _states[backupSet] = state;
        }

        // The full-backup wish lives in the page state from here on.
        backupSet.RunFullBackupOnce = false;
        // Stays true until ShowSecondCopyClashOnEntry near the end of the fill.
        _fillingPage = true;

        BackupSet = backupSet;
        NewBackupFile = newBackupFile;
        _isNewPlan = isNewPlan;
        _shownFor = backupSet;

        // A refresh of the same set keeps the live fields instead of reloading them from state,
        // which SaveState has not updated yet.
        if (firstFill)
        {
            // Set quietly so that unchecking the box raises no removal prompt.
            SetPasswordUsedQuietly(state.PasswordUsed);
            _historyChosenByUser = state.HistoryChosenByUser;
            _historyNeedsDefault = state.HistoryNeedsDefault;
            _runNowChoice = state.RunNowChoice;
            _fullBackupChoice = state.FullBackupChoice;
            _when = state.When;
        }

        // The hub's default applies only to the first set the page shows; later sets keep the hub
        // as it was.
        if (stateCreated && _states.Count == 1)
        {
            ApplyExpanderDefault();
        }

        // Proposed from the stored description, or generated for the set when that yields none.
        LastDescription = PlanPageDescription.Proposed(
            backupSet.Description, () => BackupSetViewModel.CreateBackupDescription(backupSet));
        SetDescriptionText(PlanPageDescription.Shown(state.TypedDescription, LastDescription));
        UpdateSettings();
        UpdateTargetPath();
        // Starts the background destination build. Its result arrives later and then refreshes the
        // when area and the sentence.
        UpdateDestinationOptions();

        // Evaluated before the credential notice, which reads its result.
        EvaluatePrimaryDeviation();
        UpdateDestinationCredentialNotice();

        UpdateTitle();
        UpdateWhat();
        SecondCopyControl.Update(BackupSet);
        ShowSecondCopyClashOnEntry();
        // Runs after the target is set, since the when default depends on the target folder.
        InitWhen();
        // Recorded before the history refresh, so a later RefreshSource sees only a true change of
        // readiness.
        _sourceWasReady = IsSourceReady?.Invoke() ?? true;
        // Only a freshly created state may start a default history.
        UpdateHistoryUI(stateCreated);
        UpdateValidateUI();
        UpdateUsePassword();
        UpdateFormatRow();
        UpdateMoreOptionsSubtitle();
        UpdatePlanSentence();
    }

    /// <summary>
    /// Copies the live fields into the set's state. TypedDescription is kept current by the text
    /// handler, so it is not copied here.
    /// </summary>
    private void SaveState(BackupSet set)
    {
        if (_states.TryGetValue(set, out var state))
        {
            state.PasswordUsed = IsPasswordUsed;
            state.HistoryChosenByUser = _historyChosenByUser;
            state.HistoryNeedsDefault = _historyNeedsDefault;
            state.RunNowChoice = _runNowChoice;
            state.FullBackupChoice = _fullBackupChoice;
            state.When = _when;
        }
    }

    private bool _suppressPasswordUncheckPrompt;

    private void SetPasswordUsedQuietly(bool value)
    {
        _suppressPasswordUncheckPrompt = true;
        try
        {
            IsPasswordUsed = value;
        }
        finally
        {
            _suppressPasswordUncheckPrompt = false;
        }
    }

    public void Commit()
    {
        // Settled first, so a late estimate can no longer apply a default after the plan is
        // written.
        SettleHistory();

        if (NewBackupFile is not null)
        {
            // The new file takes the control's path even when no set is shown.
            NewBackupFile.Filename = SelectTargetFileControl.Path;
        }

        if (BackupSet is null)
        {
            return;
        }

        BackupSet.Rename(Description.Text);
        // The set's folder is the folder of the chosen path.
        BackupSet.TargetFolder = Path.GetDirectoryName(SelectTargetFileControl.Path);

        if (!IsPasswordUsed)
        {
            // An unchecked box removes the stored password only now, at commit.
            BackupSet.TryRemovePassword();
        }

        // A second copy without a target folder is switched off.
        if (string.IsNullOrWhiteSpace(BackupSet.SecondCopy.TargetFolder))
        {
            // Switched off so an empty second copy target is never kept enabled.
            BackupSet.SecondCopy.Enabled = false;
        }

        SecondCopyControl.ReleaseReplacedCredentials();

        // The task is written with the background flag and a caller tag.
        ScheduleWriteTaskHelper.TryWriteTask(BackupSet, App.RunInBackground, "BackupPlanControl");
        if (NewBackupFile is not null)
        {
            // Copied after the task write, so the new file carries the set's final encryption.
            NewBackupFile.Encryption = BackupSet.Encryption;
        }
    }

    private void UpdateTitle()
    {
        if (BackupSet is null)
        {
            return;
        }

        // The default arm covers the computer scope and any other value.
        Title = BackupSet.BackupScope switch
        {
            BackupScope.Drives => DiskImageResources.Resources.SummaryBackupControl_Drives_Title,
            BackupScope.Files => DiskImageResources.Resources.SummaryBackupControl_Files_Title,
            _ => DiskImageResources.Resources.SummaryBackupControl_Computer_Title
        };
        Explanation = DiskImageResources.Resources.PlanPage_Explanation;
    }

    private void UpdateWhat()
    {
        if (BackupSet is null)
        {
            return;
        }

        switch (BackupSet.BackupScope)
        {
            case BackupScope.Drives:
                WhatIcon.SetResourceReference(ContentControl.ContentTemplateProperty, "Backup.SourceDrives");
                WhatPrimaryText.Text = DiskImageResources.Resources.PlanPage_What_Drives;
                break;
            case BackupScope.Files:
                WhatIcon.SetResourceReference(ContentControl.ContentTemplateProperty, "Backup.SourceFiles");
                WhatPrimaryText.Text = DiskImageResources.Resources.PlanPage_What_Files;
                break;
            default:
                WhatIcon.SetResourceReference(ContentControl.ContentTemplateProperty, "Backup.SourcePc");
                WhatPrimaryText.Text = DiskImageResources.Resources.PlanPage_What_Computer;
                break;
        }

        // Changing the source is offered only for drive and file backups, and only when a callback
        // is wired.
        ChangeSourceButton.Visibility = BackupSet.BackupScope is BackupScope.Drives or BackupScope.Files
                                        && ChangeSourceCallback is not null
                ? Visibility.Visible
                : Visibility.Collapsed;

        UpdateMinimumSizeRequired();
    }

    private void ChangeSourceButton_Click(object sender, RoutedEventArgs e)
    {
        ChangeSourceCallback?.Invoke();
    }

    private void UpdateSettings()
    {
        if (NewBackupFile is not null && BackupSet is not null)
        {
            // The new file copies compression from the settings on every refresh.
            NewBackupFile.Compression = BackupSet.BackupSettings.Compression;

            // A forced full backup overrides the incremental policy for this run.
            _incrementalByPolicy = BackupSet.IsIncrementalByPolicy;
            NewBackupFile.IsIncremental = _incrementalByPolicy && !IsFullBackupForced;
        }

        UpdateMinimumSizeRequired();
    }

    /// <summary>
    /// Builds the secondary source line: the source list, then for file backups a count, then the
    /// size, joined by the separator.
    /// </summary>
    private void UpdateMinimumSizeRequired()
    {
        if (BackupSet is null)
        {
            return;
        }

        var parts = new List<string>();

        var sourceList = SourceList();
        if (!string.IsNullOrEmpty(sourceList))
        {
            parts.Add(sourceList);
        }

        var space = RequiredSpaceAtTarget;
        // A null or zero space skips both the count and the size.
        if (space > 0)
        {
            var sizeText = Converter.ConvertBytes(space.Value, 2, true);

            // Counted once GetMinimumSpaceRequired has built the file list.
            var counts = BackupSet.GetSelectedObjectsCount(CurrentTargetPath) ?? Tuple.Create(0, 0);
            // Both folders and files give one combined count, such as 3 folders + 12 files = 15
            // objects. Only folders or only files use singular or plural wording, and no selection
            // adds nothing.
            if (BackupSet.IsBackupScopeFiles)
            {
                var selectedFolders = counts.Item1;
                var selectedFiles = counts.Item2;
                var countText = selectedFolders > 0 && selectedFiles > 0
                                ? string.Format(DiskImageResources.Resources.MinimumSizeRequired_FileObjects_N_Template,
                                    Converter.PrettyNumberConverter(selectedFolders + selectedFiles))
                                : selectedFolders > 0
                                ? string.Format(selectedFolders == 1
                                                    ? DiskImageResources.Resources.MinimumSizeRequired_Folders_1_Template
                                                    : DiskImageResources.Resources.MinimumSizeRequired_Folders_N_Template,
                                        Converter.PrettyNumberConverter(selectedFolders))
                                : selectedFiles > 0
                                ? string.Format(selectedFiles == 1
                                                    ? DiskImageResources.Resources.MinimumSizeRequired_Files_1_Template
                                                    : DiskImageResources.Resources.MinimumSizeRequired_Files_N_Template,
                                        Converter.PrettyNumberConverter(selectedFiles))
                                : string.Empty;
                if (countText.Length > 0)
                {
                    parts.Add(countText);
                }
            }

            if (!string.IsNullOrEmpty(sizeText))
            {
                // An incremental run shows the size as a ceiling next to an estimate.
                parts.Add(NewBackupFile?.IsIncremental ?? false
                              ? DescribeIncrementalSize(sizeText)
                              : sizeText);
            }
        }

        WhatSecondaryText.Text = string.Join(DiskImageResources.Resources.Home_Hero_Fact_Separator, parts);
        // The line is hidden when no part applies.
        WhatSecondaryText.Visibility = parts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The tooltip holds the full source text, or nothing when it is empty.
        WhatSecondaryText.ToolTip = BackupSetViewModel.MapBackupSourceText(BackupSet) is { Length: > 0 } whole
            ? whole
            : null;
    }

    // Names the source: folders and files, or drive models and volume names, at most four of them.
    private string SourceList()
    {
        if (BackupSet is null)
        {
            return string.Empty;
        }

        // Any failure gives an empty list, and the source part is left out of the line.
        try
        {
            var names = new List<string>();
            if (BackupSet.IsBackupScopeFiles)
            {
                // Selected items are used if there are any; otherwise the user-defined folders. A
                // null selection fails the count test and falls back too.
                foreach (var path in BackupSet.SelectedFoldersAndFiles?.Count > 0
                                     ? BackupSet.SelectedFoldersAndFiles.Select(f => f.SourcePath)
                                     : BackupSet.BackupSettings.UserDefinedFoldersToBackup.Select(f => f.Path))
                {
                    // Trimming the trailing backslash turns "C:\Data\" into "Data". A root "C:\"
                    // gives no file name, so the whole path is shown instead.
                    var name = Path.GetFileName(path?.TrimEnd('\\') ?? string.Empty);
                    names.Add(string.IsNullOrEmpty(name) ? path ?? string.Empty : name);
                }
            }
            else
            {
                // A computer backup uses the partitions for the current target folder; a drive
                // backup uses the selected partitions.
                var partitions = BackupSet.IsBackupScopeComputer
                        ? BackupSet.GetSourcePartitions(CurrentTargetFolder)
                        : SharedGlobals.DiskImageControl.DiskImagePartitionList.GetSelectedPartitions(
                            BackupSet.SelectedDrivesAndPartitions);
                if (partitions is not null)
                {
                    // Drive models first (not for a computer backup), then the volume names.
                    foreach (var disk in partitions.Where(p => !BackupSet.IsBackupScopeComputer && p.IsDrive
                                                               && !string.IsNullOrWhiteSpace(p.Model)))
                    {
                        names.Add(disk.Model.Trim());
                    }

                    // Only real volumes are named; empty regions and regions to ignore are
                    // skipped, and empty names are dropped.
                    foreach (var volume in partitions.Where(p => p.IsVolume && !p.IsEmptyRegion && !p.IsRegionAlwaysToIgnore))
                    {
                        var viewModel = new DiskImagePartitionViewModel(volume, null, false);
                        if (!string.IsNullOrEmpty(viewModel.Name))
                        {
                            names.Add(viewModel.Name);
                        }
                    }
                }
            }

            // Blank names are dropped, and case-insensitive duplicates keep their first
            // occurrence.
            names = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var list = string.Join(", ", names.Take(4));
            // For example, six names show the first four followed by " …".
            return names.Count > 4 ? list + " …" : list;
        }
        catch
        {
            return string.Empty;
        }
    }

    // An incremental run names the expected size where earlier runs allow an estimate, with the full size as its ceiling.
    private string DescribeIncrementalSize(string ceilingText)
    {
        // Estimated from the earlier backup files. A null required space counts as 0, and the full
        // size is shown as the ceiling.
        var expected = IncrementalSizeEstimator.Estimate(BackupSet?.BackupFiles, RequiredSpaceAtTarget.GetValueOrDefault());
        return expected.HasValue
            ? string.Format(DiskImageResources.Resources.MinimumSizeRequired_Incremental_Expected_Template,
                Converter.ConvertBytes(expected.Value, 2, true), ceilingText)
            : string.Format(DiskImageResources.Resources.MinimumSizeRequired_Incremental_Template, ceilingText);
    }

    public void SetAdoptedTask(BackupSet? adoptedTask)
    {
        if (adoptedTask is null)
        {
            ExistingTaskNotice.Visibility = Visibility.Collapsed;
            return;
        }

        // Names the adopted task by its display name in the current culture.
        ExistingTaskNoticeTitle.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            DiskImageResources.Resources.Backup_ExistingTask_Notice,
            new BackupSetViewModel(adoptedTask).DisplayName);

        var versions = adoptedTask.BackupFiles?.CountOfBackups ?? 0L;
        // Zero versions show only the detail text. One version uses the singular wording, and more
        // use the plural, followed by the separator and the detail.
        ExistingTaskNoticeDetail.Text = versions > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                  versions == 1
                      ? DiskImageResources.Resources.BackupOverview_Task_Versions_One
                      : DiskImageResources.Resources.BackupOverview_Task_Versions, versions)
              + DiskImageResources.Resources.Home_Hero_Fact_Separator
              + DiskImageResources.Resources.Backup_ExistingTask_Detail
            : DiskImageResources.Resources.Backup_ExistingTask_Detail;

        ExistingTaskNotice.Visibility = Visibility.Visible;
    }

    private void CreateSeparateTask_Click(object sender, RoutedEventArgs e)
    {
        CreateSeparateTaskCallback?.Invoke();
    }

    // Filling the page must not look like a user edit.
    private void SetDescriptionText(string text)
    {
        // Set inside try/finally so the flag is cleared even if setting the text throws.
        _settingDescription = true;
        try
        {
            Description.Text = text;
        }
        finally
        {
            _settingDescription = false;
        }
    }

    private void Description_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_settingDescription)
        {
            return;
        }

        // Remembers what the user typed for this backup set.
        if (BackupSet is not null && _states.TryGetValue(BackupSet, out var state))
        {
            // Only a user edit is stored for the set; fills by the page are filtered out above.
            state.TypedDescription = PlanPageDescription.Typed(Description.Text, LastDescription);
        }

        UpdateMoreOptionsSubtitle();
    }

    private void UpdateButtons()
    {
        // The order matters: required space is synced before the notice and the when answer read
        // the target, then the clash check runs and the host refreshes its buttons last.
        SyncRequiredSpaceWithTarget();
        UpdateDestinationCredentialNotice();
        OnTargetMaybeChanged();
        OnTargetMaybeInSecondCopyFolder();
        UpdateButtonsCallback?.Invoke();
    }

    // On entry a clash only opens the options hub; the message waits for a change of target folder.
    private void ShowSecondCopyClashOnEntry()
    {
        // Filling ends here. The current folder counts as checked, so only a later change can
        // raise the message.
        _fillingPage = false;
        _secondCopyClashCheckedFolder = CurrentTargetFolder;

        // A clash found on entry only opens the hub.
        if (IsInteractive && SecondCopyControl.IsInPrimaryFolder)
        {
            SetMoreOptionsOpen(true);
        }
    }

    // Each target folder is checked once against the second copy's folder.
    private void OnTargetMaybeInSecondCopyFolder()
    {
        var folder = CurrentTargetFolder;
        // Skipped during the fill, while the path dialog is open (its close handler calls back)
        // and for an unchanged folder.
        if (BackupSet is null || _fillingPage
                              || SelectTargetFileControl.IsPathDialogOpen
                              || string.Equals(folder, _secondCopyClashCheckedFolder,
                                  StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Recorded before the check, so the same folder is not checked again even when there is no
        // clash.
        _secondCopyClashCheckedFolder = folder;
        SecondCopyControl.Refresh();
        if (!IsInteractive || !SecondCopyControl.IsInPrimaryFolder)
        {
            return;
        }

        SetMoreOptionsOpen(true);

        // Deferred and rechecked, because the clash may be gone by the time the queued call runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (SecondCopyControl.IsInPrimaryFolder)
            {
                SecondCopyControl.ShowSameAsTargetMessage();
            }
        });
    }

    /// <summary>True when the second copy is not in the target folder; otherwise opens the options hub.</summary>
    public bool ConfirmSecondCopyElsewhere()
    {
        // Without a clash the page may move on. With one, the hub opens, the message is shown when
        // interactive, and false is returned.
        if (!SecondCopyControl.IsInPrimaryFolder)
        {
            return true;
        }

        SetMoreOptionsOpen(true);
        if (IsInteractive)
        {
            SecondCopyControl.ShowSameAsTargetMessage();
        }

        return false;
    }

    // A computer backup's required space depends on the target: refreshed when it differs from what the control shows.
    private void SyncRequiredSpaceWithTarget()
    {
        // Only a computer backup's required space depends on the target.
        if (BackupSet?.IsBackupScopeComputer != true)
        {
            return;
        }

        var probed = RequiredSpaceAtTarget;
        // Refreshed only when the probed value differs from the one the control shows.
        if (probed != SelectTargetFileControl.RequiredSpace)
        {
            SelectTargetFileControl.UpdateStatus(probed);
            UpdateMinimumSizeRequired();
        }
    }

    private void UpdateTargetPath(bool imageFormatChanged = false, bool targetFoldersChanged = false,
                                  bool templateChanged = false)
    {
        if (BackupSet is null || NewBackupFile is null)
        {
            return;
        }

        if (targetFoldersChanged || templateChanged)
        {
            // A folder change always repicks the directory. A template
            // change keeps the directory of a target chosen on this page:
            // the user has not changed their mind about the destination.
            var newFilename = targetFoldersChanged
                ? BackupSet.CreateNewFilename()
                : CreateNewFilenameForTemplateChange();
            // A null filename leaves the previous one in place.
            if (newFilename is not null)
            {
                NewBackupFile.Filename = newFilename;
            }
        }

        // The control is refilled when it is empty, when it still holds the page's last fill, or
        // when the folders or template changed. Otherwise a path the user edited is kept and only
        // its status updates.
        if (string.IsNullOrEmpty(SelectTargetFileControl.Path) || _lastFilename == SelectTargetFileControl.Path
                                                               || targetFoldersChanged || templateChanged)
        {
            SelectTargetFileControl.Init(NewBackupFile.Filename,
                BackupSet.GetMinimumSpaceRequired(NewBackupFile.Filename));
        }
        else
        {
            SelectTargetFileControl.UpdateStatus(RequiredSpaceAtTarget);
        }

        // A format change rewrites the extension on both the control path and the new file.
        if (imageFormatChanged)
        {
            SelectTargetFileControl.Path = BackupSet.UpdateFilenameExtension(SelectTargetFileControl.Path);
            if (!string.IsNullOrEmpty(NewBackupFile.Filename))
            {
                NewBackupFile.Filename = BackupSet.UpdateFilenameExtension(NewBackupFile.Filename);
            }
        }

        // Remembered so the next call can tell whether the user edited the path.
        _lastFilename = SelectTargetFileControl.Path;
    }

    // A path edited on this page keeps its folder; otherwise a chosen destination root keeps it.
    private string? CreateNewFilenameForTemplateChange()
    {
        if (BackupSet is null)
        {
            return null;
        }

        var currentPath = SelectTargetFileControl.Path;
        // A path different from the page's last fill was edited by the user, and its folder is
        // kept.
        if (!string.IsNullOrEmpty(currentPath) && currentPath != _lastFilename)
        {
            string? folder;
            try
            {
                folder = Path.GetDirectoryName(currentPath);
            }
            catch
            {
                folder = null;
            }

            var newFilename = string.IsNullOrEmpty(folder) ? null : BackupSet.CreateNewFilenameInFolder(folder);
            // Only the new file name is kept, combined with the edited folder; an unusable folder
            // gives null.
            return newFilename is null ? null : Path.Combine(folder, Path.GetFileName(newFilename));
        }

        // Otherwise the picked destination root is reused if the current path lies under it; if
        // not, the set picks a fresh filename.
        return string.IsNullOrEmpty(_chosenDestinationRoot)
            || !TargetPath.IsUnder(currentPath, _chosenDestinationRoot)
                ? BackupSet.CreateNewFilename()
                : BackupSet.CreateNewFilenameInFolder(_chosenDestinationRoot);
    }

    private List<SelectTargetFileControl.DestinationOption> _destinationOptions = new();

    // Probing drives and shares can take seconds on an unreachable share, so the list is built off the UI thread.
    private async void UpdateDestinationOptions()
    {
        // Each call takes a new generation, so only the latest build is applied.
        var generation = ++_destinationGeneration;
        var backupSet = BackupSet;
        List<SelectTargetFileControl.DestinationOption> options;
        BackupSourceTopology? topology;
        try
        {
            (options, topology) = await Task.Run(() =>
            {
                var sourceTopology = BuildSourceTopology(backupSet);
                return (BuildDestinationOptions(backupSet, sourceTopology), sourceTopology);
            });
        }
        catch
        {
            // Best effort: a missing destination list is not worth a crash.
            options = new List<SelectTargetFileControl.DestinationOption>();
            topology = null;
        }

        // Dropped if a newer build started or another set is now shown.
        if (generation != _destinationGeneration || !ReferenceEquals(backupSet, BackupSet))
        {
            return;
        }

        // Topology and options are stored before the deviation check, which reads the topology.
        _sourceTopology = topology;
        _destinationOptions = options;
        SelectTargetFileControl.SetDestinations(options);
        UpdatePrimaryDeviationOnSourceDisk(backupSet);

        // A computer backup's required space is refreshed once the source topology is known.
        if (backupSet?.IsBackupScopeComputer ?? false)
        {
            SelectTargetFileControl.UpdateStatus(RequiredSpaceAtTarget);
            UpdateMinimumSizeRequired();
        }

        // The when summary and sentence name the destination, which the new list can resolve.
        UpdateWhenUI();
        UpdatePlanSentence();
    }

    // Topology of what would be backed up: partitions for drive and computer backups, volumes for file backups.
    private static BackupSourceTopology? BuildSourceTopology(BackupSet? backupSet)
    {
        if (backupSet is null)
        {
            return null;
        }

        try
        {
            IEnumerable<DiskImagePartition>? sourcePartitions = null;
            IEnumerable<string>? touchedVolumes = null;
            // For a computer backup, partitions on disks that could hold the destination are left
            // out of the source.
            if (backupSet.IsBackupScopeComputer)
            {
                var computerSource = backupSet.GetSourcePartitions(null);
                sourcePartitions = computerSource is null
                    ? null
                    : ComputerBackupSourcePolicy.WithoutPossibleDestinationDisks(
                        computerSource, BackupOnlyVolumeProbe.Probe);
            }
            else if (backupSet.IsBackupScopeDrives)
            {
                sourcePartitions = SharedGlobals.DiskImageControl.DiskImagePartitionList
                    .GetSelectedPartitions(backupSet.SelectedDrivesAndPartitions);
            }
            else
            {
                // File backups contribute only the volumes that hold selected files and folders.
                touchedVolumes = SharedGlobals.DiskImageControl.DiskImageFileObjectList
                    .GetSelectedFileObjects(backupSet.SelectedFoldersAndFiles)?.VolumesWithSelectedFileObjects;
            }

            // The system directory and the disk-number probe are passed to the builder.
            return BackupSourceTopologyBuilder.Build(sourcePartitions, touchedVolumes,
                Environment.SystemDirectory, DiskExtentsProbe.GetPhysicalDiskNumbers);
        }
        catch
        {
            return null;
        }
    }

    // Saved destinations first, then ready fixed and removable drives they do not cover, external ones first.
    private static List<SelectTargetFileControl.DestinationOption> BuildDestinationOptions(
        BackupSet? backupSet, BackupSourceTopology? topology)
    {
        // Saved destinations come first, flagged as saved. Their roots are collected so the drive
        // scan below skips them.
        var options = new List<SelectTargetFileControl.DestinationOption>();
        var coveredRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var destination in new BackupDestinationService().GetAll())
            {
                if (string.IsNullOrEmpty(destination.PathOrUri))
                {
                    continue;
                }

                options.Add(new SelectTargetFileControl.DestinationOption(destination.Name, destination.PathOrUri,
                    destination.TotalSpace, destination.FreeSpace, destination.IsAvailable, true,
                    EvaluateSuitability(destination.PathOrUri, destination.FreeSpace, backupSet?.GetMinimumSpaceRequired(
                        destination.PathOrUri), topology)));
                var root = SafePathRoot(destination.PathOrUri);
                if (!string.IsNullOrEmpty(root))
                {
                    coveredRoots.Add(root!);
                }
            }
        }
        catch
        {
            // Destination list is a suggestion
        }

        try
        {
            // Drives must be ready, fixed or removable, and not covered by a saved destination; in
            // fortress mode X: is excluded. For example, external E: with 10 GB free sorts before
            // internal D: with 500 GB free.
            foreach (var (drive, _) in DriveInfo.GetDrives()
                .Where(d => d.IsReady
                            && d.DriveType is DriveType.Fixed or DriveType.Removable
                            && (!SharedConfig.IsFortressMode
                                || !d.Name.StartsWith("X:", StringComparison.OrdinalIgnoreCase))
                            && !coveredRoots.Contains(d.Name))
                     .Select(d => (Drive: d, IsExternal: IsExternalDrive(d.RootDirectory.FullName)))
                     .OrderByDescending(c => c.IsExternal).ThenByDescending(c => c.Drive.AvailableFreeSpace))
            {
                var path = drive.Name;
                // The label is used, or "D:" when there is none; the shown name reads like "Data
                // (D:)".
                var name = string.IsNullOrEmpty(drive.VolumeLabel) ? path.TrimEnd('\\') : drive.VolumeLabel;
                // Scanned drives count as available and not saved.
                options.Add(new SelectTargetFileControl.DestinationOption(
                    name + " (" + path.TrimEnd('\\') + ")", path,
                    drive.TotalSize, drive.AvailableFreeSpace, true, false,
                    EvaluateSuitability(path, drive.AvailableFreeSpace, backupSet?.GetMinimumSpaceRequired(path),
                        topology)));
            }
        }
        catch
        {
            // The dialog then names only the saved destinations.
        }

        return options;
    }

    private static BackupDestinationSuitability EvaluateSuitability(string path, long freeBytes,
                                                                    ulong? requiredSpace,
                                                                    BackupSourceTopology? topology)
    {
        var suitability = DestinationSuitabilityEvaluator.Evaluate(path, IsExternalDrive(path), freeBytes,
            requiredSpace, topology, DiskExtentsProbe.GetPhysicalDiskNumbers);
        // Any value not listed maps to Unknown.
        return suitability switch
        {
            DestinationSuitability.Suitable => BackupDestinationSuitability.Suitable,
            DestinationSuitability.NotEnoughSpace => BackupDestinationSuitability.NotEnoughSpace,
            DestinationSuitability.Tight => BackupDestinationSuitability.Tight,
            DestinationSuitability.SameDiskAsSource => BackupDestinationSuitability.SameDiskAsSource,
            _ => BackupDestinationSuitability.Unknown
        };
    }

    private static bool IsExternalDrive(string folder)
    {
        try
        {
            // Any failure counts as not disconnectable.
            return BackupSet.IsFolderOnDisconnectableDrive(folder);
        }
        catch
        {
            return false;
        }
    }

    private static string? SafePathRoot(string path)
    {
        try
        {
            return Path.GetPathRoot(path);
        }
        catch
        {
            return null;
        }
    }

    // Longest matching destination wins; a path under no known one names its drive.
    private string? DestinationDisplayName
    {
        get
        {
            var path = CurrentTargetPath;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // The longest matching destination path wins. For example, a target under "D:\Backups"
            // shows that destination rather than "D:\"; a target under none shows its drive root,
            // such as "D:".
            return _destinationOptions.Where(o => TargetPath.IsUnder(path, o.Path)).OrderByDescending(o => o.Path.Length)
                       .FirstOrDefault()?.Display
                   ?? SafePathRoot(path)?.TrimEnd('\\');
        }
    }

    private void SelectTargetFileControl_AddDestinationRequested(object sender, EventArgs e)
    {
        // Only network shares, cloud sync folders and local paths can be added here.
        var options = new BackupDestinationDialogOptions
        {
            AllowedTypes = new List<BackupDestinationType>
            {
                BackupDestinationType.NetworkShare,
                BackupDestinationType.CloudSyncFolder,
                BackupDestinationType.LocalPath
            }
        };

        var dest = BackupDestinationDialogs.ShowAddFlow(
            new BackupDestinationEnvironment(), options, Window.GetWindow(this));
        // Cancelling the add flow changes nothing.
        if (dest is null)
        {
            return;
        }

        var service = new BackupDestinationService();
        service.GetAll();
        service.Add(dest);
        service.SaveChanges();

        // Only a new network share becomes the target at once; other types are only listed.
        if (dest.Type == BackupDestinationType.NetworkShare && !string.IsNullOrEmpty(dest.PathOrUri))
        {
            SelectTargetFileControl_DestinationChosen(this, dest.PathOrUri);
        }

        // Rebuilt so the new destination appears in the list.
        UpdateDestinationOptions();
    }

    private void SelectTargetFileControl_DestinationChosen(object sender, string folder)
    {
        if (BackupSet is null || NewBackupFile is null)
        {
            return;
        }

        // An empty result leaves the target as it was.
        var newFilename = BackupSet.CreateNewFilenameInFolder(folder);
        if (string.IsNullOrEmpty(newFilename))
        {
            return;
        }

        NewBackupFile.Filename = newFilename;
        SelectTargetFileControl.Path = newFilename;
        // Recorded as the page's own fill, so UpdateTargetPath may later refill it.
        _lastFilename = SelectTargetFileControl.Path;
        // Remembered for template changes and PersistTargetDestination.
        _chosenDestinationRoot = folder;
        SelectTargetFileControl.UpdateStatus(BackupSet.GetMinimumSpaceRequired(newFilename));
        UpdateMinimumSizeRequired();
        SecondCopyControl.Refresh();
        UpdateButtons();
    }

    // What a cancelled path dialog restores.
    private (string? LastFilename, string? ChosenDestinationRoot, string? FileObjectFilename)?
        _beforePathDialog;

    private void SelectTargetFileControl_PathDialogOpening(object sender, EventArgs e)
    {
        // Snapshot taken when the dialog opens, so cancelling can restore it.
        _beforePathDialog = (_lastFilename, _chosenDestinationRoot, NewBackupFile?.Filename);
    }

    private void SelectTargetFileControl_PathDialogClosed(object sender, bool accepted)
    {
        // Cancel restores the snapshot; accepting makes the new file follow the control's path.
        if (!accepted && _beforePathDialog is { } before)
        {
            (_lastFilename, _chosenDestinationRoot, var filename) = before;
            if (NewBackupFile is not null)
            {
                NewBackupFile.Filename = filename;
            }
        }
        else if (NewBackupFile is not null)
        {
            NewBackupFile.Filename = SelectTargetFileControl.Path;
        }

        // Cleared so a later close without an opening does not reuse an old snapshot.
        _beforePathDialog = null;
        SelectTargetFileControl.UpdateStatus(RequiredSpaceAtTarget);
        UpdateMinimumSizeRequired();
        SecondCopyControl.Refresh();
        UpdateButtons();
    }

    // Records the destination that the plan's target lies in.
    public void PersistTargetDestination()
    {
        // Nothing is recorded when running in the background.
        if (App.RunInBackground)
        {
            return;
        }

        // Resolved from the control path, the picked root and the configured destination paths.
        var folder = TargetPath.ResolveDestinationRoot(SelectTargetFileControl.Path,
            _chosenDestinationRoot, BackupDestinationService.GetConfiguredPaths());
        // The second argument is true when multiple destinations are off. A true result makes the
        // main window refresh its backups.
        if (BackupDestinationService.RecordTargetDestination(folder,
                !BackupDestinationFeatures.MultipleDestinations))
        {
            MainWindow.Instance?.BackupsChanged();
        }
    }

    public string? TargetPathForDisplay => SelectTargetFileControl.Path;

    private void UpdateDestinationCredentialNotice()
    {
        var targetPath = SelectTargetFileControl.Path;
        // A UNC target without a share root, or without stored credentials, shows the credentials
        // notice and nothing else.
        if (NetworkCredentialManager.IsUncPath(targetPath))
        {
            var shareRoot = NetworkCredentialManager.GetUncShareRoot(targetPath);
            if (shareRoot is null || !NetworkCredentialManager.HasCredential(shareRoot))
            {
                SelectTargetFileControl.SetDestinationNotice(
                    DiskImageResources.Resources.SummaryBackupControl_NetworkCredentials_Notice,
                    DiskImageResources.Resources.SummaryBackupControl_NetworkCredentials_EnterLink);
                return;
            }
        }

        // The missing-credentials notice comes first; the deviation notice is advice only.
        if (_primaryDeviationNoticeForPath is not null
            && string.Equals(targetPath, _primaryDeviationNoticeForPath, StringComparison.OrdinalIgnoreCase))
        {
            // Wording precedence is Windows disk, then source disk, then generic.
            var format = _primaryDeviationIsWindowsDisk
                             ? DiskImageResources.Resources.SummaryBackupControl_PrimaryDeviation_WindowsDisk_Notice
                             : _primaryDeviationIsSourceDisk
                                 ? DiskImageResources.Resources.SummaryBackupControl_PrimaryDeviation_SourceDisk_Notice
                                 : DiskImageResources.Resources.SummaryBackupControl_PrimaryDeviation_Notice;
            SelectTargetFileControl.SetDestinationNotice(
                string.Format(format, _primaryDeviationPrimaryPath), null);
        }
        else
        {
            SelectTargetFileControl.SetDestinationNotice(null, null);
        }
    }

    // A plan that has not run yet and whose target lies outside the first configured target folder gets a notice.
    private string? _primaryDeviationNoticeForPath;
    /// <summary>
    /// The first configured target folder, as named in the notice.
    /// </summary>
    private string? _primaryDeviationPrimaryPath;
    /// <summary>
    /// Set only for computer backups whose first folder lies on the Windows disk.
    /// </summary>
    private bool _primaryDeviationIsWindowsDisk;
    /// <summary>
    /// Known only once the source topology has arrived.
    /// </summary>
    private bool _primaryDeviationIsSourceDisk;

    private void EvaluatePrimaryDeviation()
    {
        // Reset first, so a plan that does not qualify shows no stale notice.
        _primaryDeviationNoticeForPath = null;
        _primaryDeviationPrimaryPath = null;
        _primaryDeviationIsWindowsDisk = false;
        _primaryDeviationIsSourceDisk = false;
        // Only plans that have not run are evaluated.
        if (BackupSet is null || NewBackupFile is null || HasBackupAlreadyRun)
        {
            return;
        }

        // The first configured target folder with a non-empty path.
        var primary = SharedConfig.UserSettings.BackupSettings.GetTargetFoldersSave
            .FirstOrDefault(f => !string.IsNullOrEmpty(f.Path))?.Path;
        var filename = NewBackupFile.Filename ?? string.Empty;
        // For example, first folder "E:\Backups" and filename "D:\Images\pc" give a notice; any
        // file under "E:\Backups" gives none.
        if (!string.IsNullOrEmpty(primary) && !string.IsNullOrEmpty(filename)
                                           && !TargetPath.IsUnder(filename, primary))
        {
            _primaryDeviationNoticeForPath = filename;
            _primaryDeviationPrimaryPath = primary;
            _primaryDeviationIsWindowsDisk = BackupSet.IsBackupScopeComputer
                                             && TargetPath.IsOnWindowsDisk(primary);
        }
    }

    // The source topology arrives with the destination list, after the deviation was evaluated.
    private void UpdatePrimaryDeviationOnSourceDisk(BackupSet? backupSet)
    {
        // Only drive and computer backups are checked against the source disks.
        var isSourceDisk = _primaryDeviationPrimaryPath is not null
                           && (backupSet?.IsBackupScopeDrivesOrComputer ?? false)
                           && DestinationSuitabilityEvaluator.IsSameDiskAsSource(_primaryDeviationPrimaryPath,
                               _sourceTopology, DiskExtentsProbe.GetPhysicalDiskNumbers);
        // The notice is redrawn only when the result changed.
        if (isSourceDisk != _primaryDeviationIsSourceDisk)
        {
            _primaryDeviationIsSourceDisk = isSourceDisk;
            UpdateDestinationCredentialNotice();
        }
    }

    public bool EnsureNetworkCredentials()
    {
        var targetPath = SelectTargetFileControl.Path;
        if (!NetworkCredentialManager.IsUncPath(targetPath))
        {
            return true;
        }

        var shareRoot = NetworkCredentialManager.GetUncShareRoot(targetPath);
        // A non-UNC target, a missing share root, an accessible share or a connection with stored
        // credentials all pass without a dialog.
        if (shareRoot is null || NetworkShareConnector.IsShareAccessible(shareRoot)
                              || NetworkShareConnector.ConnectWithStoredCredentials(targetPath))
        {
            return true;
        }

        var dialog = new NetworkCredentialsDialog(shareRoot) {Owner = Window.GetWindow(this)};
        // Otherwise the outcome is the credentials dialog's result, with null counting as false.
        var result = dialog.ShowDialog() ?? false;
        UpdateDestinationCredentialNotice();
        return result;
    }

    private void SelectTargetFileControl_DestinationNoticeLinkClicked(object sender, EventArgs e)
    {
        var targetPath = SelectTargetFileControl.Path;
        if (!NetworkCredentialManager.IsUncPath(targetPath))
        {
            return;
        }

        var dialogOwner = Window.GetWindow(this);
        var service = new BackupDestinationService();
        // A saved share covering the target is edited in its own dialog; otherwise credentials are
        // asked for its share root.
        var match = service.GetAll().FirstOrDefault(d =>
            d.Type == BackupDestinationType.NetworkShare && TargetPath.IsUnder(targetPath, d.PathOrUri));
        if (match is not null)
        {
            var dialog = new AddNetworkShareDialog(new BackupDestinationEnvironment(), match)
                {Owner = dialogOwner};
            if (dialog.ShowDialog() == true && dialog.Result is not null)
            {
                service.Update(dialog.Result);
                service.SaveChanges();
            }
        }
        else
        {
            var shareRoot = NetworkCredentialManager.GetUncShareRoot(targetPath);
            if (!string.IsNullOrEmpty(shareRoot))
            {
                new NetworkCredentialsDialog(shareRoot) {Owner = dialogOwner}.ShowDialog();
            }
        }

        // Afterwards the notice and buttons reflect any newly stored credentials.
        UpdateDestinationCredentialNotice();
        UpdateButtons();
    }
}
