/*
 * Picks out exclusion rules that are bare wildcard file-name patterns able to match virtual disk
 * files, testing each against four sample names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskImage.Shared.Logic.Support;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

public static class VirtualDiskExclusionRules
{
    private static readonly string[] SampleVirtualDiskNames =
    [
        "ext4.vhdx",
        "disk.vhd",
        "disk.avhdx",
        "disk.avhd"
    ];

    /// <summary>
    /// Results are trimmed and deduplicated without regard to case, keeping the first spelling.
    /// </summary>
    public static List<string> FindIn(IEnumerable<FileFolderObject> exclusions)
        => exclusions
            .Select(item => item.Path)
            .Where(ExcludesAllVirtualDisks)
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static bool ExcludesAllVirtualDisks(string rule)
    {
        if (string.IsNullOrWhiteSpace(rule))
            return false;

        var pattern = rule.Trim();
        // Rules with a path separator or drive colon, or with no wildcard, are rejected:
        // "C:\*.vhdx" and "disk.vhd" give false, while "*.vhdx" goes on to match "ext4.vhdx".
        if (pattern.IndexOfAny(['\\', '/', ':']) >= 0
            || pattern.IndexOfAny(['*', '?']) < 0)
        {
            return false;
        }

        // One matching sample is enough, so "*.avhd" qualifies even though it matches only
        // disk.avhd.
        return SampleVirtualDiskNames.Any(name =>
            System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(
                pattern.AsSpan(),
                name.AsSpan(),
                ignoreCase: true));
    }
}
