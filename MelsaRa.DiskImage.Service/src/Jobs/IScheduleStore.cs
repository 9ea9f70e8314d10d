using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Durable CRUD over the service-owned schedule/definition set.
/// </summary>
public interface IScheduleStore
{
    /// <summary>
    /// Creates a new definition and returns it as stored, including its assigned identity.
    /// </summary>
    Task<BackupDefinitionDto> CreateAsync(CreateScheduleRequestDto request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches one definition by id.
    /// </summary>
    Task<BackupDefinitionDto> GetAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns every stored definition, enabled or not.
    /// </summary>
    Task<IReadOnlyList<BackupDefinitionDto>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Full replace of every field except the identity (<c>Id</c>) and any server-recorded
    /// run state (<c>LastRunUtc</c>, <c>LastJobId</c>, <c>NextRunAtUtc</c>), which are left
    /// untouched.
    /// </summary>
    Task<BackupDefinitionDto> UpdateAsync(UpdateScheduleRequestDto request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns whether a definition with that id existed and was removed.
    /// </summary>
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets a schedule's enabled state without touching any other field or
    /// recomputing its next due time.
    /// </summary>
    Task<bool> SetEnabledAsync(
        string id,
        bool enabled,
        CancellationToken cancellationToken = default,
        ScheduleDisabledReason disabledReason = ScheduleDisabledReason.None);

    /// <summary>
    /// Records a job's attributed run against its schedule, recomputing
    /// <see cref="BackupDefinitionDto.NextRunAtUtc"/> from the moment the run ended —
    /// a late run does not accumulate a backlog of missed runs.
    /// </summary>
    Task UpdateLastRunAsync(
        string id,
        DateTime lastRunUtc,
        string jobId,
        CancellationToken cancellationToken = default,
        DateTime? scheduledForUtc = default);

    /// <summary>
    /// Copies how the definition's last run (<c>LastJobId</c>) stands from its job: in progress,
    /// result, error, end and second copy. Other jobs are ignored.
    /// </summary>
    Task RecordRunStateAsync(JobDto job, CancellationToken cancellationToken = default);

    /// <summary>
    /// Appends one run's file-name+content-hash to the registry of this service's own
    /// scheduled run files for the definitions day bucket. Seeds lazily from the existing
    /// chain on first use per definition; pruned to the buckets the stores still retain.
    /// </summary>
    Task RecordOwnRunAsync(string definitionId, string fileName, DateTime startedUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pushes a schedule's next run to an absolute time, leaving everything else
    /// unchanged. Used to give presentation-capable callers a bounded grace window to
    /// connect to a SYSTEM-spawned shell — the same reason
    /// <see cref="JobManager.CheckLaunchStartGrace"/> exists.
    /// </summary>
    Task RescheduleAsync(string id, DateTime afterUtc, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recomputes a schedule's next due time from the moment a run ended, for runs the
    /// service is told about directly (e.g. cancelled before a shell connects) rather than
    /// through <see cref="UpdateLastRunAsync"/>. Does not touch <c>LastJobId</c>.
    /// </summary>
    Task RescheduleAfterRunEndedAsync(
        string id,
        string jobId,
        DateTime completedAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns enabled schedules whose next run is at or before asOfUtc; a late run is not
    /// multiplied into a backlog because next times are recomputed from the run's end.
    /// </summary>
    Task<IReadOnlyList<BackupDefinitionDto>> GetDueSchedulesAsync(DateTime asOfUtc, CancellationToken cancellationToken = default);
}
