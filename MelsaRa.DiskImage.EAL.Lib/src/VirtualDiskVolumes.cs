/*
 * Reads a disk's partition layout and exposes it as partition records and as byte-range volume
 * streams. PartitionTable.Read inspects the first sector and returns null when the disk has no
 * usable table: no boot signature, an NTFS or FAT boot sector, or no partitions found. A
 * protective type 0xEE sends it to GPT parsing; otherwise it reads MBR primaries and follows
 * extended boot record chains. VolumeManager takes the table from a VirtualDisk and turns each
 * partition, or the whole disk when there is none, into a LogicalVolumeInfo that opens a range
 * stream over the shared disk content.
 */
using System.IO;

namespace MelsaRa.DiskImage.EAL.Lib;

public abstract class PartitionTable
{
    public IReadOnlyList<PartitionInfo> Partitions { get; }
    protected PartitionTable(IReadOnlyList<PartitionInfo> partitions) => Partitions = partitions;

    internal static PartitionTable? Read(DiskContentStream content, int sectorSize)
    {
        byte[] mbr = new byte[sectorSize]; DiskBytes.ReadExactly(content, 0, mbr);
        if (mbr[510] != 0x55 || mbr[511] != 0xAA) return null;
        // These signatures mean sector 0 is a volume boot sector, so the whole disk is treated as
        // unpartitioned.
        if (mbr.AsSpan(3, 8).SequenceEqual("NTFS    "u8) || mbr.AsSpan(54, 3).SequenceEqual("FAT"u8) || mbr.AsSpan(82, 3).SequenceEqual("FAT"u8)) return null;
        bool protectiveMbr = false;
        // Any one of the four entries with type 0xEE selects GPT, whatever the other entries hold.
        for (int entry = 0; entry < 4; entry++) protectiveMbr |= mbr[446 + entry * 16 + 4] == 0xEE;
        if (protectiveMbr) return ReadGpt(content, sectorSize);
        var partitions = new List<PartitionInfo>();

        // Extended containers (5, 0x0F, 0x85) are skipped here and walked by the caller. Each data
        // partition must lie fully inside the content, and 0x80 in the first byte marks it active.
        void AddMbr(byte[] table, long tableSector, long extendedBase)
        {
            for (int entry = 0; entry < 4; entry++)
            {
                int offset = 446 + entry * 16; byte type = table[offset + 4];
                uint count = DiskBytes.U32(table, offset + 12), first = DiskBytes.U32(table, offset + 8);
                if (type == 0 || count == 0) continue;
                bool extended = type is 5 or 0x0F or 0x85;
                // Data entries are relative to their own table; an EBR at sector 4096 listing
                // first = 63 yields sector 4159.
                long sector = checked((extended ? extendedBase : tableSector) + first);
                bool logicalContainer = type is 5 or 0x0F or 0x85;
                if (logicalContainer) continue;
                long byteOffset = checked(sector * sectorSize), byteLength = checked((long)count * sectorSize);
                if (byteOffset < 0 || byteOffset > content.Length - byteLength) throw new InvalidDataException("MBR partition lies outside the disk.");
                partitions.Add(new BiosPartitionInfo(sector, count, type, table[offset] == 0x80));
            }
        }

        AddMbr(mbr, 0, 0);
        // Each primary container starts a chain whose links are relative to the container's start.
        // Revisiting a sector or exceeding 1024 records throws.
        for (int entry = 0; entry < 4; entry++)
        {
            int offset = 446 + entry * 16; byte type = mbr[offset + 4];
            if (type != 5 && type != 0x0F && type != 0x85) continue;
            long extendedBase = DiskBytes.U32(mbr, offset + 8), link = extendedBase;
            var visited = new HashSet<long>();
            while (link != 0)
            {
                if (visited.Count >= 1024 || !visited.Add(link)) throw new InvalidDataException("Cyclic or excessive extended partition chain.");
                byte[] ebr = new byte[sectorSize]; DiskBytes.ReadExactly(content, checked(link * sectorSize), ebr);
                if (ebr[510] != 0x55 || ebr[511] != 0xAA) throw new InvalidDataException("Invalid extended partition boot record.");
                AddMbr(ebr, link, extendedBase);
                // The link is cleared before scanning, so an EBR without a container entry ends
                // the chain; if several exist, the last one wins.
                link = 0;
                for (int next = 0; next < 4; next++)
                    if (ebr[446 + next * 16 + 4] is 5 or 0x0F or 0x85) link = checked(extendedBase + DiskBytes.U32(ebr, 446 + next * 16 + 8));
            }
        }
        // An empty list returns null, so callers treat the disk as unpartitioned.
        return partitions.Count == 0 ? null : new BiosPartitionTable(partitions);
    }

