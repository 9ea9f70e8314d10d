using MelsaRa.DiskImage.Shared.Logic.Scheduling;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// In-process registry of the backup plan run currently executing in this process - at most
/// one per process.
/// </summary>
public static class RunningPlanState
{
    /// <summary>
    /// Null while this process runs no plan. Holding a single value is what limits the registry to
    /// one run per process.
    /// </summary>
    public static Guid? BackupSetId { get; set; }

    /// <summary>True when <paramref name="backupSetId"/> is this process's plan run, or a
    /// schedule on it reports a run in progress.</summary>
    public static bool IsRunning(Guid backupSetId)
    {
        // The in-process registration is checked first, so this process's own run counts even
        // before a schedule status reports it.
        if (BackupSetId == backupSetId)
            return true;
        // The status is looked up by the set's ID, and no status provider or no status row counts
        // as not running.
        var status = Schedule.StatusProvider?.GetStatus(backupSetId);
        return status?.LastRunInProgress == true;
    }

    /// <summary>True when a schedule on <paramref name="backupSet"/> reports a run in progress,
    /// or a second copy upload is attached to the set.</summary>
    public static bool IsInUseByService(BackupSet backupSet)
    {
        // Unlike IsRunning, this ignores the in-process registration and only asks the schedule
        // status and the attached upload.
        if (Schedule.StatusProvider?.GetStatus(backupSet.ID)?.LastRunInProgress == true)
            return true;
        return backupSet.SecondCopyUpload != null;
    }
}
