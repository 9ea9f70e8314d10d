using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling;

/// <summary>
/// Decides, per request, whether the running service handles a schedule change.
/// A router returns <c>false</c> when the service does not handle the request, so the caller
/// falls through to its legacy path.
/// </summary>
public interface IScheduleServiceRouter
{
    /// <summary>
    /// Returns false when the service does not handle the request; the caller then uses its legacy
    /// path.
    /// </summary>
    bool TrySync(BackupSet backupSet);

    bool TryRemove(Guid scheduleId);

    bool TrySetEnabled(Guid scheduleId, bool enabled);

    /// <summary>
    /// Classified reason of the most recent sync failure. Default <see cref="ScheduleSyncFailure.Unspecified"/>.
    /// </summary>
    ScheduleSyncFailure LastSyncFailure => ScheduleSyncFailure.Unspecified;

    /// <summary>
    /// Text of the most recent sync/delete failure. Null by default.
    /// </summary>
    string? LastSyncError => null;

    /// <summary>
    /// Removes the schedule; with <paramref name="stopRunningBackups"/> set a router may also abort backups
    /// running for it. The default ignores the flag.
    /// </summary>
    bool TryRemove(Guid scheduleId, bool stopRunningBackups) => TryRemove(scheduleId);
}
