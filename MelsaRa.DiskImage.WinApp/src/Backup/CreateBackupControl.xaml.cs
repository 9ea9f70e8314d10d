using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using System.Windows;
using System.Windows.Controls;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.WinApp.UI.Backup;

public partial class CreateBackupControl: BaseControl
{
    private BackupFile? _NewBackupFile;
    private BackupSet? _freshBackupSet;
    private bool _keepSeparateTask;

    private BackupPlanSnapshot? _planAsSaved;

    private Guid? _editedPlanId;

    private bool _runHeldBack;

    private SourceSnapshot? _originalSource;

    private bool _filePickerInitialized;

    private CreateBackupStage? CurrentStage;

    public Action<BackupSet, BackupFile?>? StartBackupCallback { get; set; }
    public Action<bool>? FinishedCallback { get; set; }

    /// <summary>
    /// The backup set being created or edited. Careful: when the sources match another task,
    /// creating the plan adopts <b>that</b> task instead (adoption re-points this property),
    /// and the fresh set is held aside.
    /// </summary>
    public BackupSet BackupSet { get; private set; }

    public BackupFile NewBackupFile => _NewBackupFile ??= BackupSet.CreateNewBackupFile();
    public RunTypeEnum RunType { get; private set; }

    /// <summary>
    /// The wizard was opened automatically rather than by the user; the plan page is then
    /// not interactive.
    /// </summary>
    public bool StartsUnattended { get; set; }

    /// <summary>
    /// The existing task the plan was adopted into, or <c>null</c> while the plan has not
    /// been adopted into one.
    /// </summary>
    public BackupSet? AdoptedTask => _freshBackupSet == null ? null : BackupSet;

    /// <summary>
    /// Whether an opened task starts at the selection of its drives or files instead of
    /// its plan page.
    /// </summary>
    public bool StartAtSourceSelection { get; set; }

    private bool HasSourceSelection => BackupSet.BackupScope is BackupScope.Drives or BackupScope.Files;

    /// <summary>
    /// Whether a new plan started directly on its plan page with its source already chosen.
    ///
    /// Together with <see cref="RunType"/> this decides where the back button leads.
    /// </summary>
    public bool StartedOnPlan { get; private set; }


    private bool IsNewPlan => RunType == RunTypeEnum.CreateBackup && AdoptedTask == null;

    internal CreateBackupStage? CurrentStageValue => CurrentStage;


    public CreateBackupControl(BackupSet backupSet, RunTypeEnum runType)
    {
        InitializeComponent();

        BackupSet = backupSet;
        RunType = runType;
    }

