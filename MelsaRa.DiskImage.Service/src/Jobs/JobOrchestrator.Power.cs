using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Service.Hosting;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// The imaging slot, the unattended run start and the post-backup power action of
/// <see cref="JobOrchestrator"/>, split out of it.
/// </summary>
public sealed partial class JobOrchestrator : IDisposable
{
    /// <summary>Carries out a post-backup power action; replaceable for tests.</summary>
    internal Action<SchedulePowerAction, ILogger> PerformPowerAction { get; set; } = SystemPowerController.Perform;

    /// <summary>Keeps the machine awake while the returned handle lives; replaceable for tests.</summary>
    internal Func<string, ILogger, IDisposable> AcquireSleepBlocker { get; set; } = SystemSleepBlocker.Acquire;

    /// <summary>
    /// Raised when a run has settled and no post-backup power action of it is to come, so the
    /// next imaging work may start.
    /// </summary>
    public event Action? ImagingSlotFreed;

    /// <summary>
    /// Why an imaging job cannot start right now.
    /// </summary>
    internal enum ImagingBusy
    {
        /// <summary>
        /// Zero means the slot is free; the others tell GetImagingBusyAsync's caller why it is not.
        /// </summary>
        None = 0,
        ImagingJobActive = 1,
        InterlockHeld = 2,
        PowerActionPending = 3
    }

    /// <summary>
    /// Whether a run's post-backup power action follows: only after a completed run the user did
    /// not cancel, and only when one is configured.
    /// </summary>
    internal static bool PowerActionFollows(bool succeeded, bool cancelledAfterCompletion, SchedulePowerAction action) =>
        succeeded && !cancelledAfterCompletion && action != SchedulePowerAction.None;

    private void RaiseImagingSlotFreed()
    {
        try
        {
            // A subscriber that throws is logged so the job runner, which raises this after a run,
            // is not disrupted.
            ImagingSlotFreed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Imaging-slot notification failed");
        }
    }

    /// <summary>
    /// Both ImagingJobActive and None fall into the default wording.
    /// </summary>
    internal static string DescribeImagingBusy(ImagingBusy busy) => busy switch
    {
        ImagingBusy.InterlockHeld => "the imaging interlock is held by another process",
        ImagingBusy.PowerActionPending => "a finished backup's post-backup power action is still to come",
        _ => "another backup, restore or clone is running"
    };

    /// <summary>
    /// Whether imaging work is blocked: by an active imaging job, by a pending post-backup power
    /// action or by the machine-wide imaging interlock.
    /// </summary>
    internal async Task<ImagingBusy> GetImagingBusyAsync(CancellationToken cancellationToken = default)
    {
        var active = await _jobManager.GetActiveJobsAsync(cancellationToken).ConfigureAwait(false);
        // The order of checks decides which reason is reported when several apply.
        if (active.Any(ScheduleEngine.IsImagingJob))
        {
            return ImagingBusy.ImagingJobActive;
        }

        if (!_powerActionPending.IsEmpty)
        {
            return ImagingBusy.PowerActionPending;
        }

        // The machine-wide interlock is checked last; it can be held by another process.
        return IsInterlockAvailable() ? ImagingBusy.None : ImagingBusy.InterlockHeld;
    }

    /// <summary>
    /// Starts a backup only when the imaging slot is free; otherwise no job is created and the
    /// reason is returned.
    /// </summary>
    internal async Task<(JobDto? Job, ImagingBusy Busy)> TryStartUnattendedBackupAsync(
        StartBackupRequestDto request,
        CancellationToken cancellationToken = default)
    {
        // The busy check and the job creation happen under the same gate, so two unattended starts
        // cannot both see a free slot.
        await _imagingStartGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        JobDto job;
        try
        {
            var busy = await GetImagingBusyAsync(cancellationToken).ConfigureAwait(false);
            if (busy != ImagingBusy.None)
            {
                return (null, busy);
            }

            job = await _jobManager.CreateBackupJobAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _imagingStartGate.Release();
        }

        // Launched outside the gate; the new Running or Queued job already marks the slot as busy.
        return (await LaunchBackupAsync(job, request, cancellationToken).ConfigureAwait(false), ImagingBusy.None);
    }

    /// <summary>
    /// Creates an imaging job while holding the start gate, so two imaging jobs are never created at once.
    /// </summary>
    private async Task<JobDto> CreateImagingJobAsync(Func<Task<JobDto>> create, CancellationToken cancellationToken)
    {
        await _imagingStartGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await create().ConfigureAwait(false);
        }
        finally
        {
            _imagingStartGate.Release();
        }
    }
}
