using System.Collections.Generic;
using System.Linq;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using MelsaRa.DiskImage.EAL.Lib.Support;

namespace MelsaRa.DiskImage.EAL.Lib;

public partial class DiskImageEAL
{
    /// <summary>
    ///     This routine handles the communication callbacks from the engine for the Backup DLL. It calls the
    ///     appropriate delegate functions.
    /// </summary>
    /// <param name="messageID">identifier of the callback message</param>
    /// <param name="bufferToShow">text provided by the engine</param>
    /// <param name="bufferToFill">text returned to the engine</param>
    /// <returns></returns>
    private static int ProcessBackupCallback(ulong messageID, string bufferToShow, ref string bufferToFill)
    {
        // Success is the starting value, so a message number with no case here is answered as
        // success.
        DiskImageEALStatus.ResultEnum? result = DiskImageEALStatus.ResultEnum.Success;

        switch (messageID)
        {
            case 25251:
                // With no handler registered the null-conditional call yields null, and
                // GetValueOrDefault below turns that into the enum's default value.
                result = OnBackupFileExist?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25252:
                result = OnBackupFileNotFound?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25253:
                // The target device full events are shared with ProcessImageCallback (7253 and
                // 7254), so one handler serves both backup and image operations.
                result = OnTargetDeviceFullRemovable?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25254:
                result = OnTargetDeviceFullNonRemovable?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25255:
                result = OnBackupPasswordRequired?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25256:
                // OnInvalidTargetFreeSize and OnOverwriteTargetData are also raised for image
                // messages 7264 and 7265.
                result = OnInvalidTargetFreeSize?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25257:
                result = OnOverwriteTargetData?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25259:
                result = OnDataInBackupChanged?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25260:
                result = OnCouldNotOpenSourceFile?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25261:
                result = OnCouldNotReadFromSourceFile?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25262:
                result = OnSkipDamagedEntries?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 25499:
                result = OnOptionalHasSplittedAnBackupDevice?.Invoke(bufferToShow, ref bufferToFill);
                break;
            default:
                break;
        }

        // A missing handler gives the enum's default value, not the Success set above; the two are
        // the same only when Success is the zero member.
        return (int)result.GetValueOrDefault();
    }

    #region Callback functionality

    /// <summary>
    ///     callback for the TFPCommunicateCallback delegate, which calls the ProcessCallback routine with the appropriate
    ///     parameters. The result is returned to the calling engine routine.
    /// </summary>
    /// <param name="param">pointer to the communication structure which provides information for the call</param>
    /// <returns>0 or 1, according to the call back result</returns>
    internal static int ProcessCommunicateCallback(IntPtr param)
    {
        // The engine owns the structure behind param; it is copied into a managed value here, so
        // changes to the copy reach the engine only through the StructureToPtr call below.
        COMMUNICATE_CALLBACK? callbackParams =
            (COMMUNICATE_CALLBACK?)Marshal.PtrToStructure(param, typeof(COMMUNICATE_CALLBACK));
        // A structure type read by PtrToStructure is never null here, so the HasValue test is the
        // real guard; an unreadable structure answers 1, which the engine treats as success.
        if (callbackParams == null || !callbackParams.HasValue)
            return 1;
        // A null text pointer gives a null string, which is replaced by an empty string before any
        // handler sees it.
        string bufferToShow = Marshal.PtrToStringUni(callbackParams.Value.bufferToShow);
        string bufferToFill = string.Empty;

        // Handlers may write an answer into bufferToFill; it starts empty so the engine always
        // gets a valid string even when no handler is registered.
        int result = ProcessCallback(callbackParams.Value.messageID, bufferToShow ?? "", ref bufferToFill);

        // The answer is copied into unmanaged memory with StringToHGlobalUni; nothing here frees
        // it, so whoever reads bufferToFill on the engine side holds that block after the call.
        IntPtr output = Marshal.StringToHGlobalUni(bufferToFill);
        // Only bufferToFill is set in the new structure, so messageID and bufferToShow are written
        // back to the engine as their default values, not as the values the engine sent.
        callbackParams = new COMMUNICATE_CALLBACK { bufferToFill = output };
        // fDeleteOld is false because the old fields were filled by the engine and must not be
        // freed by the marshaller.
        Marshal.StructureToPtr(callbackParams, param, false);

        // Handler results use 0 for success; the engine expects the reverse, so the value is
        // flipped before it is returned.
        return ToEngineAnswer(result);
    }

    /// <summary>
    ///     Translates the callback answer code.
    /// </summary>
    /// <param name="answer">The callback response</param>
    /// <returns>0 for break, 1 for success</returns>
    internal static int ToEngineAnswer(int answer)
    {
        // Only 0 maps to 1; every other code, including any negative value or unknown enum value,
        // becomes 0, which the engine treats as break.
        return answer == 0 ? 1 : 0;
    }
    
