using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.Logic.Partitions;

/// <summary>
/// Re-binds a partition remembered in catalog settings to the live copy found on
/// the current hardware (partition source and target selection): a copy kept in
/// the settings must not stay bound to a
/// previous instance once the list is re-read, and it must not be bound to a
/// partition on a different disk.
/// </summary>
public static class LivePartitionResolver
{
    /// <summary>
    /// The live copy of <paramref name="assigned"/> identified by its
    /// <see cref="UniqueID"/>; the copy itself when it is still the partition in the
    /// list; otherwise null — keep the copy as assigned.
    /// </summary>
    public static DiskImagePartition Resolve(DiskImagePartition assigned, IEnumerable<DiskImagePartition> current) =>
        Resolve(assigned, current, p => p.UniqueID);

    /// <summary>
    /// The live copy of <paramref name="assigned"/> identified by
    /// <paramref name="identity"/>.
    /// <para>
    /// The copy wins only while it is unambiguous: exactly one live partition carries
    /// the identity, it is of the same kind and size, and it lies on the same
    /// physical disk (see <see cref="IsSamePhysicalDisk"/>). Otherwise null is
    /// returned and the copy stays as assigned.
    /// </para>
    /// </summary>
    public static DiskImagePartition Resolve(DiskImagePartition assigned, IEnumerable<DiskImagePartition> current, Func<DiskImagePartition, UniqueID> identity) =>
        Resolve(assigned, current, identity, DiskIdentityOf);

    /// <summary>
    /// <see cref="Resolve(DiskImagePartition, IEnumerable{DiskImagePartition}, Func{DiskImagePartition, UniqueID})"/>
    /// with the disk identity read through <paramref name="diskIdentity"/> instead
    /// of <see cref="DiskIdentityOf"/>.
    /// </summary>
    public static DiskImagePartition Resolve(DiskImagePartition assigned, IEnumerable<DiskImagePartition> current,
        Func<DiskImagePartition, UniqueID> identity, Func<DiskImagePartition, PhysicalDiskIdentity> diskIdentity)
    {
        // A missing assigned partition or comparer is a caller error; a missing live list only
        // means nothing to bind to.
        if (assigned == null) throw new ArgumentNullException(nameof(assigned));
        if (identity == null) throw new ArgumentNullException(nameof(identity));
        if (diskIdentity == null) throw new ArgumentNullException(nameof(diskIdentity));
        if (current == null) return null;

        var wanted = identity(assigned);
        // A partition without an ID cannot be identified, so it is never bound to another.
        if (wanted == null || string.IsNullOrEmpty(wanted.ID)) return null;

        // The live sequence is materialised once before filtering, so it is enumerated a single
        // time.
        var candidates = current.ToList().Where(p => wanted.Equals(identity(p))).ToList();
        // Two live partitions carrying the same ID are ambiguous, and neither is chosen.
        if (candidates.Count != 1) return null; // not found, or ambiguous

        var live = candidates[0];
        if (!AreCompatible(assigned, live)) return null;
        // The same instance skips the disk check, so a partition whose disk has no stable identity
        // still resolves to itself.
        if (ReferenceEquals(live, assigned)) return live; // same instance needs no verification
        // The disk check is last: a matching ID and size on a different disk must not bind.
        return IsSamePhysicalDisk(diskIdentity(assigned), diskIdentity(live)) ? live : null;
    }

    /// <summary>
    /// Settings are only for the same object kind, extent and size — proof that a
    /// candidate is a genuine copy of what the settings were made for, not merely a
    /// recycled offset or an unrelated volume carrying the same identity.
    /// </summary>
    public static bool AreCompatible(DiskImagePartition assigned, DiskImagePartition live) =>
        assigned.IsDrive == live.IsDrive
        && assigned.IsVolume == live.IsVolume
        && assigned.IsRegionOnly == live.IsRegionOnly
        && assigned.Size == live.Size;

    /// <summary>
    /// Whether two identities describe the same physical disk. The assigned side must
    /// carry a stable identity; either side without an identity is a mismatch.
    /// </summary>
    public static bool IsSamePhysicalDisk(PhysicalDiskIdentity assigned, PhysicalDiskIdentity live) =>
        assigned != null && live != null && assigned.IsStable && assigned.Matches(live);

    // A drive carries its own disk identity; a volume takes the identity of its
    // parent disk, or none when it has no parent.
    public static PhysicalDiskIdentity DiskIdentityOf(DiskImagePartition partition) =>
        partition.IsDrive ? partition.DiskIdentity : partition.ParentDisk?.DiskIdentity;
}

