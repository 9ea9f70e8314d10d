using MelsaRa.BuildPE.MediaWriter.Storage;

namespace MelsaRa.BuildPE.MediaWriter.Safety;

/// <summary>
/// The last gate before a disk is erased.
/// </summary>
public static class TargetVerifier
{
    /// <summary>
    /// Refuses the write unless <paramref name="confirmEraseCode"/> is the code of exactly this disk and
    /// the policy that admitted it still does.
    /// </summary>
    /// <exception cref="TargetRefusedException">The disk was not confirmed or is no longer admissible.</exception>
    public static void RequireConfirmation(TargetDisk target, string? confirmEraseCode)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (string.IsNullOrWhiteSpace(confirmEraseCode))
            throw new TargetRefusedException($"Erasing {target.Describe()} was not confirmed.");
        if (!string.Equals(confirmEraseCode.Trim(), target.ConfirmationCode, StringComparison.OrdinalIgnoreCase))
            throw new TargetRefusedException($"The confirmation code does not belong to {target.Describe()}.");
        if (target.Policy.Reject(target.Facts) is { } reason)
            throw new TargetRefusedException($"{target.Describe()} is refused: {reason}.");
    }
}
