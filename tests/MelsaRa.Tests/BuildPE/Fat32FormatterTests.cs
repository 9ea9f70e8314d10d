/*
 * Formats a 100 MiB FAT32 layout into a MemoryStream. It then checks the boot sector, its backup,
 * FSInfo, both FATs and the root directory at the byte offsets the FAT32 format defines. A second
 * fact checks that a bad label is refused before anything is written.
 */
using System.Buffers.Binary;
using System.Text;
using MelsaRa.BuildPE.MediaWriter.Storage;

namespace MelsaRa.Tests.BuildPE;

public class Fat32FormatterTests
{
    /// <summary>
    /// The size is 100 &lt;&lt; 20 = 104857600 bytes with 512-byte sectors and a third argument of
    /// 1 MiB. Both tests share this layout.
    /// </summary>
    private static readonly Fat32Layout Layout = Fat32Layout.Compute(100UL << 20, 512, 1UL << 20);

    [Fact]
    public void Format_WritesABootableFat32StructureOntoTheStream()
    {
        using var disk = new MemoryStream();
        Fat32Formatter.Format(new StreamBlockTarget(disk), Layout, "RESCUE", 0x12345678, new DateTime(2024, 5, 6, 7, 8, 10));
        byte[] bytes = disk.ToArray();
        Span<byte> boot = bytes.AsSpan(0, 512);

        // Boot sector offsets: 510 holds the signature, 14 the reserved sector count, 36 the FAT
        // size in sectors, 67 the volume serial, 71 the 11-byte space-padded label and 82 the file
        // system type.
        Assert.Equal(0xAA55, BinaryPrimitives.ReadUInt16LittleEndian(boot[510..]));
        Assert.Equal("FAT32   ", Encoding.ASCII.GetString(boot.Slice(82, 8)));
        Assert.Equal(Layout.ReservedSectors, BinaryPrimitives.ReadUInt16LittleEndian(boot[14..]));
        Assert.Equal(Layout.FatSizeSectors, BinaryPrimitives.ReadUInt32LittleEndian(boot[36..]));
        Assert.Equal(0x12345678u, BinaryPrimitives.ReadUInt32LittleEndian(boot[67..]));
        Assert.Equal("RESCUE     ", Encoding.ASCII.GetString(boot.Slice(71, 11)));
        // The backup boot sector at 6 is the same sector.
        Assert.True(boot.SequenceEqual(bytes.AsSpan(6 * 512, 512)));

        // FSInfo: signatures and the free count (all clusters but the root's).
        Assert.Equal(0x41615252u, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(512)));
        // Sector 1 is FSInfo. Its lead signature is at byte 0 and its free cluster count is at
        // byte 488.
        Assert.Equal(Layout.ClusterCount - 1, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(512 + 488)));

        // Both FATs mark the root cluster as the end of its chain.
        for (int fat = 0; fat < Fat32Layout.FatCount; fat++)
        {
            // FatStartSector gives the first sector of each FAT copy. Entry 0 holds 0x0FFFFFF8,
            // and entry 2 at byte 8 is the root cluster.
            var entries = bytes.AsSpan((int)Layout.FatStartSector(fat) * 512);
            Assert.Equal(0x0FFFFFF8u, BinaryPrimitives.ReadUInt32LittleEndian(entries));
            Assert.Equal(0x0FFFFFFFu, BinaryPrimitives.ReadUInt32LittleEndian(entries[8..]));
        }

        // The root directory starts with the volume label entry.
        var root = bytes.AsSpan((int)Layout.DataStartSector * 512, 32);
        Assert.Equal("RESCUE     ", Encoding.ASCII.GetString(root[..11]));
        // Attribute 0x08 marks the entry as the volume label.
        Assert.Equal(0x08, root[11]);
    }

    [Fact]
    public void Format_RefusesAnInvalidLabelBeforeWritingAnything()
    {
        using var disk = new MemoryStream();
        // "TWELVE_CHARS" has 12 characters, one more than the 11 a FAT label holds.
        Assert.Throws<ArgumentException>(() =>
            Fat32Formatter.Format(new StreamBlockTarget(disk), Layout, "TWELVE_CHARS", 1, DateTime.Now));
        // A zero-length stream shows the label is checked before the first write.
        Assert.Equal(0, disk.Length);
    }
}