    private static GuidPartitionTable ReadGpt(DiskContentStream content, int sectorSize)
    {
        // The GPT header is read from the second sector. Its CRC is checked over the declared
        // header size (92 bytes up to one sector) with the CRC field zeroed.
        byte[] header = new byte[sectorSize]; DiskBytes.ReadExactly(content, sectorSize, header);
        if (!header.AsSpan(0, 8).SequenceEqual("EFI PART"u8)) throw new InvalidDataException("Missing GPT header.");
        int size = checked((int)DiskBytes.U32(header, 12)); if (size < 92 || size > sectorSize) throw new InvalidDataException("Invalid GPT header length.");
        uint expected = DiskBytes.U32(header, 16); DiskBytes.Put32(header, 16, 0);
        if (expected != DiskBytes.Crc(header.AsSpan(0, size))) throw new InvalidDataException("Invalid GPT header checksum.");
        long first = DiskBytes.L64(header, 40), last = DiskBytes.L64(header, 48);
        int entries = checked((int)DiskBytes.U32(header, 80)), entrySize = checked((int)DiskBytes.U32(header, 84));
        // Caps the entry array: 128 entries of 128 bytes is 16 KiB, well within the 64 MiB limit.
        if (entries < 0 || entries > 1024 * 1024 || entrySize < 128 || entrySize > 4096 || (entrySize % 8) != 0 || (long)entries * entrySize > 64 * 1024 * 1024)
            throw new InvalidDataException("Invalid GPT entry table size.");
        byte[] table = new byte[checked(entries * entrySize)];
        DiskBytes.ReadExactly(content, checked(DiskBytes.L64(header, 72) * sectorSize), table);
        if (DiskBytes.Crc(table) != DiskBytes.U32(header, 88)) throw new InvalidDataException("Invalid GPT partition table checksum.");
        var partitions = new List<PartitionInfo>();
        for (int index = 0; index < entries; index++)
        {
            int offset = index * entrySize;
            Guid type = new(table.AsSpan(offset, 16));
            if (type == Guid.Empty) continue;
            long start = DiskBytes.L64(table, offset + 32), end = DiskBytes.L64(table, offset + 40);
            // Start and end are inclusive, bounded by the usable range, and must lie before the
            // disk's last sector.
            if (start < first || end > last || end < start || end >= content.Length / sectorSize) throw new InvalidDataException("GPT partition lies outside the usable disk area.");
            string name = System.Text.Encoding.Unicode.GetString(table, offset + 56, 72).TrimEnd('\0');
            // 2048..4095 gives 2048 sectors; the name field is 72 bytes, or 36 UTF-16 characters,
            // with trailing NULs trimmed.
            partitions.Add(new GuidPartitionInfo(start, checked(end - start + 1), type, new Guid(table.AsSpan(offset + 16, 16)), name));
        }
        return new GuidPartitionTable(partitions);
    }
}

public sealed class BiosPartitionTable : PartitionTable { internal BiosPartitionTable(IReadOnlyList<PartitionInfo> partitions) : base(partitions) { } }
public sealed class GuidPartitionTable : PartitionTable { internal GuidPartitionTable(IReadOnlyList<PartitionInfo> partitions) : base(partitions) { } }

public abstract class PartitionInfo
{
    protected PartitionInfo(long firstSector, long sectorCount) { FirstSector = firstSector; SectorCount = sectorCount; }
    public long FirstSector { get; }
    public long SectorCount { get; }
}

public sealed class BiosPartitionInfo : PartitionInfo
{
    internal BiosPartitionInfo(long start, long count, byte type, bool active) : base(start, count) { BiosType = type; IsActive = active; }
    public byte BiosType { get; }
    public bool IsActive { get; }
}

public sealed class GuidPartitionInfo : PartitionInfo
{
    internal GuidPartitionInfo(long start, long count, Guid type, Guid id, string name) : base(start, count) { GuidType = type; Identity = id; Name = name; }
    public Guid GuidType { get; }
    public Guid Identity { get; }
    public string Name { get; }
}

public sealed class PhysicalVolumeInfo
{
    internal PhysicalVolumeInfo(PartitionInfo partition) => Partition = partition;
    public PartitionInfo Partition { get; }
    public long PhysicalStartSector => Partition.FirstSector;
}

public sealed class LogicalVolumeInfo
{
    /// <summary>
    /// The start is kept in sectors and the length in bytes; each Open builds a new DiskRangeStream
    /// over the shared content, beginning at start * sectorSize.
    /// </summary>
    private readonly DiskContentStream _content; private readonly int _sectorSize;
    internal LogicalVolumeInfo(DiskContentStream content, int sectorSize, long start, long length, string identity)
    { _content = content; _sectorSize = sectorSize; PhysicalStartSector = start; Length = length; Identity = identity; }
    public long PhysicalStartSector { get; }
    public long Length { get; }
    public string Identity { get; }
    public Stream Open() => OpenContent();
    internal DiskContentStream OpenContent() => new DiskRangeStream(_content, checked(PhysicalStartSector * _sectorSize), Length);
}

/// <summary>Enumerates partition and logical-volume views in a virtual disk.</summary>
public sealed class VolumeManager
{
    private readonly VirtualDisk _disk; private readonly PartitionTable? _partitions;
    /// <summary>
    /// The partition table is taken from the disk once, here, and reused by both getters.
    /// </summary>
    public VolumeManager(VirtualDisk disk) { _disk = disk ?? throw new ArgumentNullException(nameof(disk)); _partitions = disk.Partitions; }
    public PhysicalVolumeInfo[] GetPhysicalVolumes() => _partitions?.Partitions.Select(p => new PhysicalVolumeInfo(p)).ToArray() ?? Array.Empty<PhysicalVolumeInfo>();
    public LogicalVolumeInfo[] GetLogicalVolumes()
    {
        int sector = _disk.Geometry!.Value.BytesPerSector;
        // With no table, one volume spans the whole disk and its identity is the disk identity
        // prefixed with "VPD:".
        if (_partitions is null) return new[] { new LogicalVolumeInfo(_disk.ContentStream, sector, 0, _disk.Capacity, "VPD:" + _disk.Identity) };
        // GPT volumes are named by partition GUID in braces. Others use the disk identity plus the
        // hex byte offset, so sector 2048 with 512-byte sectors gives "PO100000".
        return _partitions.Partitions.Select(p => new LogicalVolumeInfo(
            _disk.ContentStream, sector, p.FirstSector, checked(p.SectorCount * sector),
            p is GuidPartitionInfo g ? "VLG" + g.Identity.ToString("B") : $"VLP:{_disk.Identity}:PO{p.FirstSector * sector:X}")).ToArray();
    }
}
