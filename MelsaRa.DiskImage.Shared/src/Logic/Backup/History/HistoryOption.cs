namespace MelsaRa.DiskImage.Shared.Logic.Backup.History;

/// <summary>
/// One history option, ready to show.
/// </summary>
public sealed class HistoryOption
{
    /// <summary>Gets which option this describes.</summary>
    public HistoryChoice Choice { get; init; }

    /// <summary>Gets whether this is the one that would be preselected.</summary>
    public bool IsRecommended { get; init; }

    /// <summary>Gets how much space the history would need.</summary>
    public HistoryFit Fit { get; init; }

    /// <summary>Gets the space the history would need in bytes, or null when unknown.</summary>
    public ulong? NeededBytes { get; init; }

    /// <summary>
    /// Gets how many months the destination would hold under this option.
    /// </summary>
    public int MonthsThatFit { get; init; }

    /// <summary>Gets the option's title.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Gets the sentence shown under the title.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Gets the headline shown next to the description.</summary>
    public string SizeText { get; init; } = string.Empty;

    /// <summary>Gets the plain-language breakdown of the estimate.</summary>
    public string DetailText { get; init; } = string.Empty;

    /// <summary>Gets whether this option can not be used on the destination.</summary>
    public bool IsProblem => Fit == HistoryFit.DoesNotFit || Choice == HistoryChoice.KeepEverything;
}
