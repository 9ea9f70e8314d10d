/*
 * Turns restore mappings into engine linkage in two steps: RestoreLinkagePlanner.Plan, then
 * RestoreLinkageBuilder.Build on its result. Plan resolves each mapping's image side among the
 * image descriptors and parses its target token. It matches the target among the machine's
 * descriptors and refuses targets that are ambiguous, exchanged, host the running OS or the image,
 * are too small or are used twice. Plan then guards against overlapping targets across the whole
 * plan. Build casts each pair's handles to the engine type for its kind and adds them to a
 * TargetSourceLinkageList, throwing when the engine refuses one.
 */
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Resolves restore mappings (image disk, partition or region onto a target named by disk
/// identity + offset + size) into pairs of image and target descriptors. Every mapping is checked
/// before anything is returned, so one bad mapping refuses the whole restore.
/// </summary>
public static class RestoreLinkagePlanner
{
    public static IReadOnlyList<ResolvedRestorePair> Plan(
        IReadOnlyList<ImagePartitionDescriptor> imageParts,
        IReadOnlyList<TargetPartitionDescriptor> targetParts,
        IReadOnlyList<RestoreVolumeMappingDto> mappings)
    {
        ArgumentNullException.ThrowIfNull(imageParts);
        ArgumentNullException.ThrowIfNull(targetParts);
        ArgumentNullException.ThrowIfNull(mappings);
        // An empty mapping list is refused rather than producing an empty plan.
        if (mappings.Count == 0)
            throw new InvalidOperationException("A restore requires at least one image→target mapping.");

        List<ResolvedRestorePair> result = new(mappings.Count);
        // Detects two mappings resolving to one target, using the descriptors' own equality.
        HashSet<TargetPartitionDescriptor> usedTargets = new();
        for (int i = 0; i < mappings.Count; i++)
        {
            RestoreVolumeMappingDto m = mappings[i];
            RestoreMappingKind kind = m.Kind;
            // Any kind outside Disk, Volume and Region is refused.
            if (kind is not (RestoreMappingKind.Disk or RestoreMappingKind.Volume or RestoreMappingKind.Region))
                throw new InvalidOperationException($"Restore mapping #{i}: unsupported mapping kind {kind}.");

            // MatchImage returns null both when nothing matched and when several matched, so both
            // cases get this message.
            ImagePartitionDescriptor image = MatchImage(imageParts, m)
                ?? throw new InvalidOperationException(
                    $"Restore mapping #{i}: the image holds no {kind} on disk {m.ImageDiskIndex} at offset {m.ImageOffset} " +
                    $"with size {m.ImageSize} (or more than one matched).");

            SourceVolumeToken token = SourcePartitionResolver.ParseToken(m.TargetToken, $"Restore mapping #{i} target");
            // OsVolume and DriveLetter tokens reach the default arm and are refused, because they
            // do not pin a place on a disk.
            RestoreMappingKind targetKind = token.Kind switch
            {
                SourceVolumeToken.SelectionKind.WholeDisk => RestoreMappingKind.Disk,
                SourceVolumeToken.SelectionKind.Partition => RestoreMappingKind.Volume,
                SourceVolumeToken.SelectionKind.Region => RestoreMappingKind.Region,
                _ => throw new InvalidOperationException(
                    $"Restore mapping #{i}: '{m.TargetToken}' is not an acceptable restore target. A restore overwrites " +
                    "the target, so it must be pinned by disk GUID + offset + size.")
            };
            // For example, a Volume mapping whose token is "disk:...;size:..." gives target kind
            // Disk and is refused.
            if (targetKind != kind)
                throw new InvalidOperationException(
                    $"Restore mapping #{i}: image granularity {kind} does not match target granularity {targetKind}.");

            TargetPartitionDescriptor target = CloneLinkagePlanner.MatchPartition(targetParts, kind, token)
                ?? throw new InvalidOperationException(
                    $"Restore mapping #{i}: target not found on this machine ({token.Format()}). The disk may be " +
                    "disconnected, or more than one candidate matched (ambiguous — refusing to write).");
            // A token with an empty disk GUID cannot identify its disk by GUID. In that case the
            // found disk must also match the signature and serial recorded when the target was
            // confirmed.
            if (token.DiskId.Length == 0 && !GuidlessDiskIdentity.Matches(target, m.TargetDiskSignature, m.TargetDiskSerial))
                throw new InvalidOperationException(
                    $"Restore mapping #{i}: the target disk found ({token.Format()}) is not the disk that was confirmed " +
                    $"({GuidlessDiskIdentity.Describe(target, m.TargetDiskSignature, m.TargetDiskSerial)}). " +
                    "The disk may have been exchanged; choose the restore target again.");
            if (target.HostsRunningOs)
                throw new InvalidOperationException(
                    $"Restore mapping #{i}: the target ({token.Format()}) is on the disk that hosts the running " +
                    "operating system. Restore it from the rescue media instead.");
            if (target.HostsSourceImage)
                throw new InvalidOperationException(
                    $"Restore mapping #{i}: the target ({token.Format()}) holds the image being restored.");
            // Disk mappings skip this size test. For example, a volume of 500 bytes in the image
            // mapped onto a 400-byte target is refused.
            if (kind != RestoreMappingKind.Disk && target.Size < image.Size)
                throw new InvalidOperationException(
                    $"Restore mapping #{i}: the target ({target.Size} bytes) is smaller than the image's {kind} ({image.Size} bytes).");
            // HashSet.Add returns false when this target was already taken by an earlier mapping.
            if (!usedTargets.Add(target))
                throw new InvalidOperationException(
                    $"Restore mapping #{i}: two mappings resolve to the same target ({token.Format()}).");

            result.Add(new ResolvedRestorePair(kind, image.Handle, target.Handle, image, target));
        }

        // Checks overlap across all targets together, after every single mapping has passed its
        // own checks.
        TargetDiskOverlap.Guard(result.ConvertAll(p => p.Target), "Restore");
        return result;
    }

    /// <summary>
    /// The image descriptor of the mapping's disk and kind at its offset (a whole disk at any);
    /// the size breaks a tie. Null when none or several remain.
    /// </summary>
    private static ImagePartitionDescriptor? MatchImage(IReadOnlyList<ImagePartitionDescriptor> parts, RestoreVolumeMappingDto m)
    {
        // A whole-disk mapping ignores the offset; partitions and regions must match it exactly.
        List<ImagePartitionDescriptor> candidates = parts
            .Where(p => p.DiskIndex == m.ImageDiskIndex && p.Kind == m.Kind
                        && (m.Kind == RestoreMappingKind.Disk || p.Offset == m.ImageOffset))
            .ToList();
        // Size is only compared when several candidates remain, so a single candidate is accepted
        // whatever its size. If none of the candidates has the size, the result is null.
        if (candidates.Count > 1)
            candidates = candidates.FindAll(p => p.Size == m.ImageSize);
        return candidates.Count == 1 ? candidates[0] : null;
    }
}

/// <summary>
/// Builds the engine's restore linkage from resolved pairs, in target/source direction.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class RestoreLinkageBuilder
{
    /// <summary>
    /// Needs a non-empty plan, normally the output of RestoreLinkagePlanner.Plan.
    /// </summary>
    public static TargetSourceLinkageList Build(IReadOnlyList<ResolvedRestorePair> pairs)
    {
        ArgumentNullException.ThrowIfNull(pairs);
        if (pairs.Count == 0)
            throw new InvalidOperationException("Cannot build a restore linkage from an empty plan.");

        var linkage = new TargetSourceLinkageList();
        foreach (var pair in pairs)
        {
            // The handles are cast to the engine type of the pair's kind, Drive, Volume or Region,
            // with the target passed before the image.
            bool added = pair.Kind switch
            {
                RestoreMappingKind.Disk => linkage.Add(
                    Cast<Drive>(pair.TargetHandle, "target disk"), Cast<Drive>(pair.ImageHandle, "image disk")),
                RestoreMappingKind.Volume => linkage.Add(
                    Cast<Volume>(pair.TargetHandle, "target volume"), Cast<Volume>(pair.ImageHandle, "image volume")),
                RestoreMappingKind.Region => linkage.Add(
                    Cast<Region>(pair.TargetHandle, "target region"), Cast<Region>(pair.ImageHandle, "image region")),
                _ => throw new InvalidOperationException($"Unsupported restore mapping kind: {pair.Kind}."),
            };
            // Add returned false, so the engine refused this pair. The partly filled linkage is
            // abandoned by the throw.
            if (!added)
                throw new InvalidOperationException(
                    $"The imaging engine rejected the {pair.Kind} restore linkage " +
                    $"(target {pair.Target.Guid} offset {pair.Target.Offset}).");
        }

        return linkage;
    }

    /// <summary>
    /// "as" yields null both for a wrong type and for a null handle. The message names the actual
    /// type, or "null".
    /// </summary>
    private static T Cast<T>(object? handle, string role) where T : class =>
        handle as T ?? throw new InvalidOperationException(
            $"Internal error: {role} handle is not a {typeof(T).Name} (was {handle?.GetType().Name ?? "null"}).");
}
