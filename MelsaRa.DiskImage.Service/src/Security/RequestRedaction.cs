/*
 * Produces stripped-down copies of job, backup definition and transfer status DTOs for callers
 * without elevation. Each public overload builds a new object field by field. Timing, state,
 * counts and settings are copied, while paths, file names, warnings, transfer targets and remote
 * details are blanked. Nested progress, history retention and second-copy outcomes go through
 * private overloads of the same name, and every error string goes through Withheld. Because each
 * field is listed by hand, a property added to a DTO is not carried from the source until it is
 * named here.
 */
using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Security;

/// <summary>
/// Builds the copy of a job DTO that leaves the service for a caller that is not elevated.
/// </summary>
public static class RequestRedaction
{
    /// <summary>
    /// The only metadata keys a non-elevated caller is shown. Every other key stamped onto a job
    /// stays out of a non-elevated caller's reach unless that key is explicitly listed here.
    /// </summary>
    private static readonly HashSet<string> AllowedContextKeys = new(StringComparer.Ordinal)
    {
        "BackupSetName",
        "BackupSetId",
        "OperationKind"
    };

    /// <summary>
    /// Metadata is kept only for keys matching an allowed key exactly, since the set uses ordinal,
    /// case-sensitive comparison: "BackupSetId" survives, but "backupsetid" or "Path" is dropped.
    /// Null metadata stays null, and an empty dictionary yields an empty dictionary. Withheld keeps
    /// a null or empty ErrorMessage as it is, so a caller can still tell a failed job from a clean
    /// one. A null job throws on the first member access.
    /// </summary>
    public static JobDto ForNonElevated( JobDto job ) =>
        new()
        {
            Id = job.Id,
            Type = job.Type,
            State = job.State,
            DefinitionId = job.DefinitionId,
            DestinationPath = null,
            ScheduledForUtc = job.ScheduledForUtc,
            FullBackupReason = job.FullBackupReason,
            CreatedAtUtc = job.CreatedAtUtc,
            StartedAtUtc = job.StartedAtUtc,
            CompletedAtUtc = job.CompletedAtUtc,
            Progress = ForNonElevated( job.Progress ),
            // A thrown error can name a local path, a remote server and a credential context; the raw text
            // is replaced by a fixed sentence.
            ErrorMessage = Withheld( job.ErrorMessage ),
            Warnings = null,
            ContextMetadata = job.ContextMetadata is null
                ? null
                : job.ContextMetadata.Where( pair => AllowedContextKeys.Contains( pair.Key ) )
                    .ToDictionary( pair => pair.Key, pair => pair.Value ),
            Acknowledged = job.Acknowledged,
            SecondCopy = ForNonElevated( job.SecondCopy )
        };

    /// <summary>
    /// Sources, source files and exclusions come back as new empty lists and DestinationPath as an
    /// empty string, so these stay non-null for the caller. Retention removals, chain and run file
    /// names, the file name template and the transfer settings become null. Scheduling,
    /// compression, encryption flags and last-run timestamps are copied as they are, and
    /// LastRunError goes through Withheld.
    /// </summary>
    public static BackupDefinitionDto ForNonElevated( BackupDefinitionDto definition ) =>
        new()
        {
            Id = definition.Id,
            Name = definition.Name,
            Enabled = definition.Enabled,
            SourceVolumes = new List<string>(),
            SourceFilePaths = new List<string>(),
            ExcludedPaths = new List<string>(),
            DestinationPath = string.Empty,
            CompressionLevel = definition.CompressionLevel,
            CompressionMethod = definition.CompressionMethod,
            Incremental = definition.Incremental,
            Strategy = definition.Strategy,
            WeekdayStrategies = definition.WeekdayStrategies,
            FullEveryN = definition.FullEveryN,
            FullCadence = definition.FullCadence,
            ChainStartUtc = definition.ChainStartUtc,
            HistoryRetention = ForNonElevated( definition.HistoryRetention ),
            RetentionRemovals = null,
            ChainFileNames = null,
            OwnRunFiles = null,
            FileNameTemplate = null,
            ImageType = definition.ImageType,
            ImageFormat = definition.ImageFormat,
            VerifyAfterBackup = definition.VerifyAfterBackup,
            Encrypted = definition.Encrypted,
            RequiresEncryption = definition.RequiresEncryption,
            RunIfMissed = definition.RunIfMissed,
            RunOnBattery = definition.RunOnBattery,
            WakeToRun = definition.WakeToRun,
            PostBackupAction = definition.PostBackupAction,
            EmailNotification = definition.EmailNotification,
            Schedule = definition.Schedule,
            TransferAfterBackup = null,
            CreatedAtUtc = definition.CreatedAtUtc,
            LastModifiedAtUtc = definition.LastModifiedAtUtc,
            LastRunAtUtc = definition.LastRunAtUtc,
            LastRunScheduledForUtc = definition.LastRunScheduledForUtc,
            LastRunCompletedAtUtc = definition.LastRunCompletedAtUtc,
            NextRunAtUtc = definition.NextRunAtUtc,
            LastJobId = definition.LastJobId,
            LastRunResult = definition.LastRunResult,
            LastRunError = Withheld( definition.LastRunError ),
            LastRunInProgress = definition.LastRunInProgress,
            LastSecondCopy = ForNonElevated( definition.LastSecondCopy )
        };

