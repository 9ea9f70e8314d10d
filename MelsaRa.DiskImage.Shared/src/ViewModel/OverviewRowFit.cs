using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// Decides how many rows of a start-page sub card fit the space the grid gives it.
/// </summary>
/// <remarks>
/// Only whole rows are shown, so no row is cut in half; the footer tells how many rows
/// the card holds in all when not all of them are listed.
/// </remarks>
public static class OverviewRowFit
{
    /// <summary>
    /// The fewest rows that stay, even on a cramped card.
    /// </summary>
    public const int MinimumRows = 1;

    /// <summary>
    /// Absorbs the rounding of the measured heights, so a row the grid has just about room
    /// for is shown rather than dropped by a fraction of a device-independent pixel.
    /// </summary>
    private const double Tolerance = 0.5;

    /// <summary>
    /// How many rows to show in the space the grid gave the list.
    /// </summary>
    /// <param name="rowHeights">The height of each row.</param>
    /// <param name="available">The space left for the list after the fixed parts.</param>
    /// <param name="minimumRows">The fewest rows that always stay.</param>
    /// <param name="current">The row count of the previous pass.</param>
    /// <param name="allowGrow">
    /// True while a pass may raise the count above the previous one; false caps the count
    /// at the previous one.
    /// </param>
    public static int VisibleRows(IReadOnlyList<double> rowHeights, double available, int minimumRows, int current, bool allowGrow)
    {
        var total = rowHeights.Count;
        // The floor is clamped to the range from zero to the row count, so a negative minimum
        // means none and a minimum above the count means all rows.
        var minimum = Math.Min(Math.Max(minimumRows, 0), total);

        var rows = 0;
        double used = 0;
        // Rows are taken in order until the next one no longer fits, so a tall row stops the count
        // even if shorter rows after it would fit.
        while (rows < total && used + rowHeights[rows] <= available + Tolerance)
        {
            used += rowHeights[rows];
            rows++;
        }

        // The minimum wins over the measured fit, so a card too short for even one row still lists
        // its first row.
        var visible = Math.Max(rows, minimum);
        // When growth is not allowed the count may shrink but never rise above the previous pass.
        // This keeps rows from flickering back in while the layout settles. Example: current 3
        // with room for 5 still gives 3.
        if (!allowGrow) visible = Math.Min(visible, Math.Max(current, minimum));
        return visible;
    }

    /// <summary>
    /// The footer with the count of rows the card holds in all.
    /// </summary>
    /// <param name="text">The footer without a count.</param>
    /// <param name="total">How many rows the card holds.</param>
    /// <param name="visible">How many of them are listed.</param>
    public static string FooterText(string text, int total, int visible)
    {
        // When every row is listed the footer shows no count. The count only appears once rows are
        // hidden, for example 4 of 9.
        if (total <= visible) return text;
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Overview_Footer_WithCount, text, total);
    }
}
