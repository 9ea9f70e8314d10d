/*
 * Names the seventeen question slots that IEalCallbackRegistrar.SetQuestion attaches
 * DiskImageEAL._OnImageCallback handlers to.
 */
namespace MelsaRa.DiskImage.EngineAdapter;

public enum EalQuestionSlot
{
    /// <summary>
    /// Numbering starts at zero, so IgnoreReadErrorsFromDevice, the last member, has the value 16.
    /// </summary>
    ImageFileNotFound = 0,
    ImagePartExists,
    DataInImageChanged,
    CannotBeReadImageOrPart,
    CannotBeReadImagePartLastSplit,
    InvalidTargetFreeSize,
    OverwriteTargetData,
    ClearTargetDrive,
    ClearTargetDriveOnRecoveryPartition,
    IgnoreSystemReservedBootmgrPartition,
    TargetDeviceFullNonRemovable,
    CreateTargetDriveIdenticalWithSource,
    DefineTargetVolumeSize,
    ProcessOnlyTheSelectedDisk,
    SnapshotCacheOverflow,
    DataProtectionChangedDuringProcessing,
    IgnoreReadErrorsFromDevice
}
