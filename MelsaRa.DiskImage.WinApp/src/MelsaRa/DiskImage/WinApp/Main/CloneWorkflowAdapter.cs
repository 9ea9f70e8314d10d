/*
 * Reports CreateCloneControl's stage and progress to the main Task area through
 * IMainWorkflowControl, computing each property from the control when it is read. Cancel and close
 * both end in the control's FinishedCallback.
 */
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Clone;
namespace MelsaRa.DiskImage.WinApp.Main;

/// <summary>
/// Adapts the existing clone workflow control for the main Task area.
/// </summary>
internal sealed class CloneWorkflowAdapter(CreateCloneControl control) : IMainWorkflowControl
{
  public bool IsAtInitialStep
    => control.CurrentStageValue == CreateCloneControl.CreateCloneStage.SelectDrives;

  /// <summary>
  /// Because &amp;&amp; binds before ||, SelectDrives counts as unsaved only once the drive page
  /// would enable Next, while Summary counts as unsaved whatever is chosen.
  /// </summary>
  public bool HasUnsavedChanges
    => control.CurrentStageValue == CreateCloneControl.CreateCloneStage.SelectDrives
      && control.SelectDrivesForCloningControl.IsNextEnabled()
      || control.CurrentStageValue == CreateCloneControl.CreateCloneStage.Summary;

  public string? ConfiguredStepTitle
    => null;

  /// <summary>
  /// Running and completed both need the in-progress stage, and IsFinished decides between them.
  /// </summary>
  public bool IsOperationRunning
    => control.IsInProgressStage && !control.CloneProgressControl.IsFinished;

  public bool IsOperationCompleted
    => control.IsInProgressStage && control.CloneProgressControl.IsFinished;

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
