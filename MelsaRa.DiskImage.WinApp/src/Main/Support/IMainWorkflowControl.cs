/*
 * Contract a workflow control offers its host: step state, unsaved changes, running or completed
 * operation, cancellation and close notice.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Main.Support;

public interface IMainWorkflowControl
{
	bool IsAtInitialStep { get; }

	bool HasUnsavedChanges { get; }

	string ConfiguredStepTitle { get; }

	bool IsOperationRunning { get; }

	bool IsOperationCompleted { get; }

	bool TryCancelWorkflow();

	void OnWorkflowClosed();
}
