/*
 * Builds raw MBR, extended boot record, GPT and NTFS structures byte by byte, writes them at
 * chosen offsets into a fresh 8 MB dynamic virtual disk, and checks what the library reads back.
 * Entry and BootSector fill the standard MBR layout, Gpt fills a GPT header and entry array
 * together with their CRC-32 fields, and DiskWith places each buffer on the disk. Each test works
 * on its own file in a temporary folder, and Dispose removes that folder with everything in it.
 */
using System.Buffers.Binary;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.Tests.EAL;

using VirtualDisk = MelsaRa.DiskImage.EAL.Lib.VirtualDisk;

public sealed class PartitionTableTests : IDisposable
{
    private const int Sector = 512;
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("ptable-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Fills one 16-byte MBR partition entry, which starts at byte 446 + 16 × slot (slot 1 starts
    /// at 462). Byte 0 is the boot flag (0x80 when active), byte 4 is the type, and bytes 8 and 12
    /// hold the little-endian first sector and sector count; the CHS fields stay zero.
    /// </summary>
    private static void Entry(byte[] mbr, int slot, byte type, uint first, uint count, bool active = false)
    {
        int at = 446 + slot * 16;
        mbr[at] = active ? (byte)0x80 : (byte)0;
        mbr[at + 4] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(at + 8), first);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(at + 12), count);
    }

    /// <summary>
    /// Offsets are positions in the virtual disk's content, not in the container file. Flushing
    /// before the disk is disposed puts the data in the file that the test reopens later.
    /// </summary>
    private string DiskWith(string name, params (long Offset, byte[] Bytes)[] writes)
    {
        string path = Path.Combine(folder, name);
        VirtualDiskCreator.Create(path, 8 * 1024 * 1024, fixedSize: false);
        using var disk = VirtualDisk.OpenDisk(path, FileAccess.ReadWrite);
        foreach (var (offset, bytes) in writes)
        {
            disk.Content.Position = offset;
            disk.Content.Write(bytes);
        }
        disk.Content.Flush();
        return path;
    }

    /// <summary>
    /// Ends the sector with the 0x55 0xAA signature at bytes 510 and 511. Entries are always
    /// written inactive, so a test that needs a boot flag sets it afterwards with Entry.
    /// </summary>
    private static byte[] BootSector(params (int Slot, byte Type, uint First, uint Count)[] entries)
    {
        var mbr = new byte[Sector];
        foreach (var (slot, type, first, count) in entries) Entry(mbr, slot, type, first, count);
        mbr[510] = 0x55; mbr[511] = 0xAA;
        return mbr;
    }

    [Fact]
    public void MbrListsPrimaryAndLogicalPartitionsButNotTheExtendedContainer()
    {
        var mbr = BootSector((0, 0x07, 2048, 4096), (1, 0x05, 8192, 4096));
        // Rewrites slot 0 with the boot flag, because BootSector writes no active entries.
        Entry(mbr, 0, 0x07, 2048, 4096, active: true);
        // The first extended boot record holds one logical partition 128 sectors into the container.
        var ebr = BootSector((0, 0x07, 128, 1024));
        // The extended container starts at sector 8192, so its boot record goes at byte 8192 ×
        // 512. The logical partition's 128 is relative to that container, which gives an absolute
        // first sector of 8320.
        string path = DiskWith("mbr.vhd", (0, mbr), (8192L * Sector, ebr));

        using var disk = VirtualDisk.OpenDisk(path, FileAccess.Read);
        var table = Assert.IsType<BiosPartitionTable>(disk.Partitions);
        // Assert.Collection demands exactly these two items in this order, so listing the type
        // 0x05 container as a partition would fail the test.
        Assert.Collection(table.Partitions.Cast<BiosPartitionInfo>(),
            p => { Assert.Equal(2048, p.FirstSector); Assert.True(p.IsActive); },
            p => { Assert.Equal(8192 + 128, p.FirstSector); Assert.Equal(1024, p.SectorCount); });
    }

    /// <summary>
    /// Places one 128-byte entry at the front of a 128-entry array: type GUID, a fresh unique GUID,
    /// first and last LBA, and the UTF-16 name at byte 56. The header gives size 92 and first
    /// usable LBA 34, because the entries start at LBA 2 and take 128 × 128 / 512 = 32 sectors. It
    /// also gives last usable LBA 16000, the entry LBA, and the entry count and size.
    /// </summary>
    private static (byte[] Header, byte[] Entries) Gpt(Guid type, long first, long last, string name)
    {
        var entries = new byte[128 * 128];
        type.TryWriteBytes(entries.AsSpan(0, 16));
        Guid.NewGuid().TryWriteBytes(entries.AsSpan(16, 16));
        BinaryPrimitives.WriteInt64LittleEndian(entries.AsSpan(32), first);
        BinaryPrimitives.WriteInt64LittleEndian(entries.AsSpan(40), last);
        System.Text.Encoding.Unicode.GetBytes(name).CopyTo(entries, 56);
        var header = new byte[Sector];
        "EFI PART"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), 92);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(40), 34);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(48), 16000);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(72), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(80), 128);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(84), 128);
        // The entry-array CRC is stored at offset 88, inside the 92 bytes the header CRC covers,
        // so it must be written before the header CRC is computed.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(88), DiskBytes.Crc(entries));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), DiskBytes.Crc(header.AsSpan(0, 92)));
        return (header, entries);
    }

    [Fact]
    public void GptWithValidChecksumsGivesNamedVolumesAndRegionsThroughTheImageDrive()
    {
        var basicData = new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
        var (header, entries) = Gpt(basicData, 2048, 6143, "Data");
        // A protective MBR entry of type 0xEE covers sectors 1 to 16383 of the 16384-sector disk.
        // The header goes at LBA 1 and the entry array at LBA 2, matching the entry LBA in the
        // header.
        string path = DiskWith("gpt.vhdx", (0, BootSector((0, 0xEE, 1, 16383))), (Sector, header), (2 * Sector, entries));

        using var info = ImageInformation.Create(path);
        var drive = info.GetDriveList().Get(0);
        var volumes = drive.GetVolumeList();
        var regions = drive.GetRegionList();

        Assert.Equal("Data", Assert.Single(Enumerable.Range(0, (int)volumes.GetCount()).Select(i => volumes.Get((uint)i).GetName())));
        // The volume offset is in bytes: 2048 × 512 = 1048576.
        Assert.Equal(2048UL * Sector, volumes.Get(0).GetOffset());
        // The three regions are the unused space before sector 2048, the partition from 2048 to
        // 6143, and the 10240 sectors (5 MB) after it.
        Assert.Equal(3u, regions.GetCount());
        Assert.True(regions.Get(0).IsEmptyRegion());
        Assert.Equal(Region.RegionFlags.PartitionRegion | Region.RegionFlags.GPTRegion, regions.Get(1).GetRegionFlags());
        // Gaps under 8 MB cannot be separated into a region of their own.
        Assert.Equal(Region.RegionFlags.InseparablyRegion, regions.Get(2).GetRegionFlags());
    }

    [Theory]
    [InlineData(20)]
    [InlineData(Sector + 5)]
    public void GptWithADamagedHeaderOrEntryTableIsRefused(int damagedByte)
    {
        var (header, entries) = Gpt(Guid.NewGuid(), 2048, 4095, "x");
        var sectors = header.Concat(entries).ToArray();
        // Byte 20 lies inside the 92 header bytes covered by the header CRC. Byte 512 + 5 is byte
        // 5 of the first entry's type GUID, which the entry-array CRC covers. Flipping either one
        // must make reading the table throw.
        sectors[damagedByte] ^= 0xFF;
        string path = DiskWith("bad.vhd", (0, BootSector((0, 0xEE, 1, 16383))), (Sector, sectors));

        using var disk = VirtualDisk.OpenDisk(path, FileAccess.Read);
        // OpenDisk sits outside the lambda, so opening must succeed and only reading the
        // partitions throws.
        Assert.Throws<InvalidDataException>(() => disk.Partitions);
    }

    [Fact]
    public void NtfsWith4KSectorsOpensWithItsUpdateSequenceEvery512Bytes()
    {
        // These are the standard NTFS boot fields: 4096 bytes per sector at 11, one sector per
        // cluster at 13, 2048 total sectors at 40, and the MFT at cluster 2 at 48. The -12 at 64
        // means 2^12 = 4096-byte file records. Cluster 2 × 4096 bytes is byte 8192, where the
        // record is written.
        var boot = new byte[Sector];
        "NTFS    "u8.CopyTo(boot.AsSpan(3));
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(11), 4096);
        boot[13] = 1;
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(40), 2048);
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(48), 2);
        boot[64] = unchecked((byte)-12);
        // A 4096-byte MFT record without attributes; its update sequence has 4096 / 512 + 1 entries.
        var mft = new byte[4096];
        "FILE"u8.CopyTo(mft);
        // The update sequence sits at offset 48 with 9 entries, the first attribute at 72, and 80
        // bytes are in use. The 0xFFFFFFFF at 72 ends the attribute list at once.
        mft[4] = 48; mft[6] = 9; mft[20] = 72; mft[24] = 80;
        BinaryPrimitives.WriteUInt32LittleEndian(mft.AsSpan(72), 0xFFFFFFFF);
        string path = DiskWith("ntfs4k.vhd", (0, boot), (8192, mft));

        using var disk = VirtualDisk.OpenDisk(path, FileAccess.Read);
        // The test passes when detecting and opening throw nothing. With no partition table, the
        // whole disk must be the single logical volume.
        using var fileSystem = new DetectedFileSystem().Open(Assert.Single(new VolumeManager(disk).GetLogicalVolumes()));
    }
}
