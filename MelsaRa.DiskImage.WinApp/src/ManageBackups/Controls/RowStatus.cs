/*
 * Three row status levels: Ok, Warning and Error.
 */
namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups.Controls;

public enum RowStatus
{
	Ok,
	Warning,
	Error
}
