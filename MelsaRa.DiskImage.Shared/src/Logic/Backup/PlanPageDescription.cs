namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// The generated-description rule of the plan edit page, as pure logic: a saved user
/// entry wins over the generated description, and a typed entry wins over the proposal.
/// </summary>
public static class PlanPageDescription
{
    /// <summary>The text a page opens with: the saved user entry, else the generated description.</summary>
    public static string Proposed(string? savedName, Func<string> generate)
    {
        ArgumentNullException.ThrowIfNull(generate);
        // An empty saved name counts as none, so the generated text is shown.
        return string.IsNullOrEmpty(savedName) ? generate() : savedName;
    }

    /// <summary>
    /// The text to show: the typed entry when there is one, otherwise the proposal.
    /// </summary>
    public static string Shown(string? typed, string proposed)
    {
        // Only null falls back; an empty typed entry stays empty.
        return typed ?? proposed;
    }

    /// <summary>The typed entry to store: the box text, or null when it still equals the proposal.</summary>
    public static string? Typed(string boxText, string proposed)
    {
        // Storing null when the box matches the proposal lets the page keep following a
        // regenerated proposal.
        return string.Equals(boxText, proposed, StringComparison.Ordinal) ? null : boxText;
    }
}
