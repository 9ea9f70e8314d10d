namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>The <c>--usb</c> values: which USB plan the staging tree carries.</summary>
public enum UsbProfileChoice
{
    /// <summary>
    /// Lets the plan be chosen instead of naming it explicitly.
    /// </summary>
    Auto,
    BiosAndUefi,
    UefiOnly,
    UefiNtfs,
    BiosNtfs,
}
