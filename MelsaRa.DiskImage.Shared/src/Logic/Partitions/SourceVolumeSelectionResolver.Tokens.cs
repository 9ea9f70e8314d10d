using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.Partitions;

public static partial class SourceVolumeSelectionResolver
{
    /// <summary>
    /// The service's source tokens for the partitions of a run: <c>disk:{guid};size:{bytes}</c> for a whole drive,
    /// <c>volume:</c> or <c>region:{guid};offset:{bytes};size:{bytes}</c> for a part of one.
    /// </summary>
    public static List<string> BuildTokens(DiskImagePartitionCollection? partitions)
    {
        var tokens = new List<string>();
        foreach (DiskImagePartition partition in partitions ?? new DiskImagePartitionCollection())
        {
            if (partition.IsDrive)
            {
                var drive = partition.StorageObjectDrive;
                tokens.Add($"disk:{SafeGuid(drive!)};size:{SafeSize(() => drive?.GetSize() ?? partition.Size)}");
            }
            else
            {
                string kind = partition.IsVolume ? "volume" : "region";
                tokens.Add($"{kind}:{SafeGuid(partition.ParentDisk?.StorageObjectDrive!)};offset:{partition.Offset};size:{partition.Size}");
            }
        }
        return tokens;
    }
}
