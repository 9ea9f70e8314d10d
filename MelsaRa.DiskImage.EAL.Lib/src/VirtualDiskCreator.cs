/*
 * Writes a new, empty VHD or VHDX image file that is fixed, dynamic or differencing against an
 * existing parent image. Create makes both paths absolute and opens the parent read-only, which
 * supplies the child's length, geometry and identifiers. It picks the format from the child path
 * and hands off to CreateVhd or CreateVhdx. Each writer builds its structures in memory, sizes the
 * file with SetLength so that unwritten ranges read as zeros, writes each structure at an absolute
 * offset, and flushes to the device before returning.
 */
using System.Buffers.Binary;
using System.IO;

namespace MelsaRa.DiskImage.EAL.Lib;

internal static class VirtualDiskCreator
{
    private const long MiB = 1024L * 1024;
    /// <summary>
    /// The 2 MiB block size is used for both VHD dynamic blocks and VHDX payload blocks; block
    /// counts round up, so 5 MiB of capacity needs 3 blocks.
    /// </summary>
    private const int BlockSize = 2 * 1024 * 1024;

    internal static void Create(string path, long capacity, bool fixedSize, string? parent = null)
    {
        // Both paths are made absolute so the self-parent test compares like with like and the
        // relative locator paths are computed from real directories; the test ignores case.
        path = Path.GetFullPath(path);
        parent = parent is null ? null : Path.GetFullPath(parent);
        if (string.Equals(path, parent, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("A disk cannot replace its own parent.", nameof(path));
        }
        using ImageContentStream? parentImage = parent is null ? null : ImageContentStream.Open(parent, FileAccess.Read, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        DiskImageEAL.ImageFormat format = VirtualDiskHandler.DetectFormat(path);
        // A VHD child needs a VhdContentStream parent, and any other child format needs a parent
        // that is not one.
        if (parentImage is not null && (format == DiskImageEAL.ImageFormat.VHDImage) != (parentImage is VhdContentStream))
        {
            throw new ArgumentException("Parent and child disk formats must match.", nameof(parent));
        }
        // With a parent, the requested capacity is ignored and the child takes the parent's
        // length; otherwise it is aligned to a 512-byte multiple. Zero or negative results are
        // rejected next.
        capacity = parentImage?.Length ?? DiskBytes.Align(capacity, 512);
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (format == DiskImageEAL.ImageFormat.VHDImage) CreateVhd(path, capacity, fixedSize, parent, parentImage); else CreateVhdx(path, capacity, fixedSize, parent, parentImage as VhdxContentStream);
    }

    private static void Be32(Span<byte> bytes, int offset, uint value) => BinaryPrimitives.WriteUInt32BigEndian(bytes[offset..], value);
    private static void Be64(Span<byte> bytes, int offset, ulong value) => BinaryPrimitives.WriteUInt64BigEndian(bytes[offset..], value);
    /// <summary>
    /// The checksum field is zeroed first so it does not count itself; every byte of the whole
    /// array is then summed and the one's complement is stored big-endian. The footer uses an
    /// offset of 64 and the dynamic header an offset of 36.
    /// </summary>
    private static void VhdChecksum(byte[] bytes, int offset)
    {
        Be32(bytes, offset, 0); uint sum = 0;
        foreach (byte value in bytes) sum += value;
        Be32(bytes, offset, ~sum);
    }
    /// <summary>
    /// Counts seconds since 2000-01-01 UTC. Earlier times clamp to 0, and the checked cast throws
    /// once the count passes the uint range.
    /// </summary>
    private static uint VhdTime(DateTime time) => checked((uint)Math.Max(0, (time.ToUniversalTime() - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds));
    /// <summary>
    /// A positional write that neither reads nor moves the stream's Position, so writes can go in
    /// any order.
    /// </summary>
    private static void Write(FileStream file, long offset, ReadOnlySpan<byte> bytes) => RandomAccess.Write(file.SafeFileHandle, bytes, offset);

    private static void CreateVhd(string path, long capacity, bool fixedSize, string? parentPath, ImageContentStream? parent)
    {
        if (capacity > 2040L * 1024 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(capacity), "VHD capacity exceeds 2040 GiB.");
        // A parent always wins over fixedSize, so a fixed request with a parent still yields a
        // differencing file.
        bool fixedFile = fixedSize && parent is null;
        byte[] footer = new byte[512];
        "conectix"u8.CopyTo(footer);
        // The data offset is all-ones for a fixed file, which has no dynamic header. Otherwise it
        // is 512, which points just past the leading footer copy.
        Be32(footer, 8, 2); Be32(footer, 12, 65536); Be64(footer, 16, fixedFile ? ulong.MaxValue : 512);
        Be32(footer, 24, VhdTime(DateTime.UtcNow)); "OOEI"u8.CopyTo(footer.AsSpan(28)); Be32(footer, 32, 65536); "Wi2k"u8.CopyTo(footer.AsSpan(36));
        Be64(footer, 40, (ulong)capacity); Be64(footer, 48, (ulong)capacity);
        // Checked casts throw if the cylinder, head or sector counts do not fit the 16-bit and
        // 8-bit footer fields.
        Geometry geometry = parent?.Geometry ?? Geometry.FromCapacity(capacity, 512);
        BinaryPrimitives.WriteUInt16BigEndian(footer.AsSpan(56), checked((ushort)geometry.Cylinders));
        footer[58] = checked((byte)geometry.HeadsPerCylinder); footer[59] = checked((byte)geometry.SectorsPerTrack);
        // The disk type is 4 with a parent, 2 for a fixed file and 3 otherwise.
        Be32(footer, 60, (uint)(parent is not null ? 4 : fixedFile ? 2 : 3));
        // The checksum is computed last, after every other footer field is set.
        Guid.NewGuid().TryWriteBytes(footer.AsSpan(68, 16), bigEndian: true, out _); VhdChecksum(footer, 64);
        if (fixedFile)
        {
            // A fixed file is the raw data followed by the footer; for example, 1 MiB of capacity
            // gives a 1048576 + 512 byte file with the footer at 1048576.
            using var fixedDisk = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            fixedDisk.SetLength(checked(capacity + 512));
            Write(fixedDisk, capacity, footer);
            fixedDisk.Flush(true);
            return;
        }
        // Rounds up: 5 MiB gives (5242880 + 2097151) / 2097152 = 3 blocks.
        int blockCount = checked((int)((capacity + BlockSize - 1) / BlockSize));
        // Entries filled with 0xFF mark every block as unallocated. The table is padded to whole
        // sectors, so 3 blocks need 12 bytes and get 512.
        byte[] bat = new byte[(int)DiskBytes.Align(blockCount * 4L, 512)]; Array.Fill(bat, (byte)0xFF);
        byte[] dynamic = new byte[1024];
        "cxsparse"u8.CopyTo(dynamic); Be64(dynamic, 8, ulong.MaxValue); Be64(dynamic, 16, 512 + 1024);
        Be32(dynamic, 24, 65536); Be32(dynamic, 28, (uint)blockCount); Be32(dynamic, 32, BlockSize);
        // Locator data follows the BAT; with 3 blocks it starts at 512 + 1024 + 512 = 2048.
        long locatorOffset = 512 + 1024 + bat.Length;
        var locators = new List<(long Offset, byte[] Bytes)>();
        if (parent is not null)
        {
            // A differencing header records the parent's identifier, its last write time, and its
            // file name in UTF-16 big-endian, truncated to 512 bytes.
            parent.Identifier.TryWriteBytes(dynamic.AsSpan(40, 16), bigEndian: true, out _);
            Be32(dynamic, 56, VhdTime(File.GetLastWriteTimeUtc(parentPath!)));
            byte[] name = System.Text.Encoding.BigEndianUnicode.GetBytes(Path.GetFileName(parentPath!));
            name.AsSpan(0, Math.Min(512, name.Length)).CopyTo(dynamic.AsSpan(64));
            // Writes two locators, the relative path tagged W2ru and then the absolute path tagged
            // W2ku, each in a 24-byte entry from offset 576. The path bytes are UTF-16
            // little-endian in sector-padded space: a 40-character path is 80 bytes but reserves
            // 512, so the next locator moves 512 on.
            string[] paths = [Path.GetRelativePath(Path.GetDirectoryName(path)!, parentPath!), parentPath!];
            for (int index = 0; index < paths.Length; index++)
            {
                byte[] value = System.Text.Encoding.Unicode.GetBytes(paths[index]);
                int entry = 576 + index * 24;
                System.Text.Encoding.ASCII.GetBytes(index == 0 ? "W2ru" : "W2ku").CopyTo(dynamic, entry);
                int space = checked((int)DiskBytes.Align(value.Length, 512));
                Be32(dynamic, entry + 4, (uint)space); Be32(dynamic, entry + 8, (uint)value.Length); Be64(dynamic, entry + 16, (ulong)locatorOffset);
                locators.Add((locatorOffset, value)); locatorOffset += space;
            }
        }
        // Summed only after the parent fields are filled in.
        VhdChecksum(dynamic, 36);
        using var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        // The trailing footer copy sits at locatorOffset, so the file length is exactly the end of
        // that footer.
        file.SetLength(checked(locatorOffset + 512));
        Write(file, 0, footer); Write(file, 512, dynamic); Write(file, 512 + 1024, bat);
        foreach (var (offset, bytes) in locators) Write(file, offset, bytes);
        Write(file, locatorOffset, footer); file.Flush(true);
    }

    private static byte[] UInt32(uint value) { var result = new byte[4]; DiskBytes.Put32(result, 0, value); return result; }
    private static byte[] UInt64(ulong value) { var result = new byte[8]; DiskBytes.Put64(result, 0, value); return result; }

    /// <summary>
    /// Builds a key/value table: a 20-byte header holding a fixed type GUID and the entry count at
    /// 18, then one 12-byte entry per pair (key offset, value offset, key length, value length),
    /// then the UTF-16 strings. Offsets count from the start of the table. The first key
    /// "parent_linkage" takes 28 bytes at 56, and its 38-character braced GUID value takes 76 bytes
    /// at 84.
    /// </summary>
    private static byte[] ParentLocator(string path, string parentPath, Guid linkage)
    {
        (string Name, string Value)[] entries = [("parent_linkage", linkage.ToString("B")),
            ("relative_path", Path.GetRelativePath(Path.GetDirectoryName(path)!, parentPath)),
            ("absolute_win32_path", parentPath)];
        // Twice the character count equals the UTF-16 byte count, so the buffer is exactly 56
        // bytes plus the strings.
        byte[] result = new byte[20 + entries.Length * 12 + entries.Sum(entry => 2 * entry.Name.Length + 2 * entry.Value.Length)];
        new Guid("B04AEFB7-D19E-4A81-B789-25B8E9445913").TryWriteBytes(result);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(18), (ushort)entries.Length);
        int data = 20 + entries.Length * 12;
        for (int index = 0; index < entries.Length; index++)
        {
            int entry = 20 + index * 12;
            byte[] name = System.Text.Encoding.Unicode.GetBytes(entries[index].Name), value = System.Text.Encoding.Unicode.GetBytes(entries[index].Value);
            DiskBytes.Put32(result, entry, (uint)data); name.CopyTo(result, data); data += name.Length;
            DiskBytes.Put32(result, entry + 4, (uint)data); value.CopyTo(result, data); data += value.Length;
            BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(entry + 8), checked((ushort)name.Length));
            BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(entry + 10), checked((ushort)value.Length));
        }
        return result;
    }

