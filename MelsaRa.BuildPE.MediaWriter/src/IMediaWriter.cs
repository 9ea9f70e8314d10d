namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// One writer per <see cref="MediaTarget"/>; the facade dispatches a request to it.
/// </summary>
public interface IMediaWriter
{
    /// <summary>The target this writer handles.</summary>
    MediaTarget Target { get; }

    /// <summary>Writes the request.</summary>
    MediaWriteResult Write(MediaRequest request, IProgress<WriteProgress>? progress = null, CancellationToken ct = default);
}
