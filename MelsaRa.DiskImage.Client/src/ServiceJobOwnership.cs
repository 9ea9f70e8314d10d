using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;

namespace MelsaRa.DiskImage.Client;

/// <summary>
/// The read-only rules by which a reconnected UI decides what a service
/// job-snapshot entry belongs to and whether it blocks other work.
/// </summary>
public static class ServiceJobOwnership
{
    /// <summary>
    /// Whether <paramref name="job"/> carries application-side context: a
    /// <c>BackupSetId</c>, or an <c>OperationKind</c> of <c>Clone</c>.
    /// </summary>
    public static bool HasAppContext(EngineJob job)
    {
        // Key and value checks are exact matches; an OperationKind other than "Clone" gives no app
        // context.
        return job.ContextMetadata is not null
            && (job.ContextMetadata.ContainsKey("BackupSetId")
                || (job.ContextMetadata.TryGetValue("OperationKind", out string? kind)
                    && kind == "Clone"));
    }

    /// <summary>
    /// Whether a completed backup run's second-copy transfer is still holding
    /// the run open.
    /// </summary>
    public static bool IsCopying(EngineJob job)
    {
        // A job with no SecondCopy info never counts as copying.
        return job.State == EngineJobState.Completed
            && job.SecondCopy?.HoldsRunOpen == true;
    }

    /// <summary>
    /// Whether this is a backup started by the service for a definition, with
    /// no application context here, that is still preparing, running, or
    /// copying its second copy (<see cref="IsCopying"/>).
    /// </summary>
    public static bool IsServiceInitiatedRunInProgress(EngineJob job)
    {
        // An empty or missing DefinitionId rules the job out, even if it is a running backup.
        return job.Type == EngineJobType.Backup
            && !HasAppContext(job)
            && !string.IsNullOrEmpty(job.DefinitionId)
            && (job.State is EngineJobState.Queued or EngineJobState.Running
                || IsCopying(job));
    }

    /// <summary>
    /// Whether the snapshot is a backup, restore, or clone of any provenance
    /// that is still preparing or running.
    /// </summary>
    public static bool IsImagingJobInProgress(EngineJob job)
    {
        // Precedence makes this two grouped checks: the type must be one of the three and the
        // state Queued or Running.
        return job.Type is EngineJobType.Backup
                or EngineJobType.Restore
                or EngineJobType.Clone
            && job.State is EngineJobState.Queued or EngineJobState.Running;
    }

    /// <summary>
    /// Returns the in-progress imaging job (see
    /// <see cref="IsImagingJobInProgress"/>), preferring a running job, then
    /// the one that started (or was created) first.
    /// </summary>
    public static EngineJob? FindBlockingImagingJob(IEnumerable<EngineJob> jobs)
    {
        // Example: a preparing job started at 10:00 loses to a running one started at 10:05.
        // Returns null when nothing is in progress.
        return jobs.Where(IsImagingJobInProgress)
            .OrderBy(j => j.State == EngineJobState.Running ? 0 : 1)
            .ThenBy(j => j.StartedAtUtc ?? j.CreatedAtUtc)
            .FirstOrDefault();
    }

    /// <summary>Who records the result of a finished job.</summary>
    public enum Owner
    {
        /// <summary>The UI that followed the job.</summary>
        App,

        /// <summary>The service's record of a definition's run, which the UI takes over from its job list.</summary>
        Supervisor,
    }

    /// <summary>
    /// A backup run of a service definition is recorded from the service's job list; every other job by the UI
    /// that followed it.
    /// </summary>
    public static Owner CompletionOwner(EngineJob job)
        => job.Type == EngineJobType.Backup && !string.IsNullOrEmpty(job.DefinitionId) ? Owner.Supervisor : Owner.App;

    /// <summary>
    /// The backup set id named by the job's <see cref="EngineJob.DefinitionId"/>,
    /// if it is a GUID.
    /// </summary>
    public static Guid? BackupSetIdOf(EngineJob job)
    {
        // A null or non-GUID DefinitionId gives null rather than throwing.
        return Guid.TryParse(job.DefinitionId, out var id) ? id : null;
    }

    /// <summary>
    /// The owning backup set, preferring an explicitly registered
    /// <c>BackupSetId</c> over the definition id.
    /// </summary>
    public static Guid? BackupSetOf(EngineJob job)
    {
        // A BackupSetId entry that is not a GUID is ignored, and the definition id is used
        // instead.
        return job.ContextMetadata is not null
            && job.ContextMetadata.TryGetValue("BackupSetId", out string? raw)
            && Guid.TryParse(raw, out Guid set)
            ? set
            : BackupSetIdOf(job);
    }
}
