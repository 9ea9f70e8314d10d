/*
 * A list of selected partitions that can be searched by UniqueID, either by full ID or by the
 * three fields that SkippedID keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

[Serializable]
public class SelectedPartitionCollection : List<SelectedPartition>
{
    public bool Contains(UniqueID idToSearchFor)
    {
        foreach (var sel in this)
            if (sel.Equals(idToSearchFor))
                return true;

        return false;
    }

    public SelectedPartition? Find(UniqueID idToSearchFor, bool skipVolumeName)
    {
        foreach (var sel in this)
            if (skipVolumeName)
            {
                if (sel.SkippedID == idToSearchFor.SkippedID) return sel;
            }
            else if (sel.Equals(idToSearchFor)) return sel;

        return null;
    }

    /// <summary>
    /// Compares as sets in both directions, so neither order nor repeated entries affect the
    /// result.
    /// </summary>
    public bool IsMatch(SelectedPartitionCollection selectedPartitions) => !this.Except(selectedPartitions).Any() && !selectedPartitions.Except(this).Any();
}
