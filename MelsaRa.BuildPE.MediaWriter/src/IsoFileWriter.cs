using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>Writes a COPY of the ISO to an ordinary file path.</summary>
/// <remarks>
/// This writer takes a FINISHED ISO and copies it wherever the caller asked. It is a plain byte-for-byte
/// file copy: no splitting applies here.
/// </remarks>
public sealed class IsoFileWriter : IMediaWriter
{
    /// <inheritdoc />
    public MediaTarget Target => MediaTarget.IsoFile;

    /// <summary>Copies the request's ISO to its destination path.</summary>
    public MediaWriteResult Write(MediaRequest request, IProgress<WriteProgress>? progress = null, CancellationToken ct = default)
    {
        // Nothing else in the request is checked here: Copy rejects a blank IsoPath or
        // DestinationPath, so the target field is not consulted.
        ArgumentNullException.ThrowIfNull(request);

        // The label "ISO" only shapes error and progress messages; the copy itself is identical to
        // the WIM writer's.
        FileTargetCopy.Copy(request.IsoPath, request.DestinationPath, "ISO", progress, ct);
        return new MediaWriteResult { Target = Target };
    }
}
