namespace MelsaRa.DiskImage.Shared.ViewModel;

using System;
using System.Collections.Generic;
using MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// The status dashboard's questions, answered by facts rather than text.
/// </summary>
/// <remarks>
/// Holding what was <em>found</em>, not words, is what lets a report be produced from the same
/// picture and the tests assert on the answer to a question instead of on a string that English
/// could phrase two ways.
/// </remarks>
public sealed class ProtectionFacts
{
    /// <summary>Any plan at all: enabled or not, scheduled or manual, ever run or not.</summary>
    public bool HasAnyBackupDefinition { get; init; }

    /// <summary>At least one plan has a recorded backup, whatever it contains.</summary>
    public bool HasAnyBackup { get; init; }

    /// <summary>When the newest recorded backup finished, across all plans.</summary>
    public DateTime? LastBackupTime { get; init; }

    /// <summary>The plan that produced the newest recorded backup.</summary>
    public BackupSet? LastBackupSet { get; init; }

    /// <summary>The folder of the newest recorded backup, for a report to point at.</summary>
    public string? LastBackupFolder { get; init; }

    /// <summary>When the oldest surviving backup was taken.</summary>
    public DateTime? OldestBackupTime { get; init; }

    /// <summary>How many backups are kept across all plans.</summary>
    public long TotalVersions { get; init; }

    /// <summary>When the next planned run is due, across all enabled plans.</summary>
    public DateTime? NextScheduledRun { get; init; }

    /// <summary>The plan that next run belongs to.</summary>
    public BackupSet? NextScheduledSet { get; init; }

    /// <summary>Whether any plan runs on a schedule at all.</summary>
    public bool HasEnabledSchedule { get; init; }

    /// <summary>Whether the most recent recorded backup failed.</summary>
    public bool LastRunFailed { get; init; }

    /// <summary>The plan that failed most recently, for the report to point at.</summary>
    public BackupSet? FailedSet { get; init; }

    /// <summary>
    /// A second copy is planned and its destination has not worked for a while, so every run since
    /// has landed on the first copy alone. Surfaced even when the first copy is fine: that is
    /// the whole point of a second copy, and it is the state least likely to be noticed.
    /// </summary>
    public bool SecondCopyFailing { get; init; }

    /// <summary>The plan whose second copy has stopped.</summary>
    public BackupSet? SecondCopyFailingSet { get; init; }

    /// <summary>
    /// When the most recent failure happened. Kept even after a later run succeeds, so the most
    /// recent failure stays visible in the latest-activity-oriented dashboard.
    /// </summary>
    public DateTime? LastFailureTime { get; init; }

    /// <summary>Whether any destination a plan backs up to is attached right now.</summary>
    public bool AnyBackupAccessible { get; init; }

    /// <summary>
    /// Whether the last system backup has a complete set covering the drives the operating system
    /// boots from.
    /// </summary>
    public bool SystemCovered { get; init; }

    /// <summary>Whether any external drive carries a rescue tool for the machine itself.</summary>
    /// <remarks>Protecting the system from <i>inside</i> the system is circular: the recovery tool
    /// is the point at which an image is what gets restored.</remarks>
    public bool HasRecoveryMedia { get; init; }

    /// <summary>Whether any external drive carries an end-to-end disaster-recovery system.</summary>
    /// <remarks>
    /// See <c>Coverage.FortressModeAvailable</c> for which drives carry the affordance and why
    /// a drive without it is not an error.
    /// </remarks>
    public bool HasFortressMode { get; init; }

    /// <summary>Whether any external drive carries boot media for the operating system itself.</summary>
    /// <remarks>
    /// Boot media is a different artefact from disaster recovery: it starts the operating
    /// system, where a rescue tool works from inside it.
    /// </remarks>
    public bool HasStartupMedia { get; init; }

    /// <summary>
    /// Whether every destination a plan is <i>expected</i> to reach is absent.
    /// </summary>
    /// <remarks>
    /// <c>AnyBackupAccessible</c> is the wrong test once there are two destinations: it holds for
    /// as long as either is attached, so the dashboard would call a site safe off the strength of
    /// the copy that is <i>not</i> there. This is the stronger claim.
    /// </remarks>
    public bool DestinationUnreachable { get; init; }

    /// <summary>Days since the newest recorded backup.</summary>
    public int DaysSinceLastBackup { get; init; }

    /// <summary>A scheduled run did not happen, for a reason that is not the schedule being absent.</summary>
    public bool MissedScheduledRun { get; init; }

    /// <summary>
    /// Whether the newest recorded backup is older than the staleness threshold, regardless of a
    /// schedule.
    /// </summary>
    public bool IsStale { get; init; }

    /// <summary>
    /// The whole picture as a single aggregate level. Kept as a fact rather than recomputed by each
    /// panel, so the page and its explanations cannot disagree about it.
    /// </summary>
    public ProtectionGrade Overall { get; init; }

    /// <summary>The per-level breakdown the summary card uses, and what an "Explain" affordance reads.</summary>
    public ProtectionLevelFacts DataLevel { get; init; } = new() { Level = ProtectionLevel.Data };

    /// <summary>The per-level breakdown the summary card uses, and what an "Explain" affordance reads.</summary>
    public ProtectionLevelFacts SystemLevel { get; init; } = new() { Level = ProtectionLevel.System };

    /// <summary>Whether the system level could be rated at all.</summary>
    /// <remarks>
    /// Defaults true: false is information, and the page does not claim better knowledge than it has.
    /// </remarks>
    public bool SystemRated { get; init; } = true;

    /// <summary>
    /// The concerns that are responsible for the current level, most urgent first.
    /// </summary>
    public IReadOnlyList<ProtectionConcern> Concerns { get; init; } = Array.Empty<ProtectionConcern>();

    /// <summary>The most urgent concern currently known for either level, or none.</summary>
    public ProtectionConcern TopConcern => Concerns.Count > 0 ? Concerns[0] : ProtectionConcern.None;
}
