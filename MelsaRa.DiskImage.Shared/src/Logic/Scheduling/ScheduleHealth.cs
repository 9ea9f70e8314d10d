using System;
using System.Collections.Generic;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling;

/// <summary>Neueste Lauf-Ergebnisse in Anzeige-freundlicher Form.</summary>
public readonly record struct ScheduleStatus(
    bool Enabled,
    DateTime? NextRunUtc,
    DateTime? LastRunUtc = null,
    ScheduleRunResult LastResult = ScheduleRunResult.NeverRun,
    string? LastError = null,
    // Welche Dateien der zuletzt ausgeführte Lauf durch Retention entfernt hat.
    IReadOnlyList<string>? RetentionRemovals = null,
    // Ergebnis des Zweitkopie-Uploads des zuletzt ausgeführten Laufs.
    SecondCopyResult? LastSecondCopy = null,
    // Ein Lauf ist gerade in Arbeit.
    bool LastRunInProgress = false,
    // Soll-Zeitpunkt und Ende des zuletzt ausgeführten Laufs.
    DateTime? LastRunScheduledForUtc = null,
    DateTime? LastRunCompletedUtc = null,
    // Dateien des vom zuletzt ausgeführten Lauf geschriebenen Backups.
    IReadOnlyList<string>? OwnRunFiles = null);

/// <summary>
/// Schmale Abstraktion über dem Schedule-Status für die GUI-Status-Polling-Ebene.
/// </summary>
public interface IScheduleStatusProvider
{
    /// <summary>
    /// Returns null when no status is known for the backup set; a caller must treat that as no
    /// data, not as a disabled schedule.
    /// </summary>
    ScheduleStatus? GetStatus(Guid backupSetId);

    /// <summary>
    /// Requests a fresh status; the interface itself says nothing about whether the refresh
    /// completes before later GetStatus calls.
    /// </summary>
    void RefreshNow();

    /// <summary>
    /// Wie <see cref="GetStatus(Guid)"/>, mit Timeout-Parameter.
    /// Default-Implementierung delegiert auf <see cref="GetStatus(Guid)"/>.
    /// </summary>
    ScheduleStatus? GetCurrentStatus(Guid backupSetId, System.TimeSpan timeout) => GetStatus(backupSetId);

    /// <summary>
    /// Meldet, ob ein Status-Snapshot vorliegt.
    /// Default-Implementierung: <c>true</c>.
    /// </summary>
    bool HasSnapshot => true;

    /// <summary>
    /// Liefert den aktuellen Zweitkopie-Upload-Status.
    /// Default-Implementierung: <c>null</c>.
    /// </summary>
    SecondCopyUpload? GetSecondCopyUpload(Guid backupSetId) => null;
}
