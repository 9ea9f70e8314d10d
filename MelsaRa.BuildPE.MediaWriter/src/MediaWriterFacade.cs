using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// Runs one <see cref="MediaRequest"/> through the writer that handles its target. The single object the
/// Core UI's media page should talk to, so it never needs to know which writer handles which target.
/// </summary>
/// <remarks>
/// It carries no Core reference: the in-place writer is composed in by Core, because that type lives above
/// this library.
/// </remarks>
public sealed class MediaWriterFacade
{
    private readonly Dictionary<MediaTarget, IMediaWriter> _writers;

    /// <summary>Creates a facade over an explicit writer set — one per <see cref="MediaTarget"/>.</summary>
    public MediaWriterFacade(IEnumerable<IMediaWriter> writers)
    {
        ArgumentNullException.ThrowIfNull(writers);
        // Every writer is registered under its own Target, so a lookup by the request's target
        // finds at most one writer.
        _writers = [];
        foreach (IMediaWriter writer in writers)
        {
            // A second writer for the same target is a programmer error.
            if (!_writers.TryAdd(writer.Target, writer))
                throw new ArgumentException($"Two writers were supplied for {writer.Target}.", nameof(writers));
        }
    }

    /// <summary>
    /// The library's own writers. <b>There is no <see cref="MediaTarget.InPlaceWinRe"/> writer in it</b> unless
    /// the caller passes one in: that writer lives in Core.
    /// </summary>
    public static MediaWriterFacade CreateDefault(IMediaWriter? inPlaceWinRe = null)
    {
        // The three built-in writers are always present; only the in-place writer is optional.
        var writers = new List<IMediaWriter> { new UsbMediaWriter(), new IsoFileWriter(), new WimFileWriter() };
        if (inPlaceWinRe is not null)
        {
            // The in-place writer is checked up front, so a writer for the wrong target cannot
            // take over another target's slot or cause a confusing duplicate error later.
            if (inPlaceWinRe.Target != MediaTarget.InPlaceWinRe)
                throw new ArgumentException("The in-place writer must handle MediaTarget.InPlaceWinRe.", nameof(inPlaceWinRe));
            writers.Add(inPlaceWinRe);
        }
        return new MediaWriterFacade(writers);
    }

    /// <summary>
    /// Gets the targets this facade can satisfy. The Core UI should hide anything else.
    /// </summary>
    public IReadOnlyCollection<MediaTarget> Targets => _writers.Keys;

    /// <summary>Removable/USB disks eligible as USB targets.</summary>
    public IReadOnlyList<TargetDisk> ListRemovableDrives(bool includeUsbHardDisks = false) =>
        new Storage.DiskEnumerator().ListWritableMedia(includeUsbHardDisks);

    /// <summary>Runs the request through the writer registered for its <see cref="MediaTarget"/>.</summary>
    public MediaWriteResult Write(MediaRequest request, IProgress<WriteProgress>? progress = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An unregistered target fails before any writer runs. The message names the composition
        // step for InPlaceWinRe because that writer is the one that can legitimately be absent.
        if (!_writers.TryGetValue(request.Target, out IMediaWriter? writer))
            throw new NotSupportedException($"No writer for {request.Target} was composed into this facade" +
                (request.Target == MediaTarget.InPlaceWinRe
                    ? " (pass Core's InPlaceWinReWriter to CreateDefault)."
                    : "."));

        return writer.Write(request, progress, token);
    }
}
