/*
 * Adapts the imaging engine library to the interfaces the service uses. RealEalEngine forwards
 * operations to the DiskImageEAL instance it was given. The last silent error and aborting go to
 * static members instead, so they act on the whole process rather than on that instance.
 * RealEalCallbackRegistrar writes handlers into static callback fields of DiskImageEAL chosen by
 * slot. A later Set for the same slot therefore replaces the earlier handler for the entire
 * process, and ResetAll clears the callbacks through the library.
 */
using System.Security;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// The engine the service runs: each call goes to the given <see cref="DiskImageEAL"/>.
/// </summary>
public sealed class RealEalEngine : IEalEngine
{
    private readonly DiskImageEAL _eal;

    public RealEalEngine(DiskImageEAL eal)
    {
        // A null engine is refused here so that every forwarded call can rely on _eal being set.
        ArgumentNullException.ThrowIfNull(eal);
        _eal = eal;
    }

    public int CreateImage(DriveList drives, VolumeList volumes, RegionList regions, string filename,
        DiskImageEAL.CompressionTypes compression, DiskImageEAL.ImageTypes imageType, DiskImageEAL.ImageFormat imageFormat,
        DiskImageEAL.EncryptionTypes encryption, string comment, SecureString password)
        => _eal.CreateImage(drives, volumes, regions, filename, compression, imageType, imageFormat, encryption, comment, password);

    public int CreateIncrementalImage(string baseFilename, string newFilename, DiskImageEAL.CompressionTypes compression,
        DiskImageEAL.EncryptionTypes encryption, string comment, SecureString password)
        => _eal.CreateIncrementalImage(baseFilename, newFilename, compression, encryption, comment, password);

    public int ValidateImage(string filename, SecureString password) => _eal.ValidateImage(filename, password);

    public void ClearIgnoredFiles() => _eal.ClearIgnoredFiles();

    public void SetIgnoredFile(string filename) => _eal.SetIgnoredFile(filename);

    /// <summary>
    /// The engine's CreateBackup takes the comment before compression and encryption, so the
    /// arguments are reordered here rather than passed in the interface's order.
    /// </summary>
    public int CreateFileBackup(BackupSet backupSet, string filename, DiskImageEAL.CompressionTypes compression,
        DiskImageEAL.EncryptionTypes encryption, string comment, SecureString password)
        => _eal.CreateBackup(backupSet, filename, comment, compression, encryption, password);

    /// <summary>
    /// Same reordering as in CreateFileBackup: the comment moves ahead of compression and
    /// encryption.
    /// </summary>
    public int CreateIncrementalFileBackup(string baseFilename, string newFilename, DiskImageEAL.CompressionTypes compression,
        DiskImageEAL.EncryptionTypes encryption, string comment, SecureString password)
        => _eal.CreateIncrementalBackup(baseFilename, newFilename, comment, compression, encryption, password);

    public int ValidateFileBackup(string filename, SecureString password) => _eal.ValidateBackup(filename, password);

    public int RestoreImage(TargetSourceLinkageList linkages, string filename, SecureString password)
        => _eal.RestoreImage(linkages, filename, password);

    public int CloneDrive(DiskImageEAL.ImageTypes imageType, TargetSourceLinkageList linkages) => _eal.CloneDrive(imageType, linkages);

    public bool HasImageErrorInformation() => _eal.HasImageErrorInformation();

    public string GetImageErrorInformation() => _eal.GetImageErrorInformation();

    /// <summary>
    /// Read from a static property, so it reports the library's last silent error for the process,
    /// not one tied to this instance.
    /// </summary>
    public SilentEngineError LastSilentEngineError => DiskImageEAL.LastSilentEngineError;

    public bool HasBackupErrorInformation() => _eal.HasBackupErrorInformation();

    public string GetBackupErrorInformation() => _eal.GetBackupErrorInformation();

    /// <summary>
    /// Static call: it stops whatever the library is processing at that moment, whichever instance
    /// started it.
    /// </summary>
    public void AbortCurrentProcessing() => DiskImageEAL.AbortCurrentProcessing();
}

