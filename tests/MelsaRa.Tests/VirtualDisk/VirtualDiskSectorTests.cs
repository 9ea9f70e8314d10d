/*
 * Covers three parts of disk imaging. It parses a raw device descriptor into a model, a serial and
 * a fixed-bus flag, and writes a buffer while skipping all-zero chunks. It also composes a copy
 * plan from the used-cluster bitmaps of the volumes on a disk.
 */
using System.Text;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

namespace MelsaRa.Tests.VirtualDisk;

public class PhysicalDiskDescriptorReaderTests
{
    /// <summary>
    /// Puts the removable flag at byte 10 and the vendor, product and serial offsets at 12, 16 and
    /// 24. The bus type goes at 28 only when the buffer is at least 32 bytes long; an offset of 0
    /// marks a string as absent.
    /// </summary>
    private static byte[] Descriptor(int length, uint vendorAt, uint productAt, uint serialAt, int busType, bool removable)
    {
        byte[] buffer = new byte[length];
        buffer[10] = removable ? (byte)1 : (byte)0;
        BitConverter.GetBytes(vendorAt).CopyTo(buffer, 12);
        BitConverter.GetBytes(productAt).CopyTo(buffer, 16);
        BitConverter.GetBytes(serialAt).CopyTo(buffer, 24);
        if (length >= 32) BitConverter.GetBytes(busType).CopyTo(buffer, 28);
        return buffer;
    }

    [Fact]
    public void Parse_JoinsVendorAndProduct_TrimsSerial_ReadsBus()
    {
        byte[] buffer = Descriptor(96, 40, 48, 64, 0x11, false);
        Encoding.ASCII.GetBytes("ACME\0").CopyTo(buffer, 40);
        Encoding.ASCII.GetBytes("SSD 1   \0").CopyTo(buffer, 48);
        // No terminator: the serial runs to the end of the returned data.
        Encoding.ASCII.GetBytes("  SN42".PadRight(32)).CopyTo(buffer, 64);

        PhysicalDiskDescriptor d = PhysicalDiskDescriptorReader.Parse(buffer);

        // Vendor and product are joined with one space, and the trailing blanks of "SSD 1   " are
        // trimmed.
        Assert.Equal("ACME SSD 1", d.Model);
        Assert.Equal("SN42", d.SerialNumber);
        Assert.True(d.IsOnFixedBus);
    }

    [Fact]
    public void Parse_MissingOrOutOfRangeStrings_AndShortBuffers()
    {
        // 27 bytes cannot hold the header that ends with the serial offset at byte 24, so Parse
        // returns null.
        Assert.Null(PhysicalDiskDescriptorReader.Parse(new byte[27]));

        // Vendor absent (0), product inside the header, serial past the data; 28 bytes: no bus type.
        byte[] header = Descriptor(28, 0, 20, 200, 0, false);
        // The product offset 20 lands on zero bytes inside the header and reads as empty, and the
        // serial offset 200 lies past the 28 bytes.
        PhysicalDiskDescriptor d = PhysicalDiskDescriptorReader.Parse(header);
        Assert.Equal(string.Empty, d.Model);
        Assert.Equal(string.Empty, d.SerialNumber);
        Assert.False(d.IsOnFixedBus);

        // USB (7) and a removable SATA disk are not on a fixed bus.
        byte[] usb = Descriptor(40, 32, 0, 0, 7, false);
        Encoding.ASCII.GetBytes("Stick\0").CopyTo(usb, 32);
        Assert.Equal("Stick", PhysicalDiskDescriptorReader.Parse(usb).Model);
        Assert.False(PhysicalDiskDescriptorReader.Parse(usb).IsOnFixedBus);
        Assert.False(PhysicalDiskDescriptorReader.Parse(Descriptor(32, 0, 0, 0, 0xB, true)).IsOnFixedBus);
    }
}

