/*
 * Reports CreateBackupControl's stage and progress to the main Task area through
 * IMainWorkflowControl, and re-reads the control on every property access instead of caching
 * anything. The unsaved-change checks for the drive and file stages read the shared selection
 * lists in SharedGlobals.DiskImageControl, not the control. Cancelling a running backup passes
 * true to the control's FinishedCallback, and closing the workflow passes false.
 */
using System.Linq;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.WinApp.UI.Backup;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
namespace MelsaRa.DiskImage.WinApp.Main;

/// <summary>
/// Adapts the existing backup workflow control for the main Task area.
/// </summary>
internal sealed class BackupWorkflowAdapter(CreateBackupControl control) : IMainWorkflowControl
{
  // A workflow started on the plan page counts as being at its initial step there
  private bool IsAtDefaultPlan
    => control.CurrentStageValue == CreateBackupControl.CreateBackupStage.Plan
      && control.RunType == CreateBackupControl.RunTypeEnum.CreateBackup
      && control.StartedOnPlan;

  public bool IsAtInitialStep
    => control.CurrentStageValue == CreateBackupControl.CreateBackupStage.SelectDrives
      || control.CurrentStageValue == CreateBackupControl.CreateBackupStage.SelectFiles
      || IsAtDefaultPlan;

  /// <summary>
  /// The answer depends on the stage: on SelectDrives, any selected partition counts; on
  /// SelectFiles, any file object whose Selected equals true counts; on Plan, only a plan other
  /// than the default plan counts. Every other stage, such as Backup, gives false.
  /// </summary>
  public bool HasUnsavedChanges
    => control.CurrentStageValue == CreateBackupControl.CreateBackupStage.SelectDrives
      ? SharedGlobals.DiskImageControl.DiskImagePartitionList.AnySelected
      : control.CurrentStageValue == CreateBackupControl.CreateBackupStage.SelectFiles
      ? SharedGlobals.DiskImageControl.DiskImageFileObjectList.Any(p => p.Selected == true)
      : control.CurrentStageValue == CreateBackupControl.CreateBackupStage.Plan && !IsAtDefaultPlan;

  public string? ConfiguredStepTitle
    => null;

  /// <summary>
  /// Running and completed both need the Backup stage and differ only on IsFinished, so outside
  /// Backup both are false.
  /// </summary>
  public bool IsOperationRunning
    => control.CurrentStageValue == CreateBackupControl.CreateBackupStage.Backup
      && !control.BackupProgressControl.IsFinished;

  public bool IsOperationCompleted
    => control.CurrentStageValue == CreateBackupControl.CreateBackupStage.Backup
      && control.BackupProgressControl.IsFinished;

  /// <summary>
  /// Both branches return true; only a running backup reaches the callback.
  /// </summary>
  public bool TryCancelWorkflow()
  {
    if (IsOperationRunning)
    {
      control.FinishedCallback?.Invoke(true);

      return true;
    }

    return true;
  }

  public void OnWorkflowClosed()
  {
    control.FinishedCallback?.Invoke(false);
  }
}
