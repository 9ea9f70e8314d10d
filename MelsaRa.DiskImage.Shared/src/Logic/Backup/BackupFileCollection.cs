using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Ordered list of backup image files for one plan. The queries treat a file as live only while
/// DeletionReason is None; most also require FileExists, which probes the disk on every call.
/// </summary>
[Serializable]
public class BackupFileCollection : List<BackupFile>
{
    /// <summary>
    /// Newest live file that still exists, full or incremental. Null when none qualify.
    /// </summary>
    public BackupFile? MostRecentBackupFile => this
        .Where(p => p.FileExists && p.DeletionReason == BackupFile.DeletionReasonType.None)
        .OrderByDescending(p => p.BackupTime)
        .FirstOrDefault() ?? null;

    /// <summary>
    /// Newest existing full image. An incremental chain depends on this file.
    /// </summary>
    public BackupFile? MostRecentFullBackupFile => this
        .Where(p => p.FileExists && p.DeletionReason == BackupFile.DeletionReasonType.None && !p.IsIncremental)
        .OrderByDescending(p => p.BackupTime)
        .FirstOrDefault() ?? null;

    public BackupFile? LeastRecentBackupFile => this
        .Where(p => p.FileExists && p.DeletionReason == BackupFile.DeletionReasonType.None)
        .OrderBy(p => p.BackupTime)
        .FirstOrDefault() ?? null;

    /// <summary>
    /// Oldest existing incremental image. Null when the plan holds only full images.
    /// </summary>
    public BackupFile? LeastRecentIncrementalBackupFile => this
    .Where(p => p.FileExists && p.DeletionReason == BackupFile.DeletionReasonType.None && p.IsIncremental)
        .OrderBy(p => p.BackupTime)
        .FirstOrDefault() ?? null;


    /// <summary>
    /// Null when there is no live existing file, because GetDirectoryName returns null for a null
    /// path.
    /// </summary>
    public string? LastBackupFolder => Path.GetDirectoryName(MostRecentBackupFile?.Filename);

    /// <summary>
    ///  return true if the collection has at least one valid backup image 
    /// </summary>
    public bool HasValidBackupFiles => HasAccessibleBackupFiles(true);

    /// <summary>
    /// True if at least one backup file is plausibly accessible. <paramref name="useLiveCheck"/> performs a
    /// fresh <see cref="File.Exists(string?)"/> (may block on a disconnected share — background/decision
    /// callers only); false answers from the cached <see cref="BackupFile.IsPresumedAccessible"/> flag without I/O.
    /// </summary>
    public bool HasAccessibleBackupFiles(bool useLiveCheck = true) => this.Any(p => p.DeletionReason == BackupFile.DeletionReasonType.None && (useLiveCheck ? p.FileExists : p.IsPresumedAccessible));


    /// <summary>
    /// backup = not deleted 
    /// Return count of backup extents
    /// </summary>
    public long CountOfBackups => this.Count(p => p.DeletionReason == BackupFile.DeletionReasonType.None);


    /// <summary>
    /// Size of all files
    /// </summary>
    public ulong SizeOfBackups
    {
        // Deleted entries are skipped, but files that no longer exist on disk are still counted.
        // Sizes add unchecked, so a total past ulong.MaxValue wraps around.
        get
        {
            ulong totalSize = 0;

            foreach (var backupFile in this)
            {
                if (backupFile.DeletionReason == BackupFile.DeletionReasonType.None)
                {
                    totalSize += backupFile.Size;
                }
            }

            return totalSize;
        }
    }

    /// <summary>
    /// backup = not deleted
    /// exists = file exists 
    /// Return count of backup extents
    /// </summary>
    public long CountOfExistingBackups => CountAccessible();

    /// <summary>
    /// With useLiveCheck false the cached IsPresumedAccessible flag is read, so counting does no
    /// I/O and cannot block on a disconnected share.
    /// </summary>
    public long CountAccessible(bool useLiveCheck = true)
    {
        long count = 0;
        foreach (var backupFile in this)
        {
            if (backupFile.DeletionReason == BackupFile.DeletionReasonType.None &&
                (useLiveCheck ? backupFile.FileExists : backupFile.IsPresumedAccessible))
            {
                count++;
            }
        }

        return count;
    }


