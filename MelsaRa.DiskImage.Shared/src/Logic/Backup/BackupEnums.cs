/*
 * Enums for backup plans, history choices and backup import, spread over three namespaces; several
 * members are aliases with the value of an earlier member, so they compare equal and one switch
 * cannot list both.
 */
namespace MelsaRa.DiskImage.Shared.Logic.Backup
{
    public enum BackupScope { Computer, Drives, Files }

    public enum BackupStrategy { Full, Incremental, Differential, FullOnly }

    public enum BackupMaintenanceResult
    {
        Success, Cancelled, Error, DestinationUnreachable, FolderMissing, FilesKept, FolderStatusFailed,
        /// <summary>
        /// Aliases only: Aborted is Cancelled, Failed is Error, and VersionNotReachable and
        /// FilesUnreachable are both DestinationUnreachable.
        /// </summary>
        Aborted = Cancelled, Failed = Error, VersionNotReachable = DestinationUnreachable, FilesUnreachable = DestinationUnreachable
    }

    public enum CustomKeepKind { History, FixedNumber, Everything }

    public enum InitiationSource { Manual, Automatic, HotplugEvent, ScheduledTask, ScheduledWindowsTask, ScheduledExternal, ExternalCommandLine, Remote }

    public enum ManualBackupRunRefusal { None, PasswordMissing }

    public enum RecommendationType { Fixed, Removable, Network }

    public enum TaskScheduleKind { Manual, Scheduled, Automatic }

    /// <summary>
    /// Allowed and Proceed are both Ok, the member with value 0, so a default verdict passes.
    /// </summary>
    public enum VirtualDiskBackupVerdict { Ok, PartitionOrRegionSelected, NoDriveSelected, MultipleDrives, SourcePathUnknown, SystemDisk, Allowed = Ok, Proceed = Ok }
}

namespace MelsaRa.DiskImage.Shared.Logic.Backup.History
{
    public enum HistoryChoice { Month, Week, Quarter, Year, KeepEverything, SmartRotation, Custom }
}

namespace MelsaRa.DiskImage.Shared.Logic.BackupImport
{
    public enum ImportCandidateOrigin { FromFile, FromScan, PulledInAsParent }

    public enum ImportCandidateState { Pending, Reading, Imported, Failed, Successful = Imported }
}
