/*
 * Builds the list of source tokens for a backup run and reports which source disks were left out.
 * Resolve uses the destination argument, or the set's TargetFolder when none is given. It asks the
 * backup set for the partitions for that run and passes them to the BuildTokens overload that
 * takes those partitions. SafeGuid and SafeSize log at debug level and return an empty string or
 * zero instead of throwing.
 */
using System;
using System.Collections.Generic;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.Shared.Logic.Partitions;

public static partial class SourceVolumeSelectionResolver
{
    public sealed record ResolvedSources(
        List<string> Tokens,
        List<string> SourceDisksLeftOut);

    /// <summary>
    /// This overload discards the left-out disk list, so call Resolve when that list is needed.
    /// </summary>
    public static List<string> BuildTokens(BackupSet backupSet, string? destinationPath = null)
    {
        return Resolve(backupSet, destinationPath).Tokens;
    }

    public static ResolvedSources Resolve(BackupSet backupSet, string? destinationPath = null)
    {
        var tokens = BuildTokens(backupSet.GetSourcePartitionsForRun(
            destinationPath ?? backupSet.TargetFolder,
            out var leftOut));

        return new ResolvedSources(tokens, leftOut);
    }

    /// <summary>
    /// A null drive, a null GUID and a failing GetGuid all come back as an empty string.
    /// </summary>
    private static string SafeGuid(Drive drive)
    {
        if (drive is null)
        {
            return string.Empty;
        }

        try { return drive.GetGuid() ?? string.Empty; }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"SourceVolumeSelectionResolver: GetGuid failed ({ex.Message})");
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns 0 when the getter throws, so a failed read looks the same to callers as a real size
    /// or offset of zero.
    /// </summary>
    private static ulong SafeSize(Func<ulong> getter)
    {
        try { return getter(); }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"SourceVolumeSelectionResolver: size/offset read failed ({ex.Message})");
            return 0;
        }
    }
}