    internal static int ProcessCallback(ulong messageID, string bufferToShow, ref string bufferToFill)
    {
        // The thousands part of the message number selects the component: 25251 gives 25 (backup),
        // 21xxx gives 21 (system), 7251 gives 7 and 23251 gives 23 (image).
        ulong componentIdentifier = messageID / 1000;
        // Unknown components return 0, which ToEngineAnswer turns into 1, so the engine carries on
        // as if the message was answered with success.
        int result = 0;
        switch (componentIdentifier)
        {
            case 25:
                result = ProcessBackupCallback(messageID, bufferToShow, ref bufferToFill);
                break;
            case 21:
                result = ProcessSystemCallback(messageID, bufferToShow, ref bufferToFill);
                break;
            case 7:
            // Components 7 and 23 share one handler, because the data protection and snapshot
            // messages in the 23xxx range belong to image operations.
            case 23:
                result = ProcessImageCallback(messageID, bufferToShow, ref bufferToFill);
                break;
            default:
                break;
        }
        

        return result;
    }
    private static int ProcessImageCallback(ulong messageID, string bufferToShow, ref string bufferToFill)
    {
        // Success is the starting value, so any message number with no case here is answered as
        // success.
        DiskImageEALStatus.ResultEnum? result = DiskImageEALStatus.ResultEnum.Success;

        switch (messageID)
        {
            case 7251:
                result = OnImageFileExist?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7252:
                result = OnImageFileNotFound?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7253:
                result = OnTargetDeviceFullRemovable?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7254:
                result = OnTargetDeviceFullNonRemovable?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7255:
                result = OnImageFileOnSourceVolume?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7256:
                result = OnImageFileOnTargetVolume?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7257:
                result = OnImagePasswordRequired?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7258:
                result = OnChangeRestoredRegistriesOnly?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7259:
                result = OnImageFileOnTargetDrive?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7260:
                result = OnTargetSourceIdentical?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7261:
                result = OnSourceVolumeWasAlsoBootable?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7262:
                result = OnClearTargetDrive?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7263:
                result = OnClearTargetDriveOnRecoveryPartition?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7264:
                result = OnInvalidTargetFreeSize?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7265:
                result = OnOverwriteTargetData?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7266:
                result = OnDataInImageChanged?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7267:
                result = OnConvertMultipleDiskVolume?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7268:
                result = OnIdenticalSourceTargetImagefile?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7269:
                result = OnDissolveVhdDiskSignatureCollision?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7270:
                result = OnTargetFilesystemDifferFromSource?.Invoke(bufferToShow, ref bufferToFill);
                break;
            // The 23xxx cases are mixed in among the 7xxx cases; the order of the cases has no
            // effect because each message number matches only one case.
            case 23251:
                result = OnCreateImageWithoutDataProtection?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7271:
                result = OnDefineTargetVolumeSize?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 23252:
                result = OnSnapshotCacheOverflow?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 23253:
                result = OnDataProtectionChangedDuringProcessing?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7272:
                result = OnCreateTargetDriveIdenticalWithSource?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7273:
                result = OnProcessOnlyTheSelectedDisk?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7274:
                result = OnCannotBeReadImageOrPart?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7275:
                result = OnCannotBeReadImagePartLastSplit?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7276:
                result = OnIgnoreSystemReservedBootmgrPartition?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7277:
                result = OnImagePartExists?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 7499:
                result = OnOptionalHasSplittedAnImageDevice?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 23498:
                result = OnOptionalShouldBeDataProtectionFallback?.Invoke(bufferToShow, ref bufferToFill);
                break;
            case 23499:
                result = OnOptionalVssSnapshotDriverFailed?.Invoke(bufferToShow, ref bufferToFill);
                break;
            default:
                break;
        }

        // A missing handler gives the enum's default value, not the Success set above, because the
        // null-conditional call overwrote it with null.
        return (int)result.GetValueOrDefault();
    }

    private static int ProcessSystemCallback(ulong messageID, string bufferToShow, ref string bufferToFill)
    {
        DiskImageEALStatus.ResultEnum? result = DiskImageEALStatus.ResultEnum.Success;
        // Only one system message is routed; every other 21xxx number is answered as success.
        if (messageID == IgnoreReadErrorsFromDeviceId)
        {
            // The event is copied into a local first, so a handler removed on another thread
            // between the test and the call does not cause a null call.
            _OnImageCallback? tempEvent = OnIgnoreReadErrorsFromDevice;
            // Unlike the other routers, a missing handler falls back to Success explicitly rather
            // than to the enum's default value.
            result = tempEvent?.Invoke(bufferToShow, ref bufferToFill) ?? DiskImageEALStatus.ResultEnum.Success;
        }

        return (int)result.GetValueOrDefault();
    }

    #endregion

    public int CloneDrive(ImageTypes imageType, TargetSourceLinkageList targetSourceLinkageList)
    {
        try
        {
            // Any image type not listed falls back to a used sector copy, so a new ImageTypes
            // value is cloned as used sectors until a name is added here.
            string targetImageType = imageType switch
            {
                ImageTypes.UsedSectors => "used sector",
                ImageTypes.Forensic => "forensic sector",
                ImageTypes.DirectForensic => "direct forensic sector",
                _ => "used sector"
            };

            // The factory key is looked up by its name string, so these names must match the names
            // the engine reports for its base image factories.
            ushort baseImageFactoryKey = GetBaseImageFactoryKey(targetImageType);
            // 99001 and 99002 bracket the operation; the finally block always sends 99002, even
            // when the clone or the factory lookup throws.
            ProcessStatus(99001);

            return CloneDevice(imageInterface, baseImageFactoryKey,
                targetSourceLinkageList.targetSourceLinkageList, CommunicateStatus, CommunicateCallback);
        }
        catch
        {
            // ignored
        }
        finally
        {
            ProcessStatus(99002);
        }

        // Reached only when an exception was swallowed above; -1 tells it apart from the engine's
        // own result codes.
        return -1;
    }

