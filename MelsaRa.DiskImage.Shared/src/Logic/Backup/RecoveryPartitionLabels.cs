using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Centralized definitions for recovery partition volume labels.
/// These labels are used to identify and protect recovery/OEM partitions
/// from disk destruction operations.
/// </summary>
public static class RecoveryPartitionLabels
{
    /// <summary>
    /// Minimum size in bytes for a partition to be considered for recovery label matching.
    /// Tiny partitions (e.g., 120MB MSR/diagnostic stubs) should never be matched
    /// even if they contain recovery-like text because they're not usable as recovery.
    /// </summary>
    public const ulong MinRecoveryPartitionSize = 300 * 1024 * 1024; // 300MB

    /// <summary>
    /// Maximum size in bytes for a partition to be considered for recovery label matching.
    /// Very large partitions (e.g., 20GB+ data partitions that happen to have "Recovery" in label)
    /// should not be auto-protected because they are primarily os/data partitions, not recovery.
    /// </summary>
    public const ulong MaxRecoveryPartitionSize = 20L * 1024 * 1024 * 1024; // 20GB
    /// <summary>
    /// Returns true when the label contains any definite recovery label as a substring, ignoring
    /// case. Because "OEM", "ESP" and "Restore" are short, labels such as "RESTORED_DATA" also
    /// match; use IsExactRecoveryPartitionLabel where a partial match is unwanted. The size bounds
    /// above are not applied here.
    /// </summary>
    public static bool IsRecoveryPartitionLabel(string? volumeLabel, bool includeAmbiguous = false)
    {
        // Null, empty and whitespace-only labels never count as recovery, even when ambiguous
        // labels are requested.
        if (string.IsNullOrWhiteSpace(volumeLabel))
            return false;

        // Check against definite recovery labels first
        foreach (string recoveryLabel in AllRecoveryLabels)
            if (volumeLabel.Contains(recoveryLabel, StringComparison.OrdinalIgnoreCase))
                return true;

        // Check against ambiguous labels only if requested
        if (includeAmbiguous)
            foreach (string ambiguous in AmbiguousLabels)
                if (volumeLabel.Contains(ambiguous, StringComparison.OrdinalIgnoreCase))
                    return true;

        // Ambiguous labels are checked only after every definite label has failed, so they can
        // only widen the result, never narrow it.
        return false;
    }

    /// <summary>
    /// Checks whether the volume label exactly matches a known recovery/OEM label.
    /// More restrictive than IsRecoveryPartitionLabel() - requires exact match (case-insensitive),
    /// rejecting partial matches that could be false positives. Used for recovery partition
    /// protection where accepting a bogus match could cause disk corruption.
    /// </summary>
    /// <param name="volumeLabel">The volume label to check.</param>
    /// <param name="includeAmbiguous">Whether to check against ambiguous labels (Boot, OS, Data).</param>
    /// <returns>True if the label exactly matches a known recovery partition label.</returns>
    public static bool IsExactRecoveryPartitionLabel(string? volumeLabel, bool includeAmbiguous = false)
    {
        if (string.IsNullOrWhiteSpace(volumeLabel))
            return false;

        // The set uses OrdinalIgnoreCase, so "recovery" and "RECOVERY" both hit. Surrounding
        // spaces are not trimmed, so " Recovery" misses.
        if (AllRecoveryLabelsSet.Contains(volumeLabel))
            return true;

        // Ambiguous labels only count when the caller opts in; "Data" alone is not protected by
        // default.
        if (includeAmbiguous && AmbiguousLabelsSet.Contains(volumeLabel))
            return true;

        return false;
    }

    /// <summary>
    /// Determines the recovery partition type based on the volume label content.
    /// </summary>
    /// <param name="volumeLabel">The volume label to analyze.</param>
    /// <returns>A description of the partition type, or null if not a recognized recovery partition.</returns>
    public static string? GetPartitionTypeDescription(string? volumeLabel)
    {
        // Order matters: the first matching group wins. A label containing both "Recovery" and
        // "OEM" reports Windows, because that group is tested first.
        if (string.IsNullOrWhiteSpace(volumeLabel))
            return null;

        // Check for Windows-specific recovery partitions
        if (WindowsRecoveryLabels.Any(l => volumeLabel.Contains(l, StringComparison.OrdinalIgnoreCase)))
            return "Windows Recovery Partition";

        // Check for OEM-specific recovery partitions
        if (OEMRecoveryLabels.Any(l => volumeLabel.Contains(l, StringComparison.OrdinalIgnoreCase)))
            return "OEM Recovery Partition";

        // Check for localized recovery partitions
        if (LocalizedRecoveryLabels.Any(l => volumeLabel.Contains(l, StringComparison.OrdinalIgnoreCase)))
            return "Recovery Partition (Localized)";

        // Check for ambiguous partition types
        if (AmbiguousLabels.Any(l => volumeLabel.Contains(l, StringComparison.OrdinalIgnoreCase)))
            return "System Partition (Possible Boot/Recovery)";

        // Null means no group matched, including the ambiguous one, which is tested here
        // regardless of any flag.
        return null;
    }

    // Windows Recovery Environment (WinRE) partition labels
    private static readonly string[] WindowsRecoveryLabels =
    [
        "Recovery",
        "RECOVERY",
        "Windows RE tools",
        "WINRE",
        "WinRE",
        "System Reserved",
        "EFI System Partition",
        "ESP"
    ];

    // OEM-specific recovery partition labels
    private static readonly string[] OEMRecoveryLabels =
    [
        "OEM Partition",
        "OEM",
        "Factory Image",
        "Restore",
        "RESTORE",
        "Factory Restore",
        "Recovery Image",
        "Windows Recovery",
        "HP_RECOVERY",
        "HP Recovery",
        "DELLRESTORE",
        "LENOVO_RECOVERY",
        "PQSERVICE",
        "Push Button Reset",
        "PBR Image",
        "RECOVERY_IMAGE",
        "Factory_Image",
        "System_Recovery",
        "Recovery_Partition"
    ];

    // Ambiguous labels that could be boot or recovery partitions
    // (Only check these if explicitly requested)
    private static readonly string[] AmbiguousLabels =
    [
        "Boot",
        "OS",
        "Data"
    ];

    // Localized recovery partition labels (German, French, Spanish, Portuguese, Italian, Japanese, Chinese)
    private static readonly string[] LocalizedRecoveryLabels =
    [
        "Wiederherstellung",
        "Récupération",
        "Recuperación",
        "Recuperação",
        "Ripristino",
        "回復",
        "恢复",
        "復原"
    ];

    /// <summary>
    /// All definite recovery labels for use in UI or logging.
    /// </summary>
    public static readonly IReadOnlyList<string> AllRecoveryLabels =
        [.. WindowsRecoveryLabels, .. OEMRecoveryLabels, .. LocalizedRecoveryLabels];

    // Pre-computed sets for O(1) exact-match lookups.
    private static readonly HashSet<string> AllRecoveryLabelsSet = new(AllRecoveryLabels, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both sets are built from arrays declared above them in this class, so the static
    /// initializers run after those arrays exist; moving these fields above the arrays would make
    /// the sets throw at type load.
    /// </summary>
    private static readonly HashSet<string> AmbiguousLabelsSet = new(AmbiguousLabels, StringComparer.OrdinalIgnoreCase);
}
