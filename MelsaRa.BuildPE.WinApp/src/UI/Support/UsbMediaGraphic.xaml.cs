using System.Windows.Controls;

namespace MelsaRa.BuildPE.WinApp.UI.Support;

/// <summary>
/// Interaction logic for UsbMediaGraphic.xaml
/// </summary>
public partial class UsbMediaGraphic : UserControl
{
  /// <summary>
  /// Holds no logic; all content comes from the XAML.
  /// </summary>
  public UsbMediaGraphic()
  {
    InitializeComponent();
  }
}
