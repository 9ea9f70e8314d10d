using System.Collections.Generic;

namespace MelsaRa.DiskImage.Shared.Logic.Support
{
    /// <summary>
    /// A snapshot of which physical disks hold the data being backed up and which hold the Windows installation — the criteria for ranking a
    /// backup destination folder.
    /// </summary>
    public sealed record BackupSourceTopology
    {
        /// <summary>
        /// Has no source disks, so the evaluator skips both same-disk checks and only the
        /// external-drive test can produce a marker.
        /// </summary>
        public static readonly BackupSourceTopology Empty = new (new HashSet<int>(), new HashSet<int>());

        /// <summary>
        /// The sets are stored as given, not copied.
        /// </summary>
        public BackupSourceTopology (IReadOnlySet<int> SourceDiskNumbers, IReadOnlySet<int> SystemDiskNumbers)
        {
            this.SourceDiskNumbers = SourceDiskNumbers;
            this.SystemDiskNumbers = SystemDiskNumbers;
        } //BackupSourceTopology

        /// <summary>Physical disks that hold the data being backed up.</summary>
        public IReadOnlySet<int> SourceDiskNumbers { get; init; }

        /// <summary>Physical disks that hold the Windows installation.</summary>
        public IReadOnlySet<int> SystemDiskNumbers { get; init; }
    } //BackupSourceTopology
} //MelsaRa.DiskImage.Shared.Logic.Support
