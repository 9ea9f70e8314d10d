using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>
/// Discovery — and nothing else. Finding out what is on the wire never UNLOCKS
/// or MOUNTS anything: BitLocker-protected removable media ARE listable
/// (DANGER-ASSESSMENT §2.V8), because a write target may carry a locked
/// BitLocker To Go volume and the deployment media is never encrypted — it is
/// refused at ING-VK-02's admission instead. Enumeration is the shared
/// read-only observer; the verdicts are the shared admission policies
/// (ING-SP-02). The disk number is identity and never leaves this object
/// (L-11): WMI, diskpart and every handle consume this same number.
/// </summary>
public sealed class DiskEnumerator
{
    /// <summary>
    /// Disks admissible as a deployment-media target, in enumeration order.
    /// Listing is discovery, never a credential: it transfers no authority
    /// into any later explicit flow, and no code path here reads a device
    /// (DANGER-ASSESSMENT §2.V8.3).
    /// </summary>
    public IReadOnlyList<TargetDisk> ListWritableMedia(bool includeUsbHardDisks = false)
    {
        var policy = RemovableMediaPolicy.For(includeUsbHardDisks);
        // The policy is applied twice, once as the read filter and again in Admit, so a disk
        // passing the read still faces the same verdict before it becomes a target.
        return Admit(
            StorageWmi.ReadAllDisks(StorageWmi.Connect(), d => policy.Reject(d) is null),
            policy);
    }

    /// <summary>
    /// Every disk with its exact admit or reject verdict — the list's hidden →
    /// visible → selectable → acknowledged gates (ING-IA-02 §2.C) and
    /// `--list-disks`'s per-disk reason and its hint printed together
    /// (ING-PF-03). A disk with no verdict is, declared, selectable (L-27).
    /// </summary>
    public IReadOnlyList<DiskVerdict> Explain(bool includeUsbHardDisks = false)
    {
        var policy = RemovableMediaPolicy.For(includeUsbHardDisks);
        // No filter here, because refused disks must appear too, each with its reason, sorted by
        // disk number.
        return StorageWmi.ReadAllDisks(StorageWmi.Connect(), null)
            .OrderBy(d => d.Number)
            .Select(d => new DiskVerdict(d, policy.Reject(d)))
            .ToList();
    }

    /// <summary>
    /// Shared by both listing and the virtual-disk route, so every caller gets the same filter and
    /// number order; an empty input yields an empty list, never an error.
    /// </summary>
    internal static IReadOnlyList<TargetDisk> Admit(
        IEnumerable<DiskFacts> disks, IDiskTargetPolicy policy) =>
        disks.Where(d => policy.Reject(d) is null)
             .OrderBy(d => d.Number)
             .Select(d => new TargetDisk(d, policy))
             .ToList();

    /// <summary>
    /// The disk a .vhdx file is attached as — the hermetic-test route onto the
    /// SAME fail-closed admission real hardware takes (ING-SP-02). No disk
    /// backed by the file, or more than one disk backed by it, is a refusal
    /// and never a silently chosen subset (L-27).
    /// </summary>
    internal static TargetDisk ResolveVirtualDisk(string vhdPath)
    {
        // The read passes no pre-filter, so the file-backed policy alone decides which disks
        // count.
        var admitted = Admit(StorageWmi.ReadAllDisks(StorageWmi.Connect(), null),
            new VirtualDiskFilePolicy(vhdPath));
        // Only exactly one match is returned; zero or several both throw, so a caller never
        // receives an arbitrary pick among duplicates.
        return admitted.Count switch
        {
            1 => admitted[0],
            0 => throw new TargetRefusedException(
                $"No attached disk is backed by '{vhdPath}'."),
            _ => throw new TargetRefusedException(
                $"More than one attached disk claims '{vhdPath}'."),
        };
    }
}
