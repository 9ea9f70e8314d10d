/*
 * Turns each clone mapping into a source and target partition descriptor pair and refuses the
 * whole plan if any one mapping fails. Plan walks the mappings in order and throws on the first
 * bad one. A mapping fails if either side is a drive letter, if the two sides differ in
 * granularity, if either side matches no descriptor or more than one, if a disk without a GUID in
 * its token has a different signature or serial from the one confirmed, if the target is on the
 * running OS disk, or if its target was already used. After the loop, GuardCloneToSelf and
 * TargetDiskOverlap.Guard check the finished pairs as a set. MatchPartition does the lookup on
 * each side, by disk GUID, offset and size.
 */
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Resolves clone mappings into handle-bearing pairs, source to target, for whole disks and single
/// partitions. A bare drive letter is refused on either side, because a letter is not an identity;
/// it is only a name for whatever volume happens to be mounted.
/// </summary>
public static class CloneLinkagePlanner
{
    /// <summary>
    /// The result keeps the order of the mappings, and each error names the mapping by its index i
    /// so the caller can find the one that failed.
    /// </summary>
    public static IReadOnlyList<ResolvedClonePair> Plan(
        IReadOnlyList<TargetPartitionDescriptor> sourceParts,
        IReadOnlyList<TargetPartitionDescriptor> targetParts,
        IReadOnlyList<CloneMappingDto> mappings)
    {
        ArgumentNullException.ThrowIfNull(sourceParts);
        ArgumentNullException.ThrowIfNull(targetParts);
        ArgumentNullException.ThrowIfNull(mappings);
        // An empty mapping list is an error rather than an empty plan, so a clone never starts
        // with nothing to do.
        if (mappings.Count == 0)
            throw new InvalidOperationException("A clone requires at least one source→target volume mapping.");

        List<ResolvedClonePair> result = new List<ResolvedClonePair>(mappings.Count);
        // Holds the targets resolved so far, compared by the descriptor type's own equality, so
        // the check at the end of the loop can catch a second mapping onto the same target.
        HashSet<TargetPartitionDescriptor> usedTargets = new HashSet<TargetPartitionDescriptor>();

        for (int i = 0; i < mappings.Count; i++)
        {
            CloneMappingDto m = mappings[i];
            SourceVolumeToken sourceToken = SourcePartitionResolver.ParseToken(m.SourceId, $"Clone mapping #{i} source");
            SourceVolumeToken targetToken = SourcePartitionResolver.ParseToken(m.TargetId, $"Clone mapping #{i} target");
            // Both sides are checked for a drive letter before any lookup, so a letter is never
            // matched against the descriptors.
            if (sourceToken.Kind == SourceVolumeToken.SelectionKind.DriveLetter)
                throw new InvalidOperationException(
                    $"Clone mapping #{i}: a bare drive letter ('{m.SourceId}') is not an acceptable clone " +
                    "source; it must be pinned by disk GUID + offset + size.");
            if (targetToken.Kind == SourceVolumeToken.SelectionKind.DriveLetter)
                throw new InvalidOperationException(
                    $"Clone mapping #{i}: a bare drive letter ('{m.TargetId}') is not an acceptable clone " +
                    "target. A clone overwrites the target, so it must be pinned by disk GUID + offset + size.");

            RestoreMappingKind sourceKind = ToMappingKind(sourceToken.Kind);
            RestoreMappingKind targetKind = ToMappingKind(targetToken.Kind);
            // For example, a WholeDisk source (Disk) with a Partition target (Volume) is refused
            // here, before any descriptor is looked up.
            if (sourceKind != targetKind)
                throw new InvalidOperationException(
                    $"Clone mapping #{i}: source granularity {sourceKind} does not match target granularity {targetKind}.");

            TargetPartitionDescriptor source = MatchPartition(sourceParts, sourceKind, sourceToken)
                ?? throw new InvalidOperationException(
                    $"Clone mapping #{i}: source partition not found on this machine ({sourceToken.Format()}). " +
                    "The source disk may be disconnected, or more than one candidate matched (ambiguous).");
            TargetPartitionDescriptor target = MatchPartition(targetParts, targetKind, targetToken)
                ?? throw new InvalidOperationException(
                    $"Clone mapping #{i}: target partition not found on this machine ({targetToken.Format()}). " +
                    "The target disk may be disconnected, or more than one candidate matched (ambiguous — refusing to write).");

            // This runs only when the token has no disk GUID. With a GUID, MatchPartition has
            // already pinned the disk, and without one only the signature and serial confirmed in
            // the mapping can show that the disk is the same.
            if (string.IsNullOrEmpty(sourceToken.DiskId) && !GuidlessDiskIdentity.Matches(source, m.SourceDiskSignature, m.SourceDiskSerial))
                throw new InvalidOperationException(
                    $"Clone mapping #{i}: the source disk found ({sourceToken.Format()}) is not the disk that was confirmed " +
                    $"({GuidlessDiskIdentity.Describe(source, m.SourceDiskSignature, m.SourceDiskSerial)}). " +
                    "The disk may have been exchanged; choose the clone source again.");
            if (string.IsNullOrEmpty(targetToken.DiskId) && !GuidlessDiskIdentity.Matches(target, m.TargetDiskSignature, m.TargetDiskSerial))
                throw new InvalidOperationException(
                    $"Clone mapping #{i}: the target disk found ({targetToken.Format()}) is not the disk that was confirmed " +
                    $"({GuidlessDiskIdentity.Describe(target, m.TargetDiskSignature, m.TargetDiskSerial)}). " +
                    "The disk may have been exchanged; choose the clone target again.");

            // Only the target is checked: reading from the system disk is allowed, but writing to
            // it is not.
            if (target.HostsRunningOs)
                throw new InvalidOperationException(
                    $"Clone mapping #{i}: the target ({targetToken.Format()}) is on the disk that hosts the running " +
                    "operating system. Refusing to overwrite the system disk.");

            // HashSet.Add returns false when the target is already there, so a second mapping onto
            // a target already used is refused.
            if (!usedTargets.Add(target))
                throw new InvalidOperationException(
                    $"Clone mapping #{i}: two mappings resolve to the same physical target ({targetToken.Format()}). " +
                    "Refusing to clone two sources onto one target.");

            result.Add(new ResolvedClonePair(sourceKind, source.Handle, target.Handle, source, target));
        }

        // This needs the full list, because one mapping's source may be another mapping's target.
        GuardCloneToSelf(result);

        TargetDiskOverlap.Guard(result.ConvertAll(p => p.Target), "Clone");

        return result;
    }

