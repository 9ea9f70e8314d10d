using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups.Controls;

/// <summary>
/// One backup plan in a short list (upcoming or recent backups): name, last run, status and size,
/// with the command that opens the plan.
/// </summary>
public class BackupJobListItemViewModel
{
	public string JobName { get; set; }

	public string LastRunTimeText { get; set; }

	public string Status { get; set; }

	public Brush StatusBrush { get; set; }

	public string BackupSizeText { get; set; }

	public ICommand OpenDetailsCommand { get; set; }
}
