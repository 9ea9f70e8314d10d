using MelsaRa.BuildPE.MediaWriter.Image;
using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>A concrete, explainable plan for putting a WIM environment on one disk.</summary>
public sealed class UsbWritePlan
{
    /// <summary>The formatting options the plan resolves to.</summary>
    public required UsbWriteOptions Options { get; init; }

    /// <summary>Which named profile this is — useful to label it in the UI.</summary>
    public required UsbProfileChoice Profile { get; init; }

    /// <summary>Whether a legacy BIOS can boot this stick.</summary>
    public required bool BootsBios { get; init; }

    /// <summary>Whether a UEFI PC can boot this stick.</summary>
    public required bool BootsUefi { get; init; }

    /// <summary>Human-readable reasons for decisions the plan made on the user's behalf (forced profile, cap, …).</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <inheritdoc />
    public override string ToString()
    {
        // Any pair other than the two BIOS cases is labelled "UEFI only"; Select never returns a
        // plan that boots neither.
        var firmware = (BootsBios, BootsUefi) switch
        {
            (true, true) => "BIOS and UEFI",
            (true, false) => "BIOS only",
            _ => "UEFI only",
        };
        // A cap appears only when Select limited a FAT32 partition on a disk larger than 2 TiB.
        return $"{Profile}: {Options.PartitionScheme}/{Options.FileSystem}, boots {firmware}" +
               (Options.MaxPartitionSizeBytes is { } cap
                   ? $", partition capped at {TargetDisk.FormatSize(cap)}"
                   : "");
    }
}

/// <summary>Turns a media report and a target disk into a <see cref="UsbWritePlan"/>.</summary>
public static class ProfileSelector
{
    /// <summary>The largest FAT32/MBR partition used: 2 TiB less 1 MiB.</summary>
    public const ulong Fat32MaxPartitionBytes = (1UL << 32) * 512UL   // 2199023255552
                                              - 1024UL * 1024UL;     // 2199022206976

    /// <summary>
    /// Picks a profile for the image, honouring <paramref name="choice"/> when it is explicit, and says so.
    /// </summary>
    public static UsbWritePlan Select(
        MediaInfo image,
        DiskFacts disk,
        UsbProfileChoice choice = UsbProfileChoice.Auto,
        string volumeLabel = "WIN_USB")
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(disk);

        // The image's own boot loaders set the upper bound on which firmware can boot the result,
        // whatever profile is chosen.
        bool hasBios = image.HasBootmgr;
        bool hasEfi = image.HasUefiBootloader;

        if (!hasBios && !hasEfi)
            throw new InvalidOperationException(
                "The image is not bootable: it has neither bootmgr (BIOS) nor \\efi\\boot\\boot*.efi (UEFI).");

        // install.wim is exempt: it can be split. Any other file of 4 GiB or more rules out FAT32.
        bool hugeFile = image.FilesOver4Gb.Any(f => !string.Equals(f, image.InstallImageRelativePath, StringComparison.OrdinalIgnoreCase));

        var notes = new List<string>();

        // Auto must never choose FAT32 when the image cannot live there.
        var effective = choice;
        if (effective == UsbProfileChoice.Auto)
        {
            if (hugeFile)
            {
                // With a file too large for FAT32, Auto keeps BIOS boot when the image has bootmgr
                // and otherwise falls back to UEFI over NTFS.
                effective = hasBios ? UsbProfileChoice.BiosNtfs : UsbProfileChoice.UefiNtfs;
                notes.Add($"NTFS was chosen because FAT32 cannot hold " +
                          $"{string.Join(", ", image.FilesOver4Gb)} (4 GiB or more).");
            }
            else
                effective = hasBios ? UsbProfileChoice.BiosAndUefi : UsbProfileChoice.UefiOnly;
        }

