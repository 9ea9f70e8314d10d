/*
 * Enumerates eighteen action identifiers covering backups, cloning, boot and startup media, tasks,
 * tools, settings, logs and restore.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Main.Support;

public enum ActionEventEnum
{
	ManageBackups,
	ViewAllBackupsDrivesPartitions,
	CreatePCBackup,
	CreateDrivesBackup,
	CreateFilesBackup,
	CloneDisks,
	CloneMigrate,
	CreateBootMedium,
	FortressMode,
	StartupMedia,
	Tasks,
	ValidateBackup,
	Tools,
	Settings,
	LogViewer,
	About,
	Recovery,
	Restore
}
