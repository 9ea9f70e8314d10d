namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Identity check for a guid-less target disk that the backup recorded a
/// signature / serial for: the live disk must still carry them.
/// </summary>
public static class GuidlessDiskIdentity
{
    /// <summary>
    /// True when the live disk matches the expected identity. Nulls/zeros and a
    /// blank serial on either side mean "nothing recorded" and satisfy the check.
    /// </summary>
    public static bool Matches(TargetPartitionDescriptor live, ulong? expectedSignature, string? expectedSerial)
    {
        ArgumentNullException.ThrowIfNull(live);
        // A null or zero expected signature skips this check, so a disk whose backup recorded no
        // signature is not rejected here.
        if (expectedSignature is > 0 && live.DiskSignature != expectedSignature.Value)
        {
            return false;
        }

        // Trimming both sides lets padded serials compare equal; a blank serial on either side
        // passes, so only two non-blank serials can fail.
        var expected = (expectedSerial ?? string.Empty).Trim();
        var actual = (live.DiskSerial ?? string.Empty).Trim();
        return expected.Length == 0 || actual.Length == 0
            || string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Human-readable expected-vs-found identity, for the mismatch ledger entry.</summary>
    public static string Describe(TargetPartitionDescriptor live, ulong? expectedSignature, string? expectedSerial) =>
        $"expected signature {FormatSignature(expectedSignature ?? 0)}, serial '{(expectedSerial ?? string.Empty).Trim()}'; " +
        $"found signature {FormatSignature(live.DiskSignature)}, serial '{(live.DiskSerial ?? string.Empty).Trim()}'";

    /// <summary>
    /// Zero prints as "-" to match the rule that zero means nothing recorded; other values print as
    /// at least eight hex digits.
    /// </summary>
    private static string FormatSignature(ulong signature) => signature == 0 ? "-" : signature.ToString("X8");
}
