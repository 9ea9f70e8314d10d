namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// The arrangement's gate and its sizing in one answer — what the wizard offers on and the
/// walker's success path plans from. Only meaningful for a <see cref="BootPartitionVerdict"/>
/// that is <see cref="BootPartitionVerdict.Eligible"/>; otherwise the bytes are zero.
/// </summary>
public readonly record struct BootPartitionEligibility(BootPartitionVerdict Verdict, long PlannedBytes) {
    /// <summary>
    /// The planned bytes are zero whenever this is false, so callers check this before reading
    /// them.
    /// </summary>
    public bool IsEligible => Verdict == BootPartitionVerdict.Eligible;
}
