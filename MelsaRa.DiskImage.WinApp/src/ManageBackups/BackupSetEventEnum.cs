/*
 * Enumerates thirteen backup-set events: cancellations, deletion, backup runs, source editing,
 * planning and restores.
 */
namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups;

public enum BackupSetEventEnum
{
	ManageOneBackupCancelled,
	ManageBackupListCancelled,
	HasBeenDeleted,
	Backup,
	BackupNow,
	FullBackup,
	FullBackupNow,
	EditSource,
	CreatePlan,
	RestorePC,
	RestoreDrives,
	RestoreFiles,
	Manage
}