    public void Init()
    {
        Logging.Internals.Log?.Info("Init CreateBackupControl");
        InitCallbacks();

        if (RunType == RunTypeEnum.CreateBackup)
        {
            switch (BackupSet.BackupScope)
            {
                default:
                    return;
                case BackupScope.Computer:
                    // The scope is written back unchanged in each case, keeping the assignment
                    // next to the source it goes with.
                    BackupSet.BackupScope = BackupScope.Computer;
                    BackupSet.SelectedDrivesAndPartitions = SharedGlobals.DiskImageControl.DiskImagePartitionList.AllInternalDrives;
                    // Adoption is checked before the stage is set so the plan page opens on the
                    // task actually used.
                    AdoptExistingTaskIfSameSource();
                    StartedOnPlan = true;
                    SetStage(CreateBackupStage.Plan);
                    break;

                case BackupScope.Drives:
                    SetStage(CreateBackupStage.SelectDrives);
                    BackupSet.BackupScope = BackupScope.Drives;
                    SelectDrivesForImagingControl.Init();
                    break;

                case BackupScope.Files:
                    BackupSet.BackupScope = BackupScope.Files;
                    if (BackupSet.BackupSettings.UserDefinedFoldersToBackup.Count == 0)
                    {
                        // The last file selection is preferred, then the user's configured
                        // folders, then the default library folders when both are empty.
                        FileFolderObjectCollection getFromList = SharedConfig.UserSettings.LastFileBackupSelection.Count > 0
                            ? SharedConfig.UserSettings.LastFileBackupSelection
                            : SharedConfig.UserSettings.BackupSettings.UserDefinedFoldersToBackup;
                        BackupSet.BackupSettings.UserDefinedFoldersToBackup = getFromList.Clone();
                    }
                    if(BackupSet.BackupSettings.UserDefinedFoldersToBackup.Count == 0)
                        BackupSet.BackupSettings.UserDefinedFoldersToBackup = BackupSettings.DefaultLibraryFolders;

                    SelectFilesForBackupControl.Init(BackupSet);
                    _filePickerInitialized = true;
                    // Every enabled entry is preselected; if any ends up selected the wizard skips
                    // the picker and opens on the plan.
                    foreach (var fileObject in SharedGlobals.DiskImageControl.DiskImageFileObjectList.Where(p => p.IsEnabled))
                    {
                        fileObject.Selected = true;
                    }

                    if (SharedGlobals.DiskImageControl.DiskImageFileObjectList.Any(p => p.Selected == true))
                    {
                        BackupSet.SelectedFoldersAndFiles = SharedGlobals.DiskImageControl.DiskImageFileObjectList.SelectedFileObjects;
                        AdoptExistingTaskIfSameSource();
                        StartedOnPlan = true;
                        // The picker then returns to the plan instead of leaving, matching the
                        // back-button rule for StartedOnPlan.
                        SelectFilesForBackupControl.ReturnsToPlan = true;
                        SetStage(CreateBackupStage.Plan);
                    }
                    else
                    {
                        SetStage(CreateBackupStage.SelectFiles);
                    }
                    break;
            }
        }
        else
        {
            // The partition list is loaded with the task's saved drives so the drive picker shows
            // them when reached.
            if (BackupSet.SelectedDrivesAndPartitions != null)
                SharedGlobals.DiskImageControl.DiskImagePartitionList.LoadSelectedPartitions(BackupSet.SelectedDrivesAndPartitions);

            _originalSource = new SourceSnapshot(
                BackupSet.SelectedDrivesAndPartitions,
                BackupSet.SelectedFoldersAndFiles,
                BackupSet.BackupSettings.UserDefinedFoldersToBackup.Clone(),
                BackupSet.SourcesChangedUtc);
            // The saved plan is captured before any page can change the task, so a discard has a
            // state to return to.
            TakeUpPlan(BackupSet);

            if (StartAtSourceSelection && HasSourceSelection)
                ShowSourceSelection();
            else
                SetStage(CreateBackupStage.Plan);
        }
    }

    /// <summary>
    /// Shows the screen where the backup source is chosen, over whatever is selected now:
    /// the drives of a drive backup, the files and folders of a file backup.
    /// </summary>
    private void ShowSourceSelection()
    {
        if (BackupSet.BackupScope == BackupScope.Drives)
        {
            SelectDrivesForImagingControl.Init(BackupSet.SelectedDrivesAndPartitions);
            SetStage(CreateBackupStage.SelectDrives);
        }
        else
        {
            SelectFilesForBackupControl.Init(BackupSet);
            _filePickerInitialized = true;
            SetStage(CreateBackupStage.SelectFiles);
        }
    }

    /// <summary>
    /// Goes from the plan page to the selection of the drives or files the plan works on.
    /// </summary>
    private void ChangeSource()
    {
        if (!HasSourceSelection)
            return;

        // An opened task rebuilds its picker from its current selection; a new plan keeps the
        // picker as the user left it.
        if (RunType == RunTypeEnum.RunBackup)
        {
            ShowSourceSelection();
            return;
        }

        SetStage(BackupSet.BackupScope == BackupScope.Drives ? CreateBackupStage.SelectDrives : CreateBackupStage.SelectFiles);
    }

