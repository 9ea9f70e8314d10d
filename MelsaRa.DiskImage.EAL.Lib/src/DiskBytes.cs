using System.Buffers.Binary;
using System.IO;

namespace MelsaRa.DiskImage.EAL.Lib;

internal static class DiskBytes
{
    internal static ushort U16(ReadOnlySpan<byte> b, int p)
        => BinaryPrimitives.ReadUInt16LittleEndian(b[p..]);

    internal static uint U32(ReadOnlySpan<byte> b, int p)
        => BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);

    internal static ulong U64(ReadOnlySpan<byte> b, int p)
        => BinaryPrimitives.ReadUInt64LittleEndian(b[p..]);

    /// <summary>
    /// Values above long.MaxValue throw OverflowException instead of turning negative.
    /// </summary>
    internal static long L64(ReadOnlySpan<byte> b, int p)
        => checked((long) U64(b, p));

    internal static void Put32(Span<byte> b, int p, uint v)
        => BinaryPrimitives.WriteUInt32LittleEndian(b[p..], v);

    internal static void Put64(Span<byte> b, int p, ulong v)
        => BinaryPrimitives.WriteUInt64LittleEndian(b[p..], v);

    /// <summary>
    /// Rounds up to a multiple of alignment, for example Align(1000, 512) gives 1024. Alignment
    /// must be positive.
    /// </summary>
    internal static long Align(long value, long alignment)
        => checked(((value + alignment - 1) / alignment) * alignment);

    /// <summary>
    /// Keeps reading until the buffer is full, because ReadAt may return fewer bytes than asked. A
    /// zero-length read before that throws EndOfStreamException.
    /// </summary>
    internal static void ReadExactly(DiskContentStream source, long position, Span<byte> buffer)
    {
        while (!buffer.IsEmpty)
        {
            int read = source.ReadAt(position, buffer);
            if (read == 0)
                throw new EndOfStreamException();

            position += read;
            buffer = buffer[read..];
        }
    }

    /// <summary>
    /// Reflected CRC-32, starting at all ones and inverted at the end. Castagnoli selects the
    /// CRC-32C polynomial, otherwise the standard one (GPT) is used. zeroOffset gives the VHDX
    /// checksum: CRC-32C with the checksum field at offset 4 read as zero.
    /// </summary>
    internal static uint Crc(ReadOnlySpan<byte> bytes, bool castagnoli = false, bool zeroOffset = false)
    {
        uint crc = uint.MaxValue;
        uint polynomial = castagnoli || zeroOffset ? 0x82F63B78 : 0xEDB88320;
        for (int index = 0; index < bytes.Length; index++)
        {
            crc ^= zeroOffset && index is >= 4 and < 8 ? (byte)0 : bytes[index];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0U : polynomial);
        }

        return ~crc;
    }
}
