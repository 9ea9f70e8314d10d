using System.Windows.Input;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// A card on the start page that moves the user one step further and can be dismissed.
/// </summary>
public class NextStepCardViewModel
{
    /// <summary>The headline the user is invited to act on.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The optional detail under the headline.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Whether there is a description to show.</summary>
    public bool HasDescription => !string.IsNullOrEmpty(Description);

    /// <summary>The label of the button that leads to the step.</summary>
    public string ActionText { get; init; } = string.Empty;

    /// <summary>Performs the step the card invites.</summary>
    public ICommand? ActionCommand { get; init; }

    /// <summary>Whether the card warns rather than hints.</summary>
    public bool IsAttention { get; init; }

    /// <summary>Whether the card may be dismissed.</summary>
    public bool CanSkip { get; init; }

    /// <summary>Dismisses the card.</summary>
    public ICommand? SkipCommand { get; init; }
}