    /// <summary>
    /// The source of an opened task has been chosen: when it matches the source the task
    /// started with, its change time is kept; otherwise the sources are marked changed,
    /// so the next run is a full backup.
    /// </summary>
    private void OnExistingTaskSourceSelected()
    {
        // Only an opened task has an original source; a new plan has no change time to keep.
        if (_originalSource == null)
            return;

        // A missing original or current selection counts as changed, so the next run is a full
        // backup rather than an incremental one on a different source.
        var unchanged = BackupSet.BackupScope == BackupScope.Drives
            ? _originalSource.Drives != null && BackupSet.SelectedDrivesAndPartitions?.IsMatch(_originalSource.Drives) == true
            : _originalSource.FileObjects != null && BackupSet.SelectedFoldersAndFiles?.IsMatch(_originalSource.FileObjects) == true;

        if (unchanged)
        {
            BackupSet.SourcesChangedUtc = _originalSource.SourcesChangedUtc;
        }
        else
        {
            Logging.Internals.Log?.Info($"CreateBackupControl: the sources of task '{BackupSet.Description}' changed; its next run is a full backup.");
            BackupSet.MarkSourcesChanged();
        }

        // The backup file was made for the old source state and is rebuilt on next use.
        _NewBackupFile = null;
    }

    /// <summary>
    /// Puts back the source an opened task had when the wizard started.
    /// </summary>
    private void RestoreExistingTaskSource()
    {
        if (_originalSource == null) 
            return;

        BackupSet.SelectedDrivesAndPartitions = _originalSource.Drives;
        BackupSet.SelectedFoldersAndFiles = _originalSource.FileObjects;
        BackupSet.BackupSettings.UserDefinedFoldersToBackup = _originalSource.Folders;
        BackupSet.SourcesChangedUtc = _originalSource.SourcesChangedUtc;
        // Cleared so a second discard cannot put back the source again over later changes.
        _originalSource = null;
    }

    public void ApplyServiceProgress(OperationStatus status)
    {
        BackupProgressControl.ApplyServiceProgress(status);
    }

    public bool FinishRun(TaskResult taskResult)
    {
        return BackupProgressControl.FinishRun(taskResult);
    }

    public void ReportDeletionOfBackupFile(string? backupFileName)
    {
        BackupProgressControl.ReportDeletionOfBackupFile(backupFileName);
    }

    public void StartOperation(Operation operation)
    {
        BackupProgressControl.StartOperation(operation);
    }

    public void FinishOperation(OperationTaskResult operationTaskResult)
    {
        BackupProgressControl.FinishOperation(operationTaskResult);
    }

    private void InitCallbacks()
    {
        InitControl(SelectDrivesForImagingControl);
        InitControl(SelectFilesForBackupControl);
        InitControl(BackupPlanControl);
        InitControl(BackupProgressControl);

        BackupPlanControl.CreateSeparateTaskCallback = CreateSeparateTaskInstead;
        BackupPlanControl.ChangeSourceCallback = ChangeSource;

        // A file source is ready once the picker has finished scanning with something
        // selected; any other source is always ready.
        BackupPlanControl.IsSourceReady = () => !_filePickerInitialized
                                                || BackupSet.BackupScope != BackupScope.Files
                                                || (!SharedGlobals.DiskImageControl.DiskImageFileObjectList.IsScanning
                                                    && SharedGlobals.DiskImageControl.DiskImageFileObjectList.AnySelectedAndAnalysisCompleted);

        // Read when callbacks are set up, so StartsUnattended must be set before Init.
        BackupPlanControl.IsInteractive = !StartsUnattended && !App.RunInBackground;
        InitWizardCallbacks();
    }

    private void InitWizardCallbacks()
    {
        WizardNavigation.MoveNextCallback = MoveNext;
        WizardNavigation.MovePreviousCallback = MovePrevious;
        WizardNavigation.CancelCallback = CancelCallback;
        WizardNavigation.CloseCallback = CloseCallback;
    }

