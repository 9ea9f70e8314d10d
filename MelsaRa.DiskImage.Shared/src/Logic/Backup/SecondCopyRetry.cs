using System.Collections.Concurrent;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>Retry of a failed second-copy run.</summary>
public static class SecondCopyRetry
{
    /// <summary>
    /// Used as a concurrent set; the byte value is never read.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> Retrying = new();

    /// <summary>
    /// Asks the second copy again. While it is null, <see cref="CanRetry"/> stays false.
    /// </summary>
    public static Func<BackupSet, Task>? Handler { get; set; }

    /// <summary>Whether a retry for the backup set is running.</summary>
    public static bool IsRetrying(Guid backupSetId)
    {
        return Retrying.ContainsKey(backupSetId);
    }

    /// <summary>Records that a retry for the backup set started (<c>running=true</c>) or finished (<c>running=false</c>).</summary>
    public static bool MarkRetrying(Guid backupSetId, bool running)
    {
        if (!running)
        {
            return Retrying.TryRemove(backupSetId, out _);
        }

        return Retrying.TryAdd(backupSetId, 0);
    }

    public static bool CanRetry(BackupSet backupSet)
    {
        return Handler != null
            && backupSet.ShowsSecondCopyWarning
            && !IsRetrying(backupSet.ID)
            && !string.IsNullOrEmpty(backupSet.LatestSecondCopyResult?.BackupJobId);
    }
}