    /// <summary>
    ///     Converts a VHD or VHDX image to the other format. By default only the used sectors are copied. If necessary,
    ///     all sectors can also be migrated. Then the final image has full target size.
    /// </summary>
    /// <param name="sourceFilename">VHD or VHDX image to be converted</param>
    /// <param name="sourcePassword">The password if the source image is encrypted</param>
    /// <param name="targetFilename">The new VHD or VHDX image</param>
    /// <param name="targetPassword">The password if the new image should be encrypted</param>
    /// <returns>Result of the operation, negative value on error cases</returns>
    public int ConvertToVHDX(string sourceFilename, string sourcePassword, string targetFilename, string targetPassword)
    {
        try
        {
            ProcessStatus(99001);
            return ConvertToVHDX(imageInterface, sourceFilename, sourcePassword, targetFilename, targetPassword,
                CommunicateStatus, CommunicateCallback);
        }
        catch
        {
            // ignored
        }
        finally
        {
            ProcessStatus(99002);
        }

        // Reached only when an exception was swallowed above.
        return -1;
    }

    /// <summary>
    /// Converts an engine string list into managed strings; a zero pointer gives an empty list, and
    /// by default the native list is freed afterwards.
    /// </summary>
    private static List<string> ToStringList(IntPtr nativeStringList, bool freeNativeList = true)
    {
        List<string> managedList = new List<string>();
        if (nativeStringList == IntPtr.Zero)
            return managedList;

        StringList stringList = new StringList(nativeStringList);
        // The size is read once before the loop, so the list must not change while it is being
        // copied.
        for (ulong i = 0, size = stringList.GetStringListSize(); i < size; i++)
            managedList.Add(stringList.GetStringFromList(i));
        // The native list is freed only after every string has been copied, because the managed
        // strings are built from its memory.
        if (freeNativeList)
            TryFreeStringList(nativeStringList);
        return managedList;
    }

    /// <summary>
    ///     Creates a report about a disk or volume image. If something went wrong, the report is incorrect or incomplete. If
    ///     no report is activated, nothing will show up.
    /// </summary>
    /// <param name="reportAndPath">Absolute path and filename</param>
    /// <param name="description">The description to the image</param>
    /// <param name="jobName">Name of the backup job</param>
    /// <param name="jobId">Identifier of the backup job</param>
    /// <param name="jobStart">Start time of the backup job</param>
    /// <param name="jobEnd">Endtime of the backup job</param>
    /// <returns>Result of the operation</returns>
    public int CreateImageReport(string reportAndPath, string description = null,
        string jobName = null, string jobId = null, string jobStart = null, string jobEnd = null)
    {
        return CreateImageReport(imageInterface, reportAndPath, description, jobName, jobId, jobStart, jobEnd);
    }

    /// <summary>
    ///     Clears the information of the image object. 
    /// </summary>
    /// <returns>Result of the operation</returns>
    public int ClearImageReport()
    {
        return ClearImageReport(imageInterface);
    }

    /// <summary>
    ///     Activated or deativates the report functionality. If it is deactivated, no report will be created.
    /// </summary>
    /// <param name="activate">True, if a report should be created for the next image operation</param>
    /// <returns>Result of the operation</returns>
    public int SetImageReportCreation(bool activate)
    {
        return ChangeImageReportCreation(imageInterface, activate);
    }

    /// <summary>
    ///     Starts to write the status information continuously to the provided file. THIS MODE IS NOT PERMANENTLY
    ///     AVAILABLE FOR DEVELOPERS.
    /// </summary>
    /// <param name="statusFileAndPath">Absolute file and path</param>
    /// <returns>Result of the operation</returns>
    public int ActivateImageStatusOutputFile(string statusFileAndPath)
    {
        return ActivateImageStatusOutputFile(imageInterface, statusFileAndPath);
    }

    /// <summary>
    ///     Stops the output to a file and finishes the file.
    /// </summary>
    public void DeactivateImageStatusOutputFile()
    {
        DeactivateImageStatusOutputFile(imageInterface);
    }

    /// <summary>
    ///     Sets or clears user credentials globally. Alternatively credentials can be given for each call with a drive letter
    ///     etc. This functionality should be preferred for backup user credentials.
    /// </summary>
    /// <param name="userName">Name of the user account, with administrator rights</param>
    /// <param name="password">The password for the user account. If it is cleared, system default credentials are tried</param>
    public void SetImageGlobalUserCredentials(string userName, string password)
    {
        SetImageGlobalUserCredentials(imageInterface, userName, password);
    }

    /// <summary>
    ///     Registers the password to an image file to the password storage object. All arguments are absolute and exact,
    ///     all wildcards are handled by other methods.
    /// </summary>
    /// <param name="imagePassword">image file password</param>
    /// <param name="publicKey">public key which can be used to encrypt this password</param>
    /// <returns>Result of the operation</returns>
    public int RegisterImagePassword(string imagePassword, string publicKey = null)
    {
        return RegisterImagePwd(imageInterface, imagePassword, publicKey);
    }

    /// <summary>
    ///     Returns the registered password to an image file. All arguments are absolute and exact,
    ///     all wildcards are handled by other methods.
    /// </summary>
    /// <param name="imagePassword">image file password</param>
    /// <returns>Result of the operation</returns>
    public int GetRegisteredImagePassword(out string imagePassword)
    {
        var output = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        // The capacity passed to the engine must not exceed the StringBuilder's real capacity, or
        // the engine could write past the buffer; both must stay in step when either changes.
        int result = GetRegisteredImagePwd(imageInterface, output, 2048u);
        imagePassword = output.ToString();
        return result;
    }

