using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>A verdict on a single disk, with the reason it was refused, if it was.</summary>
public sealed record DiskVerdict(DiskFacts Disk, string? RefusedBecause)
{
    /// <summary>
    /// Whether the disk may be written to.
    /// </summary>
    public bool Writable => RefusedBecause is null;
}
