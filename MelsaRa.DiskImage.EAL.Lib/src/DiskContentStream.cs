/*
 * Read-only seekable stream base whose subclasses supply positioned ReadAt and, optionally,
 * WriteAt. Read, Write and Seek all run through one shared cursor. Subclasses read the protected
 * Disposed flag to refuse use after disposal.
 */
using System.IO;

namespace MelsaRa.DiskImage.EAL.Lib;

internal abstract class DiskContentStream : Stream
{
    private long _position;

    protected bool Disposed;

    public override bool CanRead => !Disposed;
    public override bool CanSeek => !Disposed;
    public override bool CanWrite => false;

    public override long Position
    {
        get => _position;
        set
        {
            ObjectDisposedException.ThrowIf(Disposed, this);
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _position = value;
        }
    }

    /// <summary>
    /// Must return 0 at or past the end so that DiskBytes.ReadExactly can stop with
    /// EndOfStreamException.
    /// </summary>
    public abstract int ReadAt(long position, Span<byte> buffer);

    public virtual void WriteAt(long position, ReadOnlySpan<byte> buffer)
    {
        throw new NotSupportedException("The disk is read-only.");
    }

    public override int Read(byte[] buffer, int offset, int count)
        => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(Disposed, this);
        // The cursor moves by the count actually read, which may be less than the buffer.
        int read = ReadAt(_position, buffer);
        _position += read;
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
        => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(Disposed, this);
        // The cursor moves only if WriteAt returns, so the default NotSupportedException leaves it
        // unchanged.
        WriteAt(_position, buffer);
        _position += buffer.Length;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        long start = origin switch
        {
            SeekOrigin.Begin => 0,
            SeekOrigin.Current => Position,
            SeekOrigin.End => Length,
            _ => throw new ArgumentOutOfRangeException(nameof(origin))
        };

        // Goes through the Position setter, so a negative result throws
        // ArgumentOutOfRangeException and an overflowing sum throws OverflowException; positions
        // past Length are allowed.
        Position = checked(start + offset);
        return Position;
    }

    public override void SetLength(long value)
        => throw new NotSupportedException("A virtual disk has a fixed virtual capacity.");

    public override void Flush() => ObjectDisposedException.ThrowIf(Disposed, this);

    protected override void Dispose(bool disposing)
    {
        Disposed = true;
        base.Dispose(disposing);
    }
}
