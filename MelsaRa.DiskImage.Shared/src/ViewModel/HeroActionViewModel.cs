using System.Windows.Input;

namespace MelsaRa.DiskImage.Shared.ViewModel;

// One text-link button in the home hero.
public sealed class HeroActionViewModel
{
    // Button caption, e.g. "Refresh" or "Remove Selected".
    public string Text { get; init; } = "";

    // The action fired by the button.
    public ICommand? Command { get; init; }
}
