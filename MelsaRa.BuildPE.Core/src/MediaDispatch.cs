using MelsaRa.BuildPE.MediaWriter;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.Core
{
    /// <summary>
    /// Turns the media dialog's choice ("ISO", "WIM", "USB", "PREPARED") and the boot menu integration
    /// into media writer requests, and says which of them the canonical ISO serves.
    /// </summary>
    public static class MediaDispatch
    {
        /// <summary>The media writer with Core's in-place writer composed in.</summary>
        public static MediaWriterFacade Facade { get; } = MediaWriterFacade.CreateDefault(new InPlaceWinReWriter());

        /// <summary>The ISO is built where the user wants it for "ISO"; null keeps the default work path.</summary>
        public static string IsoOutputPath(string startMedia, string startMediaPath) =>
            startMedia == "ISO" && !string.IsNullOrWhiteSpace(startMediaPath) ? startMediaPath : null;

        /// <summary>Only the ISO file and the USB stick are made from the canonical ISO.</summary>
        public static bool NeedsCanonicalIso(string startMedia, bool useWinRE) =>
            !useWinRE && startMedia is "ISO" or "USB";

        /// <summary>The ISO was only a step towards the medium, so it is removed after the build.</summary>
        public static bool IsIntermediateIso(string startMedia, bool useWinRE) =>
            NeedsCanonicalIso(startMedia, useWinRE) && startMedia != "ISO";

        /// <summary>The medium type recorded in the result file; a prepared partition is a USB medium.</summary>
        public static string ResultMediaType(string startMedia) =>
            startMedia == "PREPARED" ? "USB" : startMedia ?? string.Empty;

        public static MediaRequest ForMedium(string startMedia, string startMediaPath, TargetDisk disk, string confirmCode,
            string isoPath, string wimPath, string volumeLabel) => startMedia switch
            {
                "ISO" => new MediaRequest { Target = MediaTarget.IsoFile, IsoPath = isoPath, DestinationPath = startMediaPath },
                "WIM" => new MediaRequest { Target = MediaTarget.WimFile, WimPath = wimPath, DestinationPath = startMediaPath },
                "USB" => new MediaRequest
                {
                    Target = MediaTarget.Usb,
                    IsoPath = isoPath,
                    Disk = disk,
                    ConfirmEraseCode = confirmCode,
                    VolumeLabel = volumeLabel,
                },
                _ => throw new ArgumentException($"'{startMedia}' is not a medium the media writer makes.", nameof(startMedia)),
            };

        public static MediaRequest ForInPlace(string wimFile, string productShort, string bootEntryDescription,
            string storedIdentifier, string storedProductShort) => new()
            {
                Target = MediaTarget.InPlaceWinRe,
                WimPath = wimFile,
                InPlace = new InPlaceWinReRequest
                {
                    BootEntryDescription = bootEntryDescription,
                    ProductShort = productShort,
                    StoredIdentifier = storedIdentifier,
                    StoredProductShort = storedProductShort,
                },
            };
    }
}
