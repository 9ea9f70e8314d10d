/*
 * Turns a backup set's selection into path lists: source paths with mapped drives replaced by UNC
 * paths, the distinct share roots of those paths, and the excluded paths. Every list drops blank
 * entries and any duplicates that differ only in case, keeping the first occurrence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskImage.Shared.Logic.Network;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

public static class SourceFileSelectionResolver
{
    public static List<string> BuildSourcePaths(BackupSet backupSet)
    {
        var selectedFolders = backupSet.SelectedFoldersAndFiles;
        // A set with no selection yields an empty list rather than null.
        if (selectedFolders == null)
            return [];

        // A path stays as given whenever the resolver returns null for it.
        return selectedFolders
            .Select(item => item.SourcePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => NetworkDrivePathResolver.ResolveMappedDriveToUnc(path) ?? path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static List<string> BuildSourceShareRoots(BackupSet backupSet)
    {
        // Paths for which GetUncShareRoot returns null or empty are dropped.
        return BuildSourcePaths(backupSet)
            .Select(NetworkCredentialManager.GetUncShareRoot)
            .Where(root => !string.IsNullOrEmpty(root))
            .Select(root => root!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The profile's excluded paths plus the application's own virtual-disk
    /// backup paths, which are always excluded.
    /// </summary>
    public static List<string> BuildExcludedPaths(BackupSet backupSet)
    {
        // Deduplication runs after the concatenation, so an own exclusion that is already listed
        // in the profile appears only once.
        return backupSet.BackupSettings.ExcludedFileObjects
            .Select(item => item.PathWithTrailingBackslash)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Concat(OwnBackupExclusions.VirtualDiskBackupPaths())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
