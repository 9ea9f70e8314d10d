/*
 * Wraps one entry of a target choice list, either a target partition or the not-assigned entry;
 * display text and flags are read from the wrapped partition each time they are asked for.
 */
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel;

using MelsaRa.DiskImage.Resources.Properties;

public class TargetItem : ObservableObject
{
    public DiskImagePartitionBaseViewModel? TargetPartition { get; set; }
    public bool IsNotAssignedTargetItem { get; set; }
    public string TargetName => ToString();
    /// <summary>
    /// The not-assigned entry is always enabled; a partition entry only when its partition is
    /// enabled, with a null partition counting as disabled.
    /// </summary>
    public bool IsItemEnabled => IsNotAssignedTargetItem || TargetPartition?.Enabled == true;
    public bool IsDrive => TargetPartition?.IsDrive == true;
    public bool IsPadded => !IsNotAssignedTargetItem && TargetPartition?.IsDrive != true;

    public override string ToString()
    {
        // Depends only on TargetPartition, so any item without a partition shows the not-assigned
        // text.
        if (!IsAssigned)
        {
            return Resources.SelectSourceTargetControl_NotAssigned;
        }

        return TargetPartition?.ToString() ?? string.Empty;
    }

    public override bool Equals(object? obj)
    {
        if (obj is TargetItem other)
        {
            // Two items are equal when neither has a partition UniqueID or when the UniqueIDs
            // match, so all partitionless items equal one another.
            return TargetPartition?.UniqueID == null && other.TargetPartition?.UniqueID == null
                ? true
                : TargetPartition?.UniqueID.Equals(other.TargetPartition?.UniqueID) == true;
        }

        return false;
    }

    public override int GetHashCode() => base.GetHashCode();

    public bool IsAssigned => TargetPartition != null;
}
