/*
 * Two view modes for the backup tab: Restore and Tasks.
 */
namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups;

public enum BackupTabViewMode
{
	Restore,
	Tasks
}
