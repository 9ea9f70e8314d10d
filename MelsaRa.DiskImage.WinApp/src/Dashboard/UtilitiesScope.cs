/*
 * Two utility scopes: Backup and Restore.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

public enum UtilitiesScope
{
	Backup,
	Restore
}
