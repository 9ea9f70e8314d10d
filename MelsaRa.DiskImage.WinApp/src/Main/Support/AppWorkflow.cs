/*
 * Enumerates workflow kinds: None, backup creation and runs, restore, clone and Progress.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Main.Support;

public enum AppWorkflow
{
	None,
	CreateBackup,
	RunBackup,
	RestoreBackup,
	CloneDisk,
	Progress
}
