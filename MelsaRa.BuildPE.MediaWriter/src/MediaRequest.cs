using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// What to write and where. Built by the Core UI's media page.
/// </summary>
/// <remarks>
/// <para>
/// <b>One canonical ISO feeds the USB and ISO targets.</b> <see cref="IsoPath"/> is always the canonical ISO,
/// for both Usb and IsoFile.
/// </para>
/// <para>
/// <see cref="ConfirmEraseCode"/> confirms the STICK itself; <see cref="InPlace"/> carries the inputs for
/// the in-place target.
/// </para>
/// </remarks>
public sealed class MediaRequest
{
    /// <summary>Where the media goes.</summary>
    public required MediaTarget Target { get; init; }

    /// <summary>
    /// Path of the CANONICAL ISO. Used by Usb AND IsoFile.
    /// </summary>
    public string? IsoPath { get; init; }

    /// <summary>Path of a <c>.wim</c> to copy when <see cref="Target"/> is <see cref="MediaTarget.WimFile"/>. Ignored otherwise.</summary>
    public string? WimPath { get; init; }

    /// <summary>
    /// Explicit destination file path for <see cref="MediaTarget.IsoFile"/> and <see cref="MediaTarget.WimFile"/>.
    /// </summary>
    public string? DestinationPath { get; init; }

    /// <summary>
    /// The chosen USB device — REQUIRED for <see cref="MediaTarget.Usb"/>, ignored otherwise. Obtained from
    /// <see cref="MediaWriterFacade.ListRemovableDrives"/>.
    /// </summary>
    public TargetDisk? Disk { get; init; }

    /// <summary>
    /// Volume label for the USB formatting step.
    /// </summary>
    public string VolumeLabel { get; init; } = "WIN_USB";

    /// <summary>
    /// The USB write profile; <see cref="UsbProfileChoice.Auto"/> lets <see cref="ProfileSelector"/> choose.
    /// </summary>
    public UsbProfileChoice Profile { get; init; }

    /// <summary>
    /// The confirmation code for erasing the STICK, checked before anything is written.
    /// </summary>
    public string? ConfirmEraseCode { get; init; }

    /// <summary>
    /// The in-place inputs — used for <see cref="MediaTarget.InPlaceWinRe"/>, ignored otherwise.
    /// </summary>
    public InPlaceWinReRequest? InPlace { get; init; }
}

/// <summary>
/// What the in-place confirmation collects before a boot record is added to the running machine.
/// </summary>
public sealed class InPlaceWinReRequest
{
    /// <summary>The boot entry's description being confirmed.</summary>
    public required string BootEntryDescription { get; init; }

    /// <summary>The product string being confirmed.</summary>
    public required string ProductShort { get; init; }

    /// <summary>
    /// A stored identifier to resume against, when resuming instead of starting.
    /// </summary>
    public string? StoredIdentifier { get; init; }

    /// <summary>
    /// The product string of the stored entry when resuming.
    /// </summary>
    public string? StoredProductShort { get; init; }
}
