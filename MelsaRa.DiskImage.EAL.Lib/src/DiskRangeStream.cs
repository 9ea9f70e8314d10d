/*
 * Exposes a fixed window of another disk stream, such as one volume. Offsets are shifted by the
 * start, reads are clipped to the window, and Dispose leaves the wrapped disk open.
 */
using System.IO;

namespace MelsaRa.DiskImage.EAL.Lib;

internal sealed class DiskRangeStream : DiskContentStream
{
    private readonly DiskContentStream _disk;
    private readonly long _start;
    private readonly long _length;

    internal DiskRangeStream(DiskContentStream disk, long start, long length)
    {
        // Comparing against disk.Length - length avoids overflowing start + length; with a disk of
        // 1000, start 900 and length 200, 900 > 800 throws.
        if (start < 0 || length < 0 || start > disk.Length - length)
            throw new InvalidDataException("The volume lies outside the disk.");

        _disk = disk;
        _start = start;
        _length = length;
    }

    public override long Length => _length;
    public override bool CanWrite => !Disposed && _disk.CanWrite;

    public override int ReadAt(long position, Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(Disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(position);

        if (position >= Length)
            return 0;

        // Clips the read to the window: with Length 100, position 90 and a 32-byte buffer, only 10
        // bytes are read, from disk offset start + 90.
        var length = buffer[..(int) Math.Min(buffer.Length, Length - position)];
        return _disk.ReadAt(checked(_start + position), length);
    }

    public override void WriteAt(long position, ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(Disposed, this);

        // A write must fit the window entirely; no partial write is made.
        if (position < 0 || position > Length - buffer.Length)
            throw new IOException("Write extends beyond the volume.");

        _disk.WriteAt(checked(_start + position), buffer);
    }

    public override void Flush() => _disk.Flush();
}
