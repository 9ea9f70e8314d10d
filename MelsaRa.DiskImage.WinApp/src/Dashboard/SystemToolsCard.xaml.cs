/*
 * Only loads the card's XAML; all layout lives in markup.
 */
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

public partial class SystemToolsCard : UserControl
{
  public SystemToolsCard()
  {
    InitializeComponent();
  }
}
