/*
 * Reads and writes dynamic, fixed and differencing VHDX images by mapping each virtual offset to a
 * BAT entry and then to a payload block in the file, a parent image, or zeros. The constructor
 * validates everything before use: header pair, log bounds, region table, metadata items, geometry
 * and BAT size, and for a child image the parent chain and its linkage. ReadAt and WriteAt walk a
 * request one block at a time under the shared Gate lock. The first write rewrites both headers
 * once with new identifiers. After that, an unallocated or partial block is filled in full at the
 * end of the file before its BAT entry is pointed at it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// Dynamic and differencing VHDX reader and writer.
    /// </summary>
    internal sealed class VhdxContentStream : ImageContentStream
    {
        private const long MiB = 1024 * 1024;
        private readonly long _capacity;
        private readonly long _batOffset, _batLength;
        private readonly int _blockSize, _sectorSize;
        /// <summary>
        /// Number of payload BAT entries between sector-bitmap entries; for example, 512-byte
        /// sectors and 32 MiB blocks give 8 MiB * 512 / 32 MiB = 128.
        /// </summary>
        private readonly long _chunkRatio;
        private readonly Guid _id;
        /// <summary>
        /// Starts as the header's data write GUID and is replaced by BeginWrite; a child's
        /// parent_linkage must equal its parent's value.
        /// </summary>
        private Guid _dataWriteId;
        private readonly byte[] _header;
        private readonly bool _hasParent, _fixed;
        /// <summary>
        /// Makes BeginWrite run once per instance, so headers are rewritten only before the first
        /// write.
        /// </summary>
        private bool _writeStarted;
        /// <summary>
        /// File ranges that payload extents must not overlap: the first MiB from the start, then
        /// the log and every region added by the constructor.
        /// </summary>
        private readonly List<(long Offset, long Length)> _reserved = [(0, MiB)];

        public override long Length => _capacity;
        public override Geometry Geometry => Geometry.FromCapacity(_capacity, _sectorSize);
        internal override Guid Identifier => _id;
        internal Guid DataWriteIdentifier => _dataWriteId;
        internal override VirtualDiskType DiskType =>
            !_hasParent ? (_fixed ? VirtualDiskType.Fixed : VirtualDiskType.Dynamic) : VirtualDiskType.Differencing;

        /// <summary>
        /// Returns the structure only if it lies inside the file, starts with the signature and its
        /// stored checksum at offset 4 matches; otherwise it returns null so the caller can try the
        /// other copy.
        /// </summary>
        private byte[] ReadChecked(long offset, int length, ReadOnlySpan<byte> signature)
        {
            if (offset > File.Length - length) return null;
            var bytes = ReadFile(offset, length);
            if (!bytes.AsSpan(0, signature.Length).SequenceEqual(signature)) return null;
            // The checksum field is zeroed before the checksum is computed over the block, so that
            // field does not count toward its own value.
            uint stored = DiskBytes.U32(bytes, 4);
            DiskBytes.Put32(bytes, 4, 0);
            return DiskBytes.Crc(bytes, true) == stored ? bytes : null;
        }

        /// <summary>
        /// The ancestors set is passed on to the parent open so that a cycle in the chain is
        /// caught; after a failed linkage check the opened parent is disposed before the exception
        /// is thrown.
        /// </summary>
        internal VhdxContentStream(FileStream file, string path, HashSet<string> ancestors) : base(file)
        {
            if (file.Length < MiB || !ReadFile(0, 8).AsSpan().SequenceEqual("vhdxfile"u8))
                throw new InvalidDataException("Invalid VHDX signature.");

            var h1 = ReadChecked(64 * 1024, 4096, "head"u8);
            var h2 = ReadChecked(128 * 1024, 4096, "head"u8);
            // With both headers valid, the one with the larger sequence number at offset 8 is
            // used, and h1 wins a tie; if only one is valid, that one is used.
            var header = h1 is null ? h2 ?? throw new InvalidDataException("Neither VHDX header is valid.") :
                (h2 is not null && DiskBytes.U64(h2, 8) > DiskBytes.U64(h1, 8) ? h2 : h1);
            _header = header;
            if (DiskBytes.U16(header, 66) != 1) throw new InvalidDataException("Unsupported VHDX version.");
            // A non-empty GUID here means log entries are pending, and they are not replayed, so
            // such images are refused.
            if (new Guid(header.AsSpan(48, 16)) != Guid.Empty)
                throw new InvalidDataException("The VHDX requires transaction log recovery before it can be opened offline.");

            uint logLength = DiskBytes.U32(header, 68);
            long logOffset = DiskBytes.L64(header, 72);
            if (logLength != 0)
            {
                // A zero log length skips these checks; otherwise the log must be MiB-aligned, lie
                // past the first MiB and fit in the file before it is reserved.
                if (logOffset < MiB || logOffset % MiB != 0 || logLength % MiB != 0 ||
                    logOffset > file.Length - (long)logLength)
                    throw new InvalidDataException("Invalid VHDX log region bounds.");
                _reserved.Add((logOffset, logLength));
            }
            _dataWriteId = new Guid(header.AsSpan(32, 16));

            // The backup region table is authoritative when the primary is
            // damaged, but both copies are bound to the same header.
            var regions = ReadChecked(192 * 1024, 64 * 1024, "regi"u8) ??
                          ReadChecked(256 * 1024, 64 * 1024, "regi"u8) ??
                          throw new InvalidDataException("Neither VHDX region table is valid.");
            // The entry count is checked before the loop so that entry offsets (16 + i*32) stay
            // inside the 64 KiB table.
            if (DiskBytes.U32(regions, 8) > 2047) throw new InvalidDataException("Invalid VHDX region count.");
            long metadataOffset = 0, metadataLength = 0;
            for (long i = 0; i < DiskBytes.U32(regions, 8); i++)
            {
                int entry = 16 + (int)i * 32;
                var type = new Guid(regions.AsSpan(entry, 16));
                long offset = DiskBytes.L64(regions, entry + 16);
                uint length = DiskBytes.U32(regions, entry + 24);
                // Every region must be non-empty, MiB-aligned, past the first MiB, inside the file
                // and clear of all ranges reserved so far, which rules out overlap with the log
                // and with earlier regions.
                if (offset < MiB || offset % MiB != 0 || length == 0 || length % MiB != 0 ||
                    offset > File.Length - length)
                    throw new InvalidDataException("Invalid VHDX region bounds.");
                if (_reserved.Any(r => offset < r.Offset + r.Length && r.Offset < offset + (long)length))
                    throw new InvalidDataException("VHDX regions overlap.");
                _reserved.Add((offset, length));
                // Only the BAT and metadata regions are used; any other region is skipped unless
                // bit 0 of its flags marks it as required.
                if (type == new Guid("2DC27766-F623-4200-9D64-115E9BFD4A08"))
                    (_batOffset, _batLength) = (offset, length);
                else if (type == new Guid("8B7CA206-4790-4B9A-B8FE-575F050F886E"))
                    (metadataOffset, metadataLength) = (offset, length);
                else if ((DiskBytes.U32(regions, entry + 28) & 1) != 0)
                    throw new InvalidDataException("Unknown required VHDX region.");
            }
            // An offset of zero means that region type never appeared, because valid regions start
            // at or past 1 MiB.
            if (_batOffset == 0 || metadataOffset == 0)
                throw new InvalidDataException("Required VHDX regions are missing.");

            var metadata = ReadFile(metadataOffset, 64 * 1024);
            if (!metadata.AsSpan(0, 8).SequenceEqual("metadata"u8))
                throw new InvalidDataException("Invalid VHDX metadata signature.");
            int itemCount = DiskBytes.U16(metadata, 10);
            if (itemCount > 2047) throw new InvalidDataException("Invalid VHDX metadata count.");
            var values = new Dictionary<Guid, byte[]>();
            var required = new HashSet<Guid>
            {
                new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B"), new("2FA54224-CD1B-4876-B211-5DBED83BF4B8"),
                new("BECA12AB-B2E6-4523-93EF-C309E000C746"), new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F"),
                new("CDA348C7-445D-4471-9CC9-E9885251C556"), new("A8D35F2D-B30B-454D-ABF7-D3D84834AB0C")
            };
            for (int i = 0; i < itemCount; i++)
            {
                // Metadata table entries are 32 bytes and start at 32: GUID, then offset at +16,
                // length at +20 and flags at +24.
                int entry = 32 + i * 32;
                uint itemOffset = DiskBytes.U32(metadata, entry + 16), itemLength = DiskBytes.U32(metadata, entry + 20);
                var id = new Guid(metadata.AsSpan(entry, 16));
                // Flag value 4 marks an item as required, and a required item outside the six
                // known GUIDs cannot be interpreted, so opening fails.
                if ((DiskBytes.U32(metadata, entry + 24) & 4) != 0 && !required.Contains(id))
                    throw new InvalidDataException("Unknown required VHDX metadata item.");
                // Items must start past the 64 KiB table, be at most 1 MiB and end inside the
                // metadata region.
                if (itemOffset < 64 * 1024 || itemLength > MiB ||
                    itemOffset > metadataLength - itemLength)
                    throw new InvalidDataException("Invalid VHDX metadata bounds.");
                if (!values.TryAdd(new Guid(metadata.AsSpan(entry, 16)), ReadFile(metadataOffset + itemOffset, (int)itemLength)))
                    throw new InvalidDataException("Duplicate VHDX metadata item.");
            }

            // Looks up a parsed item and checks its minimum length, so the fixed-offset reads
            // below stay inside it.
            byte[] Require(string id, int size)
            {
                if (!values.TryGetValue(new Guid(id), out var bytes) || bytes.Length < size)
                    throw new InvalidDataException("A required VHDX metadata item is missing.");
                return bytes;
            }
            var info = Require("CAA16737-FA36-4D43-B3B6-33F0AA44E76B", 8);
            _blockSize = checked((int)DiskBytes.U32(info, 0));
            // Bit 0 sets a fixed image and bit 1 a child image; any other bit fails the geometry
            // check below.
            uint flags = DiskBytes.U32(info, 4);
            (_fixed, _hasParent) = ((flags & 1) != 0, (flags & 2) != 0);
            _capacity = DiskBytes.L64(Require("2FA54224-CD1B-4876-B211-5DBED83BF4B8", 8), 0);
            _sectorSize = checked((int)DiskBytes.U32(Require("8141BF1D-A96F-4709-BA47-F233A8FAAB5F", 4), 0));
            uint physicalSize = DiskBytes.U32(Require("CDA348C7-445D-4471-9CC9-E9885251C556", 4), 0);
            _id = new Guid(Require("BECA12AB-B2E6-4523-93EF-C309E000C746", 16));
            // Sector sizes must be 512 or 4096, capacity a whole number of sectors, and block size
            // a power of two from 1 MiB to 256 MiB, which keeps _chunkRatio a whole number.
            if (_capacity <= 0 || _capacity > 70368744177664 ||
                _sectorSize is not (512 or 4096) || physicalSize is not (512 or 4096) ||
                _capacity % _sectorSize != 0 || _blockSize < MiB || _blockSize > 268435456 ||
                (_blockSize & (_blockSize - 1)) != 0 || (flags & ~3u) != 0)
                throw new InvalidDataException("Invalid VHDX geometry.");
            _chunkRatio = (8L * 1024 * 1024 * _sectorSize) / _blockSize;
            long payloadBlocks = (_capacity + _blockSize - 1) / _blockSize;
            // A child image needs a bitmap entry after every chunk, including the last one;
            // otherwise the final bitmap slot can be omitted. With a ratio of 128 and 129 blocks,
            // that is 2 * 129 = 258 entries, versus 129 + 128/128 = 130.
            long requiredEntries = _hasParent
                ? ((payloadBlocks + _chunkRatio - 1) / _chunkRatio) * (_chunkRatio + 1)
                : payloadBlocks + (payloadBlocks - 1) / _chunkRatio;
            if (requiredEntries > _batLength / 8)
                throw new InvalidDataException("VHDX BAT does not cover the virtual capacity.");
            // Images without a parent are complete here; Parent stays null, so parent reads return
            // zeros.
            if (!_hasParent) return;

            var parentLocator = Require("A8D35F2D-B30B-454D-ABF7-D3D84834AB0C", 20);
            if (new Guid(parentLocator.AsSpan(0, 16)) != new Guid("B04AEFB7-D19E-4A81-B789-25B8E9445913"))
                throw new InvalidDataException("Unsupported VHDX parent locator.");
            var locations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int locatorCount = DiskBytes.U16(parentLocator, 18);
            // Entries are 12 bytes after a 20-byte header, so the count is capped by what fits in
            // the item.
            if (locatorCount > (parentLocator.Length - 20) / 12)
                throw new InvalidDataException("Invalid VHDX parent locator table.");
            for (int i = 0; i < locatorCount; i++)
            {
                int entry = 20 + i * 12;
                int keyOffset = checked((int)DiskBytes.U32(parentLocator, entry));
                int valueOffset = checked((int)DiskBytes.U32(parentLocator, entry + 4));
                int keyLength = DiskBytes.U16(parentLocator, entry + 8), valueLength = DiskBytes.U16(parentLocator, entry + 10);
                // Keys and values are UTF-16, so odd byte lengths are rejected; offsets and
                // lengths must stay inside the item.
                if (keyOffset < 0 || valueOffset < 0 ||
                    keyOffset > parentLocator.Length - keyLength || valueOffset > parentLocator.Length - valueLength ||
                    ((keyLength | valueLength) % 2) != 0) throw new InvalidDataException("Invalid VHDX parent locator string.");
                // The dictionary is case-insensitive, and Add throws on a duplicate key.
                locations.Add(Encoding.Unicode.GetString(parentLocator, keyOffset, keyLength),
                    Encoding.Unicode.GetString(parentLocator, valueOffset, valueLength));
            }
            string Key(string k) => locations[k];
            // Candidates are tried in this order, and OpenParent uses the first file that exists;
            // keys that are missing are skipped.
            OpenParent(path, new[] { "relative_path", "volume_path", "absolute_win32_path" }.Where(locations.ContainsKey).Select(Key), ancestors);
            // A parent that opened but is not VHDX, or whose data write GUID differs from
            // parent_linkage, is rejected, which catches a parent modified after the child was
            // created.
            if (Parent is not VhdxContentStream p || !locations.TryGetValue("parent_linkage", out var linkage)
                || !Guid.TryParse(linkage, out var parentLinkage) || parentLinkage != p._dataWriteId)
            {
                Parent?.Dispose(); Parent = null; throw new InvalidDataException("VHDX parent linkage does not match.");
            }
        }

        /// <summary>
        /// Reads one 8-byte BAT entry straight from the file on each call, so entries written by
        /// WriteAt are seen at once.
        /// </summary>
        private ulong Bat(long index)
        {
            if (index < 0 || index >= _batLength / 8)
                throw new InvalidDataException("Invalid VHDX BAT index.");
            Span<byte> entry = stackalloc byte[8];
            ReadFile(_batOffset + index * 8, entry);
            ulong value = DiskBytes.U64(entry, 0);
            // Three state bits followed by reserved bits 3 to 19 (MS-VHDX).
            if ((value & 0xFFFF8) != 0)
                throw new InvalidDataException("Invalid reserved bits in VHDX BAT entry.");
            return value;
        }

        private long Extent(ulong entry, long length)
        {
            // Bits from 20 upward hold the file offset, so every extent is MiB-aligned.
            long offset = checked((long)(entry & 0xFFFFFFFFFFF00000UL));
            // The extent must lie inside the file and must not overlap the headers, log, BAT or
            // metadata.
            if (offset < MiB || offset > File.Length - length ||
                _reserved.Any(r => offset < r.Offset + r.Length && r.Offset < offset + length))
                throw new InvalidDataException("Invalid VHDX payload extent.");
            return offset;
        }

        /// <summary>
        /// Returns the clamped count, which is zero at or past the end. The lock is taken per call,
        /// and the C# lock allows the nested ReadAt from WriteAt on the same thread.
        /// </summary>
        public override int ReadAt(long position, Span<byte> buffer)
        {
            int count = Limit(position, buffer.Length);
            buffer = buffer[..count];
            lock (Gate)
            {
                // One byte of the sector bitmap, reused for every partial-block sector.
                Span<byte> sector = stackalloc byte[1];
                while (!buffer.IsEmpty)
                {
                    long block = position / _blockSize;
                    int inside = (int)(position % _blockSize);
                    int step = Math.Min(buffer.Length, _blockSize - inside);
                    // Adds one slot per completed chunk to skip bitmap entries; with a ratio of
                    // 128, block 130 is at BAT index 131.
                    var entry = Bat(block + block / _chunkRatio);
                    // State 6 reads file data. State 7 decides per sector. State 0 defers to the
                    // parent, or zeros without one. States 1 to 3 read as zeros. Any other state
                    // throws.
                    int state = (int)(entry & 0x7);
                    if (state == 6) ReadFile(Extent(entry, _blockSize) + inside, buffer[..step]);
                    else if (state == 7)
                    {
                        if (!_hasParent) throw new InvalidDataException("A partial VHDX block has no parent.");
                        // Partial blocks are read one sector at a time because each sector may
                        // come from a different source; for example, inside = 700 with 512-byte
                        // sectors gives a step of 324.
                        step = Math.Min(step, _sectorSize - inside % _sectorSize);
                        // The bitmap entry is the last slot of this block's chunk; with a ratio of
                        // 128, block 130 in chunk 1 uses index 2 * 129 - 1 = 257.
                        var bitmapEntry = Bat((block / _chunkRatio + 1) * (_chunkRatio + 1) - 1);
                        if ((bitmapEntry & 0x7) != 6) throw new InvalidDataException("A partial VHDX block has no sector bitmap.");
                        // Bit index of this sector across the chunk's 1 MiB bitmap; for example,
                        // block 130 with 32 MiB blocks and 512-byte sectors starts at 2 * 65536 =
                        // 131072.
                        long sector2 = block % _chunkRatio * (_blockSize / _sectorSize) + inside / _sectorSize;
                        // A set bit means the sector is stored in this file, and a clear bit sends
                        // the read to the parent.
                        ReadFile(Extent(bitmapEntry, MiB) + sector2 / 8, sector);
                        if ((sector[0] & (1 << (int)(sector2 % 8))) != 0) ReadFile(Extent(entry, _blockSize) + inside, buffer[..step]);
                        else ReadParent(position, buffer[..step]);
                    }
                    else if (state == 0) ReadParent(position, buffer[..step]);
                    else if (state is 1 or 2 or 3) buffer[..step].Clear();
                    else throw new InvalidDataException("Reserved VHDX payload state.");
                    position += step;
                    buffer = buffer[step..];
                }
            }
            return count;
        }

        /// <summary>
        /// Both header copies get new file and data write GUIDs and sequence numbers old+1 and
        /// old+2, and are flushed to disk before any payload changes, so the next open picks the
        /// copy at 128 KiB.
        /// </summary>
        private void BeginWrite()
        {
            if (_writeStarted) return;
            var dataId = Guid.NewGuid();
            // Sequence number, file identifier and data identifier are all
            // modified together as required by the VHDX format.
            var fileId = Guid.NewGuid();
            for (int copy = 0; copy < 2; copy++)
            {
                long offset = (copy + 1) * 64 * 1024L;
                var data = (byte[])_header.Clone();
                DiskBytes.Put64(data, 8, checked(DiskBytes.U64(_header, 8) + (ulong)copy + 1));
                fileId.TryWriteBytes(data.AsSpan(16, 16)); dataId.TryWriteBytes(data.AsSpan(32, 16));
                // The checksum is computed with its field zeroed, the same way ReadChecked checks
                // it.
                DiskBytes.Put32(data, 4, 0); DiskBytes.Put32(data, 4, DiskBytes.Crc(data, true));
                WriteFile(offset, data);
            }
            File.Flush(true);
            _dataWriteId = dataId;
            _writeStarted = true;
        }
        /// <summary>
        /// The whole range must fit in the disk, because writes are not clamped as reads are.
        /// </summary>
        public override void WriteAt(long position, ReadOnlySpan<byte> buffer)
        {
            ValidateWrite(position, buffer.Length);
            lock (Gate)
            {
                BeginWrite();
                Span<byte> entry = stackalloc byte[8];
                while (!buffer.IsEmpty)
                {
                    long block = position / _blockSize;
                    long bat = block + block / _chunkRatio;
                    int inside = (int)(position % _blockSize);
                    int step = Math.Min(buffer.Length, _blockSize - inside);
                    var raw = Bat(bat);
                    if ((raw & 0x7) != 6)
                    {
                        // A partial block is materialized before
                        // publication, preserving the parent (or zero) data
                        // in the same block transaction.
                        var bytes = new byte[_blockSize];
                        // Reading through ReadAt keeps the current contents of the block, whether
                        // from the parent, partial sectors or zeros; the last block reads only up
                        // to capacity, and its tail stays zero.
                        ReadAt(block * (long)_blockSize, bytes.AsSpan(0,
                            (int)Math.Min((long)_blockSize, Length - block * _blockSize)));
                        buffer[..step].CopyTo(bytes.AsSpan(inside));
                        // The new block goes at the aligned end of the file, which is past every
                        // region and reserved range.
                        long allocation = DiskBytes.Align(File.Length, MiB);
                        File.SetLength(checked(allocation + (long)_blockSize));
                        // The block data is written before the BAT entry, so the entry never
                        // points at unwritten bytes.
                        WriteFile(allocation, bytes);
                        DiskBytes.Put64(entry, 0, (ulong)allocation | 0x6);
                        WriteFile(_batOffset + bat * 8, entry);
                    }
                    else WriteFile(Extent(raw, _blockSize) + inside, buffer[..step]);
                    position += step;
                    buffer = buffer[step..];
                }
            }
        }
    }
}