    /// <summary>
    /// Gets the most recent backup time from all non-deleted backup files.
    /// </summary>
    public DateTime? LastBackupDate
    {
        get
        {
            DateTime? lastBackupDate = null;

            foreach (var backupFile in this)
            {
                // A file with no TaskResult counts as successful. Only an explicit Success of
                // false excludes it.
                if (backupFile.DeletionReason == BackupFile.DeletionReasonType.None &&
                    backupFile.TaskResult?.Success != false)
                {
                    DateTime? backupTime = backupFile.BackupTime;
                    // Files without a BackupTime never become the latest date. If every file lacks
                    // one, the result is null.
                    if (backupTime != null)
                    {
                        if (lastBackupDate == null || backupTime.Value > lastBackupDate.Value)
                        {
                            lastBackupDate = backupTime;
                        }
                    }
                }
            }

            return lastBackupDate;
        }
    }

    /// <summary>
    /// Finds BackupFile by filename
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public BackupFile? FindFile(string filename)
    {
        try
        {
            // The comparison is case-insensitive under the current culture, so names differing
            // only in letter case match the same entry. The first match in list order wins.
            return this.FirstOrDefault(p => string.Equals(filename, p.Filename, StringComparison.CurrentCultureIgnoreCase));
        }
        catch
        {
            return null;
        }
    }
    public BackupFile? FindFileNameOnly(string filename)
    {
        try
        {
            // Matches on the file name alone, so the same name in two folders resolves to
            // whichever entry comes first in the list.
            return this.FirstOrDefault(p => string.Equals(filename, Path.GetFileName(p.Filename), StringComparison.CurrentCultureIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Get filename of full backup file to base an incremental or differential backup set on, by providing type of backup
    /// </summary>
    /// <param name="backupScopeEnum"></param>
    /// <returns></returns>
    public string? GetBaseFilename(BackupStrategy backupScopeEnum)
    {
        // Only incremental and differential backups have a base. Any other strategy returns null.
        if (backupScopeEnum != BackupStrategy.Incremental && backupScopeEnum != BackupStrategy.Differential)
            return null;

        // Find the most recent base backup
        return this
            .Where(p => p.FileExists && p.DeletionReason == BackupFile.DeletionReasonType.None &&
                        !p.IsFromFailedRun &&
                        (backupScopeEnum == BackupStrategy.Incremental || !p.IsIncremental)) // Ensure full backup
            .OrderByDescending(p => p.BackupTime)
            .FirstOrDefault()?
            .Filename;
    }

    /// <summary>
    /// Count of incremental backups made since the most recent full backup — the chain position
    /// of the next incremental extent.
    /// </summary>
    public int CountOfIncrementalImagesSinceLastFullBackup => CountIncrementalSinceLastFull();

    /// <summary>
    /// Time of the most recent full backup file, or null when the chain holds none.
    /// <paramref name="useLiveCheck"/> chooses fresh existence probing over the cached
    /// <see cref="BackupFile.IsPresumedAccessible"/> flag.
    /// </summary>
    public DateTime? LastFullBackupTime(bool useLiveCheck = true) => this
        .Where(f => !f.IsIncremental && f.DeletionReason == BackupFile.DeletionReasonType.None &&
                    !f.IsFromFailedRun &&
                    f.BackupTime.HasValue &&
                    (useLiveCheck ? f.FileExists : f.IsPresumedAccessible))
        .Max(f => f.BackupTime);

    /// <summary>
    /// Counts incremental backups created after the most recent full backup. Inaccessible,
    /// deleted and failed-run files are skipped.
    /// </summary>
    public int CountIncrementalSinceLastFull(bool useLiveCheck = true)
    {
        // Despite its name, this counter counts incremental files.
        int notIncrementalCount = 0;

        // Walks from newest to oldest. Files with no BackupTime sort after every dated file, so
        // they are reached last.
        foreach (var f in this.OrderByDescending(p => p.BackupTime))
        {
            if ((useLiveCheck ? f.FileExists : f.IsPresumedAccessible) &&
                f.DeletionReason == BackupFile.DeletionReasonType.None &&
                !f.IsFromFailedRun)
            {
                // Skipped files do not end the walk. Only the first qualifying full image stops
                // it, so with no full image every qualifying incremental is counted.
                if (f.IsIncremental)
                    ++notIncrementalCount;
                else
                    break; // Stop at last full backup
            }
        }

        return notIncrementalCount;
    }

    public BackupFileCollection()
    {
    }
}