    /// <summary>
    ///     Encrypts the provided password with according internal encryption key.
    /// </summary>
    /// <param name="imagePassword">image file password</param>
    /// <returns>Result of the operation</returns>
    public int EncryptImagePassword(ref string imagePassword)
    {
        // The builder starts with the plain password and receives the encrypted one in the same
        // buffer, so the result has to fit in 2048 characters.
        var output = new System.Text.StringBuilder(imagePassword, STRINGBUILDER_INITIAL_SIZE);
        int result = EncryptImagePwd(imageInterface, output, 2048u);
        imagePassword = output.ToString();
        return result;
    }

    /// <summary>
    ///     Decrypts the provided password with according internal encryption key.
    /// </summary>
    /// <param name="imagePassword">image file password</param>
    /// <returns>Result of the operation</returns>
    public int DecryptImagePassword(ref string imagePassword)
    {
        // The builder starts with the encrypted password and receives the plain one in the same
        // buffer.
        var output = new System.Text.StringBuilder(imagePassword, STRINGBUILDER_INITIAL_SIZE);
        int result = DecryptImagePwd(imageInterface, output, 2048u);
        imagePassword = output.ToString();
        return result;
    }

    /// <summary>
    ///     Returns the true, if the image files name has a valid password.
    /// </summary>
    /// <param name="imageName">The image file to be checked</param>
    /// <param name="deviceType">The type of image file device</param>
    /// <returns>True, if there is a password to be entered</returns>
    public bool HasImagePassword(string imageName, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        bool result = false;
        // result stays false if the engine call fails, so a failure reads the same as an image
        // without a password; the engine's return code is dropped.
        HasImageFilePassword(imageInterface, (ushort)deviceType, imageName, ref result);
        return result;
    }

    /// <summary>
    ///     Checks the password for an image file and returns the error message.
    /// </summary>
    /// <param name="imageName">The image file to be checked</param>
    /// <param name="password">The potential password</param>
    /// <param name="deviceType">The type of image file device</param>
    /// <returns>Result of the operation, HasImagePassword will return false upon success</returns>
    public int CheckImagePassword(string imageName, string password, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        return CheckWithImageFilePassword(imageInterface, (ushort)deviceType, imageName, password);
    }

    /// <summary>
    ///     Validates all splits, or the last split of an image file. All or the first identical object(s) are
    ///     set into a valid state. If imageObjectIds is empty, or contains zero in the list, common disk and volumes objects
    ///     will be set into a valid state.
    /// </summary>
    /// <param name="imageName">The image file to be validated</param>
    /// <param name="password">This parameter is required if the device is part of a hidden protected overlay</param>
    /// <param name="allSplits">If true, all splits are used for validation</param>
    /// <param name="imageObjectIds">Identification number, 0 validates all identical objects</param>
    /// <param name="deviceType">The type of image file device</param>
    /// <returns>Result of the operation</returns>
    public int ValidateImageEx(string imageName, System.Security.SecureString password = null,
        bool allSplits = true, IList<uint> imageObjectIds = null, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        IntPtr idList = IntPtr.Zero;
        try
        {
            ProcessStatus(99001);

            // A null or empty list leaves idList as zero, which the engine takes as validate
            // common disk and volume objects.
            if (imageObjectIds != null && imageObjectIds.Count > 0)
            {
                idList = CreateList();
                foreach (uint imageObjectId in imageObjectIds)
                    AddItemToList(new IntPtr(imageObjectId), idList);
            }

            // The SecureString is turned into a plain string here; a missing password is sent as
            // an empty string, never as null.
            return ValidateImageEx(imageInterface, (ushort)deviceType, imageName, password?.ConvertToString() ?? string.Empty, allSplits, idList, CommunicateStatus,
                CommunicateCallback);
        }
        catch
        {
            // ignored
        }
        finally
        {
            // TryFreeList runs even when no list was created, so it has to accept a zero pointer.
            TryFreeList(idList);
            // Status 99002 is sent last, after the native list has been freed.
            ProcessStatus(99002);
        }

        return -1;
    }

    public int VerifyImage(string imageName, System.Security.SecureString password = null, ushort parameter = 0,
        bool allSplits = true, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        try
        {
            ProcessStatus(99001);
            // A missing password is sent as an empty string, never as null.
            return VerifyImage(imageInterface, (ushort)deviceType, imageName, password?.ConvertToString() ?? string.Empty, parameter, allSplits,
                CommunicateStatus, CommunicateCallback);
        }
        catch
        {
            // ignored
        }
        finally
        {
            ProcessStatus(99002);
        }

        return -1;
    }

    /// <summary>
    ///     Converts an image to another format, compression method, or password.
    /// </summary>
    /// <param name="imageParameter">The source image to be converted</param>
    /// <param name="newImageName">The target image</param>
    /// <param name="newCompression">The compression type of the new image</param>
    /// <param name="newEncryption">The encryption type of the new image</param>
    /// <param name="newPassword">The password for the new image</param>
    /// <param name="newComments">The new comments for the new image</param>
    /// <param name="newImageSizeInMByte">The size of the new image in MByte, -1 if not defined</param>
    /// <param name="parameterFlags">Flags to control the conversion process</param>
    /// <param name="xmlInformationFile">The absolute path for the xml information file</param>
    /// <param name="newDeviceType">The type of image file device</param>
    /// <returns>Result of the operation</returns>
    public int ConvertImage(ImageParameter imageParameter, string newImageName, CompressionTypes newCompression,
        EncryptionTypes newEncryption = EncryptionTypes.NonEncryption, string newPassword = null, string newComments = null,
        long newImageSizeInMByte = -1,
        ImageEngineParameter parameterFlags = ImageEngineParameter.NoParameterFlag, string xmlInformationFile = null,
        DeviceTypes newDeviceType = DeviceTypes.NativeFilesystemDevice)
    {
        // This call has no try block and no 99001 and 99002 status messages, unlike the other long
        // running operations, so exceptions reach the caller.
        return ConvertImage(imageInterface, (ushort)newCompression, (ushort)newEncryption,
            (ushort)newDeviceType, newImageName,
            imageParameter.parameterObject, newPassword, newComments, newImageSizeInMByte, (int)parameterFlags,
            xmlInformationFile, CommunicateStatus, CommunicateCallback);
    }

