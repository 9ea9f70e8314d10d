using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using System.Collections.ObjectModel;

namespace MelsaRa.DiskImage.WinApp.UI.Tools;

/// <summary>
/// A titled group of maintenance tool cards, rendered as a grouped tile grid.
/// </summary>
public sealed class ToolGroupViewModel(string title, string? description = null)
{
  /// <summary>The group's title.</summary>
  public string? Title { get; } = title;

  /// <summary>The group's optional description.</summary>
  public string? Description { get; } = description;

  /// <summary>The tool cards of the group.</summary>
  public ObservableCollection<ActionCardViewModel> Tools { get; } = [];
}
