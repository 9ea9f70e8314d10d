namespace MelsaRa.DiskImage.Shared.Logic;

/// <summary>
/// Accumulates the byte readings of a part operation into a byte count for the whole task.
/// A reading below the previous one means the engine started a new part, and the new
/// reading counts as-is.
///
/// Once the byte total is known, a step larger than that total after the first reading is
/// rejected and not added to <see cref="Total"/>.
/// </summary>
public sealed class PartByteCounter
{
    private readonly ulong EstimatedTotal;
    private bool SawReading;
    private ulong LastReading;

    public ulong Total { get; private set; }

    /// <param name="estimatedTotal">Documented byte total of the part; 0 disables the check.</param>
    public PartByteCounter(ulong estimatedTotal)
    {
        EstimatedTotal = estimatedTotal;
    }

    public void Reset()
    {
        SawReading = false;
        LastReading = 0;
        Total = 0;
    }

    /// <summary>Adds one reading; returns false when the step was rejected as implausible.</summary>
    public bool Add(ulong reading)
    {
        var firstReading = !SawReading;
        // A reading below the last starts a new part, so the whole reading is the step; e.g. last
        // 900, reading 100 gives a step of 100, not an underflowed difference.
        var step = firstReading || reading < LastReading ? reading : reading - LastReading;
        // State advances before the plausibility check, so a rejected reading still becomes the
        // baseline for the next step.
        SawReading = true;
        LastReading = reading;

        // The first reading is never checked and is added in full even if it exceeds the estimate.
        if (!firstReading && IsImplausibleStep(step, EstimatedTotal))
            return false;

        Total += step;
        return true;
    }

    /// <summary>
    /// A step larger than the part's documented total cannot be a real increment of that
    /// part.
    /// </summary>
    public static bool IsImplausibleStep(ulong step, ulong estimatedTotal)
        => estimatedTotal > 0 && step > estimatedTotal;
}
