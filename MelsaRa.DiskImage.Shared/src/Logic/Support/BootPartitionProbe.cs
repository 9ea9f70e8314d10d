using System.Management;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.Shared.Lib.Support;
using EnumerationOptions = System.Management.EnumerationOptions;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// Photographs the drive facts the boot-partition decision rides on — once per wizard run,
/// the same once-per-run discipline as the rest of the wizard's verdicts.
///
/// The probes: the Storage provider's <c>MSFT_Partition.GetSupportedSize</c> (how far the
/// partition may shrink), the named partition's <c>Size</c>, the physical disk's
/// <c>PartitionStyle</c>, <c>NumberOfPartitions</c>, and the <c>IsSystem</c>/<c>IsBoot</c>
/// flags; <see cref="DiskExtentsProbe"/> for which single disk the volume sits on;
/// <see cref="DriveInfo"/> for the file-system name and free space.
/// </summary>
public static class BootPartitionProbe {
    /// <summary>The label an OODI-built boot partition carries — the idempotence marker.</summary>
    public const string OodiVolumeLabel = "OODI";

    private const string StorageNamespace = "root\\Microsoft\\Windows\\Storage";

    /// <summary>
    /// Photographs the facts of the backup destination: network-ness, disk span, physical
    /// disk number, file system, free space and encryption status, and — for an external
    /// single-disk NTFS destination without an OODI partition yet — the disk layout and the
    /// shrinkable bytes. Any failure is a failed probe, never an exception.
    /// </summary>
    public static BootPartitionDriveFacts Gather(string destinationFolder, bool isExternal) {
        try {
            string resolved = string.IsNullOrWhiteSpace(destinationFolder)
                ? null
                : NetworkDrivePathResolver.ResolveMappedDriveToUnc(destinationFolder);
            // A mapped drive resolves to a UNC path, so a check on the resolved path catches
            // network destinations as well as literal UNC input.
            if (resolved is null || resolved.StartsWith(@"\\", StringComparison.Ordinal) || !IsDriveLetterPath(resolved))
                return new BootPartitionDriveFacts { IsLocalDrive = false };

            // Upper-cased so it matches the upper-cased letters compared in HasOodiVolumeOnDisk
            // and ReadShrinkableBytes.
            char letter = char.ToUpperInvariant(resolved[0]);
            DriveInfo info = new($"{letter}:\\");
            if (!info.IsReady)
                return BootPartitionDriveFacts.Failed;

            IReadOnlySet<int> disks = DiskExtentsProbe.GetPhysicalDiskNumbers(resolved);
            // Only a volume on exactly one disk gets a number; a spanning or unprobeable volume
            // stays null, and Decide refuses it.
            int? diskNumber = disks is { Count: 1 } ? disks.First() : null;
            BootPartitionDriveFacts facts = new() {
                IsLocalDrive = true,
                IsExternal = isExternal,
                DiskCount = disks?.Count ?? 0,
                DiskNumber = diskNumber,
                FileSystem = info.DriveFormat,
                FreeBytes = info.AvailableFreeSpace,
                Encryption = VolumeSecurity.GetEncryptionStatus(resolved),
            };

            // The evaluator refuses these cases before it reads any of the later facts, so the
            // costlier WMI reads are skipped.
            if (!isExternal || diskNumber is null)
                return facts;

            facts = facts with {
                HasOodiBootPartition = HasOodiVolumeOnDisk(diskNumber.Value, letter),
            };
            // Both already-built and non-NTFS destinations are refused before the layout is read,
            // so the disk query is skipped.
            if (facts.HasOodiBootPartition || !string.Equals(facts.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
                return facts;

            ManagementScope scope = new(StorageNamespace);
            EnumerationOptions options = new() { EnsureLocatable = true };
            facts = ReadDisk(scope, options, diskNumber.Value, facts);
            // The system disk is refused before GetSupportedSize is ever invoked on it.
            if (facts.ProbeFailed || facts.IsSystemOrBootDisk)
                return facts;

            return facts with {
                ShrinkableBytes = ReadShrinkableBytes(scope, options, diskNumber.Value, letter),
            };
        }
        catch (Exception ex) {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info($"BootPartitionProbe: '{destinationFolder}' could not be probed ({ex.Message}) — no offer.");
            return BootPartitionDriveFacts.Failed;
        }
    }

    /// <summary>
    /// The disk's partition style, partition count, and system/boot flags — one row of
    /// <c>MSFT_Disk</c>.
    /// </summary>
    private static BootPartitionDriveFacts ReadDisk(ManagementScope scope, EnumerationOptions options,
        int diskNumber, BootPartitionDriveFacts facts) {
        using ManagementObjectSearcher searcher = new(scope,
            new SelectQuery("MSFT_Disk", $"Number = {diskNumber}"), options);
        foreach (ManagementObject disk in searcher.Get()) {
            // Returns on the first row; a disk number should match at most one MSFT_Disk row.
            using (disk) {
                BootPartitionDriveFacts withStyle = facts with {
                    PartitionStyle = ToPartitionStyle(disk["PartitionStyle"]),
                    PartitionCount = Convert.ToInt32(disk["NumberOfPartitions"] ?? 0),
                };
                return withStyle with {
                    IsSystemOrBootDisk = disk["IsSystem"] as bool? == true || disk["IsBoot"] as bool? == true,
                };
            }
        }

        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info($"BootPartitionProbe: no MSFT_Disk for disk {diskNumber} — no offer.");
        return BootPartitionDriveFacts.Failed;
    }

    /// <summary>
    /// How far the partition carrying the destination's drive letter may shrink at its end —
    /// null when any step refuses: no row with that letter, or GetSupportedSize failing or
    /// returning non-zero. Zero when SizeMin lies above Size.
    /// </summary>
    private static long? ReadShrinkableBytes(ManagementScope scope, EnumerationOptions options,
        int diskNumber, char letter) {
        using ManagementObjectSearcher searcher = new(scope,
            new SelectQuery("MSFT_Partition", $"DiskNumber = {diskNumber}"), options);
        foreach (ManagementObject partition in searcher.Get()) {
            using (partition) {
                object glyph = partition["DriveLetter"];
                // Rows without a letter, or with another letter, are skipped; only the
                // destination's own partition is measured.
                if (glyph is not char driveGlyph || char.ToUpperInvariant(driveGlyph) != letter)
                    continue;

                ManagementBaseObject supported;
                try {
                    supported = partition.InvokeMethod("GetSupportedSize", null, null);
                }
                catch (ManagementException ex) {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info($"BootPartitionProbe: GetSupportedSize for {letter}: failed ({ex.Message}) — no offer.");
                    return null;
                }

                // A missing ReturnValue defaults to 1 and is therefore treated as failure.
                uint returnValue = Convert.ToUInt32(supported["ReturnValue"] ?? 1U);
                if (returnValue != 0U) {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info($"BootPartitionProbe: GetSupportedSize for {letter}: returned {returnValue} — no offer.");
                    return null;
                }

                ulong size = Convert.ToUInt64(partition["Size"]);
                ulong sizeMin = Convert.ToUInt64(supported["SizeMin"]);
                // Subtracted as unsigned values, so the guard keeps a SizeMin above Size from
                // wrapping around; that case reports zero.
                return sizeMin <= size ? (long)(size - sizeMin) : 0L;
            }
        }

        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info($"BootPartitionProbe: no partition with letter {letter} on disk {diskNumber} — no offer.");
        return null;
    }

    /// <summary>
    /// True when some other live drive carries the OODI reserved label and sits on the same
    /// physical disk — a previous run's product is already there, so the offer is silent.
    /// Probing errors count as absence.
    /// </summary>
    private static bool HasOodiVolumeOnDisk(int diskNumber, char destinationLetter) {
        foreach (DriveInfo drive in DriveInfo.GetDrives()) {
            try {
                // The destination itself is skipped, even if its own label is the reserved one.
                if (char.ToUpperInvariant(drive.Name[0]) == destinationLetter || !drive.IsReady)
                    continue;
                if (!string.Equals(drive.VolumeLabel, OodiVolumeLabel, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A null probe result compares as not-true, so it counts as absence.
                if (DiskExtentsProbe.GetPhysicalDiskNumbers(drive.RootDirectory.FullName)?.Contains(diskNumber) == true)
                    return true;
            }
            catch (Exception) {
                // An unreadable drive is some other volume, not a built boot partition.
            }
        }
        return false;
    }

    /// <summary>MSFT_Disk.PartitionStyle code to the enum; undefined codes read as unknown —
    /// the decision refuses them.</summary>
    private static DiskPartitionStyle ToPartitionStyle(object value) {
        // A null code becomes 0, which is then mapped only if the enum defines 0.
        int code = Convert.ToInt32(value ?? 0);
        return Enum.IsDefined(typeof(DiskPartitionStyle), code) ? (DiskPartitionStyle)code : DiskPartitionStyle.Unknown;
    }

    private static bool IsDriveLetterPath(string path) =>
        path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]);
}
