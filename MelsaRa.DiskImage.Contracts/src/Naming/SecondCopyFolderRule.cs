using System;
using System.IO;

namespace MelsaRa.DiskImage.Contracts.Naming;

/// <summary>
/// Whether a second copy would be written to the same folder as the primary backup, compared as full paths
/// without a trailing separator and ignoring case.
/// </summary>
public static class SecondCopyFolderRule
{
    public static bool IsSameFolder(string? copyFolder, string? primaryFolder)
    {
        if (string.IsNullOrWhiteSpace(copyFolder) || string.IsNullOrWhiteSpace(primaryFolder)) return false;
        return string.Equals(Normalize(copyFolder), Normalize(primaryFolder), StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path)
    {
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim())); }
        catch (Exception) { return path.Trim(); }
    }
}
