/*
 * Reports CreateRestoreControl's stage and progress to the main Task area through
 * IMainWorkflowControl, computing each value from the control on access. Its two selection stages
 * get breadcrumb titles from the localized resources, and it never reports being at an initial
 * step. Cancelling a running restore passes true to FinishedCallback, and closing the workflow
 * passes false.
 */
using MelsaRa.DiskImage.WinApp.UI.Restore;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.Resources.Properties;
namespace MelsaRa.DiskImage.WinApp.Main;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

/// <summary>
/// Adapts the existing restore workflow control for the main Task area.
/// </summary>
internal sealed class RestoreWorkflowAdapter(CreateRestoreControl control) : IMainWorkflowControl
{
  /// <summary>
  /// This is a constant false, so the restore workflow never counts as sitting on its first step.
  /// </summary>
  public bool IsAtInitialStep
    => false;

  /// <summary>
  /// Both selection stages and Summary count as unsaved, whatever has been chosen in them.
  /// </summary>
  public bool HasUnsavedChanges
    => control.CurrentStageValue == CreateRestoreControl.CreateRestoreStage.SelectImagesToTargets
      || control.CurrentStageValue == CreateRestoreControl.CreateRestoreStage.SelectFilesToRestoreFromBackup
      || control.CurrentStageValue == CreateRestoreControl.CreateRestoreStage.Summary;

  /// <summary>
  /// Other stages, including Summary, return null, which means no configured title.
  /// </summary>
  public string? ConfiguredStepTitle
    => control.CurrentStageValue switch
    {
      CreateRestoreControl.CreateRestoreStage.SelectImagesToTargets => Resources.Breadcrumb_Step_SelectDrivesPartitions,
      CreateRestoreControl.CreateRestoreStage.SelectFilesToRestoreFromBackup => Resources.Breadcrumb_Step_SelectFilesAndFolders,

      _ => null,
    };

  /*----------------------------------------------------------------------
PROPERTIES
----------------------------------------------------------------------*/

  public bool IsOperationRunning
    => control.IsInProgressStage && !control.RestoreProgressControl.IsFinished;

  public bool IsOperationCompleted
    => control.IsInProgressStage && control.RestoreProgressControl.IsFinished;

  /*----------------------------------------------------------------------
METHODS
----------------------------------------------------------------------*/

  public bool TryCancelWorkflow()
  {
    // Returns true either way; only a running restore invokes the callback, and a missing callback
    // is skipped.
    if (IsOperationRunning)
    {
      // Signal to end restore process
      control.FinishedCallback?.Invoke(true);

      return true;
    }

    return true;
  }

  public void OnWorkflowClosed()
  {
    // Reason to end restore process because of closed window
    control.FinishedCallback?.Invoke(false);
  }
}
