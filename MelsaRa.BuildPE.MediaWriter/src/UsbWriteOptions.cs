using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Storage;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// How the stick is partitioned and formatted.
/// </summary>
public sealed class UsbWriteOptions
{
    /// <summary>File system of the single partition.</summary>
    public TargetFileSystem FileSystem { get; set; } = TargetFileSystem.Fat32;

    /// <summary>Firmware the medium must boot under.</summary>
    public FirmwareTarget Firmware { get; set; } = FirmwareTarget.BiosAndUefi;

    /// <summary>Partition table written to the disk.</summary>
    public PartitionScheme PartitionScheme { get; set; } = PartitionScheme.Mbr;

    /// <summary>Largest partition to create; null uses the whole disk.</summary>
    public ulong? MaxPartitionSizeBytes { get; set; }

    /// <summary>The code that confirms erasing the stick.</summary>
    public string? ConfirmEraseCode { get; set; }

    /// <summary>Volume label of the partition.</summary>
    public string VolumeLabel { get; set; } = "WIN_USB";

    /// <summary>Size of each install.swm part in MiB (below FAT32's 4 GiB file limit).</summary>
    public int WimSplitChunkSizeMiB { get; set; } = 3800;

    /// <summary>Whether BIOS boot code must be installed.</summary>
    public bool NeedsBiosBootCode => Firmware != FirmwareTarget.Uefi;

    /// <summary>Refuses a combination that cannot be written or booted.</summary>
    public void Validate()
    {
        if (NeedsBiosBootCode && PartitionScheme != PartitionScheme.Mbr)
            throw new ArgumentException($"{Firmware} boot needs an MBR partition table, not {PartitionScheme}.");
        if (FileSystem == TargetFileSystem.Fat32)
            Fat32Formatter.LabelBytes(VolumeLabel);
    }
}