    /// <summary>
    /// Both the source image path and the destination are replaced with empty strings. Retry and
    /// byte fields stay, so a caller can still derive progress, for example 250 of 1000 bytes is 25
    /// percent, and see when the next retry is due.
    /// </summary>
    public static TransferStatusDto ForNonElevated( TransferStatusDto status ) =>
        new()
        {
            JobId = status.JobId,
            SourceImagePath = string.Empty,
            DestinationPath = string.Empty,
            DestinationAvailable = status.DestinationAvailable,
            RetryCount = status.RetryCount,
            MaxRetries = status.MaxRetries,
            NextRetryAtUtc = status.NextRetryAtUtc,
            BytesTransferred = status.BytesTransferred,
            TotalBytes = status.TotalBytes,
            TransferRateBytesPerSecond = status.TransferRateBytesPerSecond,
            Verified = status.Verified
        };

    /// <summary>
    /// Hides the file the job is working on. Percent complete, phase, bytes, rate and the estimate stay.
    /// </summary>
    private static OperationProgressDto? ForNonElevated( OperationProgressDto? progress )
    {
        // A missing progress object stays missing rather than becoming a zeroed one.
        if (progress is null)
        {
            // Returning null here lets the job copy carry null Progress exactly when the source
            // did.
            return null;
        }

        // Every numeric and phase field is copied one to one; only CurrentFile is cleared.
        return new OperationProgressDto
        {
            PercentComplete = progress.PercentComplete,
            CurrentPhase = progress.CurrentPhase,
            BytesProcessed = progress.BytesProcessed,
            TotalBytes = progress.TotalBytes,
            SpeedBytesPerSecond = progress.SpeedBytesPerSecond,
            EstimatedRemainingSeconds = progress.EstimatedRemainingSeconds,
            CurrentFile = null
        };
    }

    /// <summary>
    /// Hides the pinned image names, which are actual file names on disk, while keeping the windows that
    /// decide what is deleted.
    /// </summary>
    private static HistoryRetentionDto? ForNonElevated( HistoryRetentionDto? history )
    {
        // Null retention settings pass through as null.
        if (history is null)
        {
            // The definition copy then has no retention block, matching the source.
            return null;
        }

        // The five keep counts are copied unchanged, so the caller sees the same retention windows
        // the service applies.
        return new HistoryRetentionDto
        {
            KeepDaily = history.KeepDaily,
            KeepWeekly = history.KeepWeekly,
            KeepMonthly = history.KeepMonthly,
            KeepYearly = history.KeepYearly,
            KeepNewestAtLeast = history.KeepNewestAtLeast,
            PinnedFiles = null
        };
    }

    /// <summary>
    /// A non-empty error is replaced by a fixed sentence so none of its details reach a non-elevated caller.
    /// </summary>
    private static string Withheld( string? error ) =>
        string.IsNullOrEmpty( error )
            ? error!
            : "The operation did not complete successfully. The details are shown in the application.";

    /// <summary>
    /// Remote is rebuilt with only its Kind, so the remote's other details are dropped. Progress is
    /// rebuilt from five fields; its CurrentFile and EstimatedRemainingSeconds are not set, while
    /// the outcome-level EstimatedRemainingSeconds is still copied. Copied file names, transfer job
    /// ids and the current file name are nulled, and the file counts, byte totals and overall
    /// percent stay.
    /// </summary>
    private static SecondCopyOutcomeDto? ForNonElevated( SecondCopyOutcomeDto? outcome ) =>
        outcome is null
            ? null
            : new()
            {
                State = outcome.State,
                DestinationPath = string.Empty,
                Remote = outcome.Remote is null
                    ? null
                    : new RemoteDestinationDto { Kind = outcome.Remote.Kind },
                Progress = outcome.Progress is null
                    ? null
                    : new OperationProgressDto
                    {
                        PercentComplete = outcome.Progress.PercentComplete,
                        BytesProcessed = outcome.Progress.BytesProcessed,
                        TotalBytes = outcome.Progress.TotalBytes,
                        SpeedBytesPerSecond = outcome.Progress.SpeedBytesPerSecond,
                        CurrentPhase = outcome.Progress.CurrentPhase
                    },
                Verify = outcome.Verify,
                FilesCopied = outcome.FilesCopied,
                FilesFailed = outcome.FilesFailed,
                CopiedFileNames = null,
                Error = Withheld( outcome.Error ),
                TransferJobIds = null,
                FileNumber = outcome.FileNumber,
                FileCount = outcome.FileCount,
                CurrentFileName = null,
                PlannedBytes = outcome.PlannedBytes,
                CompletedBytes = outcome.CompletedBytes,
                OverallPercent = outcome.OverallPercent,
                EstimatedRemainingSeconds = outcome.EstimatedRemainingSeconds,
                WaitingForDestination = outcome.WaitingForDestination,
                StartedAtUtc = outcome.StartedAtUtc,
                FinishedAtUtc = outcome.FinishedAtUtc
            };
}
