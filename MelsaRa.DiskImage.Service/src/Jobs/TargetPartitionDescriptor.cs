using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// A live target disk or partition; DiskOrdinal of -1 means no ordinal is known, so disk matching
/// falls back to Guid.
/// </summary>
public sealed record TargetPartitionDescriptor(
    RestoreMappingKind Kind,
    string Guid,
    ulong Offset,
    ulong Size,
    object? Handle,
    bool HostsRunningOs = false,
    bool HostsSourceImage = false,
    int DiskOrdinal = -1,
    // Identity fallback for a guid-less disk: its disk signature and serial.
    // 0 / "" when the disk carries none.
    ulong DiskSignature = 0,
    string DiskSerial = "");
