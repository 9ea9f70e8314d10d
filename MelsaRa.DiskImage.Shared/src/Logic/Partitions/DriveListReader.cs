using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MelsaRa.DiskImage.Shared.Logic.Partitions;

/// <summary>
/// Reads the physical drives for a <see cref="DiskImagePartitionCollection"/> while
/// that list may already be on screen.
/// <para>
/// Reading the drives is the slow part: Windows may have to wake a sleeping USB
/// disk. So the drives are read once, into a list that is not yet shown, and the
/// drives that did arrive can be put into the visible list before the read has
/// finished, so a dialog opens with the drives read so far instead of empty.
/// </para>
/// </summary>
public sealed class DriveListReader
{
    /// <summary>
    /// The visible list is only ever replaced as a whole, never filled while a read runs.
    /// </summary>
    private readonly DiskImagePartitionCollection _driveList;
    private readonly Func<DiskImagePartitionCollection, Task> _readDisks;
    private readonly Action _allDrivesRead;

    /// <summary>
    /// The list the running read fills; non-null exactly while a read is in flight, which is what
    /// IsReading reports.
    /// </summary>
    private DiskImagePartitionCollection _pendingList;
    private Task _pendingRead;

    /// <summary>
    /// The task putting a finished read into the visible list, pending while that
    /// happens. Returned to later callers of <see cref="ReadInBackground"/>, so a
    /// second call joins the running read instead of starting another.
    /// </summary>
    private Task _pendingPutInPlace;

    /// <param name="driveList">The visible list — <c>OnAllDrivesRead</c> rebuilds it.</param>
    /// <param name="readDisks">Reads the drives into the list given.</param>
    /// <param name="allDrivesRead">The UI's own <c>OnAllDrivesRead</c>.</param>
    public DriveListReader(DiskImagePartitionCollection driveList, Func<DiskImagePartitionCollection, Task> readDisks, Action allDrivesRead)
    {
        _driveList = driveList;
        _readDisks = readDisks;
        _allDrivesRead = allDrivesRead;
    }

    /// <summary>Whether a background read of the drives is running.</summary>
    public bool IsReading => _pendingList != null;

    /// <summary>
    /// Starts reading the drives in the background, once: a read already running is
    /// joined rather than restarted, so opening the dialog again does no second read.
    /// <para>
    /// The returned task does not complete until the read has been put into the
    /// visible list. Putting the drives in is <c>OnAllDrivesRead</c>'s job.
    /// </para>
    /// </summary>
    public Task ReadInBackground()
    {
        // A read already running is joined: its task completes once its drives are in place.
        if (_pendingPutInPlace != null) return _pendingPutInPlace;

        // The drives are read into a list that is not shown yet.
        var list = new DiskImagePartitionCollection();
        // Task.Run keeps the slow read, which may wait on a sleeping USB disk, off the caller's
        // thread.
        var read = Task.Run(() => _readDisks(list));
        _pendingList = list;
        _pendingRead = read;

        // The pending fields are set before this call, so a read that finishes at once still finds
        // itself pending and is put in place.
        var putInPlace = PutInPlaceWhenReadAsync(list, read);
        // A task that already completed is not kept, so the next call starts a fresh read instead
        // of returning a finished one.
        if (!putInPlace.IsCompleted) _pendingPutInPlace = putInPlace;
        return putInPlace;
    }

    /// <summary>
    /// Putting in place what the background read found, through
    /// <c>_allDrivesRead</c>, on the context the read was started from.
    /// </summary>
    private async Task PutInPlaceWhenReadAsync(DiskImagePartitionCollection list, Task read)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // A failed read is logged and not rethrown, so awaiting callers never see the failure;
            // the list then stays as it was.
            await read;
            Internals.Log?.Info($"Reading partitions completed in {stopwatch.Elapsed.TotalSeconds:F2} seconds");
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"Reading partitions failed after {stopwatch.Elapsed.TotalSeconds:F2} seconds", ex);
        }

        // The read is over: a complete list replaces the visible one. A read that was
        // forgotten in the meantime is left behind.
        if (_pendingList == list)
        {
            // Forget runs before the handler, so a ReadInBackground call from inside
            // OnAllDrivesRead starts a new read rather than joining this one.
            Forget();
            // An incomplete list is dropped, so a failed or partial read never replaces the
            // visible list.
            if (list.IsComplete)
            {
                _driveList.ReplaceWith(list);
                // A failing handler is logged only, so the put-in-place task still completes for
                // those waiting on it.
                try { _allDrivesRead(); }
                catch (Exception ex) { Internals.Log?.Error("Handling the complete drive list failed", ex); }
            }
        }
    }

    /// <summary>
    /// Puts the drives read so far into the visible list, so a dialog opened now
    /// shows the hardware found so far instead of an empty list.
    /// </summary>
    public void PutDisksReadSoFarInPlace()
    {
        // Copies of the drives read so far, so the running read can go on filling its own list.
        var list = _pendingList;
        // The copy is shown, not the list itself, so the background read never changes a list
        // already on screen.
        if (list != null) _driveList.ReplaceWith(list.CopyOfDisksRead());
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for a running read to finish; a
    /// finished read is then forgotten, so the next read starts from scratch.
    /// </summary>
    /// <returns>Whether no read is running any more; false when the read is still
    /// going on.</returns>
    public bool FinishRunningRead(TimeSpan timeout)
    {
        var read = _pendingRead;
        if (read != null)
        {
            try
            {
                // A timeout keeps the read pending; only a finished read, failed or not, is
                // forgotten.
                if (!read.Wait(timeout)) return false;
            }
            catch (AggregateException) { /* a failed read counts as finished */ }
            // A read forgotten here is no longer put in place when it ends, because its list is no
            // longer the pending one.
            Forget();
        }
        return true;
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for the complete list of the drives.
    /// Starts or joins a background read when the visible list is not complete.
    /// </summary>
    /// <returns>Whether the visible list is complete when the read finished or the
    /// time ran out.</returns>
    public async Task<bool> WaitForAllDrivesAsync(TimeSpan timeout)
    {
        // A list already complete needs no read, so no USB disk is woken.
        if (_driveList.IsComplete) return true;
        // ReadInBackground's task returns only after everything has been put in
        // place, so when it finishes first, a complete list is already in place.
        await Task.WhenAny(ReadInBackground(), Task.Delay(timeout));
        // After a timeout the read keeps running and may still complete the list later.
        return _driveList.IsComplete;
    }

    private void Forget()
    {
        _pendingList = null;
        _pendingRead = null;
        _pendingPutInPlace = null;
    }
}
