using MelsaRa.DiskImage.Shared.Logic.Scheduling;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Runnable-plan rules as <see cref="BackupSet"/> extensions.
///
/// A set is runnable as soon as it has a backup plan, whether or not it has a
/// schedule. A set without a plan has nothing to run.
/// </summary>
public static class RunnablePlans
{
    /// <summary>A set is runnable when it has a backup plan.</summary>
    public static bool IsRunnable(this BackupSet set) => set is { HasBackupPlan: true };

    /// <summary>
    /// Only the runnable sets out of a collection, or an empty enumerable when the collection is
    /// null.
    /// </summary>
    public static IEnumerable<BackupSet> Of(IEnumerable<BackupSet>? sets) =>
        sets?.Where(IsRunnable) ?? [];

    /// <summary>
    /// A set whose schedule is not enabled, meaning it will not run on its own until the
    /// user enables it. Reads the schedule's stored status row; a schedule without a status row
    /// counts as enabled.
    /// </summary>
    public static bool IsPaused(this BackupSet set) =>
        set.Schedule?.ID is { } id && Schedule.StatusProvider?.GetStatus(id) is { Enabled: false };

    /// <summary>
    /// Like <see cref="IsPaused"/>, but asks the status provider for the schedule's current enabled
    /// state instead of reading the stored status row. Falls back to false, meaning not paused,
    /// when no answer comes. Synchronous with a short timeout, so call it off the UI thread.
    /// </summary>
    public static bool IsPausedNow(this BackupSet set) =>
        set.Schedule?.ID is { } id && Schedule.StatusProvider?.GetCurrentStatus(id, CurrentStatusTimeout) is { Enabled: false };

    /// <summary>
    /// Bounds the wait of IsPausedNow, so a status provider that does not answer holds the calling
    /// thread for at most three seconds before the set counts as not paused.
    /// </summary>
    internal static readonly TimeSpan CurrentStatusTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// True when the set is runnable, its source is watched for a plugged-in drive, and its
    /// schedule is not paused.
    /// </summary>
    public static bool IsWatching(this BackupSet set) =>
        set.IsRunnable() && set.IsHotplug && !set.IsPaused();

    /// <summary>True when any of these sets has a live watch (<see cref="IsWatching"/>).</summary>
    public static bool AnyWatching(IEnumerable<BackupSet>? sets) => sets?.Any(IsWatching) == true;

    /// <summary>
    /// Picks one set out of candidates matching a location: the first runnable one, else the
    /// first of any kind, else null. A location can hold more than one set, and taking the
    /// runnable one keeps its action available whenever one exists.
    /// </summary>
    public static BackupSet? PreferRunnable(IEnumerable<BackupSet> candidates)
    {
        // Remembers the first candidate of any kind, so a location with no runnable set still
        // yields a set instead of null.
        BackupSet? firstAny = null;
        foreach (var set in candidates)
        {
            // A runnable set ends the search at once, even when non-runnable sets came before it
            // in the sequence.
            if (set.IsRunnable())
                return set;
            // Only the first non-runnable candidate is kept; later ones never replace it.
            firstAny ??= set;
        }
        // Null only when candidates is empty.
        return firstAny;
    }
}
