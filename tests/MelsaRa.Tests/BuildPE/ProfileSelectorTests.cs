/*
 * Checks how ProfileSelector.Select turns a media description and a target disk's facts into a
 * UsbWritePlan. The plan fixes the profile, partition scheme, file system and any partition size
 * cap, and Select refuses media it cannot write or boot. Each test builds its media with the Image
 * helper and writes to the shared Stick, changing only the fact under test.
 */
using MelsaRa.BuildPE.MediaWriter;
using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.Tests.BuildPE;

public class ProfileSelectorTests
{
    /// <summary>
    /// 16UL &lt;&lt; 30 is 16 GiB; the cap test copies this record with only a larger size.
    /// </summary>
    private static readonly DiskFacts Stick = new() { Number = 3, SizeBytes = 16UL << 30, Model = "Stick" };

    /// <summary>
    /// The defaults describe a 1 GiB image that both firmwares can boot, with no file over 4 GiB;
    /// passing huge adds exactly one oversized file path.
    /// </summary>
    private static MediaInfo Image(bool bios = true, bool uefi = true, ulong size = 1UL << 30, string huge = null) => new()
    {
        HasBootmgr = bios,
        HasUefiBootloader = uefi,
        TotalContentSize = size,
        InstallImageRelativePath = @"sources\install.wim",
        FilesOver4Gb = huge is null ? [] : [huge],
    };

    [Fact]
    public void Auto_ChoosesFat32OnMbrBootingBothFirmwares()
    {
        // With both bootloaders present and nothing too large, Auto yields MBR plus FAT32, and the
        // label passes through unchanged.
        UsbWritePlan plan = ProfileSelector.Select(Image(), Stick, UsbProfileChoice.Auto, "RESCUE");

        Assert.Equal(UsbProfileChoice.BiosAndUefi, plan.Profile);
        Assert.Equal(PartitionScheme.Mbr, plan.Options.PartitionScheme);
        Assert.Equal(TargetFileSystem.Fat32, plan.Options.FileSystem);
        Assert.True(plan.BootsBios && plan.BootsUefi);
        Assert.Equal("RESCUE", plan.Options.VolumeLabel);
        // The 16 GiB stick gets no partition cap; compare the 4 TiB disk below.
        Assert.Null(plan.Options.MaxPartitionSizeBytes);
    }

    [Fact]
    public void Auto_TakesNtfsWhenAFileOtherThanInstallWimIsTooLargeForFat32()
    {
        // Called without a choice, an oversized file that is not the install image yields the
        // BiosNtfs profile and a note naming that file.
        UsbWritePlan plan = ProfileSelector.Select(Image(huge: @"sources\big.esd"), Stick);

        Assert.Equal(UsbProfileChoice.BiosNtfs, plan.Profile);
        Assert.Equal(TargetFileSystem.Ntfs, plan.Options.FileSystem);
        Assert.Contains(plan.Notes, n => n.Contains("big.esd"));

        // An oversized install.wim alone is split instead, so FAT32 stays.
        Assert.Equal(TargetFileSystem.Fat32, ProfileSelector.Select(Image(huge: @"sources\install.wim"), Stick).Options.FileSystem);
    }

    [Fact]
    public void Select_CapsFat32AtTwoTebibytesOnLargerDisks()
    {
        // 4UL << 40 is 4 TiB, above the two-tebibyte cap the test name refers to.
        var large = Stick with { SizeBytes = 4UL << 40 };

        UsbWritePlan plan = ProfileSelector.Select(Image(), large, UsbProfileChoice.UefiOnly);

        Assert.Equal(ProfileSelector.Fat32MaxPartitionBytes, plan.Options.MaxPartitionSizeBytes);
        // The UefiOnly choice leaves BIOS boot off.
        Assert.False(plan.BootsBios);
    }

    [Fact]
    public void Select_RefusesWhatCannotBeWrittenOrBooted()
    {
        // Each refusal is an InvalidOperationException: media with neither bootloader, an
        // oversized file under UefiOnly, and 32 GiB of content against the 16 GiB stick.
        Assert.Throws<InvalidOperationException>(() => ProfileSelector.Select(Image(bios: false, uefi: false), Stick));
        Assert.Throws<InvalidOperationException>(() => ProfileSelector.Select(Image(huge: "big.vhd"), Stick, UsbProfileChoice.UefiOnly));
        Assert.Throws<InvalidOperationException>(() => ProfileSelector.Select(Image(size: 32UL << 30), Stick));
    }
}
