/*
 * Pairs an image descriptor with its target descriptor, plus the mapping kind and both untyped
 * handles.
 */
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

public sealed record ResolvedRestorePair(
    RestoreMappingKind Kind,
    object? ImageHandle,
    object? TargetHandle,
    ImagePartitionDescriptor Image,
    TargetPartitionDescriptor Target);