        // Each profile fixes its partition scheme, firmware and file system together; an unknown
        // choice is rejected here.
        UsbWriteOptions options = effective switch
        {
            UsbProfileChoice.BiosAndUefi => new UsbWriteOptions
            {
                PartitionScheme = PartitionScheme.Mbr,
                Firmware = FirmwareTarget.BiosAndUefi,
                FileSystem = TargetFileSystem.Fat32,
            },
            UsbProfileChoice.UefiOnly => new UsbWriteOptions
            {
                PartitionScheme = PartitionScheme.Gpt,
                Firmware = FirmwareTarget.Uefi,
                FileSystem = TargetFileSystem.Fat32,
            },
            UsbProfileChoice.UefiNtfs => new UsbWriteOptions
            {
                PartitionScheme = PartitionScheme.Gpt,
                Firmware = FirmwareTarget.Uefi,
                FileSystem = TargetFileSystem.Ntfs,
            },
            UsbProfileChoice.BiosNtfs => new UsbWriteOptions
            {
                PartitionScheme = PartitionScheme.Mbr,
                Firmware = FirmwareTarget.Bios,
                FileSystem = TargetFileSystem.Ntfs,
            },
            _ => throw new ArgumentOutOfRangeException(nameof(choice)),
        };
        options.VolumeLabel = volumeLabel;

        // BIOS boot needs both a profile that installs boot code and an image containing bootmgr.
        bool bios = options.NeedsBiosBootCode && hasBios;
        // UEFI boot is counted only on FAT32. NTFS with an EFI loader is handled separately as a
        // conditional case and reported in the notes.
        bool uefi  = hasEfi
                  && options.FileSystem == TargetFileSystem.Fat32;

        // An explicit FAT32 choice is refused rather than silently switched, because the user
        // asked for it by name.
        if (options.FileSystem == TargetFileSystem.Fat32 && hugeFile)
            throw new InvalidOperationException(
                $"{effective} uses FAT32, which cannot hold " +
                $"{string.Join(", ", image.FilesOver4Gb)}. Choose an NTFS profile.");

        // NTFS with a UEFI loader is still allowed: an NTFS-capable UEFI can boot it.
        if (!bios && !uefi && !(options.FileSystem == TargetFileSystem.Ntfs && hasEfi))
            throw new InvalidOperationException(
                $"{effective} would not boot this image on any firmware.");

        if (options.FileSystem == TargetFileSystem.Ntfs && hasEfi)
            notes.Add("UEFI firmware generally cannot boot from NTFS: this medium needs a PC with legacy BIOS boot (or an NTFS-capable UEFI).");

        // Warns when the image could boot on BIOS but the chosen profile drops that path, e.g.
        // UefiOnly on an image with bootmgr.
        if (!bios && hasBios)
            notes.Add("This medium will not boot on a legacy BIOS.");

        // FAT32 can only address a 2 TiB window. The disk may be larger; the rest stays unallocated.
        if (options.FileSystem == TargetFileSystem.Fat32 && disk.SizeBytes > Fat32MaxPartitionBytes)
        {
            // On, say, a 4 TB disk the partition stops at 2199022206976 bytes: 2^32 sectors of 512
            // bytes, less 1 MiB.
            options.MaxPartitionSizeBytes = Fat32MaxPartitionBytes;
            notes.Add($"Only the first {TargetDisk.FormatSize(Fat32MaxPartitionBytes)} of the " +
                      $"{TargetDisk.FormatSize(disk.SizeBytes)} disk is used: FAT32 and MBR address at most 2 TiB. " +
                      "The rest stays unallocated.");
        }

        // Content is measured against the capped partition when there is one, otherwise against
        // the whole disk.
        if (image.TotalContentSize > (options.MaxPartitionSizeBytes ?? disk.SizeBytes))
            throw new InvalidOperationException(
                $"The image needs {TargetDisk.FormatSize(image.TotalContentSize)}, " +
                $"more than the {TargetDisk.FormatSize(options.MaxPartitionSizeBytes ?? disk.SizeBytes)} available on the stick.");

        options.Validate();
        return new UsbWritePlan
        {
            Options = options,
            Profile = effective,
            BootsBios = bios,
            BootsUefi = uefi,
            Notes = notes,
        };
    }
}
