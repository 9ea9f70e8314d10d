/*
 * Creates VHD and VHDX images in fixed, dynamic and differencing forms. It checks that data
 * written through a disk's Content stream survives reopening, that the CRC helper gives the
 * standard check values, and how damaged headers or footers are handled. ReadAt and WriteAt
 * position the Content stream directly, and WriteAt flushes so that a later open of the same file
 * sees the bytes.
 */
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.Tests.EAL;

using VirtualDisk = MelsaRa.DiskImage.EAL.Lib.VirtualDisk;

public sealed class VirtualDiskFormatTests : IDisposable
{
    /// <summary>
    /// The capacity shared by every test, which must come back exactly after reopening.
    /// </summary>
    private const long Capacity = 6 * 1024 * 1024;
    private readonly string folder = Directory.CreateTempSubdirectory("vdisk-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string PathOf(string name) => Path.Combine(folder, name);

    /// <summary>
    /// The same seed gives the same bytes, so a test can compare what it reads with what it wrote.
    /// </summary>
    private static byte[] Pattern(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private static byte[] ReadAt(VirtualDisk disk, long position, int length)
    {
        var bytes = new byte[length];
        disk.Content.Position = position;
        disk.Content.ReadExactly(bytes);
        return bytes;
    }

    private static void WriteAt(VirtualDisk disk, long position, byte[] bytes)
    {
        disk.Content.Position = position;
        disk.Content.Write(bytes);
        disk.Content.Flush();
    }

    [Fact]
    public void CrcMatchesTheStandardCheckValues()
    {
        // "123456789" is the usual check input: 0xCBF43926 is the CRC-32 check value and
        // 0xE3069283 the CRC-32C (Castagnoli) one.
        var check = "123456789"u8;
        Assert.Equal(0xCBF43926u, DiskBytes.Crc(check));
        Assert.Equal(0xE3069283u, DiskBytes.Crc(check, castagnoli: true));
    }

    [Theory]
    [InlineData("fixed.vhd", true, VirtualDiskType.Fixed)]
    [InlineData("dynamic.vhd", false, VirtualDiskType.Dynamic)]
    [InlineData("fixed.vhdx", true, VirtualDiskType.Fixed)]
    [InlineData("dynamic.vhdx", false, VirtualDiskType.Dynamic)]
    public void WrittenDataReadsBackAfterReopening(string name, bool fixedSize, VirtualDiskType type)
    {
        string path = PathOf(name);
        VirtualDiskCreator.Create(path, Capacity, fixedSize);
        var data = Pattern(70_000, 1);
        // The 70,000 bytes start 1000 bytes before the 3 MB mark and end 69,000 bytes after it, so
        // the write spans that boundary inside the image.
        using (var disk = VirtualDisk.OpenDisk(path, FileAccess.ReadWrite))
            WriteAt(disk, 3 * 1024 * 1024 - 1000, data);

        using var reopened = VirtualDisk.OpenDisk(path, FileAccess.Read);
        Assert.Equal(Capacity, reopened.Capacity);
        Assert.Equal(type, reopened.DiskType);
        Assert.Equal(data, ReadAt(reopened, 3 * 1024 * 1024 - 1000, data.Length));
        // The first 4096 bytes were never written and must read as zeros in both fixed and dynamic
        // images.
        Assert.All(ReadAt(reopened, 0, 4096), b => Assert.Equal(0, b));
    }

    [Theory]
    [InlineData(".vhd")]
    [InlineData(".vhdx")]
    public void DifferencingDiskReadsThroughToItsParentAndLeavesItUnchanged(string extension)
    {
        string parent = PathOf("parent" + extension), child = PathOf("child" + extension);
        var inParent = Pattern(4096, 2);
        var inChild = Pattern(1000, 3);
        // The handler keeps one current disk. After CreateDifferencingDisk, handler.Disk is the
        // child, so the second write lands in the child only, as the unchanged parent check below
        // confirms.
        var handler = new VirtualDiskHandler();
        handler.CreateDynamicDisk(parent, Capacity);
        WriteAt(handler.Disk, 0, inParent);
        handler.CreateDifferencingDisk(child, parent);
        WriteAt(handler.Disk, 2048, inChild);
        Assert.Equal(VirtualDiskType.Differencing, handler.GetDiskType());
        handler.Dispose();

        using var disk = VirtualDisk.OpenDisk(child, FileAccess.Read);
        var seen = ReadAt(disk, 0, 4096);
        // Bytes 0 to 2047 come through from the parent, and bytes 2048 to 3047 come from the
        // child.
        Assert.Equal(inParent[..2048], seen[..2048]);
        Assert.Equal(inChild, seen[2048..3048]);
        // The child records exactly one parent location, the parent's full path.
        Assert.Equal(Path.GetFullPath(parent), Assert.Single(disk.Layers[0].GetParentLocations()));
        using var unchanged = VirtualDisk.OpenDisk(parent, FileAccess.Read);
        Assert.Equal(inParent, ReadAt(unchanged, 0, 4096));
    }

    [Fact]
    public void VhdxSurvivesOneDamagedHeaderButNotTwo()
    {
        string path = PathOf("headers.vhdx");
        VirtualDiskCreator.Create(path, Capacity, fixedSize: false);
        // Overwrites the byte 100 bytes into the VHDX header that begins at offset, so that copy
        // no longer matches its checksum.
        void Damage(long offset)
        {
            using var file = new FileStream(path, FileMode.Open);
            file.Position = offset + 100;
            file.WriteByte(0x5A);
        }

        // VHDX keeps two header copies, at 64 KB and 128 KB. With the second one damaged the disk
        // still opens and reports its capacity; only when both are damaged does opening throw.
        Damage(128 * 1024);
        using (var disk = VirtualDisk.OpenDisk(path, FileAccess.Read))
            Assert.Equal(Capacity, disk.Capacity);
        Damage(64 * 1024);
        Assert.Throws<InvalidDataException>(() => VirtualDisk.OpenDisk(path, FileAccess.Read));
    }

    [Fact]
    public void FixedVhdWithStaleFooterChecksumOpensReadOnlyThroughTheHandler()
    {
        string path = PathOf("stale.vhd");
        VirtualDiskCreator.Create(path, Capacity, fixedSize: true);
        var data = Pattern(512, 4);
        using (var disk = VirtualDisk.OpenDisk(path, FileAccess.ReadWrite))
            WriteAt(disk, 512, data);
        using (var file = new FileStream(path, FileMode.Open))
        {
            // A VHD footer is the last 512 bytes of the file, with its checksum at footer offset
            // 64. Zeroing that byte leaves a checksum that no longer matches the footer.
            file.Position = file.Length - 512 + 64;
            file.WriteByte(0);
        }

        // A plain open refuses the footer. VirtualDiskHandler.Open still opens it read-only and
        // reads back the data written at 512, but refuses a read-write open with
        // VirtualDiskException.
        Assert.Throws<InvalidDataException>(() => VirtualDisk.OpenDisk(path, FileAccess.Read));
        using var handler = new VirtualDiskHandler();
        handler.Open(path);
        Assert.Equal(data, ReadAt(handler.Disk, 512, 512));
        Assert.Throws<VirtualDiskException>(() => handler.Open(path, FileAccess.ReadWrite));
    }
}
