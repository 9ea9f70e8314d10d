using System.Windows.Controls;

namespace MelsaRa.BuildPE.WinApp.UI.Support;

/// <summary>
/// Interaction logic for WinreMediaGraphic.xaml
/// </summary>
public partial class WinreMediaGraphic : UserControl
{
  /// <summary>
  /// Holds no logic; all content comes from the XAML.
  /// </summary>
  public WinreMediaGraphic()
  {
    InitializeComponent();
  }
}
