using MelsaRa.DiskImage.Contracts.Retention;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// A listed restore-point version and whether its file is present on disk.
/// </summary>
/// <param name="Candidate">The listed version.</param>
/// <param name="Exists">The file is on disk right now.</param>
public sealed record HistoryVersionState(RetentionCandidate Candidate, bool Exists);
