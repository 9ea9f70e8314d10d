using MelsaRa.DiskImage.Shared.Configuration;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// The backup program's own exclusion floor: an image backup that includes
/// the program's own virtual-disk backups would carry every earlier image again.
/// </summary>
public static class OwnBackupExclusions
{
    /// <summary>
    /// The local virtual-disk files recorded in every backup set. Paths that are
    /// not on a local drive letter are skipped. Distinct case-insensitively,
    /// order preserved.
    /// </summary>
    public static List<string> VirtualDiskBackupPaths()
    {
        // A null set list is treated as empty, giving an empty result.
        return VirtualDiskBackupPaths(SharedConfig.GlobalSettings.BackupSets?.ToList() ?? new List<BackupSet>());
    }

    internal static List<string> VirtualDiskBackupPaths(IEnumerable<BackupSet> backupSets)
    {
        List<string> paths = new List<string>();
        foreach (BackupSet backupSet in backupSets)
        {
            if (backupSet.BackupFiles == null)
            {
                continue;
            }
            // Copies each list before iterating, so a change made to it during the loop does not
            // throw from the enumerator.
            foreach (BackupFile backupFile in backupSet.BackupFiles.ToList())
            {
                if (IsLocalVirtualDiskPath(backupFile.Filename))
                {
                    paths.Add(backupFile.Filename);
                }
            }
        }
        // The first spelling of a path is kept, in encounter order.
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>A local [drive]:\ path whose extension is .vhd or .vhdx.</summary>
    internal static bool IsLocalVirtualDiskPath(string? path)
    {
        // Requires "X:\" plus at least one more char; UNC and relative paths fail.
        if (string.IsNullOrWhiteSpace(path) || path.Length < 4
            || path[1] != ':' || path[2] != '\\' || !char.IsLetter(path[0]))
        {
            return false;
        }
        // GetExtension includes the dot, hence ".vhd" in the comparisons.
        string extension = System.IO.Path.GetExtension(path);
        return extension.Equals(".vhd", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".vhdx", StringComparison.OrdinalIgnoreCase);
    }
}
