using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Verwaltet Jobs (Sicherung, Wiederherstellung, Klon, Prüfung, Transfer).
/// </summary>
public interface IJobManager
{
    /// <summary>
    /// Wird ausgelöst, sobald ein Job in einen Endzustand (Completed, Failed oder
    /// Cancelled) wechselt.
    /// </summary>
    event Action<JobDto>? JobReachedTerminalState;

    /// <summary>
    /// Wird ausgelöst, sobald ein Job aus dem Speicher entfernt wird. Das Argument ist die
    /// Kennung des Jobs.
    /// </summary>
    event Action<string>? JobPruned;

    /// <summary>
    /// Erstellt einen Sicherungsjob.
    /// </summary>
    Task<JobDto> CreateBackupJobAsync(StartBackupRequestDto request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Erstellt einen Wiederherstellungsjob.
    /// </summary>
    Task<JobDto> CreateRestoreJobAsync(StartRestoreRequestDto request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Erstellt einen Klonjob.
    /// </summary>
    Task<JobDto> CreateCloneJobAsync(StartCloneRequestDto request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Erstellt einen Prüfjob.
    /// </summary>
    Task<JobDto> CreateValidateJobAsync(ValidateImageRequestDto request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Erstellt einen Transferjob.
    /// </summary>
    Task<JobDto> CreateTransferJobAsync(StartTransferRequestDto request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Erstellt einen Transferjob für die Kopie einer ausgeführten Sicherung.
    /// </summary>
    /// <param name="forBackup">Die Sicherung, deren Kopie übertragen wird.</param>
    Task<JobDto> CreateTransferJobAsync(StartTransferRequestDto request, JobDto forBackup, CancellationToken cancellationToken = default);

    /// <summary>
    /// Schreibt den Ausgang der zweiten Kopie einer Sicherung nach.
    /// </summary>
    Task SetSecondCopyAsync(string jobId, SecondCopyOutcomeDto outcome, CancellationToken cancellationToken = default);

    /// <summary>
    /// Merkt sich den Grund, aus dem eine Sicherung vollständig angelegt wurde.
    /// </summary>
    void SetFullBackupReason(string jobId, FullBackupReason reason);

    /// <summary>
    /// Ruft einen Job über seine Kennung ab.
    /// </summary>
    Task<JobDto?> GetJobAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Liefert alle Jobs, optional nach Status gefiltert.
    /// </summary>
    Task<IReadOnlyList<JobDto>> GetJobsAsync(JobState? stateFilter = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Liefert alle aktiven Jobs.
    /// </summary>
    Task<IReadOnlyList<JobDto>> GetActiveJobsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Bricht einen Job ab.
    /// </summary>
    /// <returns>true, wenn der Job abgebrochen wurde</returns>
    Task<bool> CancelJobAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Quittiert einen beendeten Job.
    /// </summary>
    /// <returns>true, wenn der Job quittiert wurde</returns>
    Task<bool> AcknowledgeJobAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Aktualisiert den Fortschritt eines Jobs.
    /// </summary>
    Task UpdateProgressAsync(string jobId, OperationProgressDto progress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Wechselt den Status eines Jobs.
    /// </summary>
    Task TransitionStateAsync(string jobId, JobState newState, string? errorMessage = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Öffnet einen beendeten Job für einen weiteren Versuch.
    /// </summary>
    /// <returns>true, wenn der Job zurückgestellt wurde</returns>
    Task<bool> ReopenForRetryAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>Merkt sich, ob nach der Sicherung geprüft werden soll.</summary>
    void SetVerifyAfterBackup(string jobId, bool verifyAfterBackup);

    /// <summary>Gewaehlter Pruefmodus; null wenn der Client keinen gesendet hat.</summary>
    bool? GetVerifyAfterBackup(string jobId);

    /// <summary>
    /// Merkt sich den Pfad der Merkdatei, die neben dem Abbild liegt, solange es geschrieben wird.
    /// </summary>
    void RecordInProgressMarker(string jobId, string markerPath);

    /// <summary>
    /// Hält fest, dass der Dienst den Job von außen beendet hat, etwa für einen Neustart.
    /// </summary>
    void MarkStoppedByService(string jobId);

    /// <summary>
    /// Liefert die Jobs, deren Ergebnismail noch zu versenden ist.
    /// </summary>
    IReadOnlyList<JobDto> TakePendingResultMails();

    /// <summary>
    /// Zeitpunkt der letzten Fortschrittsänderung eines Jobs; standardmäßig null.
    /// </summary>
    DateTime? GetLastProgressChangeUtc(string jobId) => null;
}
