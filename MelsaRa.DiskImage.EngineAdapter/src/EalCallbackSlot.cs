/*
 * Names the nineteen callback slots that IEalCallbackRegistrar.Set attaches
 * DiskImageEAL._OnCallback handlers to.
 */
namespace MelsaRa.DiskImage.EngineAdapter;

public enum EalCallbackSlot
{
    /// <summary>
    /// The explicit zero starts the numbering, so the later members run from 1 to 18.
    /// </summary>
    AllProgress = 0,
    StartProcessing,
    EndProcessing,
    ProcessUsedSectors,
    ProcessForensicSectors,
    ProcessRemainingSectors,
    ProcessSystemSectors,
    ValidateImagefile,
    ProcessValidatePartitionSectors,
    ProcessValidateSystemSectors,
    ProcessImageRestore,
    DataThroughputWriting,
    CreateBackup,
    ScanForNamedFilesAndFolders,
    ProcessInitializeBackupFile,
    ProcessCurrentFile,
    ScanForFileRecordEntries,
    ReadSectors,
    ValidateBackupFile
}
