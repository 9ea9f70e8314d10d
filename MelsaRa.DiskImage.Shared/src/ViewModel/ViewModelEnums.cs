namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public enum ProtectionGrade { None, Poor, Fair, Good, VeryGood, Excellent }

    public enum ProtectionConcern { None, NoBackups, LastRunFailed, BackupsUnavailable, SystemNotCovered, NoFortressMode, NoStartupMedia, Stale, NotProtected }

    /// <summary>
    /// Healthy and Complete have the same value as Protected, so they compare equal and a switch
    /// cannot list them as separate cases.
    /// </summary>
    public enum ProtectionHealth { Unknown, NoBackups, Critical, Warning, Protected, Partial, Weak, Healthy = Protected, Complete = Protected }

    public enum ProtectionLevel { Data, System }

    public enum DiskImagePartitionViewMode { Simplified, Detailed, Modern }

    public enum DrivePartitionSelectionMode { PartitionsOrWholeDrive, Target }

    public enum DrivePartitionSelectionStatus { Ready, Info, Success, Invalid, NoneSelected, Valid = Success }

    public enum DrivePartitionWorkflowMode { Backup, Restore, Clone }

    /// <summary>
    /// CloneTargetSelection equals Clone, so a comparison against either name matches the same
    /// value.
    /// </summary>
    public enum TargetSelectionMode { Restore, Clone, CloneTargetSelection = Clone }

    /// <summary>
    /// Only Suitable makes a TargetPartitionValidationResult valid. Every other member is a reason
    /// for rejection.
    /// </summary>
    public enum TargetSuitability
    {
        Suitable, NotSuitable, SystemVolume, TypeMismatch, AlreadyAssigned, CloneSourceDisk, DiskTargetOverlap, HostsSourceImage,
        MountedImage, NotModifiable, SourcePartition, TooSmall
    }
}

namespace MelsaRa.DiskImage.Shared.ViewModel.Grouping
{
    public enum RecencyBucket { Today, Yesterday, ThisWeek, LastWeek, ThisMonth, LastMonth, Older }
}

namespace MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets
{
    public enum TaskTypeFilter { All, Manual, Scheduled, Automatic }
}

namespace MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap
{
    /// <summary>
    /// The aliases share the value of Protection's neighbours by name: PC, FullSystem → Computer;
    /// Drive, SelectedDrives → Drives; File, FileRestore → Files. They compare equal to their
    /// target member.
    /// </summary>
    public enum RestoreNavigationContext { Protection, Manual, Computer, Drives, Files, PC = Computer, FullSystem = Computer, Drive = Drives, SelectedDrives = Drives, File = Files, FileRestore = Files }
}

namespace MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards
{
    public enum BackupSetCardMode { BackupSets, Restore, Tasks, Actions, Backups = BackupSets }

    public enum BackupSetCardStatus { Success, Warning, Error, Running }
}
