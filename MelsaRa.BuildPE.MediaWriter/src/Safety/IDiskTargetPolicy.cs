namespace MelsaRa.BuildPE.MediaWriter.Safety;

/// <summary>
/// One named rule of the drive-safety policy.
/// </summary>
internal interface IDiskTargetPolicy
{
    /// <summary>Stable policy name.</summary>
    string Name { get; }

    /// <summary>Reason this policy would reject the disk, or null.</summary>
    string? Reject(DiskFacts disk);
}
