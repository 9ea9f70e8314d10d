using MelsaRa.BuildPE.MediaWriter.Models;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// One progress report of a write.
/// </summary>
public sealed class WriteProgress
{
    /// <summary>The stage the write is in.</summary>
    public WriteStage Stage { get; init; }

    /// <summary>What is happening, for the log.</summary>
    public string? Message { get; init; }

    /// <summary>Progress of the whole write from 0 to 1, when known.</summary>
    public double? OverallFraction { get; init; }

    /// <summary>Bytes done in the current stage, when counted.</summary>
    public ulong? BytesProcessed { get; init; }

    /// <summary>Bytes the current stage handles, when counted.</summary>
    public ulong? BytesTotal { get; init; }

    /// <inheritdoc />
    public override string ToString() =>
        $"{Stage}: {Message}" + (OverallFraction is double f ? $" ({f:P0})" : "");
}
