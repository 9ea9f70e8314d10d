using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Pure guard over a restore's target descriptors: a <c>disk</c> target and one or
/// more <c>partition</c> targets on the SAME physical disk cannot both appear in a
/// job, since the disk step would overwrite the partition or be skipped.
/// </summary>
public static class TargetDiskOverlap
{
    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> (naming <paramref name="operation"/>)
    /// when any <c>disk</c> target shares a physical disk with any partition target.
    /// Empty in, no throw.
    /// </summary>
    public static void Guard(IReadOnlyList<TargetPartitionDescriptor> targets, string operation)
    {
        // Quadratic over the targets, which stays small per job; the first clash found throws, so
        // later ones are not reported.
        foreach (var disk in targets)
        {
            if (disk.Kind != RestoreMappingKind.Disk)
            {
                continue;
            }

            foreach (var partition in targets)
            {
                // Disk-to-disk pairs are skipped, so two disk targets never trip this guard.
                if (partition.Kind == RestoreMappingKind.Disk || !IsOnSameDisk(disk, partition))
                {
                    continue;
                }

                throw new InvalidOperationException(
                    $"{operation} refused: the whole disk ({DescribeDisk(disk)}) is a target, and so is a " +
                    $"{partition.Kind.ToString().ToLowerInvariant()} on it (offset {partition.Offset}, size {partition.Size}). " +
                    "The disk step would overwrite it, or the engine would skip " +
                    "the disk step. Choose either the whole disk or its partitions.");
            }
        }
    }

    // Same physical disk: matching disk ORDINAL when both descriptors carry one,
    // else matching non-empty GUID, else matching signature / serial.
    internal static bool IsOnSameDisk(TargetPartitionDescriptor a, TargetPartitionDescriptor b)
    {
        // Ordinals win when both sides have one, even if the GUIDs differ.
        if (a.DiskOrdinal >= 0 && b.DiskOrdinal >= 0)
        {
            return a.DiskOrdinal == b.DiskOrdinal;
        }

        // Two guid-less targets without a pair of ordinals fall back to the signature and serial
        // they carry: one of them must be present on both sides, and none may differ. With neither
        // they count as different disks.
        if (a.Guid.Length == 0 && b.Guid.Length == 0)
        {
            return (a.DiskSignature > 0 || !string.IsNullOrWhiteSpace(a.DiskSerial) && !string.IsNullOrWhiteSpace(b.DiskSerial))
                && GuidlessDiskIdentity.Matches(b, a.DiskSignature, a.DiskSerial);
        }

        // An empty GUID never matches.
        return a.Guid.Length > 0 && string.Equals(a.Guid, b.Guid, StringComparison.OrdinalIgnoreCase);
    }

    private static string DescribeDisk(TargetPartitionDescriptor disk) =>
        disk.Guid.Length > 0 ? disk.Guid : $"disk #{disk.DiskOrdinal}";
}
