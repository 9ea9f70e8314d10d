using System.Threading;

namespace MelsaRa.BuildPE.MediaWriter.Image;

/// <summary>
/// Splits install.wim into FAT32-safe parts.
/// </summary>
public interface IWimSplitter
{
    /// <summary>
    /// Writes the parts starting at the path named by firstPart, each no larger than
    /// chunkSizeBytes.
    /// </summary>
    void Split(string sourceImage, string firstPart, long chunkSizeBytes,
               CancellationToken ct = default);
}
