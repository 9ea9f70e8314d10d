using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling
{
    /// <summary>
    /// Holds the last polled schedule statuses and second-copy uploads, refreshed by a timer and on
    /// demand, and raises events by comparing each poll with the one before it.
    /// </summary>
    public sealed class ScheduleStatusCache : IScheduleStatusProvider, IDisposable
    {
        private static readonly IReadOnlyDictionary<Guid, ScheduleStatus> Empty =
            new Dictionary<Guid, ScheduleStatus>();

        private static readonly IReadOnlyDictionary<Guid, SecondCopyUpload> NoUploads =
            new Dictionary<Guid, SecondCopyUpload>();

        private readonly Func<CancellationToken, Task<IReadOnlyDictionary<Guid, ScheduleStatus>>> _fetch;
        private readonly Func<CancellationToken, Task<IReadOnlyDictionary<Guid, SecondCopyUpload>>>? _fetchUploads;
        private readonly Timer _timer;

        /// <summary>
        /// Volatile so a reader on any thread sees the latest swapped-in dictionary; the
        /// dictionaries themselves are only ever replaced whole.
        /// </summary>
        private volatile IReadOnlyDictionary<Guid, ScheduleStatus> _cache = Empty;
        private volatile IReadOnlyDictionary<Guid, SecondCopyUpload> _uploads = NoUploads;
        /// <summary>
        /// 1 while a refresh is running, 0 otherwise; set and cleared only with Interlocked so
        /// overlapping timer ticks and callers skip instead of running twice.
        /// </summary>
        private int _refreshing;
        private bool _disposed;
        /// <summary>
        /// Stays false until the first status fetch succeeds; an empty snapshot before then means
        /// "not known yet", not "no schedules".
        /// </summary>
        private volatile bool _hasSnapshot;

        public bool HasSnapshot => _hasSnapshot;

        public event EventHandler? FirstSnapshotTaken;

        public event EventHandler? AutomaticRunCompleted;

        public event EventHandler? AutomaticRunStarted;

        public event EventHandler<SecondCopyUploadsChangedEventArgs>? SecondCopyUploadsChanged;

        public ScheduleStatusCache(
            Func<CancellationToken, Task<IReadOnlyDictionary<Guid, ScheduleStatus>>> fetch,
            TimeSpan? refreshInterval = null,
            Func<CancellationToken, Task<IReadOnlyDictionary<Guid, SecondCopyUpload>>>? fetchUploads = null)
        {
            _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
            _fetchUploads = fetchUploads;
            TimeSpan interval = refreshInterval ?? TimeSpan.FromSeconds(30);
            // A zero due time starts the first poll at once on a pool thread, so the constructor
            // returns before any snapshot exists.
            _timer = new Timer(_ => RefreshNow(), null, TimeSpan.Zero, interval);
        }

        public ScheduleStatus? GetStatus(Guid backupSetId)
        {
            return _cache.TryGetValue(backupSetId, out ScheduleStatus status) ? status : null;
        }

        public SecondCopyUpload? GetSecondCopyUpload(Guid backupSetId)
        {
            return _uploads.TryGetValue(backupSetId, out SecondCopyUpload upload) ? upload : null;
        }

        public ScheduleStatus? GetCurrentStatus(Guid backupSetId, TimeSpan timeout)
        {
            // The snapshot answers at once; only the one status the caller is reading
            // out is asked for fresh, and only for as long as the caller allows.
            ScheduleStatus? snapshot = GetStatus(backupSetId);
            // After Dispose no fresh fetch is started; the last snapshot is all there is.
            if (_disposed)
            {
                return snapshot;
            }

            IReadOnlyDictionary<Guid, ScheduleStatus>? fresh = null;
            try
            {
                using var cts = new CancellationTokenSource(timeout);
                Task<IReadOnlyDictionary<Guid, ScheduleStatus>> read = _fetch(cts.Token);
                // The wait and the token share the timeout, so a fetch that ignores cancellation
                // still can't hold the caller longer than that.
                if (read.Wait(timeout))
                {
                    // A fetch that answers null is treated as "no sets", not as a failure.
                    fresh = read.Result ?? Empty;
                }
                else
                {
                    // Once the task faults, something has to watch it — a task nobody
                    // observes leaves its exception unobserved — while the caller
                    // is already looking at the snapshot.
                    _ = read.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    Logging.Internals.Log?.Debug(
                        $"ScheduleStatusCache: no current status for {backupSetId} within {timeout.TotalSeconds:0.#} s; using the last poll");
                }
            }
            catch (Exception e)
            {
                // A failed read says nothing about the schedule; the last poll is still
                // the last thing we know.
                Logging.Internals.Log?.Debug(
                    $"ScheduleStatusCache: reading the current status of {backupSetId} failed: {e.Message}; using the last poll");
            }

            if (fresh == null)
            {
                return snapshot;
            }

            ScheduleStatus? current = fresh.TryGetValue(backupSetId, out ScheduleStatus status)
                ? status
                : null;

            // A changed answer is published, so the workspaces that poll on their own
            // timers aren't showing something else until their next one.
            if (current?.Enabled != snapshot?.Enabled)
            {
                RefreshNow();
            }
            return current;
        }

        public void RefreshNow()
        {
            if (_disposed)
            {
                return;
            }

            // The timer and every caller share this code, one at a time under
            // _refreshing. Swapping the snapshot in is an atomic reference write, so
            // readers see either the old one or the new one, never a half-built dictionary.
            RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            // If a refresh is already running this call is dropped, not queued, so the result may
            // come from a fetch that started before the call.
            if (Interlocked.Exchange(ref _refreshing, 1) != 0)
            {
                return;
            }

            // Each half gets its own try, so a failure in one doesn't discard
            // the other's snapshot.

            // ConfigureAwait(false): the refresh doesn't need to come back to the caller's thread.
            try
            {
                IReadOnlyDictionary<Guid, ScheduleStatus> fresh = await _fetch(CancellationToken.None).ConfigureAwait(false) ?? Empty;
                IReadOnlyDictionary<Guid, ScheduleStatus> previous = _cache;
                bool hadSnapshot = _hasSnapshot;

                // The snapshot is swapped in before any handler runs, so handlers reading
                // GetStatus see the new data.
                _cache = fresh;
                _hasSnapshot = true;

                // The first snapshot is how the cache becomes usable at all: whatever was
                // drawn before it landed has to be redrawn.
                if (!hadSnapshot && !_disposed)
                {
                    try { FirstSnapshotTaken?.Invoke(this, EventArgs.Empty); }
                    catch (Exception e) { Logging.Internals.Log?.Error("ScheduleStatusCache: FirstSnapshotTaken handler failed", e); }
                }

                // Later snapshots are compared with the one they replace; a failing handler
                // must not stop the others.
                if (hadSnapshot && !_disposed)
                {
                    AutomaticRunChange change = CompareRuns(previous, fresh);
                    if (change.Started)
                    {
                        try { AutomaticRunStarted?.Invoke(this, EventArgs.Empty); }
                        catch (Exception e) { Logging.Internals.Log?.Error("ScheduleStatusCache: AutomaticRunStarted handler failed", e); }
                    }
                    if (change.Completed)
                    {
                        try { AutomaticRunCompleted?.Invoke(this, EventArgs.Empty); }
                        catch (Exception e) { Logging.Internals.Log?.Error("ScheduleStatusCache: AutomaticRunCompleted handler failed", e); }
                    }
                }
            }
            catch (Exception e)
            {
                // A failed read keeps the last snapshot, which is still the best answer there is.
                Logging.Internals.Log?.Debug("ScheduleStatusCache: refresh failed: " + e.Message);
            }

            // Independent of the task half above. The finally releases `_refreshing`
            // whatever happens here, so the next refresh can run.
            try
            {
                // Returning here still passes through the finally below, so the flag is released.
                if (_fetchUploads == null || _disposed)
                {
                    return;
                }

                IReadOnlyDictionary<Guid, SecondCopyUpload> freshUploads =
                    await _fetchUploads(CancellationToken.None).ConfigureAwait(false) ?? NoUploads;
                IReadOnlyDictionary<Guid, SecondCopyUpload> previousUploads = _uploads;
                _uploads = freshUploads;

                // Only when a transfer has ended or changed visibly; repainting the history
                // on every poll would be wasted work.
                SecondCopyUploadsChangedEventArgs? uploadsChanged = CompareUploads(previousUploads, freshUploads);
                if (uploadsChanged != null && !_disposed)
                {
                    try { SecondCopyUploadsChanged?.Invoke(this, uploadsChanged); }
                    catch (Exception e) { Logging.Internals.Log?.Error("ScheduleStatusCache: SecondCopyUploadsChanged handler failed", e); }
                }
            }
            catch (Exception e)
            {
                Logging.Internals.Log?.Debug("ScheduleStatusCache: upload refresh failed: " + e.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _refreshing, 0);
            }
        }

        internal static SecondCopyUploadsChangedEventArgs? CompareUploads(
            IReadOnlyDictionary<Guid, SecondCopyUpload> previous,
            IReadOnlyDictionary<Guid, SecondCopyUpload> current)
        {
            // Sets whose transfer disappeared since the last poll have ended.
            var ended = new List<Guid>();
            // An id present before and missing now counts as an ended transfer; an empty current
            // dictionary ends all of them.
            foreach (Guid id in previous.Keys)
            {
                if (!current.ContainsKey(id))
                {
                    ended.Add(id);
                }
            }

            bool changed = ended.Count > 0
                || current.Any(entry => SecondCopyUpload.ChangedVisibly(
                    previous.TryGetValue(entry.Key, out SecondCopyUpload? before) ? before : null,
                    entry.Value));

            return changed
                ? new SecondCopyUploadsChangedEventArgs(ended)
                : null;
        }

        internal readonly record struct AutomaticRunChange(bool Started, bool Completed);

        // 'Started' is set when a set's new last run is still in progress; 'Completed'
        // when a run finishes, or its second copy appears or reaches a new state.
        // Both are noticed by comparing consecutive polls.
        internal static AutomaticRunChange CompareRuns(
            IReadOnlyDictionary<Guid, ScheduleStatus> previous,
            IReadOnlyDictionary<Guid, ScheduleStatus> current)
        {
            bool started = false;
            bool completed = false;

            foreach (KeyValuePair<Guid, ScheduleStatus> entry in current)
            {
                // A set without a last run has nothing to compare.
                if (entry.Value.LastRunUtc is not DateTime finished)
                {
                    continue;
                }

                bool hadIt = previous.TryGetValue(entry.Key, out ScheduleStatus before);
                // Matched by LastRunUtc: a different timestamp, or a set not seen before, means a
                // new last run.
                if (!hadIt || before!.LastRunUtc != finished)
                {
                    // A new last run: either one still in progress, or one that
                    // finished between polls.
                    if (entry.Value.LastRunInProgress)
                    {
                        started = true;
                    }
                    else
                    {
                        completed = true;
                    }

                    // A new run replacing one that was in progress means that one has ended.
                    if (hadIt && before!.LastRunInProgress)
                    {
                        completed = true;
                    }
                    continue;
                }

                // The same run: it completes when it stops being in progress.
                if (before.LastRunInProgress && !entry.Value.LastRunInProgress)
                {
                    completed = true;
                }

                if (entry.Value.LastSecondCopy is not { } second)
                {
                    continue;
                }

                // A second copy that newly appeared, or changed its finish time or state, counts too.
                if (before.LastSecondCopy == null
                    || before.LastSecondCopy.FinishedUtc != second.FinishedUtc
                    || before.LastSecondCopy.State != second.State)
                {
                    completed = true;
                }
            }

            return new AutomaticRunChange(started, completed);
        }

        public void Dispose()
        {
            _disposed = true;
            _timer.Dispose();
        }
    }
}
