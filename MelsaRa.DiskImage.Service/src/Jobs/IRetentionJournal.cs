using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Durable record of chain files removed by retention or truncation for one definition,
/// so the next run's sidecar/manifest can report them (<c>removedSinceLast</c>) and point
/// back to this run via <c>fromRun</c> even across a service restart. The record is cleared
/// once attributed to a full run — not when the days-chain file containing it is
/// subsequently removed — so reporting does not depend on retention pruning the chain file
/// first. One-shot-consumption semantics, stored here rather than in
/// schedules.json so <see cref="IScheduleStore"/>'s storage contract is untouched. A pointer
/// to a chain file that has genuinely vanished is removed by the reconciler instead, still
/// before a run is attempted.
/// </summary>
public interface IRetentionJournal
{
    /// <summary>
    /// Persists the names retention or truncation removed, so the next full run can report them
    /// even after a restart.
    /// </summary>
    Task RecordRemovalsAsync(
        string definitionId,
        IReadOnlyList<string> fileNames,
        DateTime removedAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The current (not-yet-attributed) removal record for a definition, for best-effort
    /// logging around a run; empty when nothing was recorded. Not durably consumable by a
    /// caller — ownership transfer stays inside ApplyCompletedAsync's single lock.
    /// </summary>
    IReadOnlyList<string> RecordedRemovals(string definitionId);

    /// <summary>
    /// The full, name-sorted list of files in the current day-bucket chain for a
    /// definition — every chain file still present on disk, sorted by name — recorded as
    /// <c>filesInRun</c> in the new run's sidecar/manifest. Distinct from the removal
    /// record (which only holds what retention/truncation deleted); this is the standing
    /// inventory of the active day's own chain.
    /// </summary>
    IReadOnlyList<string> ChainFileNames(string definitionId);

    /// <summary>
    /// Registry entries with a <see cref="OwnRunFileDto.StartedUtc"/> at or after the
    /// definition's day boundary, oldest first — the chain-file part of the 24h report
    /// window (the schedule's own day can span two daily buckets).
    /// </summary>
    IReadOnlyList<OwnRunFileDto> OwnRunFiles(string definitionId);

    /// <summary>
    /// The <c>{definitionId}_{sanitisedSchedule}</c> stem chain and run files carry.
    /// </summary>
    string RunFileStem(string definitionId);
}