    /// <summary>
    ///     Dismounts an image before its update is revised. Controls the dismounting only if mounted drives and volumes are
    ///     used
    ///     been.
    /// </summary>
    /// <param name="mountedDrives">List of drives and volumes for dismounting</param>
    /// <returns>Result of the operation</returns>
    public int DismountImage(DriveList mountedDrives)
    {
        return DismountImage(imageInterface, mountedDrives.diskImageObject);
    }

    /// <summary>
    ///     Mounts an ISO file as readonly drive. The mounted drive can be used only without write access.
    /// </summary>
    /// <param name="isoName">Absolute image file</param>
    /// <param name="driveLetter">The drive letter to be assigned to the drive</param>
    /// <param name="deviceType">The type of image file device</param>
    /// <returns>Result of the operation</returns>
    public int MountISO(string isoName, char driveLetter,
        DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        return MountISO(imageInterface, (ushort)deviceType, isoName, driveLetter);
    }

    /// <summary>
    ///     This command can be used to control access to the image storage device. Read, write, or
    ///     other previlegs might be required to access the storage.
    /// </summary>
    /// <param name="deviceName">Name of the image storage device</param>
    /// <param name="checkWriteAccess">Check for write access of the image storage device</param>
    /// <param name="checkDirectory">Include checking the directory for files and write access</param>
    /// <param name="deviceType">The type of image file device</param>
    /// <returns>Result of the operation</returns>
    public int CheckImageAccess(string deviceName, bool checkWriteAccess, bool checkDirectory,
        DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        return ImageAccessCheck(imageInterface, (ushort)deviceType, deviceName, checkWriteAccess, checkDirectory);
    }

    /// <summary>
    ///     Checks whether a mail account is set up and accessible. If not installed it has to be installed, after which an
    ///     Internet connection is compulsory.
    /// </summary>
    /// <param name="recipients">The semicolon separated list of recipients</param>
    /// <param name="message">The email message per se</param>
    /// <returns>Result of the operation</returns>
    public int CheckImageSendMail(string recipients, string message)
    {
        return ImageSendMailCheck(imageInterface, recipients, message);
    }

    /// <summary>
    ///     Shuts down windows without delay.
    /// </summary>
    /// <returns>Result of the operation</returns>
    public int ShutDownSystem()
    {
        return SystemShutDown(imageInterface);
    }

    /// <summary>
    ///     Restarts the windows.
    /// </summary>
    /// <returns>Result of the operation</returns>
    public int RestartSystem()
    {
        return SystemRestart(imageInterface);
    }

    /// <summary>
    ///     Ends the users session.
    /// </summary>
    /// <returns>Result of the operation</returns>
    public int LogOffUser()
    {
        return SystemLogOff(imageInterface);
    }

    /// <summary>
    ///     Fills the sectors of a drive or volume, or of a specified region
    /// </summary>
    /// <param name="drive">The drive to be filled</param>
    /// <param name="volume">The volume to be filled</param>
    /// <param name="region">The region to be filled (infinitely long if the size is set to 0)</param>
    /// <param name="valueToFill">The value to be filled into the sectors</param>
    /// <returns>Result of the operation</returns>
    public int FillDiskSectors(Drive drive = null, Volume volume = null, Region region = null, int valueToFill = 0)
    {
        // Each missing object is sent as a zero pointer; the engine decides from which of the
        // three are set what to fill.
        return FillDiskSectors(imageInterface,
            drive?.diskImageObject ?? IntPtr.Zero, volume?.diskImageObject ?? IntPtr.Zero,
            region?.diskImageObject ?? IntPtr.Zero, valueToFill);
    }

    /// <summary>
    ///     Fills the unused sectors of a drive or volume, or of a specified region. For those VHD and VHDX drives that are
    ///     marked as dynamically expandable the involved space in the VHD/VHDX file is not increased.
    /// </summary>
    /// <param name="drive">The drive to be filled</param>
    /// <param name="volume">The volume to be filled</param>
    /// <param name="region">The region to be filled (infinitely long if the size is set to 0)</param>
    /// <param name="valueToFill">The value to be filled into the sectors</param>
    /// <returns>Result of the operation</returns>
    public int FillUnusedDiskSectors(Drive drive = null, Volume volume = null, Region region = null,
        int valueToFill = 0)
    {
        return FillUnusedDiskSectors(imageInterface,
            drive?.diskImageObject ?? IntPtr.Zero, volume?.diskImageObject ?? IntPtr.Zero,
            region?.diskImageObject ?? IntPtr.Zero, valueToFill);
    }

