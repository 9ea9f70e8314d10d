/*
 * Declares the disk-image engine operations behind the adapter: image and file-backup creation,
 * incremental variants built from a base file name, validation, restore and drive cloning, each
 * returning an int. Error details are read afterwards through the paired Has/Get queries and
 * LastSilentEngineError, and AbortCurrentProcessing is declared alongside to interrupt the work.
 */
using System.Security;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.EngineAdapter;

public interface IEalEngine
{
    int CreateImage(
        DriveList drives,
        VolumeList volumes,
        RegionList regions,
        string filename,
        DiskImageEAL.CompressionTypes compression,
        DiskImageEAL.ImageTypes imageType,
        DiskImageEAL.ImageFormat imageFormat,
        DiskImageEAL.EncryptionTypes encryption,
        string comment,
        SecureString password);

    /// <summary>
    /// Unlike CreateImage, it takes no drive, volume or region lists, only the base and new file
    /// names.
    /// </summary>
    int CreateIncrementalImage(
        string baseFilename,
        string newFilename,
        DiskImageEAL.CompressionTypes compression,
        DiskImageEAL.EncryptionTypes encryption,
        string comment,
        SecureString password);

    int ValidateImage(string filename, SecureString password);

    /// <summary>
    /// The ignore list is built by clearing it first and then adding one file name per
    /// SetIgnoredFile call.
    /// </summary>
    void ClearIgnoredFiles();

    void SetIgnoredFile(string filename);

    int CreateFileBackup(
        BackupSet backupSet,
        string filename,
        DiskImageEAL.CompressionTypes compression,
        DiskImageEAL.EncryptionTypes encryption,
        string comment,
        SecureString password);

    int CreateIncrementalFileBackup(
        string baseFilename,
        string newFilename,
        DiskImageEAL.CompressionTypes compression,
        DiskImageEAL.EncryptionTypes encryption,
        string comment,
        SecureString password);

    int ValidateFileBackup(string filename, SecureString password);

    int RestoreImage(
        TargetSourceLinkageList linkages,
        string filename,
        SecureString password);

    /// <summary>
    /// The only operation that takes neither a file name nor a password.
    /// </summary>
    int CloneDrive(DiskImageEAL.ImageTypes imageType, TargetSourceLinkageList linkages);

    /// <summary>
    /// Lets a caller test for image error text before calling GetImageErrorInformation.
    /// </summary>
    bool HasImageErrorInformation();

    string GetImageErrorInformation();

    SilentEngineError LastSilentEngineError { get; }

    /// <summary>
    /// The backup counterpart of the Has/Get image error pair.
    /// </summary>
    bool HasBackupErrorInformation();

    string GetBackupErrorInformation();

    void AbortCurrentProcessing();
}
