/*
 * Verdicts and choices passed between support, virtual-disk, scheduling, recovery and report code,
 * grouped by namespace. Values are implicit and follow declaration order, and some members are
 * aliases.
 */
namespace MelsaRa.DiskImage.Shared.Logic.Support
{
    public enum BootPartitionVerdict
    {
        /// <summary>
        /// Eligible comes first, so an unset BootPartitionVerdict reads as Eligible.
        /// </summary>
        Eligible, ProbeFailed, AlreadyBootable, CannotShrinkEnough, Encrypted, NoFreePartitionSlot, NotALocalDrive,
        NotEnoughSpaceForBoth, NotExternal, NotNtfs, SpansSeveralDisks, SystemDisk, UnknownPartitionStyle
    }

    public enum DestinationSuitability { None, Suitable, RecommendedExternal, Tight, NotEnoughSpace, SameDiskAsSource, SameDiskAsWindows, NetworkFolder }

    public enum DiskPartitionStyle { Unknown, Mbr, Gpt }

    /// <summary>
    /// An unset ValidationVerdict reads as Intact.
    /// </summary>
    public enum ValidationVerdict { Intact, Damaged, PasswordRejected, Cancelled, Failed }
}

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
    public enum VirtualDiskConvertRoute { Engine, EngineDecrypting, EngineAdapter, VirtualDisk, Win32 }

    public enum VirtualDiskRestoreVerdict { Ok, NoAssignment, MultipleAssignments, NotWholeDisk, TargetPathUnknown }
}

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling
{
    public enum ScheduledBackupStrategy { UsePredefined, Full, Differential, Incremental, ForcedDifferential }

    /// <summary>
    /// The default value is Unspecified, not None. PipeOpenFailed, ServiceRejectedTask and
    /// SourcesNotFound equal ServiceUnreachable, ServiceRejected and NoLocalSource.
    /// </summary>
    public enum ScheduleSyncFailure { Unspecified, None, Other, NoLocalSource, ServiceRejected, ServiceUnreachable, PipeOpenFailed = ServiceUnreachable, ServiceRejectedTask = ServiceRejected, SourcesNotFound = NoLocalSource }

    /// <summary>
    /// Manual equals OnlyWhenStarted and Automatic equals Automatically.
    /// </summary>
    public enum WhenAnswer { OnlyWhenStarted, Automatically, Automatic = Automatically, Manual = OnlyWhenStarted }
}

namespace MelsaRa.DiskImage.Shared.Logic.Recovery
{
    public enum RecoveryRestartBlock { None, AppOperationRunning, ServiceImagingActive, ServiceJobsUnknown, ServiceStateUnknown }
}

namespace MelsaRa.DiskImage.Shared.Recovery
{
    /// <summary>
    /// Ready, Configured and Available equal Installed; NotConfigured equals NotInstalled, which is
    /// also the default.
    /// </summary>
    public enum RecoveryStatus { NotInstalled, Installed, Outdated, Ready = Installed, Configured = Installed, Available = Installed, NotConfigured = NotInstalled }

    public enum FortressModeUpdateReason { None, LicenseChanged, Content, Upgrade, VersionUnknown, License = LicenseChanged, VersionNotKnownToHelper = VersionUnknown }

    public enum StartupMediaType { Unknown, Usb, Iso }
}

namespace MelsaRa.DiskImage.Shared.Report
{
    public enum ReportOperationClass { Unknown, Backup, Restore, Clone }
}
