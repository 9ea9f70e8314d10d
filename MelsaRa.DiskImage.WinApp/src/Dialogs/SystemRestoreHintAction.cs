/*
 * Three hint actions: None, OpenRecovery or RestartAndRestore.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Dialogs;

public enum SystemRestoreHintAction
{
	None,
	OpenRecovery,
	RestartAndRestore
}