    private static void CreateVhdx(string path, long capacity, bool fixedSize, string? parentPath, VhdxContentStream? parent)
    {
        if (capacity > 64L * 1024 * 1024 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(capacity), "VHDX capacity exceeds 64 TiB.");
        // A child inherits the parent's logical sector size; otherwise the size is 512.
        int logicalSectorSize = parent?.Geometry.BytesPerSector ?? 512;
        long payload = (capacity + BlockSize - 1) / BlockSize;
        // Payload blocks covered by one sector-bitmap chunk; with 512-byte sectors and 2 MiB
        // blocks this is 2^23 * 512 / 2^21 = 2048.
        long chunkRatio = ((1L << 23) * logicalSectorSize) / BlockSize;
        // Without a parent, the BAT holds the payload entries plus one bitmap entry between each
        // full chunk: 3 blocks give 3 entries. A differencing disk reserves whole chunks of
        // chunkRatio + 1 entries, so 3 blocks give 2049 entries (16392 bytes). Either size is
        // aligned to 1 MiB.
        long required = DiskBytes.Align(checked(((parent is null ? payload + (payload - 1) / chunkRatio : (payload + chunkRatio - 1) / chunkRatio * (chunkRatio + 1))) * 8L), MiB);
        // The BAT starts at 2 MiB, the 1 MiB metadata region follows it, and data follows that; a
        // 1 MiB BAT puts metadata at 3 MiB and data at 4 MiB.
        long batOffset = 2 * (int)MiB, metadataOffset = batOffset + required, dataOffset = metadataOffset + MiB;
        byte[] fileParameters = new byte[8];
        // The second field holds 2 with a parent, 1 for a fixed disk and 0 otherwise.
        DiskBytes.Put32(fileParameters, 0, BlockSize); DiskBytes.Put32(fileParameters, 4, (uint)(parent is not null ? 2 : fixedSize ? 1 : 0));
        var entries = new List<(Guid Item, byte[] Data, uint Flags)>
        {
            (new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B"), fileParameters, 4),
            (new("2FA54224-CD1B-4876-B211-5DBED83BF4B8"), UInt64((ulong)capacity), 6),
            (new("BECA12AB-B2E6-4523-93EF-C309E000C746"), Guid.NewGuid().ToByteArray(), 6),
            (new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F"), UInt32((uint)logicalSectorSize), 6),
            (new("CDA348C7-445D-4471-9CC9-E9885251C556"), UInt32((uint)logicalSectorSize), 6),
        };
        if (parent is not null) entries.Add((new("A8D35F2D-B30B-454D-ABF7-D3D84834AB0C"), ParentLocator(path, parentPath!, parent.DataWriteIdentifier), 4));
        // Table entries are 32 bytes each from offset 32. Item data starts at 64 KiB, with each
        // item aligned to 8 bytes.
        byte[] metadata = new byte[MiB]; "metadata"u8.CopyTo(metadata);
        BinaryPrimitives.WriteUInt16LittleEndian(metadata.AsSpan(10), (ushort)entries.Count);
        int itemOffset = 64 * 1024;
        for (int index = 0; index < entries.Count; index++)
        {
            int table = 32 + index * 32; var (item, data, flags) = entries[index];
            itemOffset = checked((int)DiskBytes.Align(itemOffset, 8));
            // Only long parent paths can make the items overrun the 1 MiB region.
            if (itemOffset > metadata.Length - data.Length) throw new IOException("VHDX parent metadata exceeds its region.");
            item.TryWriteBytes(metadata.AsSpan(table, 16));
            DiskBytes.Put32(metadata, table + 16, (uint)itemOffset); DiskBytes.Put32(metadata, table + 20, (uint)data.Length); DiskBytes.Put32(metadata, table + 24, flags);
            data.CopyTo(metadata, itemOffset); itemOffset += data.Length;
        }
        // The region table has two entries, the BAT and the metadata, each with offset, length and
        // a flag of 1. Its CRC covers all 64 KiB with the checksum field zeroed.
        byte[] region = new byte[64 * 1024]; "regi"u8.CopyTo(region); DiskBytes.Put32(region, 8, 2);
        new Guid("2DC27766-F623-4200-9D64-115E9BFD4A08").TryWriteBytes(region.AsSpan(16, 16));
        DiskBytes.Put64(region, 32, (ulong)batOffset); DiskBytes.Put32(region, 40, checked((uint)required)); DiskBytes.Put32(region, 44, 1);
        new Guid("8B7CA206-4790-4B9A-B8FE-575F050F886E").TryWriteBytes(region.AsSpan(48, 16));
        DiskBytes.Put64(region, 64, (ulong)metadataOffset); DiskBytes.Put32(region, 72, (uint)MiB); DiskBytes.Put32(region, 76, 1);
        DiskBytes.Put32(region, 4, DiskBytes.Crc(region, zeroOffset: true));
        byte[] header = new byte[4096]; "head"u8.CopyTo(header);
        Guid.NewGuid().TryWriteBytes(header.AsSpan(16, 16)); Guid.NewGuid().TryWriteBytes(header.AsSpan(32, 16));
        // The log length and log offset are both 1 MiB, which fills the space between the headers
        // and the BAT at 2 MiB.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(66), 1); DiskBytes.Put32(header, 68, (uint)MiB); DiskBytes.Put64(header, 72, MiB);
        byte[] identifier = new byte[64 * 1024]; "vhdxfile"u8.CopyTo(identifier);
        System.Text.Encoding.Unicode.GetBytes("DiskImage EAL").CopyTo(identifier, 8);
        using var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        // A fixed disk adds the payload, so 5 MiB of capacity with data at 4 MiB gives a 4 + 6 =
        // 10 MiB file.
        file.SetLength(checked(dataOffset + (fixedSize && parent is null ? checked(payload * BlockSize) : 0)));
        Write(file, 0, identifier);
        // Two header copies, at 64 KiB and 128 KiB, carry sequence numbers 1 and 2. The shared
        // buffer's checksum field is cleared before each recompute so the old CRC is not included.
        for (int copy = 0; copy < 2; copy++) { DiskBytes.Put64(header, 8, (ulong)copy + 1); DiskBytes.Put32(header, 4, 0); DiskBytes.Put32(header, 4, DiskBytes.Crc(header, zeroOffset: true)); Write(file, (copy + 1) * 64 * 1024, header); }
        // Both region table copies are identical, at 192 KiB and 256 KiB.
        Write(file, 3 * 64 * 1024, region); Write(file, 4 * 64 * 1024, region); Write(file, metadataOffset, metadata);
        // Dynamic and differencing BATs stay all zero from SetLength.
        if (fixedSize && parent is null)
        {
            Span<byte> pointer = stackalloc byte[8];
            for (long block = 0; block < payload; block++)
            {
                // Block offsets are MiB-aligned, which leaves the low bits free for state 6. The
                // index skips one bitmap slot after each chunkRatio blocks, so block 2048 lands at
                // entry 2049.
                DiskBytes.Put64(pointer, 0, (ulong)(dataOffset + block * BlockSize) | 6);
                Write(file, batOffset + (block + block / chunkRatio) * 8, pointer);
            }
        }
        file.Flush(true);
    }
}
