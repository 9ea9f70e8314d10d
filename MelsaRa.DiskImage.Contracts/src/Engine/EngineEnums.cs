namespace MelsaRa.DiskImage.Contracts.Engine;

public enum EngineJobType
{
    Unknown,
    Backup,
    Image,
    Restore,
    Clone,
    Validate,
    Mount,
    Convert,
    Compact,
    Maintenance
}

public enum EngineJobState
{
    Unknown,
    Queued,
    Running,
    Waiting,
    Cancelling,
    Completed,
    Failed,
    Cancelled
}

/// <summary>What a backup images (a whole drive, logical drives or a file list) or how it builds on earlier versions.</summary>
public enum EngineImageType
{
    CompleteDrive,
    LogicalDrive,
    Filelist,
    Full,
    Incremental,
    Differential
}

public enum EngineCompressionLevel
{
    None,
    Fast,
    Normal,
    Optimal,
    High,
    Maximum
}

public enum EngineVirtualDiskFormat
{
    Vhd,
    Vhdx
}

public enum OperationKind
{
    Backup,
    Restore,
    Clone,
    Compact,
    Maintenance
}
