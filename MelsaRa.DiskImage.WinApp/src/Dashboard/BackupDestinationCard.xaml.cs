/*
 * Code-behind for the dashboard's backup destination card; it only loads its XAML.
 */
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

public partial class BackupDestinationCard : UserControl
{
    public BackupDestinationCard()
    {
        InitializeComponent();
    }
}
