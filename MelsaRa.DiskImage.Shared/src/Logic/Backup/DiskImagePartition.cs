using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace MelsaRa.DiskImage.Shared.Logic.Backup
{
    /// <summary>
    /// One class models both a drive and its partitions: a drive holds its partitions in Children,
    /// and each partition points back through ParentDisk. Selection state and physical path flow
    /// along these links.
    /// </summary>
    public class DiskImagePartition : DiskImageBase
    {
        /// <summary>
        /// Excluded from XML serialization, so it is never restored by deserialization and has to
        /// be set again afterwards.
        /// </summary>
        [XmlIgnore]
        public DiskImagePartition? ParentDisk { get; set; }

        [XmlIgnore]
        public DiskImagePartitionCollection? Children { get; set; }

        private string? _physicalDrivePath;
        /// <summary>
        /// Kept separate from the path field because null is a valid resolved result for
        /// image-based disks. Without this flag the lookup would run again on every read.
        /// </summary>
        private bool _physicalDrivePathResolved;

        private bool? _Selected;

        /// <summary>
        /// Gets the physical drive path for partition detection during backup/restore.
        /// For partitions, always derives from ParentDisk.
        /// For drives, resolves the path once from the drive path.
        /// </summary>
        [XmlIgnore]
        public string? PhysicalDrivePath
        {
            get
            {
                // For partitions, always use parent drive's path (important for image-based disks)
                if (!IsDrive)
                {
                    // Partitions never cache a path of their own. Without a ParentDisk they report
                    // null.
                    return ParentDisk?.PhysicalDrivePath;
                }

                // Lazy initialization - only compute once
                if (!_physicalDrivePathResolved)
                {
                    // Image-based disks have explicitly null PhysicalDrivePath because they don't exist as real physical drives
                    _physicalDrivePath = IsResidingInImage
                        ? null
                        : MelsaRa.DiskImage.Shared.Logic.VirtualDisk.DriveLayoutOps.ResolvePhysicalDrivePath(Path);
                    // The path is resolved only once, so later changes to Path or
                    // IsResidingInImage are not picked up.
                    _physicalDrivePathResolved = true;
                }

                return _physicalDrivePath;
            }
        }

        public ulong? UsedSpaceSize
        {
            get
            {
                // Children whose used space is unknown count as 0. A drive without Children falls
                // through to the Free-based branches below.
                if (IsDrive && Children != null)
                {
                    ulong totalUsedSpace = 0;
                    var regions = Children.Where(p => !p.IsRegionAlwaysToIgnore);
                    foreach (var region in regions)
                    {
                        ulong regionUsedSpace = region.UsedSpaceSize ?? 0;
                        totalUsedSpace += regionUsedSpace;
                    }
                    return totalUsedSpace;
                }
                else if (Free != null && Size > Free.Value)
                {
                    return Size - Free.Value;
                }
                else if (Free != null)
                {
                    return 0;
                }
                else
                {
                    // Null means unknown. GetRequiredRestoreSize then falls back to the full Size.
                    return null;
                }
            }
        }

        /// <summary>
        /// Prefixing the parent name keeps a drive's partitions together when sorted. Without a
        /// ParentDisk the key is just the label.
        /// </summary>
        public string NameForSorting => IsDrive ? Model : ParentDisk?.Name + VolumeLabel;

        [XmlIgnore]
        public string LastImage { get; set; } = string.Empty;

        [XmlIgnore]
        public string CurrentAction { get; set; } = string.Empty;

        [XmlIgnore]
        public bool? Selected
        {
            // A drive returns its stored value if it has one, otherwise the state derived from its
            // children, where null means mixed. A partition never returns null.
            get
            {
                if (IsDrive)
                {
                    if (_Selected != null)
                    {
                        return _Selected;
                    }
                    else
                    {
                        return AllChildrenSelected;
                    }
                }
                else
                {
                    return _Selected ?? false;
                }
            }
            set
            {
                if (_Selected != value)
                {
                    if (IsDrive)
                    {
                        // Setting null on a drive only clears the stored value, so the getter
                        // derives the state again. A non-null value on a drive without Children is
                        // not stored.
                        if (value == null)
                        {
                            _Selected = null;
                        }
                        else 
                        if (Children != null)
                        { 
                            _Selected = value;

                            var cs = Children.Where(p => !p.IsRegionAlwaysToIgnore);
                            foreach (var c in cs)
                            {
                                // Each child whose value changes clears this drive's stored value
                                // again, so afterwards the drive reports the state derived from
                                // its children, which now all match.
                                c.Selected = value;
                            }
                        }
                    }
                    else
                    {
                        _Selected = value;
                        if (ParentDisk != null)
                        {
                            // Writes the field rather than the property, so the parent recomputes
                            // from its children without pushing a value back down to them.
                            ParentDisk._Selected = null;
                        }
                    }
                }
            }
        }

        private bool? AllChildrenSelected
        {
            get
            {
                if (IsDrive)
                {
                    // Returns false for a drive with no children. It returns null when the
                    // non-ignored children disagree, or when every child is ignored.
                    if (Children == null || Children.Count == 0)
                    {
                        return false;
                    }

                    bool? first = null;

                    var cs = Children.Where(p => !p.IsRegionAlwaysToIgnore);
                    foreach (var c in cs)
                    {
                        if (c.Selected != null)
                        {
                            if (first == null)
                            {
                                first = c.Selected;
                            }
                            else
                            {
                                if (first != c.Selected)
                                {
                                    return null;
                                }
                            }
                        }
                    }

                    return first;
                }
                else
                {
                    return false;
                }
            }
        }

        public DiskImagePartition()
        {

        }

        private UniqueID? _UniqueID = null;

        public UniqueID UniqueID
        {
            get
            {
                // Computed once and cached, so the identity stays fixed even if the storage
                // objects are replaced later.
                if (_UniqueID == null)
                {
                    string? l = null;
                    if (IsDrive)
                    {
                        if (StorageObjectDrive != null)
                        {
                            l = StorageObjectDrive.GetDriveDeviceName() ?? VirtualDiskFilePath;
                        }
                        else
                        {
                            l = VirtualDiskFilePath;
                        }
                    }
                    else 
                    if (IsVolume)
                    {
                        if (StorageObjectVolume != null)
                        {
                            l = StorageObjectVolume.GetVolumeDeviceName();
                        }
                    }
                    else
                    if (StorageObjectRegion != null)
                    {
                        if (ParentDisk != null)
                        {
                            if (ParentDisk.StorageObjectDrive != null)
                            {
                                l = ParentDisk.StorageObjectDrive.GetDriveDeviceName();
                            }
                        }

                        // Regions have no device name of their own; they are keyed by the parent
                        // drive's device name plus offset and size. Example: offset 1048576 and
                        // size 524288000 append "\1048576\524288000". Without a parent drive name,
                        // only this suffix is used.
                        l += "\\" + StorageObjectRegion.GetOffset().ToString() +
                              "\\" + StorageObjectRegion.GetSize().ToString();
                    }

                    _UniqueID = UniqueID.GetUniqueIdentifier(new string[] { l! });
                }
                return _UniqueID;
            }
        }

        [XmlIgnore]
        public string? VirtualDiskFilePath { get; set; }

        public bool IsVirtualDiskMount { get => (VirtualDiskFilePath != null); }

        [XmlIgnore]
        public Drive? StorageObjectDrive { get; set; }

        [XmlIgnore]
        public Volume? StorageObjectVolume { get; set; }

        [XmlIgnore]
        public Region? StorageObjectRegion { get; set; }

        [XmlIgnore]
        public PhysicalDiskIdentity? DiskIdentity { get; set; }

        [XmlIgnore]
        public ImageDrive? ImageDrive { get; set; }
        [XmlIgnore]
        public ImageVolume? ImageVolume { get; set; }
        [XmlIgnore]
        public ImageRegion? ImageRegion { get; set; }

        public bool IsVeryLikelyBackedUpVolume(DiskImagePartition backedUpVolume)
        {
            // A drive without a StorageObjectDrive falls through to the volume checks below.
            if (IsDrive)
            {
                if (StorageObjectDrive != null)
                {
                    if (StorageObjectDrive?.GetSize() == backedUpVolume.Size)
                    {
                        // If models match, it's definitely the same drive
                        return StorageObjectDrive?.GetModel() == backedUpVolume.Model;
                    }
                    return false;
                }
            }
            if (IsSystemVolume)
            {
                // When a volume object exists, a non-matching system volume returns false here, so
                // the regular-volume check is never reached for it.
                if (StorageObjectVolume != null)
                {
                    if (StorageObjectVolume?.IsSystemVolume() == true)
                    {
                        if (StorageObjectVolume?.GetSize() == backedUpVolume.Size)
                        {
                            // Labels are the only identifier that remains the same for volumes on different drives
                            return StorageObjectVolume?.GetLabel() == backedUpVolume.VolumeLabel;
                        }
                    }
                    return false;
                }
            }
            if (IsRegularVolume)
            {
                if (StorageObjectVolume != null)
                {
                    if (StorageObjectVolume?.GetSize() == backedUpVolume.Size)
                    {
                        // Labels are the only identifier that remains the same for volumes on different drives
                        return StorageObjectVolume?.GetLabel() == backedUpVolume.VolumeLabel;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if this drive contains a system volume (has it in its Children).
        /// </summary>
        public bool IsDriveAndHasSystemVolume
        {
            get
            {
                if (IsDrive)
                {
                    if (Children != null)
                    {
                        // Checks all children, including regions that are always ignored
                        // elsewhere.
                        return Children.Any(p => p.IsSystemVolume || p.IsWindowsVolume || p.IsActiveOSVolume);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Checks if this is an active OS volume.
        /// Uses Volume.IsActiveOSVolume().
        /// </summary>
        public bool IsActiveOSVolume
        {
            get
            {
                // Any exception from the query is treated as "not active OS", so this getter and
                // IsDriveAndHasSystemVolume never throw.
                try
                {
                    return StorageObjectVolume?.IsActiveOSVolume() ?? false;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks if this drive contains an optical disc (has CDFS or UDF in its Children).
        /// </summary>
        public bool IsOpticalDrive
        {
            get
            {
                if (IsDrive)
                {
                    if (Children != null)
                    {
                        return Children.Any(p => p.IsCDFSVolume || p.IsUDFVolume);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Checks if this is an optical volume (CDFS or UDF).
        /// </summary>
        public bool IsOpticalVolume => IsVolume && (IsCDFSVolume || IsUDFVolume);

        /// <summary>
        /// Checks if this partition or its parent drive is optical.
        /// </summary>
        public bool IsOptical => IsOpticalDrive || IsOpticalVolume;

        /// <summary>
        /// Checks if the target (restore destination) fits this source partition.
        /// For drive-to-drive: returns true if the target drive is large enough for the source drive.
        /// For partition-to-partition: returns true if the target partition is large enough for the source partition.
        /// </summary>
        public bool IsTargetFitting(DiskImagePartition target)
        {
            // A drive image can only go to a drive, and a partition only to a partition.
            if (IsDrive != target.IsDrive)
            {
                Internals.Log?.Debug($"IsTargetFitting: Type mismatch: Source IsDrive={this.IsDrive} ({this.VolumeLabel ?? this.Model}), Target IsDrive={target.IsDrive} ({target.VolumeLabel ?? target.Model}): false");
                return false;
            }

            ulong requiredSize = GetRequiredRestoreSize();
            bool fits = requiredSize <= target.Size;
            Internals.Log?.Debug($"IsTargetFitting: {(this.IsDrive ? "Drive->Drive" : "Partition->Partition")}: Source={this.VolumeLabel ?? this.Model} (required={FormatSize(requiredSize)}) -> Target={target.VolumeLabel ?? target.Model} (size={FormatSize(target.Size)}): {fits}");
            return fits;
        }

        private ulong GetRequiredRestoreSize()
        {
            if (IsDrive)
            {
                // Drives from an image have used space metadata; sum over all non-ignored regions (partitions)
                if (IsResidingInImage && Children != null)
                {
                    // Each child already includes its own margin. Example: children requiring 10
                    // GB and 55 GB give 65 GB.
                    ulong sum = 0;
                    foreach (var child in Children.Where(p => !p.IsRegionAlwaysToIgnore))
                    {
                        ulong childSize = child.GetRequiredRestoreSize();
                        // Saturates at ulong.MaxValue instead of wrapping, so a huge sum can never
                        // look small enough to fit.
                        sum = sum > ulong.MaxValue - childSize ? ulong.MaxValue : sum + childSize;
                    }
                    Internals.Log?.Debug($"IsTargetFitting: Drive image restore: Source={this.Model} required (sum of partitions, incl. margin)={FormatSize(sum)}");
                    return sum;
                }
                else
                {
                    // No used-space metadata (e.g. local drive or image without per-partition used space) -> use full drive size
                    Internals.Log?.Debug($"IsTargetFitting: Drive full-size restore: Source={this.Model}, IsResidingInImage={this.IsResidingInImage}, HasChildren={this.Children != null}, required={FormatSize(this.Size)}");
                    return this.Size;
                }
            }
            else
            {
                // For partitions, use the used space and add safety margin for FS metadata/fragmentation
                if (IsResidingInImage && UsedSpaceSize.HasValue)
                {
                    // Any used size above this limit would overflow ulong once multiplied by the
                    // factor, so the full Size is used instead.
                    const decimal maxFinite = (decimal)ulong.MaxValue / PartitionRestoreSafetyMarginFactor; // leave headroom to avoid overflow
                    ulong used = UsedSpaceSize.Value;
                    if ((decimal)used > maxFinite)
                    {
                        Internals.Log?.Debug($"IsTargetFitting: Overflow protection: Source={this.VolumeLabel} used space too large, using total size {FormatSize(this.Size)}");
                        return this.Size;
                    }

                    // Rounded up, so the margin is never lost to truncation. Example: 1,000,001
                    // bytes used gives 1,100,001.1, which becomes 1,100,002.
                    ulong required = (ulong)Math.Ceiling((decimal)used * PartitionRestoreSafetyMarginFactor);
                    Internals.Log?.Debug($"IsTargetFitting: Partition image restore: Source={this.VolumeLabel} used={FormatSize(used)}, required (with 10% margin)={FormatSize(required)}");
                    return required;
                }
                else
                {
                    Internals.Log?.Debug($"IsTargetFitting: Partition full-size restore: Source={this.VolumeLabel}, IsResidingInImage={this.IsResidingInImage}, UsedSpaceSize.HasValue={this.UsedSpaceSize.HasValue}, required={FormatSize(this.Size)}");
                    return this.Size;
                }
            }
        }

        // Safety margin applied to used space when checking fit for partition restore.
        private const decimal PartitionRestoreSafetyMarginFactor = 1.10m;

        /// <summary>
        /// Formats byte count into a human-readable string (e.g. "123.45 MB").
        /// </summary>
        private static string FormatSize(ulong bytes)
        {
            // Uses powers of 1024 under the GB and MB labels. Example: 1,610,612,736 bytes gives
            // "1.50 GB", formatted with the current culture.
            if (bytes >= 1_073_741_824UL)
                return $"{bytes / 1_073_741_824.0:F2} GB";
            else if (bytes >= 1_048_576UL)
                return $"{bytes / 1_048_576.0:F2} MB";
            else
                return $"{bytes} bytes";
        }

        /// <summary>
        /// Determines whether the specified DiskImagePartition is equal to the current DiskImagePartition.
        /// </summary>
        /// <remarks>Equality is determined by comparing the unique identifiers of the partitions. If the
        /// specified object is not a DiskImagePartition, the method returns false.</remarks>
        /// <param name="obj">The object to compare with the current DiskImagePartition.</param>
        /// <returns>true if the specified object is a DiskImagePartition and has the same unique identifier as the current
        /// partition; otherwise, false.</returns>
        public bool IsEqual(object obj)
        {
            if (obj is DiskImagePartition p)
            {
                // Compares references, so two partitions are equal only if they hold the very same
                // UniqueID instance.
                return ReferenceEquals(this.UniqueID, p.UniqueID);
            }
            return false;
        }
    }

}
