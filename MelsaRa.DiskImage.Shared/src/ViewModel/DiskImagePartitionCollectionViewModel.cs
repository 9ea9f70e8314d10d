/*
 * Holds the partition rows of one view and lets rows find each other. Each row keeps a reference
 * to the collection it was built into and uses GetViewModel to reach the rows of its parent disk
 * or its children. Rows call SelectionChangedCallback after their selection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public class DiskImagePartitionCollectionViewModel : DiskImagePartitionBaseCollectionViewModel
    {
        public Action SelectionChangedCallback { get; set; }

        public DiskImagePartitionCollectionViewModel() : base()
        {
        }

        /// <summary>
        /// Builds fresh rows from the given ones, so the copies point at this collection. A null
        /// list leaves the collection empty.
        /// </summary>
        public DiskImagePartitionCollectionViewModel(List<DiskImagePartitionViewModel> diskImagePartitionViewModels)
        {
            if (diskImagePartitionViewModels != null)
            {
                foreach (DiskImagePartitionViewModel partition in diskImagePartitionViewModels)
                {
                    var new_partition = new DiskImagePartitionViewModel(partition, this);
                    Add(new_partition);
                }
            }
        }

        public DiskImagePartitionCollectionViewModel(List<DiskImagePartition> diskImagePartitions)
        {
            Init(diskImagePartitions);
        }

        public DiskImagePartitionCollectionViewModel(DiskImagePartitionCollection diskImagePartitions, bool isUnusedVolume = false)
        {
            Init(diskImagePartitions, isUnusedVolume);
        }

        private void Init(List<DiskImagePartition> diskImagePartitions, bool isUnusedVolume = false)
        {
            foreach (var diskImagePartition in diskImagePartitions)
            {
                Add(new DiskImagePartitionViewModel(diskImagePartition, this, isUnusedVolume));
            }
        }

        public DiskImagePartitionViewModel GetViewModel(DiskImagePartition diskImagePartition)
        {
            // Rows are matched by the partition's IsEqual rather than by reference. The result is
            // null for a null partition or when no row matches, and rows of another subtype are
            // skipped.
            return diskImagePartition != null
                ? this.FirstOrDefault(p => (p as DiskImagePartitionViewModel)?.IsDiskImagePartition(diskImagePartition) ?? false) as DiskImagePartitionViewModel
                : null;
        }
    }
}
