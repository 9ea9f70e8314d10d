namespace MelsaRa.DiskImage.Contracts.Enums;

public enum JobType
{
    Backup,
    Restore,
    Clone,
    Validate,
    Mount,
    Convert,
    Transfer
}

public enum JobState
{
    Queued,
    Running,
    /// <summary>Waiting for its destination to become reachable.</summary>
    Waiting,
    Paused,
    Completed,
    CompletedWithWarnings,
    Failed,
    Cancelled
}

/// <summary>Why a backup run wrote a full image instead of building on an earlier version.</summary>
public enum FullBackupReason
{
    None,
    /// <summary>The definition's strategy is full.</summary>
    Full,
    /// <summary>The chain of a run to a share is decided once the share is connected.</summary>
    DecidedAfterConnecting,
    ForcedByUser,
    DestinationUnreachable,
    NoPreviousBackup,
    EarlierVersionsUnreadable,
    BaseMissingFromCatalog,
    NoBaseAvailableFallbackToFull,
    FullEveryWeekDue,
    FullEveryMonthDue,
    IncrementalCountReached,
    BaseMissingSources,
    BaseNotMatchingThisComputer,
    VirtualDiskNonIncremental
}

public enum BackupImageType
{
    Full,
    Incremental,
    Differential,
    Sector,
    UsedSectors,
    DifferentialUsedSectors,
    DifferentialAllSectors
}

public enum BackupStrategyKind
{
    Full,
    Incremental,
    Differential
}

public enum CompressionLevel
{
    None,
    Fast,
    Normal,
    Optimal,
    High,
    Maximum,
    CompressionOnly
}

/// <summary>The engine's own compression methods.</summary>
public enum CompressionMethod
{
    None,
    FastOLD,
    Best,
    CompressionOnly,
    LZ4HC,
    Fast,
    UltraFast
}

public enum RemoteDestinationKind
{
    S3,
    WebDav
}

public enum RestoreMappingKind
{
    Disk,
    Volume,
    Region,
    OsVolume
}

public enum SecondCopyState
{
    Running,
    Completed,
    Failed,
    Cancelled
}

public enum ScheduleType
{
    Once,
    DailyRecurring,
    WeeklyRecurring,
    MonthlyRecurring,
    /// <summary>Runs every IntervalMinutes, or back to back when AfterCompletion is set.</summary>
    Sequence,
    /// <summary>Runs when its drive is plugged in; it has no time of its own.</summary>
    Hotplug
}

public enum SchedulePowerAction
{
    None,
    Sleep,
    Hibernate,
    Shutdown
}

public enum ScheduleRunResult
{
    NeverRun,
    Success,
    Warning,
    Failed
}

public enum ScheduleDisabledReason
{
    None,
    User,
    Expired
}

public enum ServiceHealthStatus
{
    Healthy,
    Degraded
}

public enum ServiceCompatibilityStatus
{
    Compatible,
    MissingFeatures,
    ClientTooNew,
    Incompatible,
    ServiceUnavailable
}

public enum FinishedOperationWarning
{
    None,
    SourcesSkipped,
    SecondCopyFailed,
    SecondCopyCancelled
}
