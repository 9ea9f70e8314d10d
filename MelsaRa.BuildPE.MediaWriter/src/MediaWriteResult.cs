using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>What a write produced. Shaped by <see cref="MediaTarget"/>.</summary>
public sealed class MediaWriteResult
{
    /// <summary>Which target produced this result.</summary>
    public required MediaTarget Target { get; init; }

    /// <summary>
    /// Set for USB writes: the layout the stick was written with.
    /// </summary>
    public UsbWritePlan? UsbPlan { get; init; }

    /// <summary>Drive letter root of the prepared USB volume, when there is one.</summary>
    public string? UsbVolumeRoot { get; init; }

    /// <summary>
    /// The BCD identifier of the boot record created on the RUNNING machine, for <see cref="MediaTarget.InPlaceWinRe"/>.
    /// </summary>
    public string? BootEntryIdentifier { get; init; }

    /// <summary>
    /// The boot menu's <c>displaybootmenu</c> state before the write, for
    /// <see cref="MediaTarget.InPlaceWinRe"/>.
    /// </summary>
    public string? SavedBootMenuState { get; init; }

    /// <summary>Human-readable notes worth putting in front of the user (forced profiles, facts that changed a choice).</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}
