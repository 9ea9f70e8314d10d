using System.Buffers.Binary;

namespace MelsaRa.DiskImage.EAL.Lib;

/// <summary>
/// Read-only view of a fixed VHD whose footer the regular reader refuses: a footer with a stale
/// checksum, or one cut to 511 bytes by older tools. The footer is taken as found and the data is
/// read in place.
/// </summary>
internal sealed class VhdFooterNormalizingStream : ImageContentStream
{
    private readonly long _capacity;
    private readonly Geometry _geometry;
    private readonly Guid _id;
    private readonly bool _ownsFile;

    private VhdFooterNormalizingStream(FileStream file, bool ownsFile, byte[] footer) : base(file)
    {
        _ownsFile = ownsFile;
        _capacity = (long)BinaryPrimitives.ReadUInt64BigEndian(footer.AsSpan(48));
        _geometry = new Geometry(BinaryPrimitives.ReadUInt16BigEndian(footer.AsSpan(56)), footer[58], footer[59], 512);
        _id = new Guid(footer.AsSpan(68, 16), true);
    }

    /// <summary>
    /// Null when no fixed-disk footer is found; the file then stays with the caller.
    /// </summary>
    internal static VhdFooterNormalizingStream TryCreate(FileStream file, bool ownsFile)
    {
        foreach (int size in new[] { 512, 511 })
        {
            if (file.Length < size)
                continue;
            var footer = new byte[512];
            RandomAccess.Read(file.SafeFileHandle, footer.AsSpan(0, size), file.Length - size);
            if (!footer.AsSpan(0, 8).SequenceEqual("conectix"u8) || BinaryPrimitives.ReadUInt32BigEndian(footer.AsSpan(60)) != 2)
                continue;
            long capacity = (long)BinaryPrimitives.ReadUInt64BigEndian(footer.AsSpan(48));
            if (capacity > 0 && capacity % 512 == 0 && capacity <= file.Length - size)
                return new VhdFooterNormalizingStream(file, ownsFile, footer);
        }
        return null;
    }

    public override long Length => _capacity;
    public override Geometry Geometry => _geometry;
    public override bool CanWrite => false;
    internal override Guid Identifier => _id;
    internal override VirtualDiskType DiskType => VirtualDiskType.Fixed;

    public override int ReadAt(long position, Span<byte> buffer)
    {
        int count = Limit(position, buffer.Length);
        lock (Gate) ReadFile(position, buffer[..count]);
        return count;
    }

    protected override void Dispose(bool disposing)
    {
        if (_ownsFile)
            base.Dispose(disposing);
        else
            Disposed = true;
    }
}