/// <summary>
/// A physical disk as far as its identity can be determined without touching its
/// usage: the four values a disk carries whatever happens to its partitions.
/// </summary>
/// <param name="diskGuid">The ID GPT keeps over its partition table.</param>
/// <param name="signature">The signature a master boot record disk carries.</param>
/// <param name="serialNumber">The disk's serial number.</param>
/// <param name="model">The disk's model.</param>
public sealed class PhysicalDiskIdentity(string diskGuid, ulong signature, string serialNumber = null, string model = null)
{
    /// <summary>The disk's ID as GPT keeps it over its partition table.
    /// Normalised to the "D" form (lowercase, braces stripped) so the string comparison after a
    /// round-trip through the catalog does not fail on a different casing or braces; empty for
    /// an empty GUID.</summary>
    public string DiskGuid { get; } = NormalizeGuid(diskGuid);

    /// <summary>The disk's signature as the partition table keeps it; 0 for GPT disks.</summary>
    public ulong Signature { get; } = signature;

    /// <summary>The disk's serial number. Empty when the hardware does not report one.</summary>
    public string SerialNumber { get; } = serialNumber?.Trim() ?? string.Empty;

    /// <summary>The disk's model — not an ID (two identical disks read the same), but it
    /// must agree when both sides report one. Empty when unknown.</summary>
    public string Model { get; } = model?.Trim() ?? string.Empty;

    /// <summary>A disk can be identified: it carries a GUID, a signature or a serial number. A
    /// description without any of them would match every other such disk, so it is treated as
    /// unidentified.</summary>
    public bool IsStable => DiskGuid.Length > 0 || Signature != 0 || SerialNumber.Length > 0;

    /// <summary>
    /// Whether this disk and <paramref name="other"/> are the same physical disk.
    /// GUID and signature must be equal; serial number and model are compared only
    /// when both sides carry them. A GUID, a signature or a serial number on both
    /// sides is required for a match.
    /// </summary>
    public bool Matches(PhysicalDiskIdentity other)
    {
        if (other == null) return false;
        // An empty GUID on both sides compares equal, so MBR disks pass this check and are told
        // apart by the signature.
        if (!string.Equals(DiskGuid, other.DiskGuid, StringComparison.OrdinalIgnoreCase)) return false;
        if (Signature != other.Signature) return false;

        // A serial reported on one side only does not count against a match, since not every
        // device reports one.
        bool serialBothBy = SerialNumber.Length > 0 && other.SerialNumber.Length > 0;
        if (serialBothBy && !string.Equals(SerialNumber, other.SerialNumber, StringComparison.OrdinalIgnoreCase)) return false;

        if (Model.Length > 0 && other.Model.Length > 0 && !string.Equals(Model, other.Model, StringComparison.OrdinalIgnoreCase)) return false;

        // At least one identifying value must agree; two disks that carry none are never the same
        // disk.
        return DiskGuid.Length > 0 || Signature != 0 || serialBothBy;
    }

    /// <summary>
    /// The identity currently carried by an engine drive: the ID GPT keeps over its
    /// partition table, the signature a master boot record disk carries and its serial
    /// number. An unreadable value is left empty rather than failing the read.
    /// </summary>
    public static PhysicalDiskIdentity Capture(MelsaRa.DiskImage.EAL.Lib.Drive drive, string model, string serialNumber)
    {
        var diskGuid = string.Empty;
        ulong signature = 0;
        // Each value is read separately, so a failing GUID read still leaves the signature to
        // identify the disk.
        try { diskGuid = drive.GetGuid() ?? string.Empty; }
        catch (Exception ex) { MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"PhysicalDiskIdentity: GetGuid failed ({ex.Message})"); }
        try { signature = drive.GetSignature(); }
        catch (Exception ex) { MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"PhysicalDiskIdentity: GetSignature failed ({ex.Message})"); }
        return new PhysicalDiskIdentity(diskGuid, signature, serialNumber, model);
    }

    public override string ToString() =>
        $"guid={(DiskGuid.Length > 0 ? DiskGuid : "-")}, signature={Signature:X8}, serial={(SerialNumber.Length > 0 ? SerialNumber : "-")}, model={(Model.Length > 0 ? Model : "-")}";

    private static string NormalizeGuid(string value)
    {
        var text = value?.Trim().Trim('{', '}').Trim() ?? string.Empty;
        // A text that is not a GUID is kept as trimmed, so two equal non-GUID values still compare
        // equal.
        return Guid.TryParse(text, out var guid) ? (guid == Guid.Empty ? string.Empty : guid.ToString("D")) : text;
    }
}