    /// <summary>
    ///     Starts chkdsk for a volume or, after refining the parameter settings for fixing errors or locating bad sectors, can
    ///     repair a volume.
    /// </summary>
    /// <param name="volume">The volume to be checked</param>
    /// <param name="correctErrors">Controls the error correction of chkdsk</param>
    /// <param name="verbose">Controls if the chkdsk report is shown</param>
    /// <param name="checkOnlyIfDirty">Controls running chkdsk only once if the file system is dirty</param>
    /// <param name="locateBadSectors">Controls locating bad sectors which can require much time</param>
    /// <returns></returns>
    public int Chkdsk(Volume volume, bool correctErrors = false, bool verbose = false, bool checkOnlyIfDirty = false,
        bool locateBadSectors = false)
    {
        return RunChkdsk(imageInterface, volume.diskImageObject, correctErrors, verbose, checkOnlyIfDirty,
            locateBadSectors);
    }

    /// <summary>
    ///     Replaces the references to a volume by another volume, e.g. for BCD, or VSS files.
    /// </summary>
    /// <param name="volumeToBeReplaced">This volume was not changed, e.g. partition ID number or drive letter</param>
    /// <param name="destinationVolume">
    ///     Identification data for replacing from source volume or mounted VHD/VHDX image. Checking
    ///     Disk Signature/FS UUID or partition layout according to flags
    /// </param>
    /// <param name="systemVolume">
    ///     Vice versa and necessary for replacing in source volume or mounted VHD/VHDX image:
    ///     Identification data for replacing from source volume. Checking Disk Signature/FS UUID or partition layout according
    ///     to flags
    /// </param>
    /// <returns>Result of the operation</returns>
    public int SubstituteVolume(Volume volumeToBeReplaced, Volume destinationVolume, Volume systemVolume = null)
    {
        // Only systemVolume may be null; the other two volumes are dereferenced directly and throw
        // on null.
        return SubstituteVolume(imageInterface, volumeToBeReplaced.diskImageObject, destinationVolume.diskImageObject,
            systemVolume?.diskImageObject ?? IntPtr.Zero);
    }

    /// <summary>
    ///     Searches a volume by its drive letter
    /// </summary>
    /// <param name="driveLetter">The letter which identifies the volume</param>
    /// <returns>null, if no volume could be found</returns>
    public Volume FindVolume(char driveLetter)
    {
        IntPtr volumeObject = FindVolumeByLetter(imageInterface, driveLetter);
        // A zero pointer from the engine means not found and becomes null; any other pointer is
        // wrapped without further checks.
        return volumeObject != IntPtr.Zero ? new Volume(volumeObject) : null;
    }

    /// <summary>
    ///     Searches for volume by the string identifier of the image device. DRIVELETTER removes any backslashes or double
    ///     points from the search argument
    /// </summary>
    /// <param name="identifier">The identifier string, depending on the identification type</param>
    /// <param name="identifierType">The type of the identifier</param>
    /// <returns>null, if no volume could be found</returns>
    public Volume FindVolume(string identifier, StringIdentifier identifierType)
    {
        IntPtr volumeObject = FindVolumeByString(imageInterface, identifier, (ushort)identifierType);
        return volumeObject != IntPtr.Zero ? new Volume(volumeObject) : null;
    }

    /// <summary>
    ///     Searches a drive by its drive number
    /// </summary>
    /// <param name="driveNumber">The number which identifies the drive</param>
    /// <returns>null, if no drive could be found</returns>
    public Drive FindDrive(uint driveNumber)
    {
        IntPtr driveObject = FindDriveByNumber(imageInterface, driveNumber);
        return driveObject != IntPtr.Zero ? new Drive(driveObject) : null;
    }

    /// <summary>
    ///     Searches for drive by the string identifier of the image device.
    /// </summary>
    /// <param name="identifier">The identifier string, depending on the identification type</param>
    /// <param name="identifierType">The type of the identifier</param>
    /// <returns>null, if no drive could be found</returns>
    public Drive FindDrive(string identifier, StringIdentifier identifierType)
    {
        IntPtr driveObject = FindDriveByString(imageInterface, identifier, (ushort)identifierType);
        return driveObject != IntPtr.Zero ? new Drive(driveObject) : null;
    }

    /// <summary>
    ///     Searches a region by its drive number and region start sector.
    /// </summary>
    /// <param name="driveNumber">The number which identifies the drive</param>
    /// <param name="regionStart">The offset of the region reated to the drive</param>
    /// <returns>null, if no drive could be found</returns>
    public Region FindRegion(uint driveNumber, ulong regionStart)
    {
        IntPtr regionObject = FindRegionByDriveAndOffset(imageInterface, driveNumber, regionStart);
        return regionObject != IntPtr.Zero ? new Region(regionObject) : null;
    }

    /// <summary>
    ///     Searches a region by its drive letter and region start sector.
    /// </summary>
    /// <param name="identifier">The identifier string, depending on the identification type</param>
    /// <param name="identifierType">The type of the identifier</param>
    /// <param name="regionStart">The offset of the region reated to the drive</param>
    /// <returns>null, if no drive could be found</returns>
    public Region FindRegion(string identifier, StringIdentifier identifierType, ulong regionStart)
    {
        IntPtr driveObject = FindRegionByString(imageInterface, identifier, (ushort)identifierType, regionStart);
        return driveObject != IntPtr.Zero ? new Region(driveObject) : null;
    }

    /// <summary>
    ///     Provides the drive letters that are not in use.
    /// </summary>
    /// <returns>List of free characters</returns>
    public List<char> GetUnusedDriveLetters()
    {
        List<char> unusedDriveLetters = new List<char>();
        // Each entry is a string from the engine; only its first character is kept, and empty
        // entries are skipped.
        foreach (string driveLetter in ToStringList(GetUnusedDriveLetters(imageInterface)))
            if (driveLetter.Length > 0)
                unusedDriveLetters.Add(driveLetter[0]);
        return unusedDriveLetters;
    }


