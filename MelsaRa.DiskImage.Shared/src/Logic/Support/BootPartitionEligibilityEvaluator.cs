using MelsaRa.Shared.Lib.Support;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// The verdict of the boot-partition arrangement as a pure function of the photographed
/// <see cref="BootPartitionDriveFacts"/> — no drive state, no UI, no ambient state, so the
/// gate and the planning are directly testable (Design/Benodigd-bootpartitie.md
/// §3.2/§10.6). <see cref="BootPartitionProbe"/> owns the photographance; this owns the
/// decision.
/// </summary>
public static class BootPartitionEligibilityEvaluator {
    /// <summary>The MBR primary-slot ceiling.</summary>
    public const int MbrPartitionLimit = 4;

    /// <summary>A round mebibyte of slack.</summary>
    private const long SafetySlackBytes = 1L << 20;

    /// <summary>The most the boot share is ever planned at: 4 GiB.</summary>
    private const long BootShareCeilingBytes = 4L << 30;

    /// <summary>The least an eligible boot share may be: 3 GiB.</summary>
    private const long MinimumBootShareBytes = 3L << 30;

    /// <summary>The GPT table's entry count.</summary>
    public const int GptPartitionLimit = 128;

    /// <summary>
    /// The gate and the sizing together. The OODI share is <c>min(4 GiB, shrinkable minus a
    /// mebibyte, free minus the backup share minus a mebibyte)</c> — the free-space arm leaves
    /// the backup execution itself room to run. Anything that sizes below 3 GiB is
    /// <see cref="BootPartitionVerdict.NotEnoughSpaceForBoth"/>, not offer-and-refuse mid-wizard.
    /// </summary>
    public static BootPartitionEligibility Evaluate(BootPartitionDriveFacts facts, ulong backupRequiredBytes) {
        BootPartitionVerdict verdict = Decide(facts);
        if (verdict != BootPartitionVerdict.Eligible)
            return new BootPartitionEligibility(verdict, 0L);

        // Decide guarantees ShrinkableBytes non-null on the eligible path, so the value is
        // surfaced once here.
        long shrinkable = facts.ShrinkableBytes.Value;

        // The backup's required bytes can exceed long.MaxValue: clamp before the subtraction,
        // the free figure is the real ceiling anyway.
        long backupBytes = (long)Math.Min(backupRequiredBytes, long.MaxValue);
        // Can go negative when the backup alone fills the free space; the minimum check below then
        // refuses it.
        long axisFree = facts.FreeBytes - backupBytes - SafetySlackBytes;
        // Worked example: with 10 GiB shrinkable, 20 GiB free and a 15 GiB backup, the free arm is
        // 5 GiB − 1 MiB, so the 4 GiB ceiling wins. With a 17 GiB backup, the free arm is 3 GiB −
        // 1 MiB, which falls under 3 GiB and is refused.
        long requested = Math.Min(BootShareCeilingBytes, Math.Min(shrinkable - SafetySlackBytes, axisFree));
        // The size check comes after the slack is subtracted, so exactly 3 GiB shrinkable passes
        // Decide but fails here.
        if (requested < MinimumBootShareBytes)
            return new BootPartitionEligibility(BootPartitionVerdict.NotEnoughSpaceForBoth, 0L);

        return new BootPartitionEligibility(BootPartitionVerdict.Eligible, requested);
    }

    /// <summary>The gate, in order: a failed probe refuses everything; then topology
    /// (local, external, single-disk, not the system disk); then the OODI arrangement's own
    /// conditions (not already applied, NTFS, not encrypted, partition slot and at least
    /// 3 GiB of shrink room available).</summary>
    private static BootPartitionVerdict Decide(BootPartitionDriveFacts facts) {
        if (facts.ProbeFailed)
            return BootPartitionVerdict.ProbeFailed;

        if (!facts.IsLocalDrive)
            return BootPartitionVerdict.NotALocalDrive;
        if (!facts.IsExternal)
            return BootPartitionVerdict.NotExternal;
        // A count of zero, meaning unprobeable, falls through here and is caught by the null
        // disk-number check.
        if (facts.DiskCount > 1)
            return BootPartitionVerdict.SpansSeveralDisks;
        if (facts.DiskNumber is null)
            return BootPartitionVerdict.ProbeFailed;
        if (facts.IsSystemOrBootDisk)
            return BootPartitionVerdict.SystemDisk;

        if (facts.HasOodiBootPartition)
            return BootPartitionVerdict.AlreadyBootable;
        // Compared ignoring case; a null file system fails the comparison and reads as NotNtfs.
        if (!string.Equals(facts.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
            return BootPartitionVerdict.NotNtfs;

        // An unknown encryption state refuses as a failed probe; only the two states that
        // leave the volume accessible pass, every other one is encrypted.
        switch (facts.Encryption) {
            case VolumeEncryptionStatus.Unknown: return BootPartitionVerdict.ProbeFailed;
            case VolumeEncryptionStatus.Open:
            case VolumeEncryptionStatus.Mounted:
                break;
            // Any state added to the enum later lands here and refuses as encrypted.
            default: return BootPartitionVerdict.Encrypted;
        }

        int partitionLimit = facts.PartitionStyle switch {
            DiskPartitionStyle.Mbr => MbrPartitionLimit,
            DiskPartitionStyle.Gpt => GptPartitionLimit,
            // RAW (or unknown) partition style is not eligible for this wizard arrangement.
            _ => -1
        };
        if (partitionLimit < 0)
            return BootPartitionVerdict.UnknownPartitionStyle;

        // The check is >=, because the new boot partition needs one more slot: an MBR disk holding
        // four partitions is already full.
        if (facts.PartitionCount >= partitionLimit)
            return BootPartitionVerdict.NoFreePartitionSlot;

        // The probe leaves this null whenever it stopped early or GetSupportedSize refused, so
        // this check turns that into a failed probe.
        if (facts.ShrinkableBytes is null)
            return BootPartitionVerdict.ProbeFailed;

        if (facts.ShrinkableBytes.Value < MinimumBootShareBytes)
            return BootPartitionVerdict.CannotShrinkEnough;

        return BootPartitionVerdict.Eligible;
    }
}