/// <summary>
/// Sets the process-wide callback fields of <see cref="DiskImageEAL"/>.
/// </summary>
public sealed class RealEalCallbackRegistrar : IEalCallbackRegistrar
{
    /// <summary>
    /// Each slot maps to exactly one static field. Assignment replaces any earlier handler rather
    /// than adding to it, and passing null clears the slot.
    /// </summary>
    public void Set(EalCallbackSlot slot, DiskImageEAL._OnCallback handler)
    {
        switch (slot)
        {
            case EalCallbackSlot.AllProgress: DiskImageEAL.OnAllProgress = handler; break;
            case EalCallbackSlot.StartProcessing: DiskImageEAL.OnStartProcessing = handler; break;
            case EalCallbackSlot.EndProcessing: DiskImageEAL.OnEndProcessing = handler; break;
            case EalCallbackSlot.ProcessUsedSectors: DiskImageEAL.OnProcessUsedSectors = handler; break;
            case EalCallbackSlot.ProcessForensicSectors: DiskImageEAL.OnProcessForensicSectors = handler; break;
            case EalCallbackSlot.ProcessRemainingSectors: DiskImageEAL.OnProcessRemainingSectors = handler; break;
            case EalCallbackSlot.ProcessSystemSectors: DiskImageEAL.OnProcessSystemSectors = handler; break;
            case EalCallbackSlot.ValidateImagefile: DiskImageEAL.OnValidateImagefile = handler; break;
            case EalCallbackSlot.ProcessValidatePartitionSectors: DiskImageEAL.OnProcessValidatePartitionSectors = handler; break;
            case EalCallbackSlot.ProcessValidateSystemSectors: DiskImageEAL.OnProcessValidateSystemSectors = handler; break;
            case EalCallbackSlot.ProcessImageRestore: DiskImageEAL.OnProcessImageRestore = handler; break;
            case EalCallbackSlot.DataThroughputWriting: DiskImageEAL.OnDataThroughputWriting = handler; break;
            case EalCallbackSlot.CreateBackup: DiskImageEAL.OnCreateBackup = handler; break;
            case EalCallbackSlot.ScanForNamedFilesAndFolders: DiskImageEAL.OnScanForNamedFilesAndFolders = handler; break;
            case EalCallbackSlot.ProcessInitializeBackupFile: DiskImageEAL.OnProcessInitializeBackupFile = handler; break;
            case EalCallbackSlot.ProcessCurrentFile: DiskImageEAL.OnProcessCurrentFile = handler; break;
            case EalCallbackSlot.ScanForFileRecordEntries: DiskImageEAL.OnScanForFileRecordEntries = handler; break;
            case EalCallbackSlot.ReadSectors: DiskImageEAL.OnReadSectors = handler; break;
            case EalCallbackSlot.ValidateBackupFile: DiskImageEAL.OnValidateBackupFile = handler; break;
            // An unknown slot value throws before any field is assigned, so no handler changes.
            default: throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    public void SetQuestion(EalQuestionSlot slot, DiskImageEAL._OnImageCallback handler)
    {
        // Three questions are shared with the backup engine and use its delegate type.
        DiskImageEAL._OnBackupCallback backupHandler = handler is null ? null : new DiskImageEAL._OnBackupCallback(handler);
        // The backup-typed delegate is built before the switch and wraps the same handler. A null
        // handler stays null, so clearing also works for the slots that take backupHandler.
        switch (slot)
        {
            case EalQuestionSlot.ImageFileNotFound: DiskImageEAL.OnImageFileNotFound = handler; break;
            case EalQuestionSlot.ImagePartExists: DiskImageEAL.OnImagePartExists = handler; break;
            case EalQuestionSlot.DataInImageChanged: DiskImageEAL.OnDataInImageChanged = handler; break;
            case EalQuestionSlot.CannotBeReadImageOrPart: DiskImageEAL.OnCannotBeReadImageOrPart = handler; break;
            case EalQuestionSlot.CannotBeReadImagePartLastSplit: DiskImageEAL.OnCannotBeReadImagePartLastSplit = handler; break;
            // This slot, OverwriteTargetData and TargetDeviceFullNonRemovable receive the wrapping
            // delegate. The single image-typed handler passed in then answers them as well.
            case EalQuestionSlot.InvalidTargetFreeSize: DiskImageEAL.OnInvalidTargetFreeSize = backupHandler; break;
            case EalQuestionSlot.OverwriteTargetData: DiskImageEAL.OnOverwriteTargetData = backupHandler; break;
            case EalQuestionSlot.ClearTargetDrive: DiskImageEAL.OnClearTargetDrive = handler; break;
            case EalQuestionSlot.ClearTargetDriveOnRecoveryPartition: DiskImageEAL.OnClearTargetDriveOnRecoveryPartition = handler; break;
            case EalQuestionSlot.IgnoreSystemReservedBootmgrPartition: DiskImageEAL.OnIgnoreSystemReservedBootmgrPartition = handler; break;
            case EalQuestionSlot.TargetDeviceFullNonRemovable: DiskImageEAL.OnTargetDeviceFullNonRemovable = backupHandler; break;
            case EalQuestionSlot.CreateTargetDriveIdenticalWithSource: DiskImageEAL.OnCreateTargetDriveIdenticalWithSource = handler; break;
            case EalQuestionSlot.DefineTargetVolumeSize: DiskImageEAL.OnDefineTargetVolumeSize = handler; break;
            case EalQuestionSlot.ProcessOnlyTheSelectedDisk: DiskImageEAL.OnProcessOnlyTheSelectedDisk = handler; break;
            case EalQuestionSlot.SnapshotCacheOverflow: DiskImageEAL.OnSnapshotCacheOverflow = handler; break;
            case EalQuestionSlot.DataProtectionChangedDuringProcessing: DiskImageEAL.OnDataProtectionChangedDuringProcessing = handler; break;
            case EalQuestionSlot.IgnoreReadErrorsFromDevice: DiskImageEAL.OnIgnoreReadErrorsFromDevice = handler; break;
            default: throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    /// <summary>
    /// Leaves the clearing to the library instead of calling Set with null for each slot.
    /// </summary>
    public void ResetAll() => DiskImageEAL.ResetAllCallbacks();
}
