using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// Picks the one file a restore should use from among matching backup sets.
/// Among the restorable files of all sets, the one with the latest backup time wins.
/// </summary>
public static class NewestBackupPicker
{
    /// <summary>
    /// The latest restorable file across all sets; null when no set holds one.
    /// </summary>
    /// <param name="sets">The backup sets offered for selection.</param>
    /// <returns>The set and file with the latest backup time; null when empty.</returns>
    public static (BackupSet Set, BackupFile File)? Pick(IEnumerable<BackupSet>? sets)
    {
        // A null sequence is treated like an empty one, so the caller gets null instead of an
        // exception.
        if (sets == null) return null;

        (BackupSet Set, BackupFile File, DateTime? Time)? best = null;

        foreach (var set in sets)
        {
            // A set without a file list, or with no restorable file, gives null here and is
            // skipped.
            var latest = set.BackupFiles?
                .Where(f => f.IsRestorable)
                .OrderByDescending(f => f.BackupTime)
                .FirstOrDefault();

            if (latest == null) continue;

            // Only a strictly later time replaces the current pick, so on equal times the set
            // listed first keeps it.
            if (best == null || latest.BackupTime > best.Value.Time)
                best = (set, latest, latest.BackupTime);
        }

        return best == null ? null : (best.Value.Set, best.Value.File);
    }
}
