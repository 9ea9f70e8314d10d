namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>A seekable <see cref="Stream"/> as a target - the testable face of the disk handle.</summary>
/// <remarks>Lets deployment and format be verified against files instead of real storage.</remarks>
internal sealed class StreamBlockTarget(Stream stream) : IBlockTarget
{
    private readonly Stream stream = stream;

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        // Every write seeks first, so writes may arrive in any order, as Format's backup-first
        // sequence needs.
        stream.Position = offset;
        stream.Write(data);
    }

    public void Flush() => stream.Flush();
}