    private void InitControl(BaseControl baseControl)
    {
        baseControl.SetTitleCallback = SetTitleCallback;
        baseControl.UpdateButtonsCallback = () =>
        {
            UpdateFinishButton();
            // Buttons follow the page on screen, not necessarily the page that reported; before
            // any stage is set, the reporting page is used.
            WizardNavigation.UpdateWizardButtons(CurrentStageControl ?? baseControl);

            // While the plan page is shown, a change reported by another page refreshes
            // the plan's source.
            if (CurrentStage == CreateBackupStage.Plan && baseControl != BackupPlanControl)
                BackupPlanControl.RefreshSource();
        };
        baseControl.MoveNextCallback = MoveNext;
        baseControl.MovePreviousCallback = MovePrevious;
    }

    private BaseControl? CurrentStageControl
    {
        get
        {
            return CurrentStage switch
            {
                CreateBackupStage.SelectDrives => SelectDrivesForImagingControl,
                CreateBackupStage.SelectFiles => SelectFilesForBackupControl,
                CreateBackupStage.Plan => BackupPlanControl,
                CreateBackupStage.Backup => BackupProgressControl,
                _ => null
            };
        }
    }

    private void UpdateFinishButton()
    {
        WizardNavigation.SetFinishText(BackupSet?.RunImmediately == true ? MelsaRa.DiskImage.Resources.Properties.Resources.PlanPage_Finish_Start : MelsaRa.DiskImage.Resources.Properties.Resources.PlanPage_Finish_Save);
    }

    public void PrepareBackup(BackupSet backupSet, BackupFile? newBackupFile)
    {
        BackupProgressControl.InitBackup(backupSet, newBackupFile);
    }

    /// <summary>
    /// The source chosen in the wizard matches an existing task: that task is adopted
    /// instead of creating a duplicate.
    /// </summary>
    private void AdoptExistingTaskIfSameSource()
    {
        // Only new plans are merged, and never after the user asked for a separate task, or the
        // choice would be undone on the next source change.
        if (RunType != RunTypeEnum.CreateBackup || _keepSeparateTask)
            return;

        var existing = BackupTaskMatcher.FindTaskWithSameSource(SharedConfig.GlobalSettings?.BackupSets, BackupSet);

        // A match that is the set itself is no duplicate; adopting it would hold it aside and swap
        // it for itself.
        if (existing == null || ReferenceEquals(existing, BackupSet))
            return;

        Logging.Internals.Log?.Info($"CreateBackupControl: source already covered by task '{existing.Description}' " +
                                    $"({existing.ID}) - adding a version to it instead of creating a duplicate.");

        // The fresh set is held aside so that reselecting a source or choosing a separate task can
        // go back to it; while it is set, AdoptedTask reports the existing task and IsNewPlan is
        // false.
        _freshBackupSet = BackupSet;
        BackupSet = existing;
        // Taking up the existing task captures its plan as saved, so leaving without saving
        // restores it rather than keeping the wizard's edits on a stored task.
        TakeUpPlan(existing);
        // Only the run-now choice carries over from the fresh set; every other setting comes from
        // the adopted task.
        BackupSet.RunImmediately = _freshBackupSet.RunImmediately;
        // The cached backup file belonged to the fresh set; clearing it makes NewBackupFile create
        // one from the adopted task on next use.
        _NewBackupFile = null;
    }

    private void DetachAdoptedTaskForReselection()
    {
        if (_freshBackupSet == null)
            return;

        // The adopted task may have been changed on the plan page; its saved plan is put back and
        // stored before it is let go, so the existing task keeps no edits from this wizard.
        RestorePlanAsSaved();

        BackupSet = _freshBackupSet;
        _freshBackupSet = null;
        _NewBackupFile = null;
    }

