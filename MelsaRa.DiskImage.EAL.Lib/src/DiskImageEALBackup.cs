using System;
using System.Text;
using System.Security;
using System.Collections.Generic;

using MelsaRa.DiskImage.EAL.Lib.Support;

namespace MelsaRa.DiskImage.EAL.Lib {
#pragma warning disable IDE1006 // Benennungsstile

    /// <summary>
    /// This part of DiskImageEAL DLL provides backup specific methods.
    /// Only DiskImageEALBackup.h based methods are available, any other backup methods are currently not available.
    /// </summary>
    public partial class DiskImageEAL {
        /// <summary>
        /// Creates a full backup with the given BackupSet.
        /// <para></para>
        /// If 'compression' is CompressionTypes.NoCompression the image uses
        /// V1 format, otherwise image uses V2 format
        /// <para></para>
        /// If 'encryption' is 'NonEncryption' backup uses V1 or uncompressed V2
        /// (see 'compression' above) encryption. If no password but
        /// encryption is defined, we check registry for existing backup password values.
        /// <returns>the return code of the backup engine, or -1 if the call failed</returns>
        public int CreateBackupEx(BackupSet backupSet, string filename, BackupType backupType = BackupType.FileBackupV2, CompressionTypes compression = CompressionTypes.BZIP2BlockSize9K, EncryptionTypes encryption = EncryptionTypes.NonEncryption, ChecksumTypes checksum = ChecksumTypes.NonHashFunction, string? comment = null, SecureString? password = null, long backupSizeInMByte = -1, BackupEngineParameter parameterFlags = BackupEngineParameter.OverwriteBackupAutomatically, DataProtection dataProtection = DataProtection.NoProtectionFlag, string? jobId = null, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            // Any exception from the native call or from building the set is swallowed here, so
            // callers only ever see -1 for a managed failure and must not expect an exception.
            try {
                {
                    // 99001 marks the start of a process and is always paired with 99002 in the
                    // finally block, so listeners see a matching end even when the call throws.
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // Backup type, compression, encryption, checksum and device type are narrowed
                    // to UInt16, and the parameter flags and data protection flags are ORed into
                    // one Int32, so their bit values must not overlap. A null password or a failed
                    // conversion is passed on as an empty string, never as null.
                    return CreateBackupEx(backupInterface, backupSet.Build(), (UInt16)backupType, (UInt16)compression, (UInt16)encryption, (UInt16)checksum, (UInt16)deviceType, filename, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, comment ?? string.Empty, backupSizeInMByte, (Int32)parameterFlags | (Int32)dataProtection, jobId, CommunicateStatus, CommunicateCallback);
                }
            } catch {
            } finally {
                // Runs after a successful return as well, so the end status is reported exactly
                // once per call.
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            // Reached only when the try block threw, because every path through the try returns.
            return -1;
        }
        /// <summary>
        /// Creates an incremental backup with the given BackupSet as incremental backup of the given baseFilename.
        /// It will compare the given BackupSet changes with the baseFilename and write them to the newFilename.
        /// <para></para>
        /// If 'compression' is CompressionTypes.NoCompression the image uses
        /// V1 format, otherwise image uses V2 format
        /// <para></para>
        /// If 'encryption' is 'NonEncryption' backup uses V1 or uncompressed V2
        /// (see 'compression' above) encryption. If no password but encryption is defined,
        /// the password is taken from 'baseFilename' backup file.
        /// <returns>the return code of the backup engine, or -1 if the call failed</returns>
        public int CreateIncrementalBackupEx(string baseFilename, string newFilename, CompressionTypes compression = CompressionTypes.BZIP2BlockSize9K, EncryptionTypes encryption = EncryptionTypes.NonEncryption, ChecksumTypes checksum = ChecksumTypes.NonHashFunction, string? comment = null, SecureString? password = null, SecureString? newPassword = null, long backupSizeInMByte = -1, BackupEngineParameter parameterFlags = BackupEngineParameter.NoParameterFlag, DataProtection dataProtection = DataProtection.NoProtectionFlag, string? jobId = null, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            // Same contract as CreateBackupEx: exceptions are swallowed and reported as -1.
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // The new password falls back to the base password, so leaving newPassword
                    // null keeps the base file's password for the increment. deviceType is passed
                    // twice, once for the base file and once for the new file, so both must live
                    // on the same kind of device.
                    return CreateIncrementalBackupEx(backupInterface, (UInt16)deviceType, baseFilename, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, (UInt16)compression, (UInt16)encryption, (UInt16)checksum, (UInt16)deviceType, newFilename, (newPassword ?? password) is SecureString newSecret ? SecureStringEx.ConvertToString(newSecret) ?? string.Empty : string.Empty, comment ?? string.Empty, backupSizeInMByte, (Int32)parameterFlags | (Int32)dataProtection, jobId, CommunicateStatus, CommunicateCallback);
                }
            } catch {
            } finally {
                // Pairs with the 99001 start status even when the engine call threw.
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            // Only reached after a swallowed exception.
            return -1;
        }
        /// <summary>
        /// Restores a (full or incremental) DiskImageEAL.Backup from the given 'filename', with optional
        /// 'password'. You can choose to overwrite target data('BEP_OverwriteTargetData')
        /// or to verify restored data for matching ('BEP_VerifyTargetData').
        /// <returns>the return code of the backup engine, or -1 if the call failed</returns>
        public int RestoreBackupEx(string filename, string? targetPath = null, SecureString? password = null, BackupEngineParameter parameterFlags = BackupEngineParameter.OverwriteTargetData, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            // Exceptions from converting the password or from the engine call end up as -1 below.
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // A null targetPath is passed on unchanged, unlike the password, which becomes
                    // an empty string when missing.
                    return RestoreBackupEx(backupInterface, (UInt16)deviceType, filename, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, targetPath, (Int32)parameterFlags, CommunicateStatus, CommunicateCallback);
                }
            } catch {
            } finally {
                // Always reports the process end, matching the start status.
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            // Only reached after a swallowed exception.
            return -1;
        }
        /// <summary>
        /// Validates a (full or incremental) DiskImageEAL.Backup from the given 'filename'.
        /// That means all backup data will be read and verified for backup errors.
        /// Any data will be discarded, so this is a read-only validation.
        /// <returns>the return code of the backup engine, or -1 if the call failed</returns>
        public int ValidateBackupEx(string filename, SecureString? password = null, bool allSplits = true, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            // Exceptions end up as -1; the return code of the engine is passed through unchanged.
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // With allSplits set, every split part of the backup is passed to validation
                    // rather than a single file.
                    return ValidateBackupEx(backupInterface, (UInt16)deviceType, filename, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, allSplits, CommunicateStatus, CommunicateCallback);
                }
            } catch {
            } finally {
                // Always reports the process end, matching the start status.
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            // Only reached after a swallowed exception.
            return -1;
        }
        /// <summary>Creates a backup log report at passed path and name. All further backup oriented operations will be reported.</summary>
        /// <param name="reportAndPath">string containing path+filename for the report, so where and under what name should the report be created.</param>
        /// <param name="description">string containing optional information to add to the report, if no information is given no additional information string will be added.</param>
        /// <param name="jobName">string containing optional informatiom to add to the report, if no information is given no additional information string will be added.</param>
        /// <param name="jobId">string containing optional informatiom to add to the report, if no information is given no additional information string will be added.</param>
        /// <param name="jobStart">string containing optional informatiom to add to the report, if no information is given no additional information string will be added.</param>
        /// <param name="jobEnd">string containing optional informatiom to add to the report, if no information is given no additional information string will be added.</param>
        public int CreateBackupReport(string reportAndPath, string? description = null, string? jobName = null, string? jobId = null, string? jobStart = null, string? jobEnd = null) { return CreateBackupReport(backupInterface, reportAndPath, description, jobName, jobId, jobStart, jobEnd); }
        /// <summary>Empty extended backup log entry list.</summary>
        public int ClearBackupReport() { return ClearBackupReport(backupInterface); }
        /// <summary>Change backup log creation behaviour.</summary>
        /// <param name="activate">bool value indicating if logging should be deacticated(default is activated).</param>
        public int SetBackupReportCreation(bool activate) { return ChangeBackupReportCreation(backupInterface, activate); }
        /// <summary>Sets output filename for progress status.</summary>
        /// <param name="statusFileAndPath">string indicating the output file with optional path prefix.</param>
        public int ActivateBackupStatusOutputFile(string statusFileAndPath) { return ActivateBackupStatusOutputFile(backupInterface, statusFileAndPath); }
        /// <summary>No more status to be written to output file.</summary>
        public void DeactivateBackupStatusOutputFile() { DeactivateBackupStatusOutputFile(backupInterface); }
        /// <summary>Sets global user credentials.</summary>
        /// <param name="userName">string indicating username for global access.</param>
        /// <param name="password">string indicating password for the username.</param>
        public void SetBackupGlobalUserCredentials(string userName, string password) { SetBackupGlobalUserCredentials(backupInterface, userName, password); }
        /// <summary>registers new password for encrypted backups.</summary>
        /// <param name="backupPassword">string indicating password that shall be used from now on for encrypted backups.</param>
        /// <param name="publicKey">string indicating public key that shall be used for asymmetrical encryption of password.</param>
        public int RegisterBackupPassword(string backupPassword, string? publicKey = null) { return RegisterBackupPwd(backupInterface, backupPassword, publicKey); }
        /// <summary>reads registered password for encrypted backups.</summary>
        /// <param name="backupPassword">string containing current password that shall be used for encrypted backups.</param>
        public int GetRegisteredBackupPassword(out string backupPassword) {
            // The buffer is filled by the native side; 2048 is passed as its capacity, so the
            // constant used here must be at least that large or the engine may be told of more
            // room than the builder holds.
            var sb = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            // The result text is read back from the builder whatever the return code, so on
            // failure backupPassword may be empty.
            var ret = GetRegisteredBackupPwd(backupInterface, sb, 2048u);
            backupPassword = sb.ToString();
            return ret;
        }
        /// <summary>checks if the given password can be used to decrypt backup files.</summary>
        /// <param name="backupPassword">string containing password to check.</param>
        public int EncryptBackupPassword(ref string backupPassword) {
            // The password is the initial contents and is replaced in place by the engine's
            // output; the same 2048 capacity rule applies.
            var sb = new StringBuilder(backupPassword, STRINGBUILDER_INITIAL_SIZE);
            int ret = EncryptBackupPwd(backupInterface, sb, 2048u);
            // The ref argument is overwritten even when ret signals failure.
            backupPassword = sb.ToString();
            return ret;
        }
        /// <summary>checks if the given encrypted password can be decrypted to be used for backup files.</summary>
        /// <param name="backupPassword">string containing encrypted password to check.</param>
        public int DecryptBackupPassword(ref string backupPassword) {
            // Same in-place round trip as EncryptBackupPassword, in the other direction.
            var sb = new StringBuilder(backupPassword, STRINGBUILDER_INITIAL_SIZE);
            int ret = DecryptBackupPwd(backupInterface, sb, 2048u);
            // The ref argument is overwritten even when ret signals failure.
            backupPassword = sb.ToString();
            return ret;
        }
        /// <summary>checks if the given encrypted password can be decrypted to be used for backup files.</summary>
        /// <param name="backupName">string containing encrypted password to check.</param>
        /// <param name="deviceType">device to deal with (e.g. network path).</param>
        public bool HasBackupPassword(string backupName, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            // Starts as false, so a failing native call reads as "no password".
            var hasPassword = false;
            // The return code of the native call is dropped; only the flag is returned.
            HasBackupFilePassword(backupInterface, (UInt16)deviceType, backupName, ref hasPassword);
            return hasPassword;
        }
        /// <summary>checks if the given encrypted password can be decrypted to be used for backup files.</summary>
        /// <param name="backupName">string containing encrypted password to check.</param>
        /// <param name="password">string containing encrypted password to check.</param>
        /// <param name="deviceType">device to deal with (e.g. network path).</param>
        public int CheckBackupPassword(string backupName, string password, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            return CheckWithBackupFilePassword(backupInterface, (UInt16)deviceType, backupName, password);
        }
        /// <summary>checks if binary have write and directory access to the given device.</summary>
        /// <param name="deviceName">device to deal with (e.g. network path).</param>
        /// <param name="checkWriteAccess">flag indicating if write access should be checked, true or false.</param>
        /// <param name="checkDirectory">flag indicating if access should be checked for all directories or just for the volume, true or false.</param>
        /// <param name="deviceType">device to deal with (e.g. network path).</param>
        public int CheckBackupAccess(string deviceName, bool checkWriteAccess, bool checkDirectory, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice) {
            return BackupAccessCheck(backupInterface, (UInt16)deviceType, deviceName, checkWriteAccess, checkDirectory);
        }
        /// <summary>check sending of email with given values.</summary>
        /// <param name="recipients">string containing mail address of recipients, separated by comma or semicolon(n recipients).</param>
        /// <param name="message">string containing the message to be sent.</param>
        public int CheckBackupSendMail(string recipients, string message) {
            return BackupSendMailCheck(backupInterface, recipients, message);
        }
        /// <summary>To be called after all backup oeprations to shutdown the system(if activated by registry key)</summary>
        public int ShutDownSystemAfterBackup() {
            return BackupSystemShutDown(backupInterface);
        }
        /// <summary>To be called after all backup oeprations to restart the system(if activated by registry key)</summary>
        public int RestartSystemAfterBackup() {
            return BackupSystemRestart(backupInterface);
        }
        /// <summary>To be called after all backup oeprations to log off the current user(if activated by registry key)</summary>
        public int LogOffUserAfterBackup() {
            return BackupSystemLogOff(backupInterface);
        }
        /// <summary>Wraps FindBackupVolumeByLetter passing char</summary>
        /// <param name="driveLetter">char indicating the requested drive letter.</param>
        public Volume? FindBackupVolume(char driveLetter) {
            // A zero handle means not found and becomes null; any other handle is wrapped without
            // further checks.
            var comp = FindBackupVolumeByLetter(backupInterface, driveLetter);
            if (comp != IntPtr.Zero)
                return new Volume(comp);
            else
                return null;
        }
        /// <summary>Wraps FindBackupVolumeByString passing string and identifier type ("DiskImageEAL.StringIdentifier.ObjectId", "DiskImageEAL.StringIdentifier.VolumeLabel", "DiskImageEAL.StringIdentifier.UniqueName" or "DiskImageEAL.StringIdentifier.Type")</summary>
        /// <param name="identifier">string containing the requested checking value.</param>
        /// <param name="identifierType">int value indicating the type of identifier ("DiskImageEAL.StringIdentifier.ObjectId", "DiskImageEAL.StringIdentifier.VolumeLabel", "DiskImageEAL.StringIdentifier.UniqueName" or "DiskImageEAL.StringIdentifier.Type")</param>
        public Volume? FindBackupVolume(string identifier, StringIdentifier identifierType) {
            // The identifier type enum is narrowed to UInt16 for the engine; a zero handle means
            // no match.
            var comp = FindBackupVolumeByString(backupInterface, identifier, (UInt16)identifierType);
            if (comp != IntPtr.Zero)
                return new Volume(comp);
            else
                return null;
        }
        /// <summary>Wraps FindBackupDriveByNumber passing drive number</summary>
        /// <param name="driveNumber">unsigned long value indicating the requested drive number.</param>
        public Drive? FindBackupDrive(uint driveNumber) {
            // A zero handle means no drive with that number.
            var comp = FindBackupDriveByNumber(backupInterface, driveNumber);
            if (comp != IntPtr.Zero)
                return new Drive(comp);
            else
                return null;
        }
        /// <summary>Wraps FindBackupDriveByString passing string and identifier type ("DiskImageEAL.StringIdentifier.ObjectId", "DiskImageEAL.StringIdentifier.Name" or "DiskImageEAL.StringIdentifier.Model")</summary>
        /// <param name="identifier">string containing the requested checking value.</param>
        /// <param name="identifierType">int value indicating the type of identifier ("DiskImageEAL.StringIdentifier.ObjectId", "DiskImageEAL.StringIdentifier.Name" or "DiskImageEAL.StringIdentifier.Model")</param>
        public Drive? FindBackupDrive(string identifier, StringIdentifier identifierType) {
            // A zero handle means no match for the identifier.
            var comp = FindBackupDriveByString(backupInterface, identifier, (UInt16)identifierType);
            if (comp != IntPtr.Zero)
                return new Drive(comp);
            else
                return null;
        }
        /// <summary>Wraps FindBackupRegionByDriveAndOffset passing drive number and region start offset</summary>
        /// <param name="driveNumber">unsigned long value indicating the drive number of the requested region.</param>
        /// <param name="regionStart">unsigned long value indicating the region start offset of the requested region.</param>
        public Region? FindBackupRegion(uint driveNumber, ulong regionStart) {
            // The region must start exactly at regionStart on that drive; a zero handle means none
            // does.
            var comp = FindBackupRegionByDriveAndOffset(backupInterface, driveNumber, regionStart);
            if (comp != IntPtr.Zero)
                return new Region(comp);
            else
                return null;
        }
        /// <summary>Wraps FindBackupRegionByString passing string, identifier type ("DiskImageEAL.StringIdentifier.ObjectId", "DiskImageEAL.StringIdentifier.PartitionName", "DiskImageEAL.StringIdentifier.PartitionType" or "DiskImageEAL.StringIdentifier.ParentDriveName" ) and region start offset</summary>
        /// <param name="identifier">string containing the requested checking value.</param>
        /// <param name="identifierType">int value indicating the type of identifier ("DiskImageEAL.StringIdentifier.ObjectId", "DiskImageEAL.StringIdentifier.PartitionName", "DiskImageEAL.StringIdentifier.PartitionType" or "DiskImageEAL.StringIdentifier.ParentDriveName" )</param>
        /// <param name="regionStart">unsigned long value indicating the region start offset of the requested region.</param>
        public Region? FindBackupRegion(string identifier, StringIdentifier identifierType, ulong regionStart) {
            // A zero handle means no matching region.
            var comp = FindBackupRegionByString(backupInterface, identifier, (UInt16)identifierType, regionStart);
            if (comp != IntPtr.Zero)
                return new Region(comp);
            else
                return null;
        }
        /// <summary>Triggers complete refresh of any components, so it will be logically at the same state like a new detection.</summary>
        public bool RefreshBackupComponents() { return RefreshBackupComponents(backupInterface); }
        /// <summary>Triggers Stub call without any function. Can be used to keep backup engine alive in a backup A2A user session overnight.</summary>
        /// <param name="sleepInMilliseconds">unsigned long value indicating sleep time in milliseconds after stub call.</param>
        public int BackupEngineStub(UInt32 sleepInMilliseconds) { return BackupEngineStub(backupInterface, sleepInMilliseconds); }
        /// <summary>Initializes A2A or Watchdog Module.</summary>
        /// <param name="subInterfaces">int value indicating specific sub interface to initialize(A2A =%PCBUAEL_A2A%, WD=%PCBUAEL_WD) or all attached(%PCBUAEL_ALL%).</param>
        public int InitializeBackupSubInterfaces(SubInterfaces subInterfaces = SubInterfaces.InitializeAllSubInterfaces) { return InitializeBackupSubInterfaces(backupInterface, (UInt16)subInterfaces); }
        /// <summary>DeInitializes A2A or Watchdog Module.</summary>
        /// <param name="subInterfaces">int value indicating specific sub interface to DeInitialize(A2A =%PCBUAEL_A2A%, WD=%PCBUAEL_WD) or all attached(%PCBUAEL_ALL%).</param>
        public int DeInitializeBackupSubInterfaces(SubInterfaces subInterfaces = SubInterfaces.InitializeAllSubInterfaces) { return DeInitializeBackupSubInterfaces(backupInterface, (UInt16)subInterfaces); }
        /// <summary>Converts the given UNC path file string to a string containing the u00 path (universal file path) and returns it. Usefull for network backup and restore paths.</summary>
        /// <param name="fileName">filename to get and update, NULL(NULL) not allowed.</param>
        /// <param name="uncCheckResult">unsigned long value indicating the result of UNC check within Backup Engine. 0 indicates that input file is already u00.</param>
        public string GetBackupUniversalName(string fileName, out UInt32 uncCheckResult) {
            // The universal name is written into this buffer; 2048 is passed as its capacity.
            var sb = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            // Preset to 0 so the out value is defined even if the engine leaves it untouched.
            uncCheckResult = 0;
            // The engine's return code is ignored; an empty string comes back when nothing was
            // written.
            GetBackupUniversalName(backupInterface, fileName, sb, 2048u, ref uncCheckResult);
            return sb.ToString();
        }
        /// <summary>Wraps GetBackupFactoryElements and returns a dictionary with backup element factory id and pretty name;</summary>
        public Dictionary<UInt16, string> GetBackupFactoryElements() {
            // Entries come as "id|name"; for example "12|Some Name" gives key 12 and value "Some
            // Name".
            var ret = new Dictionary<UInt16, string>();
            foreach (var factoryString in ToStringList(GetBackupFactoryElements(backupInterface), true)) {
                // pos > 0 drops entries with an empty id or with no separator.
                var pos = factoryString.IndexOf('|');
                // Ids that do not parse as UInt16, such as negatives or values above 65535, are
                // skipped silently. A later duplicate id overwrites an earlier one.
                if (pos > 0 && UInt16.TryParse(factoryString.Substring(0, pos), out UInt16 id))
                    ret[id] = factoryString.Substring(pos + 1);
            }
            // Empty when the engine returns no entries.
            return ret;
        }
        /// <summary>Creates a full backup with the given BackupSet.</summary>
        /// <para></para>
        /// If 'encryption' is 'NonEncryption' backup uses V1 or uncompressed V2 (see 'compression' above) encryption.
        /// If no password but encryption is defined, we check registry for existing backup password values.
        /// <param name="backupSet">initialized instance of BackupSet providing backup selection set.</param>
        /// <param name="filename">string filename with path for image file; e.g. "C:\MyDir\SomeFile.img".</param>
        /// <param name="comment">string comment.</param>
        /// <param name="compression">int value indicating if 'CT_NoCompression(0)', 'CT_ZIPFastest(1)', 'CT_ZIPNormal(2)', 'CT_ZIPMaximum(3)', 'CT_ZIPDefault(4)', 'CT_BZIP1BlockSize100K(5)' 'CT_BZIP2BlockSize9K(6)' 'CT_BZIP3BlockSize9K(7)' or 'CT_BZIP4BlockSize9K(8)' Bzip variants require extra cpu load, but provide the smallest image size.</param>
        /// <param name="encryption">int value indicating if 'ET_NonEncryption(0)' or 'ET_BlowFish(1)' encryption should be used.</param>
        /// <param name="password">pointer to string indicating password for backup file encryption; NULL(NULL) value uses already existing registry password.</param>
        /// <param name="forceDismount">bool value indicating if volume is to be locked/dismounted immediately, OR after all volume are filled up to allow remaining file system metadata operations.</param>
        public int CreateBackup(BackupSet backupSet, string filename, string comment, CompressionTypes compression, EncryptionTypes encryption = EncryptionTypes.NonEncryption, SecureString? password = null, bool forceDismount = false) {
            // Exceptions are swallowed and reported as -1.
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // The backup type is fixed to 2 for this call; forceDismount is passed as the
                    // flag 1 or 0.
                    return CreateBackup(backupInterface, backupSet.Build(), filename, (UInt16)2, (UInt16)compression, (UInt16)encryption, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, comment ?? string.Empty, (UInt16)(forceDismount ? 1 : 0), CommunicateStatus, CommunicateCallback);
                }
            } catch {
            } finally {
                // Always reports the process end, matching the start status.
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            // Only reached after a swallowed exception.
            return -1;
        }
        /// <summary>Creates an incremental backup with the given BackupSet as incremental backup of the given baseFilename.</summary>
        /// <para></para>
        /// If 'encryption' is 'NonEncryption' backup uses V1 or uncompressed V2 (see 'compression' above) encryption.
        /// If no password but encryption is defined, the password is taken from 'baseFilename' backup file.
        /// <param name="baseFilename">string filename with path for image file containing the base backup file name; e.g. "C:\MyDir\SomeFile.bza".</param>
        /// <param name="newFilename">string filename with path for image file containing the new incremental backup file name; e.g. "C:\MyDir\SomeFile.bza2".</param>
        /// <param name="comment">string comment.</param>
        /// <param name="compression">int value indicating if 'CT_NoCompression(0)', 'CT_ZIPFastest(1)', 'CT_ZIPNormal(2)', 'CT_ZIPMaximum(3)', 'CT_ZIPDefault(4)', 'CT_BZIP1BlockSize100K(5)' 'CT_BZIP2BlockSize9K(6)' 'CT_BZIP3BlockSize9K(7)' or 'CT_BZIP4BlockSize9K(8)' Bzip variants require extra cpu load, but provide the smallest image size.</param>
        /// <param name="encryption">int value indicating if 'ET_NonEncryption(0)' or 'ET_BlowFish(1)' encryption should be used.</param>
        /// <param name="password">string indicating password for backup file encryption.</param>
        /// <param name="forceDismount">bool value indicating if volume is to be locked/dismounted immediately, OR after all volume are filled up to allow remaining file system metadata operations.</param>
        public int CreateIncrementalBackup(string baseFilename, string newFilename, string comment, CompressionTypes compression, EncryptionTypes encryption = EncryptionTypes.NonEncryption, SecureString? password = null, bool forceDismount = false) {
            // Exceptions are swallowed and reported as -1.
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // Unlike CreateIncrementalBackupEx, there is no separate new password here;
                    // the same password is used for both files.
                    return CreateIncrementalBackup(backupInterface, baseFilename, newFilename, (UInt16)compression, (UInt16)encryption, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, comment ?? string.Empty, (UInt16)(forceDismount ? 1 : 0), CommunicateStatus, CommunicateCallback);
                }
            } catch {
            } finally {
                // Always reports the process end, matching the start status.
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            // Only reached after a swallowed exception.
            return -1;
        }
        /// <summary>Restores a (full or incremental)DiskImageEAL.Backup from the given 'filename', with optional 'password'</summary>
        /// You can choose to overwrite target data('BEP_OverwriteTargetData') or to verify restored data for matching ('BEP_VerifyTargetData').
        /// <param name="filename">string filename with path for image file which should restored to the current system.</param>
        /// <param name="targetPath">string targetPath with path for directory which should be restored to,if NULL(NULL) original path will be used.</param>
        /// <param name="password">string indicating password for backup file encryption; NULL(NULL) value will try to read already existing password from registry.</param>
        public int RestoreBackup(string filename, string targetPath, SecureString? password = null) {
            // Exceptions are swallowed and reported as -1.
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // A null password is sent as an empty string.
                    return RestoreBackup(backupInterface, filename, targetPath, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, CommunicateStatus, CommunicateCallback);
                }
            } catch {
            } finally {
                // Always reports the process end, matching the start status.
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            // Only reached after a swallowed exception.
            return -1;
        }
        /// <summary>Validates a (full or incremental) DiskImageEAL.Backup from the current system's 'filename'.</summary>
        /// That means all backup data will be read and verified for backup errors.
        /// Any data will be discarded, so this is a read-only validation.
        /// <param name="filename">string filename with path for image file which should validated to the current system.</param>
        /// <param name="password">string indicating password for backup file encryption; NULL(NULL) value will try to read already existing password from registry.</param>
        public int ValidateBackup(string filename, SecureString? password = null) {
            // Exceptions are swallowed and reported as -1.
            try {
                {
                    ProcessStatus(99001, 0, 0, string.Empty, true);
                    // A null password is sent as an empty string.
                    return ValidateBackup(backupInterface, filename, password != null ? SecureStringEx.ConvertToString(password) ?? string.Empty : string.Empty, CommunicateStatus, CommunicateCallback);
                }
            } catch {
            } finally {
                // Always reports the process end, matching the start status.
                ProcessStatus(99002, 0, 0, string.Empty, true); // ProcessEnd
            }
            // Only reached after a swallowed exception.
            return -1;
        }
        /// <summary>Returns whether the current Backup has Error/Silenterror information</summary>
        public bool HasBackupErrorInformation() {
            return HasErrorInformation(backupInterface);
        }
        /// <summary>Returns current Backup's Error/Silenterror string information</summary>
        public string GetBackupErrorInformation() {
            // The builder's own capacity is passed as the limit, so the buffer size and the limit
            // always agree.
            var sb = new StringBuilder(SilentErrorTextCapacity);
            // The return value is ignored; with no error information the result is empty.
            GetErrorInformation(backupInterface, sb, sb.Capacity);
            return sb.ToString();
        }
    }
#pragma warning restore IDE1006 // Benennungsstile
}
