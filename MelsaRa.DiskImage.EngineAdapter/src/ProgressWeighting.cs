namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// Verify-after-imaging share.
/// </summary>
public static class ProgressWeighting
{
    /// <summary>
    /// Percent of overall progress given to imaging when verification follows.
    /// </summary>
    public const int ImagingShareWithVerify = 60;
}