public class SectorCopyTests
{
    [Fact]
    public void WriteSkippingZeroChunks_LeavesZeroSlicesUntouched()
    {
        const int count = 100 * 1024;
        byte[] buffer = new byte[count];
        // Slice 1 (64 KiB) all zero, slice 2 (36 KiB) holds data only in its last byte.
        buffer[count - 1] = 0x5A;
        // Filling the target with 0xAA and starting at 16 shows that skipped chunks are passed
        // over rather than written as zeros, and that writing begins at the current position.
        var target = new MemoryStream(Enumerable.Repeat((byte)0xAA, count + 16).ToArray());
        target.Position = 16;

        int skipped = SectorCopy.WriteSkippingZeroChunks(target, buffer, count);

        // 100 KiB splits into a 64 KiB slice and a 36 KiB slice; only the first is all zero, so
        // exactly one chunk is skipped.
        Assert.Equal(SectorCopy.ZeroChunkSize, skipped);
        Assert.Equal(16 + count, target.Position);
        byte[] written = target.ToArray();
        Assert.All(written.Skip(16).Take(SectorCopy.ZeroChunkSize), b => Assert.Equal(0xAA, b));
        Assert.Equal(buffer.Skip(SectorCopy.ZeroChunkSize), written.Skip(16 + SectorCopy.ZeroChunkSize).Take(count - SectorCopy.ZeroChunkSize));
    }
}

public class UsedSectorMapTests
{
    private const ulong MiB = 1 << 20;
    private const uint Cluster = 4096;

    private static UsedSectorMap.MappedVolume MapVolume(ulong offset, byte[] bitmap, ulong totalClusters)
    {
        // Free gaps of up to MergeGapBytes, counted in clusters, are bridged into the runs. Each
        // run then becomes a byte range within the volume.
        var runs = new UsedSectorMap.ClusterRunBuilder(totalClusters, UsedSectorMap.MergeGapBytes / Cluster);
        runs.Add(bitmap, 0, (ulong)bitmap.Length * 8);
        var used = runs.Finish().Select(r => new DiskRange(r.FirstLcn * Cluster, r.Clusters * Cluster)).ToList();
        return new UsedSectorMap.MappedVolume(offset, totalClusters * Cluster, used, runs.AllocatedClusters * Cluster);
    }

    [Fact]
    public void Compose_CopiesOutsideVolumes_AndOnlyUsedClustersInside()
    {
        // 2048 clusters = 8 MiB volume at 1 MiB on a 10 MiB disk.
        byte[] bitmap = new byte[256];
        bitmap[0] = 0xFF; bitmap[1] = 0xFF;   // clusters 0-15
        bitmap[2] = 0x10;                      // cluster 20: 4 free clusters away, bridged
        bitmap[125] = 0x03;                    // clusters 1000-1001 (LSB first)
        UsedSectorMap.MappedVolume volume = MapVolume(MiB, bitmap, 2048);

        // The volume spans 1 MiB to 9 MiB. Clusters 0 to 20 end 1 MiB plus 84 KiB into the disk
        // and join the leading gap into one range from 0. Clusters 1000 and 1001 stand alone, and
        // 9 to 10 MiB is copied because it lies after the volume.
        DiskCopyPlan plan = UsedSectorMap.Compose(10 * MiB, [volume], 1);

        Assert.Equal(
            new[]
            {
                new DiskRange(0, MiB + 21 * Cluster),           // partition table gap merged with clusters 0-20
                new DiskRange(MiB + 1000 * Cluster, 2 * Cluster),
                new DiskRange(9 * MiB, MiB),                     // after the volume
            },
            plan.Ranges);
        // 16 + 1 + 2 = 19 used clusters; the four bridged free clusters are copied but not counted
        // as allocated.
        Assert.Equal(19UL * Cluster, plan.AllocatedBytes);
        Assert.Equal((1, 1), (plan.MappedVolumes, plan.UnmappedVolumes));
    }

    [Fact]
    public void Compose_OverlappingVolumes_CopiesWholeDisk()
    {
        byte[] bitmap = new byte[32];
        UsedSectorMap.MappedVolume first = MapVolume(MiB, bitmap, 256);
        UsedSectorMap.MappedVolume second = MapVolume(MiB + 512 * 1024, bitmap, 256);

        // Each volume is 256 clusters, or 1 MiB, and the second starts 512 KiB into the first, so
        // the overlap yields one range over the whole 4 MiB disk.
        DiskCopyPlan plan = UsedSectorMap.Compose(4 * MiB, [second, first], 0);

        Assert.Equal(new[] { new DiskRange(0, 4 * MiB) }, plan.Ranges);
    }
}
