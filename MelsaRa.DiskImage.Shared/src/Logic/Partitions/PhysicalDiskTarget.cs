using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.Shared.Lib.Base.Logging;
using System;

namespace MelsaRa.DiskImage.Shared.Logic.Partitions;

/// <summary>
/// A physical disk bound to a restore or backup: the device path of the disk
/// beside the identity it carried when the operation was confirmed — the same
/// <see cref="PhysicalDiskIdentity"/> a drive or a catalog setup link is verified
/// against.
/// <para>
/// A restore or backup may run days later, by which time another USB drive may sit
/// under the same device path. The identity is read before the operation starts and
/// checked again before it runs; an automatic run is verified against the
/// confirmation snapshot (see <see cref="ConfirmedDiskTargets"/>).
/// </para>
/// </summary>
public static class PhysicalDiskTarget
{
    /// <summary>
    /// Reads the current identity of a physical disk — its GPT ID or signature from
    /// the partition table, its serial number and model from the device itself, its
    /// size from the drive geometry. Null when the path is no physical drive or its
    /// size cannot be read; a partition table that cannot be read leaves GUID and
    /// signature empty.
    /// </summary>
    /// <param name="physicalPath">The <c>\\.\PhysicalDriveN</c> device path.</param>
    public static PhysicalDiskSnapshot Read(string physicalPath)
    {
        // A negative drive number means the path names no physical drive; nothing else is read
        // then.
        if (DriveLayoutOps.ParsePhysicalDriveNumber(physicalPath) < 0) return null;

        ulong size;
        // The size is the only value that must be read; without it there is no snapshot at all.
        try { size = PhysicalDiskGeometryReader.Query(physicalPath).Length; }
        catch (Exception ex)
        {
            Internals.Log?.Info($"PhysicalDiskTarget: '{physicalPath}' cannot be read ({ex.Message}).");
            return null;
        }

        string diskGuid = null;
        ulong signature = 0;
        try
        {
            // A 16-byte identifier is taken as a GPT disk GUID, a 4-byte one as an MBR signature;
            // any other length leaves both empty.
            var identifier = DriveLayoutOps.ExtractDiskIdentifier(DriveLayoutOps.ReadDriveLayoutRaw(physicalPath));
            if (identifier != null && identifier.Length == 16)
                diskGuid = new Guid(identifier).ToString("D");
            else if (identifier != null && identifier.Length == 4)
                signature = BitConverter.ToUInt32(identifier, 0);
        }
        catch (Exception ex)
        {
            // a disk without a partition table has neither a GUID nor a signature
            Internals.Log?.Debug($"PhysicalDiskTarget: partition table of '{physicalPath}' cannot be read ({ex.Message}).");
        }
        // A descriptor that cannot be read leaves serial and model empty, which
        // PhysicalDiskIdentity trims to empty strings.
        var descriptor = PhysicalDiskDescriptorReader.TryQuery(physicalPath);
        return new PhysicalDiskSnapshot(physicalPath,
            new PhysicalDiskIdentity(diskGuid, signature, descriptor?.SerialNumber, descriptor?.Model), size);
    }

    /// <summary>
    /// Decides what a live disk means for a bound disk: the same physical disk, a
    /// different one, or no physical disk at all. A different physical path or size
    /// means a different disk. A disk bound with a stable identity must match it
    /// (<see cref="PhysicalDiskIdentity.Matches"/>); a disk bound without one must
    /// still carry none and report the same model.
    /// </summary>
    public static PhysicalDiskTargetState Compare(PhysicalDiskSnapshot chosen, PhysicalDiskSnapshot live)
    {
        // A missing confirmed snapshot is a caller error, while a missing live one is the Gone
        // state.
        if (chosen == null) throw new ArgumentNullException(nameof(chosen));
        if (live == null) return PhysicalDiskTargetState.Gone;
        // A different drive number or byte size already proves a different disk, before any
        // identity is compared.
        if (!string.Equals(chosen.PhysicalPath, live.PhysicalPath, StringComparison.OrdinalIgnoreCase) || chosen.Size != live.Size)
            return PhysicalDiskTargetState.Changed;

        // A stable confirmed identity has to be matched in full; an unstable live side never
        // matches it.
        if (chosen.Identity.IsStable)
            return LivePartitionResolver.IsSamePhysicalDisk(chosen.Identity, live.Identity)
                ? PhysicalDiskTargetState.Unchanged : PhysicalDiskTargetState.Changed;

        // Without a stable identity only the model is left; a live disk that now has an identity
        // counts as another disk.
        return live.Identity.IsStable || !string.Equals(chosen.Identity.Model, live.Identity.Model, StringComparison.OrdinalIgnoreCase)
            ? PhysicalDiskTargetState.Changed : PhysicalDiskTargetState.Unchanged;
    }
}

/// <summary>
/// A physical disk at the moment an operation on it was confirmed:
/// its device path beside the identity carried then.
/// </summary>
public sealed class PhysicalDiskSnapshot(string physicalPath, PhysicalDiskIdentity identity, ulong size)
{
    /// <summary>The <c>\\.\PhysicalDriveN</c> device path the disk was confirmed under.</summary>
    public string PhysicalPath { get; } = physicalPath ?? throw new ArgumentNullException(nameof(physicalPath));

    /// <summary>The identity read at confirmation time.</summary>
    public PhysicalDiskIdentity Identity { get; } = identity ?? throw new ArgumentNullException(nameof(identity));

    /// <summary>The byte size the disk reported then; another disk under the same
    /// path does not carry it.</summary>
    public ulong Size { get; } = size;

    /// <summary>
    /// Used in the warning FindChanged logs, so the confirmed and live disks can be told apart
    /// there.
    /// </summary>
    public override string ToString() => $"{PhysicalPath} ({Size} bytes; {Identity})";
}

/// <summary>How a physical disk compares to its confirmed state.</summary>
public enum PhysicalDiskTargetState
{
    /// <summary>
    /// Only Unchanged allows a confirmed run to go on; FindChanged stops at the first disk in any
    /// other state.
    /// </summary>
    Unchanged,
    Changed,
    Gone,
}