    /// <summary>
    ///     Finds the security identifier of the currently booted operating system.
    /// </summary>
    /// <param name="currentSID"></param>
    /// <param name="operatingSystemPath">The absolute path and file name of the operating system</param>
    /// <returns></returns>
    public int GetCurrentSID(out string currentSID, string operatingSystemPath = null)
    {
        var output = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        // A null operatingSystemPath is passed on to the engine as is; the buffer rule of 2048
        // characters applies as above.
        int retCode = GetCurrentSIDString(imageInterface, operatingSystemPath, output, 2048u);
        currentSID = output.ToString();
        return retCode;
    }

    /// <summary>
    ///     Changes the security identifier of the currently booted operating system.
    /// </summary>
    /// <param name="operatingSystemPath">The absolute path and file name of the operating system</param>
    /// <returns>Result of the operation</returns>
    public int ChangeSID(string operatingSystemPath = null)
    {
        return ChangeSID(imageInterface, operatingSystemPath);
    }

    /// <summary>
    ///     Gets the Windows computer name. By default, this function gets the name of the NetBIOS
    ///     name that was in effect at the time the system was started.
    /// </summary>
    /// <param name="computerName">Name of the retrieved computer</param>
    /// <param name="operatingSystemPath">The absolute path and file name of the operating system</param>
    /// <returns>Result of the operation</returns>
    public int GetComputerName(out string computerName, string operatingSystemPath = null)
    {
        var output = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        int retCode = GetOSComputerName(imageInterface, operatingSystemPath, output, 2048u);
        computerName = output.ToString();
        return retCode;
    }

    /// <summary>
    ///     Changes the Windows computer name for the NetBIOS name that is in effect
    ///     after the next system restart.
    /// </summary>
    /// <param name="computerName">Name of the changed computer</param>
    /// <param name="operatingSystemPath">The absolute path and file name of the operating system</param>
    /// <returns>Result of the operation</returns>
    public int ChangeComputerName(string computerName, string operatingSystemPath = null)
    {
        return ChangeOSComputerName(imageInterface, computerName, operatingSystemPath);
    }

    /// <summary>
    ///     Creates hardware assumptions assumption based on MSCV71.DLL and stores the assumptions into Devices.CAD.
    /// </summary>
    /// <param name="operatingSystemPath">The absolute path and file name of the operating system</param>
    /// <returns>Result of the operation</returns>
    public int AssumeDevices(string operatingSystemPath)
    {
        return AssumeDevices(imageInterface, operatingSystemPath);
    }

    /// <summary>
    ///     Replaces the HAL.DLL by an according file that was prepared long before and stored in \windows\system32. Use other
    ///     methods to pepare the HAL.DLL.
    /// </summary>
    /// <param name="operatingSystemPath">The absolute path and file name of the operating system</param>
    /// <returns>Result of the operation</returns>
    public int ReplaceHAL(string operatingSystemPath)
    {
        return ReplaceHAL(imageInterface, operatingSystemPath);
    }

    /// <summary>
    ///     Controls detecting harddisk devices in Devices.CAD.
    /// </summary>
    /// <param name="setupType">The setup type</param>
    /// <param name="unattended">Controls the unattended setup of Windows at the next system start</param>
    /// <param name="operatingSystemPath">The absolute path and file name of the operating system</param>
    /// <returns>Result of the operation</returns>
    public int ActivateSetup(SetupType setupType, bool unattended, string operatingSystemPath = null)
    {
        return ActivateSetup(imageInterface, (ushort)setupType, unattended, operatingSystemPath);
    }

    /// <summary>
    ///     Checks wheter the driver can be added using the DISM method. A driver cannot be added if the
    ///     Deployment Image Servicing and Management tools are not installed or the disk image does not
    ///     contain a windows installation.
    /// </summary>
    /// <returns>
    ///     True, if the driver can be added to the mounted image
    /// </returns>
    public bool CanAddDriver()
    {
        return DriverCanBeAdded(imageInterface);
    }

    /// <summary>
    ///     Includes the driver in boot process for the following system start. This function supports wildcard for inf file
    ///     names.
    /// </summary>
    /// <param name="driverOrPath">The source device driver information setup file to be added</param>
    /// <param name="imagePath">Absolute path of the image file</param>
    /// <param name="forceUnsigned">Previlegs to override driver signing checks</param>
    /// <param name="recurse">Include subdirectories into searching the driver</param>
    /// <returns>Result of the operation</returns>
    public int AddDriver(string driverOrPath, string imagePath, bool forceUnsigned = false, bool recurse = false)
    {
        return AddDriver(imageInterface, driverOrPath, forceUnsigned, recurse, imagePath);
    }

    /// <summary>
    ///     Provides the ignored files after the creation of an image or clone.
    /// </summary>
    public List<string> GetIgnoredFiles()
    {
        return ToStringList(GetIgnoredFiles(imageInterface));
    }

    public void SetUncompressedFile(string uncompressedFile)
    {
        SetUncompressedFile(imageInterface, uncompressedFile);
    }

    public void ClearUncompressedFiles()
    {
        ClearUncompressedFiles(imageInterface);
    }

    public List<string> GetUncompressedFiles()
    {
        return ToStringList(GetUncompressedFiles(imageInterface));
    }

    public bool RefreshImageComponents()
    {
        return RefreshImageComponents(imageInterface);
    }

