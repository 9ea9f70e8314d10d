#nullable disable
using System;
using System.Linq;

using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskImage.TrayApp.Logic;

/// <summary>
/// Feeds the tray's normal operation statuses from the background service whenever a job runs
/// that this process did not start: a scheduled backup, or a parallel operation, from any
/// process.
///
/// The monitor discovers the job the service is running through <c>GetActiveJobsAsync</c>,
/// reports its start, lets an operation session follow it until it ends, and reports its
/// outcome. Pipe calls run on the monitor's own connection and task, never the UI thread;
/// the tray window is only reached through its dispatcher.
/// </summary>
internal sealed class TrayServiceStatusMonitor : IDisposable
{
    private static readonly TimeSpan DiscoveryInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(5);
    private const int MaxConsecutiveFailures = 3;
    private readonly MainWindow _owner;
    private MelsaRa.DiskImage.Contracts.Engine.IDiskImageEngine _engine;
    private System.Threading.CancellationTokenSource _cts;
    private MelsaRa.DiskImage.Client.OperationSession _session;
    private System.Threading.CancellationTokenSource _sessionCts;
    private bool _reportedIdle;
    private int _consecutiveFailures;
    private volatile bool _serviceLostBySession;

    /// <summary>True while a service connection is live and being polled.</summary>
    public bool Active { get; private set; }

    /// <summary>True while a tracked operation is currently running.</summary>
    public bool HasActiveOperation => _session != null;

    /// <summary>The job the tracked operation belongs to, or null when idle.</summary>
    public string ActiveJobId => _session?.JobId;

    /// <summary>
    /// Asks the service to cancel the tracked operation, if it is the given job; otherwise
    /// the request is not possible.
    /// </summary>
    public System.Threading.Tasks.Task<ServiceCommandResult> CancelActiveOperationAsync(
        string jobId)
    {
        // A local copy is taken so that the session being checked is the same one that gets
        // cancelled, even if _session is cleared meanwhile.
        MelsaRa.DiskImage.Client.OperationSession session = _session;
        return session != null && session.JobId == jobId
            ? ServiceCommandResults.RunAsync(
                () => session.CancelAsync(), ex => Log?.Info($"Tray status: cancelling job {session.JobId} failed: {ex.Message}"))
            : System.Threading.Tasks.Task.FromResult(ServiceCommandResult.NoLongerApplicable);
    }

    /// <summary>
    /// Guards session creation and the set of shown jobs, so only one session is ever
    /// tracked and each job is reported once.
    /// </summary>
    private readonly object _sessionLock = new ();
    /// <summary>
    /// Jobs this monitor has already decided one way or the other, so a job's outcome is
    /// reported once. Bounded: the oldest entries fall off once more than 64 jobs have been
    /// seen.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _shownJobIds = new();
    private readonly System.Collections.Generic.Queue<string> _shownJobOrder = new();
    private const int MaxShownJobs = 64;
    private bool _availabilityReported;
    private System.DateTime _catchUpSinceUtc = System.DateTime.UtcNow;

    public TrayServiceStatusMonitor(MainWindow owner)
    {
        _owner = owner ?? throw new System.ArgumentNullException(nameof(owner));
    }

