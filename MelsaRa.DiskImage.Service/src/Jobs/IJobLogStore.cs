using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Central per-job text log. Operational anomalies that are deliberately swallowed in code
/// (a post-command that fails, a mirror that errors) are appended here so the user and
/// support can see them via a job's <c>GetLogs</c>. Distinct from the VDP engine log
/// (general internal diagnostics, opaque coefficient list): this is for anomalies an
/// operator should see.
/// </summary>
public interface IJobLogStore
{
    /// <summary>
    /// Appends one entry to a job's log; used for anomalies that code swallows so they stay
    /// visible.
    /// </summary>
    Task AppendAsync(string jobId, JobLogEntryDto entry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the entries recorded for a job, so a job's GetLogs can show swallowed failures.
    /// </summary>
    Task<IReadOnlyList<JobLogEntryDto>> GetLogsAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a job's log; retention can use GetJobIds to find candidates.
    /// </summary>
    Task ClearAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>Job ids that currently have a log file, so retention can prune them.</summary>
    IReadOnlyCollection<string> GetJobIds();
}
