/*
 * Checks that a plan rebuilt before an unattended run matches the confirmed plan entry by entry,
 * in the same order. Two lists are equal only if they have the same count and every pair at the
 * same index agrees on all compared fields. Identifiers are compared ignoring case, and serials
 * are also trimmed.
 */
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using System;
using System.Collections.Generic;

namespace MelsaRa.DiskImage.Shared.Logic.Partitions;

/// <summary>
/// Compares a confirmed plan with a plan rebuilt just before it runs (confirm-on-
/// demand rule): the unattended path must reproduce the exact mapping the
/// operator confirmed, or it must not start.
/// </summary>
public static class ConfirmedTargetMappings
{
    /// <summary>
    /// Reordered entries count as different, because SameSequence pairs the entries by index.
    /// </summary>
    public static bool SameRestoreMappings(IReadOnlyList<RestoreVolumeMappingDto> confirmed, IReadOnlyList<RestoreVolumeMappingDto> rebuilt) =>
        SameSequence(confirmed, rebuilt, (a, b) =>
            a.ImageDiskIndex == b.ImageDiskIndex && a.Kind == b.Kind
            && a.ImageOffset == b.ImageOffset && a.ImageSize == b.ImageSize
            && string.Equals(a.TargetToken, b.TargetToken, StringComparison.OrdinalIgnoreCase)
            && a.TargetDiskSignature == b.TargetDiskSignature
            && SameSerial(a.TargetDiskSerial, b.TargetDiskSerial));

    /// <summary>
    /// Both the source disk and the target disk must keep their signature and serial.
    /// </summary>
    public static bool SameCloneMappings(IReadOnlyList<EngineCloneMapping> confirmed, IReadOnlyList<EngineCloneMapping> rebuilt) =>
        SameSequence(confirmed, rebuilt, (a, b) =>
            string.Equals(a.SourceId, b.SourceId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.TargetId, b.TargetId, StringComparison.OrdinalIgnoreCase)
            && a.SourceDiskSignature == b.SourceDiskSignature && SameSerial(a.SourceDiskSerial, b.SourceDiskSerial)
            && a.TargetDiskSignature == b.TargetDiskSignature && SameSerial(a.TargetDiskSerial, b.TargetDiskSerial));

    /// <summary>
    /// A null, empty or blank serial becomes "", so null compared with "  " is true.
    /// </summary>
    private static bool SameSerial(string a, string b) =>
        string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    private static bool SameSequence<T>(IReadOnlyList<T> a, IReadOnlyList<T> b, Func<T, T, bool> same)
    {
        // A null list on either side, even when both are null, gives false.
        if (a == null || b == null || a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (!same(a[i], b[i])) return false;
        return true;
    }
}
