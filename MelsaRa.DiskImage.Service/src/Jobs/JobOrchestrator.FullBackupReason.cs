/*
 * Maps why an incremental run wrote a full backup to the sentence that goes into the job's log.
 * LaunchBackupAsync writes the line only for a non-null result.
 */
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Why an incremental run wrote a full backup instead - spelled out as a job's log line by
/// <see cref="JobOrchestrator.DescribeFullBackupReason"/>.
/// </summary>
public sealed partial class JobOrchestrator : IDisposable
{
    /// <summary>
    /// A null reason and any value without an arm fall to the discard arm and return null, so no
    /// line is logged. Example: FullEveryMonthDue gives "Full backup: first run of a new month."
    /// </summary>
    internal static string? DescribeFullBackupReason(FullBackupReason? reason) => reason switch
    {
        FullBackupReason.ForcedByUser => "Full backup: requested by the user.",
        FullBackupReason.DestinationUnreachable =>
            "Full backup: the destination folder could not be reached, so no earlier version could be used as the base.",
        FullBackupReason.NoPreviousBackup => "Full backup: no earlier version of this plan was found in the destination folder.",
        FullBackupReason.EarlierVersionsUnreadable =>
            "Full backup: earlier versions of this plan were found, but none of them could be read.",
        FullBackupReason.BaseMissingFromCatalog => "Full backup: the earlier versions predate the last change to what this plan backs up.",
        FullBackupReason.NoBaseAvailableFallbackToFull => "Full backup: no full backup was found that the earlier versions build on.",
        FullBackupReason.FullEveryWeekDue => "Full backup: first run of a new week.",
        FullBackupReason.FullEveryMonthDue => "Full backup: first run of a new month.",
        FullBackupReason.IncrementalCountReached =>
            "Full backup: the plan's number of change backups between two full backups was reached.",
        FullBackupReason.BaseMissingSources =>
            "Full backup: the version this run would build on does not contain everything this plan backs up.",
        FullBackupReason.BaseNotMatchingThisComputer =>
            "Full backup: the version this run would build on no longer matches the disks of this computer, so a change backup could not be made.",
        _ => null
    };
}
