namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// Where a <see cref="MediaRequest"/> puts the media.
/// </summary>
public enum MediaTarget
{
    Usb,
    InPlaceWinRe,
    IsoFile,
    WimFile
}
