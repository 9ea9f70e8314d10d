/*
 * Workflow steps in declared order: None, Initial, Configured, Running, Completed.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Main.Support;

public enum WorkflowStep
{
	None,
	Initial,
	Configured,
	Running,
	Completed
}
