/*
 * Tracks the section, workflow and step. Any workflow other than None counts as active, and only
 * the Running step requires confirmation to leave.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Main.Support;

public sealed class MainShellState
{
	public AppSection CurrentSection { get; set; }

	public AppWorkflow CurrentWorkflow { get; set; }

	public WorkflowStep CurrentStep { get; set; }

	public bool HasActiveWorkflow => CurrentWorkflow != AppWorkflow.None;

	public bool RequiresConfirmationToLeave => CurrentStep == WorkflowStep.Running;
}
