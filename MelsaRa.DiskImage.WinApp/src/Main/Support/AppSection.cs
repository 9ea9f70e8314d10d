/*
 * Enumerates ten application sections, with Dashboard declared first.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Main.Support;

public enum AppSection
{
	Dashboard,
	Backup,
	BackupDestinations,
	Restore,
	Clone,
	Tasks,
	Tools,
	Reports,
	Recovery,
	Settings
}
