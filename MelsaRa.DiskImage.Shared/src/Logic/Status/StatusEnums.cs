/*
 * Enumerations of operation status, progress, engine phases, engine confirmations, file
 * accessibility and tray cancel actions. Several members are aliases that share another member's
 * value.
 */
namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    /// <summary>
    /// Aliases compare equal to their targets, so Unknown == None and Failed == Error. ToString of
    /// a shared value may print any of its names.
    /// </summary>
    public enum StatusEnum { None, OK, Warning, Error, RestorePoint, Undefined = None, Unknown = None, Ok = OK, Okay = OK, Success = OK, Warn = Warning, Failed = Error }

    public enum ProgressEnum
    {
        Ready, Initializing, CreateImage, CreateBackup, RestoreImage, RestoreBackup, ValidateImage, ValidateBackup, Clone,
        DeleteBackup, DeleteReport, ImportBackup, ShowStats, Finished, FinishedWithErrors, Cancelled, Aborted, Failed, Succeeded
    }

    public enum PhaseEnum
    {
        /// <summary>
        /// Values are implicit and follow declaration order, so inserting a member renumbers every
        /// later one.
        /// </summary>
        Start, InitializeStorageDisks, InitializeStorageVolumes, InitializeFloppyDisks, InitializeOpticalDisks, InitializeBackupFile,
        ScanForFileRecordEntries, ScanForNamedFilesAndFolders, ScanForExcludedFilesAndFolders, ShadowCopyVolumeIncremental, ShadowCopyPartitionIncremental,
        ReadSectors, ProcessUsedSectors, ProcessForensicSectors, CloneProcessUsedSectors, BackupCurrentFile, CreateBackup, SavingBackupFile,
        VerifyingBackupFile, ValidateBackupFile, ValidateImagefile, StartImageRestore, ProcessImageRestore, RestoreImageVerifyingBackupFile,
        RestoreImageRestoring, ReadDataFromBackup, RestoreCurrentFile, RestoreFileRestoring, DeletionOfBackupFile, SecondCopy,
        /// <summary>
        /// Completed and Success equal Finished. Phase.MapPhase names Finished explicitly, which
        /// keeps its resource key fixed whichever alias name ToString picks.
        /// </summary>
        Finished, FinishedWithErrors, Cancelled, Aborted, Failed, Completed = Finished, Success = Finished
    }

    public enum EngineConfirmationKind { DataInImageChanged, UnreadableImagePart, SnapshotCacheOverflow, DataProtectionChanged, UnreadableSourceDevice }

    public enum FileAccessibilityStatusEnum { Unknown, Accessible, Inaccessible, Missing, Deleted }

    public enum TrayCancelAction { Nothing, CancelServiceJob, BroadcastLegacyAbort, AnotherOperationShown }
}