    /// <summary>
    /// Starts the monitor's connection loop in the background.
    /// </summary>
    public System.Threading.Tasks.Task StartAsync()
    {
        _cts = new System.Threading.CancellationTokenSource();
        // The task is not awaited. The loop runs until _cts is cancelled, and StartAsync returns
        // at once.
        ConnectAndRunAsync(_cts.Token);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Retries the pipe whenever there is no usable engine, so a scheduled job can be shown
    /// soon after the service starts. While an operation is tracked its own session polls
    /// the service, so this loop just re-checks on the same cadence; once the operation ends
    /// it resumes discovering.
    /// </summary>
    private async System.Threading.Tasks.Task ConnectAndRunAsync(
        System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A short one-second probe on a throwaway client tells whether the service is up,
                // before a full engine with default timeouts is built.
                bool serviceRunning = await new MelsaRa.DiskImage.Client.DiskImageServiceClient(
                        new MelsaRa.DiskImage.Client.NamedPipeTransport(
                            requestTimeout: System.TimeSpan.FromSeconds(1)))
                    .IsServiceAvailableAsync(ct).ConfigureAwait(false);

                if (!serviceRunning)
                {
                    SetAvailability(false);
                    Log?.Debug("Tray status: service not available; will retry.");
                }
                else
                {
                    ServiceBackedEngine engine =
                        new ServiceBackedEngine(new MelsaRa.DiskImage.Client.DiskImageServiceClient(
                            new MelsaRa.DiskImage.Client.NamedPipeTransport()));
                    await engine.InitializeAsync(ct).ConfigureAwait(false);

                    // The failed engine is disposed before the next retry, so an attempt that
                    // could not be used leaves no pipe open.
                    if (!engine.IsReady)
                    {
                        Log?.Debug("Tray status: service reached but not usable; will retry.");
                        await DisposeEngineAsync(engine).ConfigureAwait(false);
                        SetAvailability(false);
                    }
                    else
                    {
                        // A fresh connection clears the failure count, the lost-service flag and
                        // the idle report, so the new polling loop starts from a clean state.
                        _engine = engine;
                        _consecutiveFailures = 0;
                        _serviceLostBySession = false;
                        _reportedIdle = false;
                        SetAvailability(true);
                        Log?.Info("Tray status: polling the service directly.");

                        await RunAsync(ct).ConfigureAwait(false);

                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }

                        // The loop ended without cancellation: the connection kept failing or
                        // a tracked session lost the service. Retire this connection and start over.
                        await DisposeEngineAsync(_engine).ConfigureAwait(false);
                        _engine = null;
                        AbandonSession();
                        SetAvailability(false);
                    }
                }
            }
            catch (System.OperationCanceledException)
            {
                break;
            }
            catch (System.Exception ex)
            {
                Log?.Debug($"Tray status: monitor cycle failed ({ex.Message}); will retry.");
                SetAvailability(false);
            }

