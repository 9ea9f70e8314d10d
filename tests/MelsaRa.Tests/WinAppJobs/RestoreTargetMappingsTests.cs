/*
 * Tests RestoreTargetMappings, which turns the user's chosen pairs of image and target items into
 * the requests the service receives for restore and clone. A local helper builds a disk holding
 * one NTFS volume, so each pair can be a whole disk or a volume. The assertions fix the image disk
 * index, the mapping kind, the offset and size, the target token text, and the optional disk
 * signature and serial sent along with each side.
 */
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.WinApp.UI.Restore.Support;

namespace MelsaRa.Tests.WinAppJobs;

/// <summary>The requests the restore and clone pages hand the service for the pairs the user assigned.</summary>
public class RestoreTargetMappingsTests
{
    /// <summary>
    /// Returns a drive of the given size with one child volume at volumeOffset; the identity stays
    /// null unless one is passed.
    /// </summary>
    private static (DiskImagePartition Disk, DiskImagePartition Volume) Disk(ulong size, ulong volumeOffset, ulong volumeSize, PhysicalDiskIdentity identity = null)
    {
        var disk = new DiskImagePartition { IsDrive = true, Size = size, DiskIdentity = identity, Children = new DiskImagePartitionCollection() };
        var volume = new DiskImagePartition { ParentDisk = disk, Size = volumeSize, VolumeOffset = volumeOffset, FileSystem = DiskImageEAL.FileSystemType.NTFS };
        disk.Children.Add(volume);
        return (disk, volume);
    }

    [Fact]
    public void RestoreRequestNamesTheImageDiskAndPinsTheTarget()
    {
        var image0 = Disk(500, 1, 100);
        var image1 = Disk(800, 1048576, 300);
        var target = Disk(1000, 2097152, 400, new PhysicalDiskIdentity("", 0x1234, " SN1 ", "M"));
        var wholeTarget = Disk(900, 1, 10);

        // image1.Volume sits on the second listed image disk, so its mapping gets ImageDiskIndex
        // 1. The results follow the order of the pair list, not the order of the disks.
        var mappings = RestoreTargetMappings.ForRestore([image0.Disk, image1.Disk],
            [(image1.Volume, target.Volume), (image0.Disk, wholeTarget.Disk)]);

        Assert.Equal(2, mappings.Count);
        // A volume mapping carries the image volume's own offset and size, here 1048576 and 300.
        Assert.Equal((1, RestoreMappingKind.Volume, 1048576UL, 300UL), (mappings[0].ImageDiskIndex, mappings[0].Kind, mappings[0].ImageOffset, mappings[0].ImageSize));
        Assert.Equal("volume:;offset:2097152;size:400", mappings[0].TargetToken);
        // The serial " SN1 " comes back trimmed to "SN1", and the signature value passes through
        // unchanged.
        Assert.Equal((0x1234UL, "SN1"), (mappings[0].TargetDiskSignature.Value, mappings[0].TargetDiskSerial));
        // A whole disk is restored from offset 0, and a disk without identity sends none.
        Assert.Equal((0, RestoreMappingKind.Disk, 0UL, "disk:;size:900"), (mappings[1].ImageDiskIndex, mappings[1].Kind, mappings[1].ImageOffset, mappings[1].TargetToken));
        Assert.Null(mappings[1].TargetDiskSignature);
        Assert.Null(mappings[1].TargetDiskSerial);
    }

    [Fact]
    public void CloneRequestCarriesSourceAndTargetIdentity()
    {
        var source = Disk(500, 1, 100, new PhysicalDiskIdentity("", 7, "", ""));
        var target = Disk(600, 1, 100, new PhysicalDiskIdentity("", 0, "T-9", ""));

        var mapping = Assert.Single(RestoreTargetMappings.ForClone([(source.Disk, target.Disk)]));

        // For whole disks both ids are built from the disk size alone, for example
        // "disk:;size:500" for the 500-byte source.
        Assert.Equal(("disk:;size:500", "disk:;size:600"), (mapping.SourceId, mapping.TargetId));
        // The source's empty serial comes back as null, and on the target a zero signature becomes
        // null, so zero and empty values are sent as absent.
        Assert.Equal(((ulong?)7, (string)null), (mapping.SourceDiskSignature, mapping.SourceDiskSerial));
        Assert.Equal(((ulong?)null, "T-9"), (mapping.TargetDiskSignature, mapping.TargetDiskSerial));
    }
}
