namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>A progress report of a running engine operation.</summary>
public sealed class EalProgress
{
    /// <summary>Share of the work done, in percent.</summary>
    public double PercentComplete { get; init; }

    /// <summary>The stage the operation is in.</summary>
    public string? Phase { get; init; }

    /// <summary>Bytes processed so far.</summary>
    public long BytesProcessed { get; init; }

    /// <summary>The item being processed.</summary>
    public string? CurrentItem { get; init; }

    /// <summary>Current throughput in bytes per second.</summary>
    public long SpeedBytesPerSecond { get; init; }

    /// <summary>Estimated seconds left, when known.</summary>
    public double? EstimatedRemainingSeconds { get; init; }
}
