/*
 * Finds files that BackupFile.GetFileType recognises as backups below chosen starting folders, and
 * lists the drives offered as such folders. GetScanRoots filters the drives and builds their
 * display names; IsReady and SafeLabel turn drive exceptions into "not ready" and an empty label.
 * Scan walks folders depth-first with its own stack, reports progress per folder, prunes
 * subfolders through IsSystemFolder when asked and passes over folders it cannot read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.BackupImport;

/// <summary>
/// Searches folders for backup files (images, file backups and virtual disks) to offer for import.
/// </summary>
public static class BackupFileScanner
{
    /// <summary>
    /// The ready local, removable and network drives, each a root to search; network drives start
    /// unticked because searching them is slow.
    /// </summary>
    public static IEnumerable<BackupScanRoot> GetScanRoots()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            // A drive whose readiness check throws counts as not ready; optical, RAM, unknown and
            // rootless drives are never offered.
            if (!IsReady(drive) || drive.DriveType is DriveType.CDRom or DriveType.Ram or DriveType.NoRootDirectory or DriveType.Unknown)
            {
                continue;
            }

            string label = SafeLabel(drive);
            // A drive labelled "Data" at "E:\" shows as "Data (E:)"; without a label the raw name
            // "E:\" is shown.
            string displayName = string.IsNullOrEmpty(label) ? drive.Name : $"{label} ({drive.Name.TrimEnd('\\')})";
            // The last argument is false only for network drives.
            yield return new BackupScanRoot(drive.RootDirectory.FullName, displayName, drive.DriveType.ToString(), drive.DriveType != DriveType.Network);
        }
    }

    /// <summary>
    /// Returns the backup files below the roots, skipping those the exclude callback names.
    /// Unreadable folders are passed over.
    /// </summary>
    public static List<string> Scan(IEnumerable<string> roots, bool includeSubfolders, bool skipSystemFolders, Func<string, bool> exclude,
        IProgress<BackupScanProgress> progress, CancellationToken cancellationToken)
    {
        var found = new List<string>();
        // Case-insensitive, so a folder that is given as a root twice, or is also reached below
        // another root, is read once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Roots are pushed in reverse so the first given root is popped and searched first.
        var folders = new Stack<string>(roots.Reverse());
        int visited = 0;

        while (folders.Count > 0)
        {
            // Cancelling throws OperationCanceledException, so the files found so far never reach
            // the caller.
            cancellationToken.ThrowIfCancellationRequested();
            string folder = folders.Pop();
            if (!seen.Add(folder))
            {
                continue;
            }

            visited++;
            // Reported before the folder is read, so FilesFound does not yet include this folder's
            // files.
            progress?.Report(new BackupScanProgress { FoldersVisited = visited, FilesFound = found.Count, CurrentFolder = folder });

            try
            {
                foreach (string file in Directory.EnumerateFiles(folder))
                {
                    // A null exclude callback excludes nothing.
                    if (BackupFile.GetFileType(file) != BackupFile.FileTypeEnum.Unknown && exclude?.Invoke(file) != true)
                    {
                        found.Add(file);
                    }
                }

                if (includeSubfolders)
                {
                    // Reversed before pushing so subfolders are popped in the order the file
                    // system listed them.
                    foreach (string subfolder in Directory.EnumerateDirectories(folder).Reverse())
                    {
                        if (!skipSystemFolders || !IsSystemFolder(subfolder))
                        {
                            folders.Push(subfolder);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // If listing fails part-way, files already added from this folder stay, but none
                // of its subfolders are pushed.
                Logging.Internals.Log?.Debug($"BackupFileScanner: skipped {folder}: {ex.Message}");
            }
        }

        progress?.Report(new BackupScanProgress { FoldersVisited = visited, FilesFound = found.Count });
        return found;
    }

    /// <summary>Windows, program folders, the recycle bin and volume bookkeeping hold no backups.</summary>
    private static bool IsSystemFolder(string folder)
    {
        // Trimming a trailing separator keeps GetFileName from returning an empty name.
        string name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
        if (name.StartsWith("$", StringComparison.Ordinal)
            || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var special in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData })
        {
            string path = Environment.GetFolderPath(special);
            // An empty path, given for a folder the system lacks, is skipped; only the exact
            // folder matches, not folders with similar names.
            if (!string.IsNullOrEmpty(path) && string.Equals(path.TrimEnd(Path.DirectorySeparatorChar), folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsReady(DriveInfo drive)
    {
        try
        {
            return drive.IsReady;
        }
        catch
        {
            return false;
        }
    }

    private static string SafeLabel(DriveInfo drive)
    {
        try
        {
            return drive.VolumeLabel;
        }
        catch
        {
            return string.Empty;
        }
    }
}
