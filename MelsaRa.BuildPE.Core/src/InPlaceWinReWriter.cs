using MelsaRa.BuildPE.MediaWriter;
using MelsaRa.BuildPE.MediaWriter.Models;

namespace MelsaRa.BuildPE.Core
{
    /// <summary>
    /// The <see cref="MediaTarget.InPlaceWinRe"/> writer: puts the built image into this machine's boot
    /// menu through <see cref="BootIntegration"/>.
    /// </summary>
    public sealed class InPlaceWinReWriter : IMediaWriter
    {
        public MediaTarget Target => MediaTarget.InPlaceWinRe;

        public MediaWriteResult Write(MediaRequest request, IProgress<WriteProgress> progress = null, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            InPlaceWinReRequest inPlace = request.InPlace
                ?? throw new ArgumentException("An in-place write needs MediaRequest.InPlace.", nameof(request));
            ct.ThrowIfCancellationRequested();
            progress?.Report(new WriteProgress { Stage = WriteStage.Initializing, Message = "Adding the image to the boot menu", OverallFraction = 0 });

            // The stored entry is replaced only when it belongs to the same product.
            string previous = string.Equals(inPlace.StoredProductShort ?? inPlace.ProductShort, inPlace.ProductShort, StringComparison.OrdinalIgnoreCase)
                ? inPlace.StoredIdentifier
                : null;
            string identifier = BootIntegration.Integrate(inPlace.ProductShort, request.WimPath, previous,
                out BootIntegration.SavedBootMenuState saved, inPlace.BootEntryDescription)
                ?? throw new InvalidOperationException("The image could not be added to the boot menu (see the log).");

            progress?.Report(new WriteProgress { Stage = WriteStage.Completed, Message = "Boot entry " + identifier, OverallFraction = 1 });
            return new MediaWriteResult
            {
                Target = MediaTarget.InPlaceWinRe,
                BootEntryIdentifier = identifier,
                SavedBootMenuState = saved.ToString(),
            };
        }
    }
}
