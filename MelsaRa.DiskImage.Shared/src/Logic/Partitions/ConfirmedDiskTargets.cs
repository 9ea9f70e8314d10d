using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.Logic.Partitions;

/// <summary>
/// Snapshot of the physical disks a backup or restore plan was confirmed for
/// (confirm-on-demand rule): every disk the confirmed plan reads or writes,
/// read the moment the confirmation is written — before the engine runs.
/// <para>
/// The resolved <c>\\.\PhysicalDriveN</c> device path must never be passed around,
/// because it may be a different disk after every start. The confirmation is
/// therefore kept per device path together with the snapshot read then, and the
/// physical path is re-resolved from the device path every time the confirmation
/// must be honoured.
/// </para>
/// <para>
/// Before every unattended run, or restore start, the same disks are re-read and
/// compared to this snapshot — and the run is refused if anything differs: a
/// removed external drive, or a different external drive connected under the same
/// device path.
/// </para>
/// </summary>
public sealed class ConfirmedDiskTargets
{
    /// <summary>Keyed by the device path given at capture; the snapshot's PhysicalPath
    /// is the physical drive resolved from it.</summary>
    private readonly IReadOnlyList<(string DevicePath, PhysicalDiskSnapshot Disk)> _disks;

    /// <summary>
    /// The list is kept as given, so FindChanged reports disks in the order the device paths were
    /// first passed to Capture.
    /// </summary>
    private ConfirmedDiskTargets(IReadOnlyList<(string, PhysicalDiskSnapshot)> disks) => _disks = disks;

    /// <summary>
    /// The disks the confirmation targets — never re-read from the system, so asking
    /// for them is free.
    /// </summary>
    public IReadOnlyList<PhysicalDiskSnapshot> Disks => _disks.Select(d => d.Disk).ToList();

    /// <summary>
    /// Snapshots every disk behind the given device paths — one per path, even when
    /// several partitions live on one disk. Null when a disk cannot even be read: a
    /// referenced disk that is not there cannot be confirmed.
    /// </summary>
    public static ConfirmedDiskTargets Capture(IEnumerable<string> devicePaths,
        Func<string, string> resolvePhysicalPath = null,
        Func<string, PhysicalDiskSnapshot> read = null)
    {
        // A null sequence is a caller error; an empty one yields a confirmation with no disks,
        // which FindChanged always reports as unchanged.
        if (devicePaths == null) throw new ArgumentNullException(nameof(devicePaths));
        // The resolver and reader are replaceable so the capture can run without real hardware; by
        // default the live system is asked.
        var resolve = resolvePhysicalPath ?? DriveLayoutOps.ResolvePhysicalDrivePath;
        var readOne = read ?? PhysicalDiskTarget.Read;

        var disks = new List<(string, PhysicalDiskSnapshot)>();
        // Blank paths are skipped and duplicates differing only in case are read once, so two
        // partitions on one disk give one snapshot.
        foreach (var devicePath in devicePaths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var snapshot = ReadNow(devicePath, resolve, readOne);
            if (snapshot == null)
            {
                Internals.Log?.Warning($"ConfirmedDiskTargets: disk '{devicePath}' cannot be read before the confirmation.");
                // One unreadable disk voids the whole confirmation: a partial snapshot would let a
                // run start against a disk nobody confirmed.
                return null;
            }
            disks.Add((devicePath, snapshot));
        }
        return new ConfirmedDiskTargets(disks);
    }

    /// <summary>
    /// Compares every confirmed disk against the live state. Returns the first
    /// missing or substituted disk (its confirmed snapshot — what is missing or what
    /// was confirmed), with how it must be treated, or null when every disk is still
    /// the one confirmed.
    /// </summary>
    public PhysicalDiskSnapshot FindChanged(out PhysicalDiskTargetState state,
        Func<string, string> resolvePhysicalPath = null,
        Func<string, PhysicalDiskSnapshot> read = null)
    {
        // The same resolver and reader defaults as Capture, so the live read is taken the same way
        // the snapshot was.
        var resolve = resolvePhysicalPath ?? DriveLayoutOps.ResolvePhysicalDrivePath;
        var readOne = read ?? PhysicalDiskTarget.Read;

        foreach (var (devicePath, confirmed) in _disks)
        {
            // The physical path is resolved again here rather than reused, since the device path
            // may now lead to another drive number.
            var live = ReadNow(devicePath, resolve, readOne);
            state = PhysicalDiskTarget.Compare(confirmed, live);
            if (state != PhysicalDiskTargetState.Unchanged)
            {
                Internals.Log?.Warning(
                    $"ConfirmedDiskTargets: '{devicePath}' {state} since the confirmation; confirmed: {confirmed}, now: {(live != null ? live.ToString() : "no disk")}.");
                // The confirmed snapshot is returned, not the live one, because the live one may
                // be null when the disk is gone.
                return confirmed;
            }
        }
        // Only reached when every disk compared Unchanged, including when no disk was confirmed at
        // all.
        state = PhysicalDiskTargetState.Unchanged;
        return null;
    }

    /// <summary>The confirmed snapshot of one disk, by its physical path, or null.</summary>
    public PhysicalDiskSnapshot Find(string physicalPath) =>
        _disks.Select(d => d.Disk).FirstOrDefault(s => string.Equals(s.PhysicalPath, physicalPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The current physical disk behind one device path, read at that moment; null
    /// when there is none.
    /// </summary>
    private static PhysicalDiskSnapshot ReadNow(string devicePath, Func<string, string> resolvePhysicalPath, Func<string, PhysicalDiskSnapshot> read)
    {
        var physicalPath = resolvePhysicalPath(devicePath);
        // An empty or null resolution means no disk under that device path; the reader is not
        // called and the disk counts as gone.
        return !string.IsNullOrEmpty(physicalPath) ? read(physicalPath) : null;
    }
}