            // The delay runs after every attempt, successful or not. The five-second wait keeps a
            // failing or missing service from being probed in a tight loop.
            try
            {
                await System.Threading.Tasks.Task.Delay(ReconnectInterval, ct).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Runs one discovery pass right away. A no-op while the service is unreachable; the
    /// loop's own retry covers that.
    /// </summary>
    public void RequestRefresh()
    {
        if (Active)
        {
            _ = DiscoverOnceAsync(_cts?.Token ?? System.Threading.CancellationToken.None);
        }
    }

    /// <summary>
    /// Starts tracking a job that was just submitted, unless it is already tracked or shown.
    /// Returns true when the job is or was being reported by this monitor.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> WatchStartedJobAsync(string jobId)
    {
        MelsaRa.DiskImage.Contracts.Engine.IDiskImageEngine engine = _engine;
        if (!Active || engine == null)
        {
            return false;
        }

        if (WasShown(jobId))
        {
            return true;
        }

        System.Threading.CancellationToken ct = _cts?.Token ?? System.Threading.CancellationToken.None;
        MelsaRa.DiskImage.Contracts.Engine.EngineJob job;

        try
        {
            job = await engine.GetJobAsync(jobId, ct).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            Log?.Debug($"Tray status: the started job {jobId} could not be read: {ex.Message}");
            return false;
        }

        if (job == null)
        {
            return false;
        }

        // The call returns true even when this call did not start the session. That covers another
        // session already being tracked, or a concurrent pass that claimed and showed this job
        // first.
        return TryStartSession(job, ct) || HasActiveOperation || WasShown(jobId);
    }

    /// <summary>
    /// Runs one catch-up pass right away.
    /// </summary>
    public void RequestCatchUp()
    {
        if (Active)
        {
            _ = CatchUpFinishedJobsAsync(_cts?.Token ?? System.Threading.CancellationToken.None);
        }
    }

    private async System.Threading.Tasks.Task RunAsync(System.Threading.CancellationToken ct)
    {
        // Discover first, then wait: a job that was already running when the tray launched is
        // shown right away rather than after one tick. While an operation is tracked, a tick
        // only re-checks whether to keep the session (the session itself polls the service),
        // so discovery resumes the moment the operation ends.
        while (!ct.IsCancellationRequested)
        {
            if (!await DiscoverOnceAsync(ct).ConfigureAwait(false))
            {
                return;
            }

            try
            {
                await System.Threading.Tasks.Task.Delay(DiscoveryInterval, ct).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// One discovery pass. Returns false when the connection should be abandoned (too many
    /// consecutive failures).
    /// </summary>
    private async System.Threading.Tasks.Task<bool> DiscoverOnceAsync(
        System.Threading.CancellationToken ct)
    {
        MelsaRa.DiskImage.Contracts.Engine.IDiskImageEngine engine = _engine;
        if (engine == null)
        {
            return false;
        }

        // The session gave up on a silent service; the caller retires this connection.
        if (_serviceLostBySession)
        {
            return false;
        }

        // While an operation is tracked the session polls the service; discovery waits.
        if (_session != null)
        {
            return true;
        }

        try
        {
            System.Collections.Generic.IReadOnlyList<EngineJob> jobs =
                await engine.GetActiveJobsAsync(ct).ConfigureAwait(false);
            _consecutiveFailures = 0;

            // Only the first matching job that has not been shown is taken, because a single
            // session is tracked at a time. The others are found on later ticks once this one
            // ends.
            EngineJob active = jobs.FirstOrDefault(j =>
                j.State is EngineJobState.Queued or EngineJobState.Running
                    or EngineJobState.Cancelling
                && j.Type is EngineJobType.Backup or EngineJobType.Compact
                    or EngineJobType.Maintenance
                && !WasShown(j.Id));

            if (active != null)
            {
                TryStartSession(active, ct);
            }
            else if (!_reportedIdle)
            {
                // Idle is reported once per stretch of no jobs. The flag is reset when a
                // connection is made and when a session starts, so the next idle period is
                // reported again.
                _reportedIdle = true;
                Dispatch(() => _owner.OnServiceStatusIdle());
            }

            return true;
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation that the loop's token did not request is treated as a transient hiccup
            // and keeps the connection. Cancellation from shutdown ends the loop.
            return !ct.IsCancellationRequested;
        }
        catch (System.Exception ex)
        {
            // The count resets on any successful poll. Three failures in a row (1/3, 2/3, 3/3)
            // make the pass return false, which retires the connection.
            _consecutiveFailures++;
            Log?.Debug($"Tray status: discovery failed ({_consecutiveFailures}/{MaxConsecutiveFailures}): {ex.Message}");
            return _consecutiveFailures < MaxConsecutiveFailures;
        }
    }

    /// <summary>
    /// One catch-up pass over the service's jobs, bounded below by the newest job an earlier
    /// pass found, so a job that finished while no one was looking still gets its outcome shown.
    /// </summary>
    private async System.Threading.Tasks.Task CatchUpFinishedJobsAsync(
        System.Threading.CancellationToken ct)
    {
        MelsaRa.DiskImage.Contracts.Engine.IDiskImageEngine engine = _engine;
        if (engine == null)
        {
            return;
        }

        System.Collections.Generic.IReadOnlyList<EngineJob> jobs;
        try
        {
            jobs = await engine.GetJobsAsync(ct).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            Log?.Debug($"Tray status: looking for finished jobs failed: {ex.Message}");
            return;
        }

        System.Collections.Generic.List<EngineJob> pending;
        lock (_sessionLock)
        {
            // Only jobs that finished after the last pass (or after the monitor was created),
            // newest first: the newest such job is shown and the rest end in the log.
            System.DateTime since = _catchUpSinceUtc;
            pending = jobs.Where(j =>
                    j.State is EngineJobState.Completed or EngineJobState.Failed
                        or EngineJobState.Cancelled
                    && j.Type is EngineJobType.Backup or EngineJobType.Compact
                        or EngineJobType.Maintenance
                    && j.CompletedAtUtc > since)
                .OrderByDescending(static (EngineJob j) => j.CompletedAtUtc)
                .ToList();

            if (pending.Count == 0)
            {
                return;
            }

            // The lower bound moves to the newest completion found, so the next pass only looks at
            // jobs that finished after it. Every job in the list has a CompletedAtUtc here,
            // because null never compares greater than since.
            _catchUpSinceUtc = pending[0].CompletedAtUtc.Value;
        }

        // The bound has already moved on at this point, even if every pending job was shown
        // earlier. Jobs that were already reported count toward the bound but are not reported
        // again.
        System.Collections.Generic.List<EngineJob> unseen = pending.Where(j => !WasShown(j.Id)).ToList();
        if (unseen.Count == 0)
        {
            return;
        }

        // Index 0 is the newest unseen job and is the one shown. Older ones are only logged, so
        // the window shows a single outcome per pass.
        for (int i = 1; i < unseen.Count; i++)
        {
            Log?.Info($"Tray status: job {unseen[i].Id} ended ({unseen[i].State}) before it was seen; a newer one is shown.");
        }

        // The start can be refused if a live session exists or another pass claimed the job first.
        // In that case the outcome is not shown and the bound has already moved past the job.
        if (TryStartSession(unseen[0], ct))
        {
            Log?.Info($"Tray status: job {unseen[0].Id} ended ({unseen[0].State}) before it was seen; showing its outcome.");
        }
    }

    private bool WasShown(string jobId)
    {
        lock (_sessionLock)
        {
            return _shownJobIds.Contains(jobId);
        }
    }

    /// <summary>
    /// This must be called with _sessionLock held. The oldest IDs are evicted in FIFO order once
    /// the count passes 64, so a job evicted that way could be reported again if it is seen later.
    /// </summary>
    private void MarkShown(string jobId)
    {
        // A duplicate add returns early, so the queue never holds the same ID twice and the
        // eviction count stays in step with the set.
        if (!_shownJobIds.Add(jobId))
        {
            return;
        }

        _shownJobOrder.Enqueue(jobId);
        while (_shownJobOrder.Count > MaxShownJobs)
        {
            _shownJobIds.Remove(_shownJobOrder.Dequeue());
        }
    }

    private void ForgetShown(string jobId)
    {
        lock (_sessionLock)
        {
            _shownJobIds.Remove(jobId);
        }
    }

    private bool TryStartSession(EngineJob job, System.Threading.CancellationToken ct)
    {
        lock (_sessionLock)
        {
            // The check and the marking happen under one lock. Discovery, catch-up and
            // WatchStartedJobAsync can race here, and only one of them may start a session for a
            // given job.
            if (_session != null || _shownJobIds.Contains(job.Id))
            {
                return false;
            }

            // The job is marked before the session starts, so a concurrent pass that sees it while
            // the session is being built treats it as taken.
            MarkShown(job.Id);
            StartSession(job, ct);
            return true;
        }
    }

    private void StartSession(EngineJob job, System.Threading.CancellationToken ct)
    {
        _reportedIdle = false;
        OperationKind kind = MapKind(job.Type);
        // If the job carries no backup set name, the description is an empty string.
        string description = job.ContextMetadata != null
                             && job.ContextMetadata.TryGetValue("BackupSetName", out string name)
            ? name
            : string.Empty;
        // The backup set and the full-backup reason go with the started notification.
        System.Guid backupSetId = ServiceJobOwnership.BackupSetOf(job) ?? System.Guid.Empty;
        FullBackupReason? fullBackupReason = job.FullBackupReason;

        Dispatch(() => _owner.OnServiceStatusStarted(kind, description, backupSetId, fullBackupReason));

        MelsaRa.DiskImage.Client.OperationSession session = new (
            _engine, job.Id, kind, null, 10);
        session.StatusChanged += (_, status) => Dispatch(() => _owner.OnServiceStatusProgress(status));
        session.Completed += (_, outcome) =>
        {
            // Cleared here, before any dispatch, so the discovery tick after the session ends goes
            // back to polling for jobs. Otherwise it would keep returning early on a stale
            // session.
            _session = null;

            if (outcome.ServiceUnreachable)
            {
                // The service went away mid-job: no outcome is shown, and the job is forgotten
                // so it can be picked up again once the service answers.
                Log?.Info($"Tray status: the service stopped answering while job {session.JobId} was tracked.");
                // Removed from the shown set so that a later pass, on a new connection, can pick
                // the same job up again instead of skipping it as already reported.
                ForgetShown(session.JobId);

                // Tell the loop to retire the connection; its own reconnect takes over after.
                _serviceLostBySession = true;
                return;
            }

            Dispatch(() => _owner.OnServiceStatusFinished(outcome.FinalStatus, outcome.Confirmed));
        };
        _session = session;

        System.Threading.CancellationTokenSource sessionCts =
            System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
        _sessionCts = sessionCts;
        // The continuation runs on the thread pool whatever the session's context. It clears the
        // fields only when they still point at this session, so a late finish never wipes out a
        // newer session. It also disposes the linked source that only this session used.
        session.RunAsync(sessionCts.Token).ContinueWith(t =>
        {
            // Unexpected session failure: forget the job so it can be found again.
            if (t.IsFaulted)
            {
                Log?.Error("Tray status: job session ended unexpectedly", t.Exception);
                ForgetShown(session.JobId);
            }

            // The session ended; the loop resumes discovery on its next tick. Only clear the
            // fields if a newer session has not replaced this one in the meantime.
            if (ReferenceEquals(_session, session))
            {
                _session = null;
            }
            if (ReferenceEquals(_sessionCts, sessionCts))
            {
                _sessionCts = null;
            }
            sessionCts.Dispose();
        }, System.Threading.CancellationToken.None,
        System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
        System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>
    /// Gives up on a tracked session after its connection went silent so discovery resumes
    /// on the next connection.
    /// </summary>
    private void AbandonSession()
    {
        try
        {
            // The linked source may already be disposed by the session's continuation. Any
            // exception from cancelling it is ignored.
            _sessionCts?.Cancel();
        }
        catch
        {
        }

        _sessionCts = null;
        MelsaRa.DiskImage.Client.OperationSession session = _session;
        if (session != null)
        {
            ForgetShown(session.JobId);
        }

        _session = null;
    }

    private void SetAvailability(bool available)
    {
        // The first call always reports, even if it says false. After that, only real changes
        // reach the window.
        if (_availabilityReported && Active == available)
        {
            return;
        }

        _availabilityReported = true;
        Active = available;
        Log?.Info("Tray status: background service " + (available ? "reachable" : "unreachable") + ".");
        Dispatch(() => _owner.OnServiceAvailabilityChanged(available));
    }

    /// <summary>
    /// Disposes a retired service engine, so a retry does not leave the previous attempt's
    /// connection open.
    /// </summary>
    private static async System.Threading.Tasks.Task DisposeEngineAsync(
        MelsaRa.DiskImage.Contracts.Engine.IDiskImageEngine engine)
    {
        if (engine == null)
        {
            return;
        }

        try
        {
            await ((System.IAsyncDisposable)engine).DisposeAsync().ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            Log?.Debug("Tray status: engine disposal failed: " + ex.Message);
        }
    }

    private void Dispatch(System.Action action)
    {
        // A closed window rejects the dispatch; the monitor is being shut down with it.
        try
        {
            // BeginInvoke queues the call on the UI thread, so the monitor's background threads
            // never touch the window directly.
            _owner.Dispatcher.BeginInvoke(action);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any job type other than Compact and Maintenance is reported as a backup.
    /// </summary>
    private static MelsaRa.DiskImage.Contracts.Engine.OperationKind MapKind(
        MelsaRa.DiskImage.Contracts.Engine.EngineJobType type) => type switch
    {
        MelsaRa.DiskImage.Contracts.Engine.EngineJobType.Compact
            => MelsaRa.DiskImage.Contracts.Engine.OperationKind.Compact,
        MelsaRa.DiskImage.Contracts.Engine.EngineJobType.Maintenance
            => MelsaRa.DiskImage.Contracts.Engine.OperationKind.Maintenance,
        _ => MelsaRa.DiskImage.Contracts.Engine.OperationKind.Backup,
    };

    public void Dispose()
    {
        try
        {
            // Cancelling the loop's token also cancels any session token linked to it. The session
            // token is cancelled directly as well.
            _cts?.Cancel();
            _cts?.Dispose();
            _sessionCts?.Cancel();
            ((System.IAsyncDisposable)_engine)?.DisposeAsync();
        }
        catch
        {
        }
    }
}