    /// <summary>
    /// A source must not alias a target. Disks are compared by GUID first; then any source
    /// descriptor that is the very same descriptor as a target is refused.
    /// </summary>
    private static void GuardCloneToSelf(IReadOnlyList<ResolvedClonePair> pairs)
    {
        // Disk GUIDs are compared without regard to case, as in MatchPartition.
        HashSet<string> sourceGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> targetGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ResolvedClonePair pair in pairs)
        {
            // Empty GUIDs are skipped so that disks without a GUID do not all collide on the empty
            // string.
            if (pair.Source.Guid.Length > 0)
                sourceGuids.Add(pair.Source.Guid);
            if (pair.Target.Guid.Length > 0)
                targetGuids.Add(pair.Target.Guid);
        }
        // For example, source GUIDs {A, B} and target GUIDs {B} leave {B}, and the clone is
        // refused.
        sourceGuids.IntersectWith(targetGuids);
        if (sourceGuids.Count > 0)
            throw new InvalidOperationException(
                "Clone refused: physical disk(s) " + string.Join(", ", sourceGuids) +
                " appear as BOTH a clone source and a clone target. A disk cannot be cloned onto itself " +
                "(or onto a disk it is being read from).");

        // This catches aliasing that the GUID check cannot, such as partitions on disks without a
        // GUID, but only when the source and target lists share the same descriptor object. It
        // compares every pair with every pair.
        foreach (ResolvedClonePair sourcePair in pairs)
            foreach (ResolvedClonePair targetPair in pairs)
                if (ReferenceEquals(sourcePair.Source, targetPair.Target))
                    throw new InvalidOperationException(
                        "Clone refused: a clone source is the same physical partition as a clone target " +
                        $"({sourcePair.Source.Kind} offset {sourcePair.Source.Offset} size {sourcePair.Source.Size}).");
    }

    /// <summary>
    /// Any kind that is not listed falls through to Disk; a drive letter never gets this far
    /// because it was refused above.
    /// </summary>
    private static RestoreMappingKind ToMappingKind(SourceVolumeToken.SelectionKind kind)
        => kind == SourceVolumeToken.SelectionKind.WholeDisk ? RestoreMappingKind.Disk
           : kind == SourceVolumeToken.SelectionKind.Partition ? RestoreMappingKind.Volume
           : kind == SourceVolumeToken.SelectionKind.Region ? RestoreMappingKind.Region
           : kind == SourceVolumeToken.SelectionKind.OsVolume ? RestoreMappingKind.OsVolume
           : RestoreMappingKind.Disk;

    /// <summary>
    /// Matches a partition on disk identity + layout, never on a volume path. Returns null when
    /// nothing or more than one candidate matches.
    /// </summary>
    internal static TargetPartitionDescriptor? MatchPartition(
        IReadOnlyList<TargetPartitionDescriptor> parts,
        RestoreMappingKind kind,
        SourceVolumeToken token)
    {
        // An empty DiskId means no GUID filter, so the size check at the end becomes mandatory.
        bool hasGuid = token.DiskId.Length > 0;
        List<TargetPartitionDescriptor> candidates = new List<TargetPartitionDescriptor>();
        foreach (TargetPartitionDescriptor p in parts)
        {
            if (p.Kind != kind)
                continue;
            if (hasGuid)
            {
                if (!string.Equals(p.Guid, token.DiskId, StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            // Whole disks are matched without an offset; every other kind must also match the
            // token's offset exactly.
            if (kind != RestoreMappingKind.Disk && p.Offset != token.Offset)
                continue;
            candidates.Add(p);
        }
        // Without a GUID, even a single candidate must have the token's size: one candidate of 500
        // bytes against a token of 1000 returns null.
        if (!hasGuid)
        {
            // No GUID to look for: the size must single out exactly one candidate.
            List<TargetPartitionDescriptor> sameSize = candidates.FindAll(c => c.Size == token.Size);
            return sameSize.Count == 1 ? sameSize[0] : null;
        }
        // With a GUID, a single candidate is returned without checking its size.
        if (candidates.Count == 1)
            return candidates[0];

        // Several candidates share the GUID: only a size that singles out one of them is accepted.
        if (candidates.Count == 0)
            return null;
        // For example, two Disk descriptors share a GUID with sizes 500 and 1000. A token of size
        // 1000 picks the second, but if both were 1000, the result is null and the caller refuses
        // the mapping.
        List<TargetPartitionDescriptor> tied = candidates.FindAll(c => c.Size == token.Size);
        return tied.Count == 1 ? tied[0] : null;
    }
}
