using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// A resolved physical twin pair for one clone linkage entry of a dump plan:
/// the live source and target objects matched to one plan source, with the
/// descriptors they were matched from.
/// </summary>
/// <param name="Kind">
/// Which kind of pair this is: disk, volume or region.
/// </param>
/// <param name="SourceHandle">
/// The live engine object of the source, which must stay alive while the
/// linkage list that consumes it is still in use.
/// </param>
/// <param name="TargetHandle">
/// The live engine object of the target, which must stay alive while the
/// linkage list that consumes it is still in use.
/// </param>
public sealed record ResolvedClonePair(
    RestoreMappingKind Kind,
    object SourceHandle,
    object TargetHandle,
    TargetPartitionDescriptor Source,
    TargetPartitionDescriptor Target);

/// <summary>
/// Builds the engine's clone linkage from a set of resolved twin pairs, in
/// target/source direction (<c>TargetSourceLinkageList</c>).
/// A disk-typed, a volume-typed and a region-typed linkage run through the
/// engine's distinct <c>Add</c> overloads.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class CloneLinkageBuilder
{
    /// <summary>
    /// Builds the linkage from at least one resolved pair, in target/source
    /// direction. The handles inside the returned list are borrowed from the
    /// pairs: the caller's scope must keep them alive until the list is
    /// consumed and done with.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The plan had no pairs, a pair's handle is not the engine object its
    /// kind promises, or the engine rejects an entry.
    /// </exception>
    public static TargetSourceLinkageList Build(IReadOnlyList<ResolvedClonePair> pairs)
    {
        ArgumentNullException.ThrowIfNull(pairs);
        // An empty plan is rejected here rather than handing the engine an empty linkage.
        if (pairs.Count == 0)
        {
            throw new InvalidOperationException("Cannot build a clone linkage from an empty plan.");
        }

        var linkage = new TargetSourceLinkageList();
        foreach (var pair in pairs)
        {
            // Each kind needs its own typed Add overload, so a handle of the wrong type fails in
            // Cast with a message naming the role instead of reaching the engine.
            bool added = pair.Kind switch
            {
                RestoreMappingKind.Disk => linkage.Add(
                    Cast<Drive>(pair.TargetHandle, "target disk"),
                    Cast<Drive>(pair.SourceHandle, "source disk")),
                RestoreMappingKind.Volume => linkage.Add(
                    Cast<Volume>(pair.TargetHandle, "target volume"),
                    Cast<Volume>(pair.SourceHandle, "source volume")),
                RestoreMappingKind.Region => linkage.Add(
                    Cast<Region>(pair.TargetHandle, "target region"),
                    Cast<Region>(pair.SourceHandle, "source region")),
                _ => throw new InvalidOperationException($"Unsupported clone mapping kind: {pair.Kind}."),
            };

            // A rejected entry aborts the whole build, so a partial linkage is never returned.
            if (!added)
            {
                throw new InvalidOperationException(
                    $"The imaging engine rejected the {pair.Kind} clone linkage " +
                    $"(target {pair.Target.Guid} offset {pair.Target.Offset}).");
            }
        }

        // The handles inside are borrowed from the pairs and must outlive every use of this list.
        return linkage;
    }

    private static T Cast<T>(object handle, string role) where T : class
    {
        // A null handle fails the type test as well and is reported as "null".
        if (handle is not T typed)
        {
            throw new InvalidOperationException(
                $"Internal error: {role} handle is not a {typeof(T).Name} (was {handle?.GetType().Name ?? "null"}).");
        }

        return typed;
    }
}
