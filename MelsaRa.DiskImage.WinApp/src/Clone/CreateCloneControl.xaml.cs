/*
 * Runs a three-stage clone wizard (select drives, summary, progress) laid out as tabs, with one
 * navigation bar and three child controls whose next, previous, title and button callbacks all
 * route back here. Init must run first: before it, CurrentStage is null and navigation does
 * nothing. From the summary, MoveNext checks the source/target assignment, asks for confirmation,
 * checks it again and then passes the result to StartCloneCallback. MoveNext does not switch to
 * the Clone stage itself. Cancel behaves like Back in the first two stages; in the Clone stage it
 * asks the user and reports through FinishedCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Restore.Controls;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskImage.WinApp.UI.Clone;

public partial class CreateCloneControl : BaseControl
{
    public enum CreateCloneStage
    {
        SelectDrives,
        Summary,
        Clone
    }

    /// <summary>
    /// Receives the linkage list, the total source size, the re-verified clone mappings and the
    /// assigned pair count that the list was checked against.
    /// </summary>
    public Action<TargetSourceLinkageList, ulong, List<EngineCloneMapping>, int>? StartCloneCallback { get; set; }
    /// <summary>
    /// Invoked with true once the user confirms cancelling in the Clone stage, and with false from
    /// Close.
    /// </summary>
    public Action<bool>? FinishedCallback { get; set; }
    /// <summary>
    /// A true result stops MoveNext before a clone starts; it is asked before and again after the
    /// confirmation dialog, because an operation may have begun while the dialog was open.
    /// </summary>
    public Func<bool>? BlockIfOperationRunningCallback { get; set; }

    /// <summary>
    /// Null until Init runs; MoveNext and MovePrevious return at once while it is null.
    /// </summary>
    private CreateCloneStage? CurrentStage;

    internal CreateCloneStage? CurrentStageValue => CurrentStage;
    internal bool IsInProgressStage => CurrentStage == CreateCloneStage.Clone;
    /// <summary>
    /// True only in the Clone stage while the progress control has not reported that it finished.
    /// </summary>
    internal bool IsCloneRunning => IsInProgressStage && !CloneProgressControl.IsFinished;

    public CreateCloneControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Callbacks are wired before the drive control's Init, because that Init copies the
    /// UpdateButtonsCallback value set by InitControl; in the reverse order it would copy null.
    /// </summary>
    public void Init()
    {
        InitCallbacks();

        SetStage(CreateCloneStage.SelectDrives);
        SelectDrivesForCloningControl.Init();
    }

    /// <summary>
    /// Passes the engine's result to the progress control and returns whatever that control
    /// reports.
    /// </summary>
    public bool FinishRun(TaskResult taskResult)
    {
        return CloneProgressControl.FinishRun(taskResult);
    }

    #region CommonCallbacks

    private void InitCallbacks()
    {
        InitControl(SelectDrivesForCloningControl);
        InitControl(SummaryCloneControl);
        InitControl(CloneProgressControl);
        InitWizardCallbacks();
    }

    private void InitWizardCallbacks()
    {
        WizardNavigation.MoveNextCallback = MoveNext;
        WizardNavigation.MovePreviousCallback = MovePrevious;
        WizardNavigation.CancelCallback = CancelCallback;
        WizardNavigation.CloseCallback = CloseCallback;
    }
    
    /// <summary>
    /// The button-refresh lambda captures the child control, so the navigation bar is always
    /// updated for the control that asked.
    /// </summary>
    private void InitControl(BaseControl baseControl)
    {
        baseControl.SetTitleCallback = SetTitleCallback;
        baseControl.UpdateButtonsCallback = () => WizardNavigation.UpdateWizardButtons(baseControl);
        baseControl.MoveNextCallback = MoveNext;
        baseControl.MovePreviousCallback = MovePrevious;
    }
    
    #endregion
    
    public void PrepareClone(ulong sizeOfSourceDisks)
    {
        CloneProgressControl.InitClone(sizeOfSourceDisks);
    }

    #region OwnCallbacks

    private void MoveNext()
    {
        if (CurrentStage is null)
        {
            return;
        }

        switch (CurrentStage)
        {
            case CreateCloneStage.SelectDrives:
                {
                    SetStage(CreateCloneStage.Summary);
                    break;
                }

            // For example, with 3 assigned pairs but only 2 linkages built, Count 2 differs from
            // 3, so a warning is logged, a message box is shown and nothing starts.
            case CreateCloneStage.Summary:
                {
                    if (BlockIfOperationRunningCallback?.Invoke() == true)
                    {
                        break;
                    }

                    // A null list leaves the wizard on the summary without a message.
                    TargetSourceLinkageList? startList = SelectDrivesForCloningControl.SourceToTargetLinkageList;
                    if (startList is null)
                    {
                        break;
                    }

                    // The list must contain exactly one linkage per assigned pair before a clone can
                    // start, otherwise the wizard refuses with a message instead of handing the engine
                    // an incomplete list.
                    List<EngineCloneMapping> confirmMappings = SelectDrivesForCloningControl.CloneMappings;
                    int verifyAssigned = SelectDrivesForCloningControl.AssignedPairCount;
                    if (startList.Count != verifyAssigned)
                    {
                        Logging.Internals.Log?.Warning($"Clone refused by the wizard: {startList.Count} of {verifyAssigned} assigned pairs could be built.");
                        MessageBoxEx.Show(
                            string.Format(DiskImage.Resources.Properties.Resources.ServiceClone_TargetsMismatch_Error, startList.Count, verifyAssigned),
                            DiskImage.Resources.Properties.Resources.RestoreListControl_TargetsChanged_Title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        break;
                    }

                    // The source → target disk mapping is snapshotted before the confirmation opens.
                    // After confirmation the decision is re-verified: if the underlying drive objects
                    // changed in the meantime, the user is asked to pick the targets again instead of
                    // cloning toward a half-changed mapping.
                    ConfirmedDiskTargets? snapshot = SelectDrivesForCloningControl.CaptureAssignedDisks();
                    // Because of the short-circuit, no confirmation dialog is shown when no
                    // snapshot could be taken.
                    if (snapshot is null || !WizardConfirmation.ConfirmStartClone())
                    {
                        break;
                    }

                    if (BlockIfOperationRunningCallback?.Invoke() == true)
                    {
                        break;
                    }

                    if (!RestoreListControl.ConfirmAssignedDisksUnchanged(snapshot))
                    {
                        break;
                    }

                    // Re-read the source → target list and fail closed if the assignment changed
                    // while the confirmation was open, so the engine never receives a stale list.
                    startList = SelectDrivesForCloningControl.SourceToTargetLinkageList;
                    if (startList is null)
                    {
                        break;
                    }

                    List<EngineCloneMapping> confirmedMappings = SelectDrivesForCloningControl.CloneMappings;
                    // The count is compared with the pair count taken before confirmation, and the
                    // mapping list with the one read before confirmation; a difference in either
                    // one refuses the start.
                    if (startList.Count != verifyAssigned ||
                        !ConfirmedTargetMappings.SameCloneMappings(confirmMappings, confirmedMappings))
                    {
                        Logging.Internals.Log?.Warning($"Clone refused by the wizard: the source/target assignment changed while the confirmation was open ({startList.Count} of {verifyAssigned} pairs).");
                        RestoreListControl.ShowTargetsChanged();
                        break;
                    }
                    // Continue with the re-verified mapping.
                    confirmMappings = confirmedMappings;

                    // The write targets are recorded before the start callback runs, so they are
                    // noted even if the owner then fails to start.
                    OfflineConfigGuard.NoteDiskWrites(SelectDrivesForCloningControl.GetAssignedWriteTargets(), "clone");
                    StartCloneCallback?.Invoke(startList, SelectDrivesForCloningControl.SizeOfSourceDisks, confirmMappings, verifyAssigned);
                    break;
                }
        }
    }
    
    /// <summary>
    /// From SelectDrives the request is passed to the owner through the inherited
    /// MovePreviousCallback; from Summary it goes back one step; in the Clone stage it does
    /// nothing.
    /// </summary>
    private void MovePrevious()
    {
        if (CurrentStage is null)
        {
            return;
        }

        switch (CurrentStage)
        {
            case CreateCloneStage.SelectDrives:
                {
                    MovePreviousCallback?.Invoke();
                    break;
                }
                
            case CreateCloneStage.Summary:
                {
                    SetStage(CreateCloneStage.SelectDrives);
                    break;
                }
        }
    }
    
    /// <summary>
    /// CurrentStage is set before the tab changes. Entering the summary rebuilds it from the
    /// current selection, so returning after changing drives shows the new mapping.
    /// </summary>
    private void SetStage(CreateCloneStage stage)
    {
        CurrentStage = stage;
        switch (stage)
        {
            case CreateCloneStage.SelectDrives:
                {
                    SelectDrivesForCloningControlTab.IsSelected = true;
                    SelectDrivesForCloningControl.SetSelected(false);
                    break;
                }
                
            case CreateCloneStage.Summary:
                {
                    SummaryCloneControlTab.IsSelected = true;
                    SummaryCloneControl.Update(SelectDrivesForCloningControl.SourceToTargetDIPCVM);
                    SummaryCloneControl.SetSelected(false);
                    break;
                }
                
            case CreateCloneStage.Clone:
                {
                    CloneProgressControlTab.IsSelected = true;
                    CloneProgressControl.SetSelected(false);
                    break;
                }
        }
    }
    
    /// <summary>
    /// In the first two stages this delegates to MovePrevious, so cancelling on SelectDrives leaves
    /// the wizard through the owner.
    /// </summary>
    private void CancelCallback()
    {
        if (CurrentStage == CreateCloneStage.SelectDrives || 
            CurrentStage == CreateCloneStage.Summary)
        {
            MovePrevious();
            return;
        }

        // The button is disabled while the question is open so it cannot be pressed again, and it
        // is enabled again if the user declines.
        WizardNavigation.EnableCancelButton(false);
        if (CloneProgressControl.AskUserForCancel())
        {
            FinishedCallback?.Invoke(true);
        }
        else
        {
            WizardNavigation.EnableCancelButton(true);
        }
    }

    private void CloseCallback()
    {
        FinishedCallback?.Invoke(false);
    }
    #endregion
}
