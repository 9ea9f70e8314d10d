using System.Collections.Concurrent;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.EngineAdapter;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Stopping jobs on the service's own behalf - such as the runs of a deleted plan - and
/// settling cancelled runs, split out of <see cref="JobOrchestrator"/>.
/// </summary>
public sealed partial class JobOrchestrator : IDisposable
{
    /// <summary>
    /// Why the service stopped a job (see <see cref="StopJobAsync"/>) and whether that counts as
    /// a failure; taken when the run settles.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Reason, bool AsFailure)> _stopReasons =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stops a job the user did not stop themselves. The reason is written to the job's log.
    /// Returns whether the job was still there to be stopped; a job that already ended records
    /// no reason. When <paramref name="asFailure"/> is <c>true</c> the run settles as Failed
    /// with the reason, otherwise as Cancelled.
    /// </summary>
    internal async Task<bool> StopJobAsync(
        string jobId, string reason, bool asFailure, CancellationToken cancellationToken = default)
    {
        // Recorded before cancelling, so the runner finds it when it settles the cancel.
        _stopReasons[jobId] = (reason, asFailure);
        var cancelled = await CancelJobAsync(jobId, cancellationToken, reason).ConfigureAwait(false);
        if (!cancelled)
        {
            // Removed when nothing was cancelled, so the reason is not applied to a later run with
            // this id.
            _stopReasons.TryRemove(jobId, out _);
        }
        else
        {
            _logger.LogWarning("Job {JobId} stopped by the service: {Reason}", jobId, reason);
        }

        return cancelled;
    }

    /// <summary>
    /// How a run that ended because it was cancelled is recorded: Failed with the service's
    /// reason when the service stopped it as a failure, Cancelled otherwise.
    /// </summary>
    private async Task SettleCancelledAsync(string jobId, string cancelledLogLine)
    {
        // Taken out here, so the reason applies to one settle only.
        if (_stopReasons.TryRemove(jobId, out var stop) && stop.AsFailure)
        {
            await _jobManager.TransitionStateAsync(jobId, JobState.Failed, stop.Reason).ConfigureAwait(false);
            await LogEntryAsync(jobId, JobLogLevel.Error, stop.Reason).ConfigureAwait(false);

            return;
        }

        await _jobManager.TransitionStateAsync(jobId, JobState.Cancelled).ConfigureAwait(false);
        await LogEntryAsync(jobId, JobLogLevel.Information, cancelledLogLine).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting a plan stops the runs that belong to it, instead of leaving them to write into a
    /// folder the service no longer keeps. Returns how many runs were stopped.
    /// </summary>
    internal async Task<int> StopRunsOfDeletedPlanAsync(string definitionId, CancellationToken cancellationToken = default)
    {
        var stopped = 0;
        var active = await _jobManager.GetActiveJobsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var job in active)
        {
            if (IsRunOfPlan(job, definitionId) &&
                await StopJobAsync(job.Id,
                    "The backup plan was deleted; its running backup was stopped.",
                    asFailure: false, cancellationToken).ConfigureAwait(false))
            {
                stopped++;
            }
        }

        return stopped;
    }

    internal static bool IsRunOfPlan(JobDto job, string planId) =>
        job.Type == JobType.Backup && job.State is JobState.Queued or JobState.Waiting or JobState.Running &&
        (string.Equals(job.DefinitionId, planId, StringComparison.OrdinalIgnoreCase) ||
         // A run without the plan's id is matched by the backup set it belongs to.
         job.ContextMetadata != null &&
         job.ContextMetadata.TryGetValue("BackupSetId", out var owner) &&
         string.Equals(owner, planId, StringComparison.OrdinalIgnoreCase));
}