    /// <summary>
    /// Puts the plan as saved back onto the task the wizard changed in place and saves
    /// the settings.
    /// </summary>
    private void RestorePlanAsSaved()
    {
        if (_planAsSaved == null)
            return;

        _planAsSaved.RestoreTo(BackupSet);
        SharedConfig.GlobalSettings.Save(false);
        ReleasePlan();
    }

    /// <summary>
    /// Starts editing a task in place: its plan as saved is kept in <see cref="_planAsSaved"/>
    /// and an edit session is opened for it.
    /// </summary>
    private void TakeUpPlan(BackupSet plan)
    {
        ReleasePlan();
        _planAsSaved = BackupPlanSnapshot.Capture(plan);
        _editedPlanId = plan.ID;
        PlanEditSessions.Begin(plan.ID);
    }

    /// <summary>
    /// The wizard is done with its plan: the edit session ends and the work that waited
    /// for it runs.
    /// </summary>
    private void ReleasePlan()
    {
        _planAsSaved = null;

        if (_editedPlanId is not { } planId)
            return;

        _editedPlanId = null;

        // Ending the session hands back the work that waited while the plan was open here; it runs
        // off the UI thread, one item after another, and a failing item is logged without stopping
        // the rest.
        var waiting = PlanEditSessions.End(planId);

        if (waiting.Count == 0)
            return;

        Logging.Internals.Log?.Info($"CreateBackupControl: plan {planId} is no longer open in the wizard; running the {waiting.Count} task(s) that waited for it");

        Task.Run(() =>
        {
            foreach (var work in waiting)
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Error($"CreateBackupControl: work deferred for plan {planId} failed", ex);
                }
            }
        });
    }

    /// <summary>
    /// The wizard is being left without saving: the changes the plan made to its task are
    /// taken back to the task as saved - both a task edited in place and one replaced by an
    /// adopted existing task.
    /// </summary>
    public void DiscardUnsavedChanges()
    {
        // History is settled first so that pending plan-page edits are on the task before its
        // saved plan and source are put back over them.
        BackupPlanControl.SettleHistory();

        // The source is put back before the plan, and independent of it, since _originalSource is
        // only set for an opened task.
        RestoreExistingTaskSource();

        WithdrawHeldBackPlan();
    
        if (_planAsSaved == null)
            return;

        // An adopted task is restored and dropped for the fresh set; a task edited in place is
        // only restored.
        if (_freshBackupSet != null)
            DetachAdoptedTaskForReselection();
        else
            RestorePlanAsSaved();

        Logging.Internals.Log?.Info("CreateBackupControl: wizard left without saving; the plan's changes were discarded.");

        MainWindow.Instance?.BackupsChanged();        
    }

    public void RunHeldBack()
    {
        _runHeldBack = true;
    }

    public void WithdrawHeldBackPlan()
    {
        // Only a run marked by RunHeldBack is withdrawn, and only once.
        if (!_runHeldBack || BackupSet == null)
            return;

        _runHeldBack = false;
        HeldBackPlanSchedule.Withdraw(BackupSet, SharedConfig.GlobalSettings.BackupSets);
    }

    /// <summary>
    /// Runs <paramref name="save"/> with the plan as saved on the task, and puts the
    /// edited plan back afterwards.
    /// </summary>
    public void SaveWithPlanAsSaved(Action save)
    {
        // With no plan taken up there is nothing to swap, and save runs on the task as it is.
        if (_planAsSaved == null)
        {
            save();
            return;
        }

        // The edited plan is captured before the saved one overwrites it; the finally puts it back
        // even when save throws, so the wizard's edits are never lost to a failed save.
        var plan = BackupPlanSnapshot.Capture(BackupSet);
        _planAsSaved.RestoreTo(BackupSet);

        try
        {
            save();
        }
        finally
        {
            plan.RestoreTo(BackupSet);
        }
    }

    /// <summary>
    /// "Create separate task instead": the adopted existing task is dropped and the plan
    /// goes on as the new task it would be if nothing like it existed.
    /// </summary>
    public void CreateSeparateTaskInstead()
    {
        if (_freshBackupSet == null)
            return;

        Logging.Internals.Log?.Info("CreateBackupControl: user chose to create a separate task.");

        DetachAdoptedTaskForReselection();
        _keepSeparateTask = true;
        SetStage(CreateBackupStage.Plan);
    }

    private void MoveNext()
    {
        switch (CurrentStage)
        {
            case CreateBackupStage.SelectDrives:
                // A reselection first drops any task adopted for the previous choice, so the new
                // choice is compared from the fresh set and may adopt a different task or none.
                DetachAdoptedTaskForReselection();
                BackupSet.SelectedDrivesAndPartitions = SharedGlobals.DiskImageControl.DiskImagePartitionList.SelectedPartitions;
                AdoptExistingTaskIfSameSource();
                // Source checks run after adoption so they judge whichever task the plan now works
                // on.
                OnExistingTaskSourceSelected();
                SetStage(CreateBackupStage.Plan);
                break;
            
            case CreateBackupStage.SelectFiles:
                ApplyFileSelectionAndShowPlan();
                break;

            case CreateBackupStage.Plan:
                // Credentials are checked only after the user confirms the second copy; refusing
                // at that point saves nothing.
                if (BackupPlanControl.ConfirmSecondCopyElsewhere())
                {
                    // Without credentials the plan is still saved; only running it right away
                    // is refused.
                    if (!BackupPlanControl.EnsureNetworkCredentials())
                    {
                        if (BackupSet?.RunImmediately == true)
                        {
                            MessageBoxEx.Show(
                                string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.CreateBackup_CredentialsRequired_Msg,
                                    BackupPlanControl.TargetPathForDisplay),
                                MelsaRa.DiskImage.Resources.Properties.Resources.CreateBackup_CredentialsRequired_Title,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // A sources selection not fit for the image file it is to become is
                    // refused with its reason instead of a save or run that dies on the way.
                    if (ConfirmVirtualDiskSelection())
                        _RunBackup();
                }
                break;
        }
    }

    /// <summary>
    /// Takes the files chosen in the picker into the plan and shows the plan page.
    /// </summary>
    private void ApplyFileSelectionAndShowPlan()
    {
        DetachAdoptedTaskForReselection();
        BackupSet.SelectedFoldersAndFiles = SharedGlobals.DiskImageControl.DiskImageFileObjectList.SelectedFileObjects;
        AdoptExistingTaskIfSameSource();
        OnExistingTaskSourceSelected();
        SetStage(CreateBackupStage.Plan);
    }

    /// <summary>
    /// Commits the plan and saves it - running it as well when <see cref="BackupSet.RunImmediately"/>
    /// is set.
    /// </summary>
    private void _RunBackup()
    {
        Logging.Internals.Log?.Info("Run backup");

        // Saving or running clears a held-back run, so leaving afterwards does not withdraw it.
        _runHeldBack = false;

        BackupPlanControl.EnsureInitialized(BackupSet, NewBackupFile, IsNewPlan);
        BackupPlanControl.Commit();
        BackupPlanControl.PersistTargetDestination();

        // Once committed, the source and plan are no longer undone by a later discard.
        _originalSource = null;
        ReleasePlan();

        if (BackupSet != null && BackupSet.RunImmediately)
        {
            // For example a plan run with RunImmediately set is stored with it false, so a later
            // plain save stores without running again.
            BackupSet.RunImmediately = false; // Reset flag just to be sure. Otherwise if the user changes something and presses "Save", it will do another run immediately
            Logging.Internals.Log?.Info("Save backup and execute");
            SaveBackupAndRunExecution();
        }
        else
        {
            SaveBackupWithoutExecution();
        }
    }

    /// <summary>
    /// Entry point called from background mode when it is supposed to do a backup.
    /// </summary>
    public void RunBackupImmediately()
    {
        Logging.Internals.Log?.Info("Run backup immediately");

        if (App.RunInBackground)
        {
            Logging.Internals.Log?.Info("=== BACKGROUND MODE: RunBackupImmediately called ===");
            if (BackupSet != null)
            {
                Logging.Internals.Log?.Info($"BackupSet: {BackupSet.Description}");
                Logging.Internals.Log?.Info($"BackupScope: {BackupSet.BackupScope}");
            }
            else
            {
                Logging.Internals.Log?.Error("BackupSet is null - cannot run backup!");
            }
        }

        if (BackupSet != null)
            BackupSet.RunImmediately = true;
        _RunBackup();
    }

    /// <summary>
    /// Runs the configured plan right away after the same checks as the plan page.
    /// Returns false if the run was not allowed to start.
    /// </summary>
    public bool RunConfiguredBackupNow()
    {
        if (!BackupPlanControl.ConfirmSecondCopyElsewhere())
            return false;

        if (!BackupPlanControl.EnsureNetworkCredentials())
        {
            MessageBoxEx.Show(
                string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.CreateBackup_CredentialsRequired_Msg,
                    BackupPlanControl.TargetPathForDisplay),
                MelsaRa.DiskImage.Resources.Properties.Resources.CreateBackup_CredentialsRequired_Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (!ConfirmVirtualDiskSelection())
            return false;

        RunBackupImmediately();
        return true;
    }

    /// <summary>
    /// Only partition, disk and computer backups produce full disk copies
    /// (<c>IsBackupScopeDrivesOrComputer</c>), so file selections skip this check.
    /// </summary>
    private bool ConfirmVirtualDiskSelection()
    {
        // Only drive or computer backups in VHD or VHDX format are evaluated; anything else
        // passes.
        if (BackupSet == null ||
            !BackupSet.IsBackupScopeDrivesOrComputer ||
            BackupSet.BackupSettings.ImageFormat != DiskImageEAL.ImageFormat.VHDImage &&
            BackupSet.BackupSettings.ImageFormat != DiskImageEAL.ImageFormat.VHDXImage)
        {
            return true;
        }

        var verdict = VirtualDiskBackupPolicy.Evaluate(BackupSet.SourcePartitions, out _);
        if (verdict == VirtualDiskBackupVerdict.Allowed)
            return true;

        Logging.Internals.Log?.Warning($"VHD/VHDX plan refused in the wizard ({verdict})");
        MessageBoxEx.Show(
            VirtualDiskBackupPolicy.MessageFor(verdict),
            MelsaRa.DiskImage.Resources.Properties.Resources.CreateBackup_VirtualDiskSelection_Title,
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void SaveBackupAndRunExecution()
    {
        StartBackupCallback?.Invoke(BackupSet, NewBackupFile);
    }

    private void SaveBackupWithoutExecution()
    {
        if (BackupSet != null)
        {
            SharedConfig.GlobalSettings.AddBackupSet(BackupSet);
            MainWindow.Instance?.BackupsChanged();
        }
        MainWindow.Instance?.CreateBackupFinished(false);
    }

    /// <summary>
    /// Leaves the wizard, discarding the changes that were not saved.
    /// </summary>
    private void LeaveWithoutSaving()
    {
        DiscardUnsavedChanges();
        MovePreviousCallback?.Invoke();
    }

    private void MovePrevious()
    {
        switch (CurrentStage)
        {
            default:
                return;
            
            case CreateBackupStage.SelectDrives:
                LeaveWithoutSaving();
                return;

            case CreateBackupStage.SelectFiles:
                // A new plan that started on its plan page goes back there with the files
                // chosen; anything else leaves the wizard.
                if (RunType == RunTypeEnum.CreateBackup && StartedOnPlan)
                    ApplyFileSelectionAndShowPlan();
                else
                    LeaveWithoutSaving();
                return;

            case CreateBackupStage.Plan:
                if (RunType == RunTypeEnum.CreateBackup)
                {
                    if (BackupSet.BackupScope == BackupScope.Drives ||
                        (BackupSet.BackupScope == BackupScope.Files && !StartedOnPlan))
                    {
                        // Back from the plan of a new drive plan, or of a file plan that began in
                        // the picker, returns to the picker; a plan that began on its plan page
                        // has nothing before it and leaves.
                        SetStage(BackupSet.BackupScope == BackupScope.Drives ? CreateBackupStage.SelectDrives : CreateBackupStage.SelectFiles);
                    }
                    else
                    {
                        LeaveWithoutSaving();
                    }
                }
                else if (HasSourceSelection)
                {
                    // A task opened for changes goes back to its source selection.
                    ShowSourceSelection();
                }
                else
                {
                    LeaveWithoutSaving();
                }
                break;
        }
    }

    public override void RefreshToolbar()
    {
        if (CurrentStageControl != null)
            CurrentStageControl.SetSelected(false);
        else
            SetSelected(false);
    }

    internal void ShowAllDrives()
    {
        if (CurrentStage == CreateBackupStage.SelectDrives)
            SelectDrivesForImagingControl.ShowCurrentDrives();
    }

    /// <summary>
    /// Whether the plan page has a source selection to go back to.
    /// </summary>
    private bool PlanHasPreviousPage
    {
        get
        {
            // Must agree with MovePrevious for the Plan stage, or the back button would show a
            // page it cannot reach.
            if (RunType != RunTypeEnum.CreateBackup)
                return HasSourceSelection;

            return BackupSet.BackupScope == BackupScope.Drives
                   || (BackupSet.BackupScope == BackupScope.Files && !StartedOnPlan);
        }
    }

    private void SetStage(CreateBackupStage stage)
    {
        CurrentStage = stage;
        switch (stage)
        {
            default:
                return;

            case CreateBackupStage.SelectDrives:
                SelectDrivesForImagingTab.IsSelected = true;
                SelectDrivesForImagingControl.SetSelected(false);
                break;

            case CreateBackupStage.SelectFiles:
                SelectFilesForBackupTab.IsSelected = true;
                SelectFilesForBackupControl.SetSelected(false);
                break;

            case CreateBackupStage.Plan:
                BackupPlanTab.IsSelected = true;
                // Set before Update so the plan page draws its buttons with the right back state.
                BackupPlanControl.HasPreviousPage = PlanHasPreviousPage;
                BackupPlanControl.Update(BackupSet, NewBackupFile, IsNewPlan);
                BackupPlanControl.SetAdoptedTask(AdoptedTask);
                BackupPlanControl.SetSelected(false);
                break;
            
            case CreateBackupStage.Backup:
                BackupTab.IsSelected = true;
                BackupProgressControl.SetSelected(false);
                break;
        }
    }

    private void CancelCallback()
    {
        //Before the backup stage, cancel just goes to the previous step
        if (CurrentStage == CreateBackupStage.SelectFiles || CurrentStage == CreateBackupStage.SelectDrives || CurrentStage == CreateBackupStage.Plan)
        {
            MovePrevious();
            return;
        }

        // The button stays disabled while the user is asked, so a second click cannot ask twice.
        WizardNavigation.EnableCancelButton(false);
        if (BackupProgressControl.AskUserForCancel())
            FinishedCallback?.Invoke(true);
        else
            WizardNavigation.EnableCancelButton(true);
    }

    private void CloseCallback()
    {
        FinishedCallback?.Invoke(false);
    }

    /// <summary>
    /// The source a task had when the wizard opened it.
    /// </summary>
    private sealed record SourceSnapshot(
        SelectedPartitionCollection? Drives,
        SelectedFileObjectCollection? FileObjects,
        FileFolderObjectCollection Folders,
        DateTime? SourcesChangedUtc);
    
    public enum RunTypeEnum
    {
        CreateBackup,
        RunBackup
    }

    public enum CreateBackupStage
    {
        SelectFiles,
        SelectDrives,
        Plan,
        Backup
    }
}
