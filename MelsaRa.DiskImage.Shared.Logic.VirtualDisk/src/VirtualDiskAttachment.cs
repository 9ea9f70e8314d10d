using System.Collections.Generic;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
    /// <summary>
    /// Result of attaching a virtual disk for mount/browse flows.
    /// The backup backend type does not leak through the public mount API.
    /// </summary>
    public sealed class VirtualDiskAttachment
    {
        /// <summary>\\.\PhysicalDriveN path of the attached disk.</summary>
        public string PhysicalPath { get; init; } = string.Empty;

        /// <summary>True when the attachment was made without write access.</summary>
        public bool ReadOnly { get; init; }

        /// <summary>Partition layout gathered at attach time; empty when the layout was not queried.</summary>
        public IReadOnlyList<VirtualDiskPartitionInfo> Partitions { get; init; } = [];
    }
}
