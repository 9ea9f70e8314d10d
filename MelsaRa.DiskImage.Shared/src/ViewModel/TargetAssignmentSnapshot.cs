using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// Snapshot of the source→target assignments configured on a list of
/// source partitions, so they can be re-applied after that list has been
/// rebuilt.
/// </summary>
public sealed class TargetAssignmentSnapshot
{
    /// <summary>
    /// Captured pairs hold references to the view models as they were at capture time, and later
    /// matching works against these old objects.
    /// </summary>
    private readonly List<(DiskImagePartitionViewModel Source, DiskImagePartitionViewModel Target)> _pairs;

    private TargetAssignmentSnapshot(List<(DiskImagePartitionViewModel, DiskImagePartitionViewModel)> pairs)
    {
        _pairs = pairs;
    }

    public int Count => _pairs.Count;

    public static TargetAssignmentSnapshot Capture(IEnumerable<DiskImagePartitionBaseViewModel> sources)
    {
        List<(DiskImagePartitionViewModel, DiskImagePartitionViewModel)> pairs = new List<(DiskImagePartitionViewModel, DiskImagePartitionViewModel)>();
        // A null source list is treated as empty, and only DiskImagePartitionViewModel items are
        // considered.
        foreach (DiskImagePartitionViewModel source in sources?.OfType<DiskImagePartitionViewModel>() ?? Array.Empty<DiskImagePartitionViewModel>())
        {
            TargetItem selected = source.SelectedTargetItem;
            // Sources with no selection, or with the not-assigned placeholder, are skipped because
            // there is nothing to restore for them.
            if (selected is not { IsAssigned: true })
            {
                continue;
            }

            // Targets that are not DiskImagePartitionViewModel cannot be matched later, so they
            // are not captured.
            if (selected.TargetPartition is not DiskImagePartitionViewModel target)
            {
                continue;
            }

            pairs.Add((source, target));
        }
        return new TargetAssignmentSnapshot(pairs);
    }

    /// <summary>
    /// Re-applies the snapshot against the (rebuilt) source list. For each
    /// live source that matches exactly one captured source (same partition
    /// object, or same UniqueID + Size + DisplayName), look in its TargetList
    /// for enabled targets matching the captured chosen target. If exactly one
    /// live target item matches, restore the selection; otherwise leave the
    /// live partition's current selection in place.
    /// </summary>
    public int Apply(IEnumerable<DiskImagePartitionBaseViewModel> sources)
    {
        int restored = 0;
        foreach (DiskImagePartitionViewModel source in sources?.OfType<DiskImagePartitionViewModel>() ?? Array.Empty<DiskImagePartitionViewModel>())
        {
            List<DiskImagePartitionViewModel> wantedTargets = _pairs
                .Where(p => IsSamePartition(p.Source, source))
                .Select(p => p.Target)
                .ToList();
            // If no captured source matches, or more than one does, the restore is skipped for
            // that source rather than choosing one arbitrarily.
            if (wantedTargets.Count != 1)
            {
                continue;
            }

            // Only enabled targets in the rebuilt list qualify; a missing TargetList counts as
            // having no candidates.
            List<TargetItem> candidates = (source.TargetList?
                .Where(t => t.TargetPartition is DiskImagePartitionViewModel tp
                            && tp.Enabled
                            && IsSamePartition(wantedTargets[0], tp))
                .ToList()) ?? new List<TargetItem>();
            // The selection is set only when exactly one candidate matches, which keeps the choice
            // unambiguous.
            if (candidates.Count == 1)
            {
                source.SelectedTargetItem = candidates[0];
                restored++;
            }
        }
        return restored;
    }

    /// <summary>
    /// Reference equality on the underlying partition covers unchanged objects; the UniqueID, Size
    /// and DisplayName check covers rebuilt ones. All three must match.
    /// </summary>
    public static bool IsSamePartition(DiskImagePartitionViewModel before, DiskImagePartitionViewModel now)
    {
        return ReferenceEquals(before.DiskImagePartition, now.DiskImagePartition)
               || (before.UniqueID.Equals(now.UniqueID)
                   && before.Size == now.Size
                   && before.DisplayName == now.DisplayName);
    }
}
