using System;
using System.Text;
using System.Security;

using MelsaRa.DiskImage.EAL.Lib.Support;

namespace MelsaRa.DiskImage.EAL.Lib {
#pragma warning disable IDE1006 // Benennungsstile

    /// <summary>
    /// This part of DiskImageEAL DLL provides image specific methods.
    /// Only DiskImageEALImage.h based methods are available, any other image methods are currently not available
    /// </summary>
    public partial class DiskImageEAL {
        /// <summary>
        /// Creates an image from the given ImageParameter for given filename and imageType.
        /// The name of the created image is stored in LastCreatedImageName.
        /// <returns>OOSReturnCode.OOS_SUCCESSFUL = 0 in case engine returns OOS_ErrorCode.SILENT_IMAGE_ENGINE_OK</returns>
        public int CreateImageEx(ImageParameter imageParameter, string filename, ImageTypes imageType, CompressionTypes compression, EncryptionTypes encryption = EncryptionTypes.NonEncryption, ChecksumTypes checksum = ChecksumTypes.NonHashFunction, string? comment = null, SecureString? password = null, long imageSizeInMByte = -1, ImageEngineParameter parameterFlags = ImageEngineParameter.NoParameterFlag, DataProtection dataProtection = DataProtection.NoProtectionFlag, string? jobId = null, string? xmlInformationFile = null, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            // Created outside the try block so the finally block can read it even when the engine
            // call throws.
            var sb = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // The created file name is written into sb; 2048 is passed as its capacity.
                    var ret = CreateImageEx(imageInterface, (UInt16)imageType, (UInt16)compression, (UInt16)encryption, (UInt16)checksum, (UInt16)deviceType, filename, imageParameter.parameterObject, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, comment ?? string.Empty, imageSizeInMByte, (Int32)parameterFlags | (Int32)dataProtection, jobId, xmlInformationFile, sb, 2048u, CommunicateStatus, CommunicateCallback);
                    // The raw engine code is mapped through CheckSilentEngineError, so an engine
                    // OK becomes 0 instead of being passed through.
                    return CheckSilentEngineError(nameof(CreateImageEx), ret);
                }
            } catch {
            } finally {
                // Set on failure too, in which case it may be empty or partial. The rescan follows
                // every attempt, because the disk layout may have changed.
                LastCreatedImageName = sb.ToString();
                // Runs before the end status so listeners see the refreshed disks.
                RescanDisks();
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            return -1;
        }
        /// <summary>
        /// Creates incremental image based on the given ImageParameter for given filename.
        /// If no new password is given, the password of the base image is used for the new image.
        /// The name of the created image is stored in LastCreatedImageName.
        /// <returns>OOSReturnCode.OOS_SUCCESSFUL = 0 in case engine returns OOS_ErrorCode.SILENT_IMAGE_ENGINE_OK</returns>
        public int CreateIncrementalImageEx(ImageParameter imageParameter, string baseFilename, string newFilename, CompressionTypes compression, EncryptionTypes encryption = EncryptionTypes.NonEncryption, string? comment = null, SecureString? password = null, SecureString? newPassword = null, long imageSizeInMByte = -1, ImageEngineParameter parameterFlags = ImageEngineParameter.NoParameterFlag, DataProtection dataProtection = DataProtection.NoProtectionFlag, string? jobId = null, string? xmlInformationFile = null, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            // Created outside the try block so the finally block can read it even when the engine
            // call throws.
            var sb = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // With no new password, the base password is reused for the increment.
                    // deviceType serves both the base file and the new file.
                    var ret = CreateIncrementalImageEx(imageInterface, (UInt16)deviceType, baseFilename, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, (UInt16)compression, (UInt16)encryption, (UInt16)deviceType, newFilename, imageParameter.parameterObject, (newPassword ?? password) is SecureString newSecret ? SecureStringEx.ConvertToString(newSecret) ?? string.Empty : string.Empty, comment ?? string.Empty, imageSizeInMByte, (Int32)parameterFlags | (Int32)dataProtection, jobId, xmlInformationFile, sb, 2048u, CommunicateStatus, CommunicateCallback);
                    // The engine code is mapped through CheckSilentEngineError before it is
                    // returned.
                    return CheckSilentEngineError(nameof(CreateIncrementalImageEx), ret);
                }
            } catch {
            } finally {
                // Overwritten on every call, whether it succeeds or fails.
                LastCreatedImageName = sb.ToString();
                RescanDisks();
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            return -1;
        }
        /// <summary>
        /// Restores a (full or incremental) DiskImageEAL.Image from the given 'filename', with optional
        /// 'password'.
        /// <returns>OOSReturnCode.OOS_SUCCESSFUL = 0 in case engine returns OOS_ErrorCode.SILENT_IMAGE_ENGINE_OK</returns>
        public int RestoreImageEx(ImageParameter imageParameter, string filename, SecureString? password = null, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // The engine code is mapped to a wrapper code below, unlike the backup
                    // restore, which passes it through.
                    var ret = RestoreImageEx(imageInterface, (UInt16)deviceType, filename, imageParameter.parameterObject, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, CommunicateStatus, CommunicateCallback);
                    return CheckSilentEngineError(nameof(RestoreImageEx), ret);
                }
            } catch {
            } finally {
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            return -1;
        }
        /// <summary>
        /// Clones the devices described by the given ImageParameter directly, without writing an image file.
        /// Disks are rescanned afterwards.
        /// <returns>the return code of the image engine, or -1 if the call failed</returns>
        public int CloneDeviceEx(ImageParameter imageParameter, ImageTypes imageType, ImageEngineParameter parameterFlags = ImageEngineParameter.NoParameterFlag, DataProtection dataProtection = DataProtection.NoProtectionFlag) {
            // Exceptions are swallowed and reported as -1.
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    return CloneDeviceEx(imageInterface, (UInt16)imageType, imageParameter.parameterObject, (Int32)parameterFlags | (Int32)dataProtection, CommunicateStatus, CommunicateCallback);
                }
            } catch {
            } finally {
                // The rescan runs even when the clone threw, because the target disks may already
                // be partly written.
                RescanDisks();
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            return -1;
        }
    }
#pragma warning restore IDE1006 // Benennungsstile
}
