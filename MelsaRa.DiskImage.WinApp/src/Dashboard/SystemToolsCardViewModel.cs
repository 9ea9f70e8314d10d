using System.Collections.ObjectModel;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

/// <summary>
/// Dashboard card listing the system tools as tiles.
/// </summary>
public sealed class SystemToolsCardViewModel : ObservableObject
{
  /// <summary>
  /// Each item is one tile; the grid picks up additions and removals as they happen.
  /// </summary>
  public ObservableCollection<ActionItemViewModel> Tools { get; } = new();
}