    public int ImageEngineStub(uint sleepInMilliseconds)
    {
        return ImageEngineStub(imageInterface, sleepInMilliseconds);
    }

    public string GetUniversalName(string fileName, out uint uncCheckResult)
    {
        var output = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        uncCheckResult = 0;
        // The return code of the engine is dropped; uncCheckResult starts at 0 and holds the only
        // status the caller gets.
        GetImageUniversalName(imageInterface, fileName, output, 2048u, ref uncCheckResult);
        return output.ToString();
    }

    public Dictionary<ushort, string> GetFactoryElements(FactoryType factoryType)
    {
        var dictionary = new Dictionary<ushort, string>();
        foreach (string element in ToStringList(GetImageFactoryElements(imageInterface, (ushort)factoryType)))
        {
            // Entries have the form key|name; an entry whose key is empty, missing or not a ushort
            // is skipped.
            int dividerPosition = element.IndexOf('|');
            if (dividerPosition > 0 && ushort.TryParse(element[..dividerPosition], out ushort key))
                dictionary[key] = element[(dividerPosition + 1)..];
        }

        return dictionary;
    }

    /// <summary>
    ///     Creates a new image.
    /// </summary>
    /// <param name="disks">List of source drives to be included</param>
    /// <param name="volumes">List of source volumes to be included</param>
    /// <param name="regions">List of source regions to be included</param>
    /// <param name="filename">The path and filename of the new image</param>
    /// <param name="compression">Compression type of the new image</param>
    /// <param name="imageType">Image type, used sector, forensic and complete, or direct forensic</param>
    /// <param name="imageFormat">Selects the format of the new image</param>
    /// <param name="encryption">Encryption type of the new image</param>
    /// <param name="comment">Optional description or comment for the new image</param>
    /// <param name="password">Required if the image is encrypted</param>
    /// <returns>Result of the operation</returns>
    public int CreateImage(DriveList disks, VolumeList volumes, RegionList regions, string filename,
        CompressionTypes compression,
        ImageTypes imageType, ImageFormat imageFormat,
        EncryptionTypes encryption = EncryptionTypes.NonEncryption, string comment = null, System.Security.SecureString password = null)
    {
        try
        {
            ProcessStatus(99001);

            // Must map the same way as CloneDrive; any unlisted image type falls back to used
            // sectors.
            string imageTypeToBeFound = imageType switch
            {
                ImageTypes.UsedSectors => "used sector",
                ImageTypes.Forensic => "forensic sector",
                ImageTypes.DirectForensic => "direct forensic sector",
                _ => "used sector"
            };

            ushort baseImageFactoryId = GetBaseImageFactoryKey(imageTypeToBeFound);
            // The device factory is always the one named filesystem, so images are always created
            // as file system images here.
            ushort filesystemDevice = GetDeviceFactoryKey("filesystem");
            // A null list is sent as a zero pointer, so any of disks, volumes or regions may be
            // left out.
            IntPtr diskObject = disks != null ? disks.diskImageObject : IntPtr.Zero;
            IntPtr volumeObject = volumes != null ? volumes.diskImageObject : IntPtr.Zero;
            IntPtr regionObject = regions != null ? regions.diskImageObject : IntPtr.Zero;
            int resultCode = CreateImage(imageInterface, baseImageFactoryId, filesystemDevice,
                diskObject, volumeObject, regionObject, (ushort)compression, (ushort)encryption, (uint)imageFormat, filename,
                comment ?? string.Empty, password?.ConvertToString() ?? string.Empty,
                CommunicateStatus, CommunicateCallback);
            // The engine's result is passed through CheckSilentEngineError before it is returned
            // to the caller.
            return CheckSilentEngineError("CreateImage", resultCode);
        }
        catch
        {
            // ignored
        }
        finally
        {
            // The disks are rescanned in finally, before 99002 is sent, so the disk view is
            // refreshed even when creation failed or threw.
            RescanDisks();
            ProcessStatus(99002);
        }

        return -1;
    }

    /// <summary>
    ///     Creates a new incremental image.
    /// </summary>
    /// <param name="baseFilename">The path and filename of the base image</param>
    /// <param name="newFilename">The path and filename of the new image</param>
    /// <param name="compression">Compression type of the new image</param>
    /// <param name="encryption">Encryption type of the new image</param>
    /// <param name="comment">Optional description or comment for the new image</param>
    /// <param name="password">Required if the image is encrypted</param>
    /// <returns>Result of the operation</returns>
    public int CreateIncrementalImage(string baseFilename, string newFilename,
        CompressionTypes compression, EncryptionTypes encryption = EncryptionTypes.NonEncryption, string comment = null, System.Security.SecureString password = null)
    {
        try
        {
            ProcessStatus(99001);
            // The base image is read from and the new image written to the filesystem device
            // factory.
            ushort filesystemDevice = GetDeviceFactoryKey("filesystem");
            int retCode = CreateIncrementalImage(imageInterface, filesystemDevice,
                (ushort)compression, (ushort)encryption, baseFilename, newFilename,
                comment ?? string.Empty, password?.ConvertToString() ?? string.Empty,
                CommunicateStatus, CommunicateCallback);
            return CheckSilentEngineError("CreateIncrementalImage", retCode);
        }
        catch
        {
            // ignored
        }
        finally
        {
            // As in CreateImage, the rescan happens even when the call threw, and always before
            // 99002.
            RescanDisks();
            ProcessStatus(99002);
        }

        return -1;
    }
}
