using System.Collections.Concurrent;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.EngineAdapter;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Orchestrator <c>IDisposable</c> (graceful shutdown), split out of <see cref="JobOrchestrator"/>.
/// </summary>
public sealed partial class JobOrchestrator : IDisposable
{
    // How long to wait, after cancel requests, for runners to notice and write their terminal state before continuing.
    private static readonly TimeSpan CancelGracePeriod = TimeSpan.FromSeconds(1);

    /// <summary>
    /// On shutdown, cancels second copies and running jobs, marks the jobs as stopped by the
    /// service and waits a bounded time for them to settle.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribed first so that pruning during shutdown does not start log clears on a store
        // that is going away.
        _jobManager.JobPruned -= OnJobPruned;
        // Second copies first, each marked as stopped by the shutdown so a remote upload is
        // resumed at the next start instead of being settled as cancelled.
        foreach (var attempt in _secondCopies)
        {
            try
            {
                if (!attempt.Value.IsCancellationRequested)
                {
                    // Marked before Cancel, so RunSecondCopyAsync sees the mark when the cancel
                    // arrives and leaves the upload unsettled for resuming.
                    _stoppedByShutdown.TryAdd(attempt.Value, 0);
                    attempt.Value.Cancel();
                }
            }
            catch (ObjectDisposedException)
            {
                // the attempt settled after the enumeration snapshotted it
            }
        }

        foreach (var runningJob in _runningJobs)
        {
            try
            {
                if (!runningJob.Value.IsCancellationRequested)
                {
                    // Only jobs not already being cancelled are marked, so a user's cancel keeps
                    // its meaning.
                    _jobManager.MarkStoppedByService(runningJob.Key);
                }

                runningJob.Value.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Job finished concurrently; the runner already cleaned up.
            }
        }

        try
        {
            var runningTaskArray = _runningTasks.Values.ToArray();
            if (runningTaskArray.Length > 0)
            {
                // Bounded wait so stop-service / uninstall / reboot does not block forever on a hung runner.
                Task.WaitAll(runningTaskArray, TimeSpan.FromSeconds(10));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Timed out or errored while draining running jobs on shutdown");
        }

        foreach (var runningJob in _runningJobs)
        {
            // Disposes whatever remains; runners that already finished have removed and disposed
            // their own entries.
            runningJob.Value.Dispose();
        }

        _runningJobs.Clear();
        _runningTasks.Clear();
    }
}
