using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>Writes a copy of a <c>.wim</c> — normally the BOOT image, <c>sources\boot.wim</c> — to a path.</summary>
/// <remarks>
/// The request carries the file actually given, so that file is what is copied. A plain file on a real
/// filesystem accepts the whole file in one piece, so the copy needs no split and produces exactly the
/// source file.
/// </remarks>
public sealed class WimFileWriter : IMediaWriter
{
    /// <inheritdoc />
    public MediaTarget Target => MediaTarget.WimFile;

    /// <summary>Copies the request's <c>.wim</c> to its destination path, unchanged.</summary>
    public MediaWriteResult Write(MediaRequest request, IProgress<WriteProgress>? progress = null, CancellationToken ct = default)
    {
        // Target is not compared with WimFile here, so any request with WimPath and
        // DestinationPath set is copied.
        ArgumentNullException.ThrowIfNull(request);

        // Copies WimPath, not IsoPath, so the file the caller named is what lands at the
        // destination, byte for byte.
        FileTargetCopy.Copy(request.WimPath, request.DestinationPath, "boot image", progress, ct);
        return new MediaWriteResult { Target = Target };
    }
}
