/*
 * Value-equal record for one image entry: disk index, mapping kind, offset, size, untyped handle.
 */
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

public sealed record ImagePartitionDescriptor(
    int DiskIndex,
    RestoreMappingKind Kind,
    ulong Offset,
    ulong Size,
    object? Handle);
