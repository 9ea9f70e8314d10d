using System;
using MelsaRa.DiskImage.EAL.Lib.Support;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace MelsaRa.DiskImage.EAL.Lib
{
    //*************************************************************************************************************************
    /// <summary>
    /// Main wrapper class for DiskImageEAL.dll.
    /// </summary>
    public partial class DiskImageEAL
    {
        //*************************************************************************************************************************
        /// <summary>
        /// Validates an image file using the public TFP communication entry.
        /// </summary>
        public int ValidateImage(string filename, SecureString? password = null)
        {
            try
            {
                // The filesystem factory key is looked up inside the try block. If the lookup
                // throws, the method returns -1, and the finally block still sends StopEngine even
                // though StartEngine was never sent.
                ushort filesystemFactory = GetDeviceFactoryKey("filesystem");
                // StartEngine is dispatched locally before the native call, so
                // OnStartEALGlobalProcessing runs before any engine status arrives.
                ProcessStatus(EALInternalMessages.StartEngine, 0, 0, string.Empty, true);

                // A null password and a password that converts to null both reach the engine as an
                // empty string. The engine cannot tell these apart from an empty password.
                return ValidateImage(imageInterface, filesystemFactory, filename, password != null ? password.ConvertToString() ?? string.Empty : string.Empty,
                                     CommunicateStatus, CommunicateCallback);
            }
            catch{ }
            finally
            {
                // StopEngine is sent on every path, whether the call succeeded, failed or threw.
                // Subscribers therefore always get an end notification once the attempt is over.
                ProcessStatus(EALInternalMessages.StopEngine, 0, 0, string.Empty, true);
            }
            // Reached only when an exception was swallowed, so -1 marks an exception here rather
            // than an engine result.
            return -1;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Restores an image file using the public TFP communication entry.
        /// </summary>
        public int RestoreImage(TargetSourceLinkageList linkages, string filename, SecureString? password = null)
        {
            try
            {
                ProcessStatus(EALInternalMessages.StartEngine, 0, 0, string.Empty, true);

                // The native list handle is taken from the linkages object. A null linkages
                // argument throws inside the try block and ends with -1.
                int result = RestoreImage(imageInterface, linkages.targetSourceLinkageList, filename, password != null ? password.ConvertToString() ?? string.Empty : string.Empty,
                                     CommunicateStatus, CommunicateCallback);
                // A success from the engine is checked for stored error information and may be
                // replaced by STATUS_UNSUCCESSFUL under the Fail policy.
                return CheckSilentEngineError(nameof(RestoreImage), result);
            }
            catch{ }
            finally
            {
                // StopEngine is sent whether the restore returned, failed or threw.
                ProcessStatus(EALInternalMessages.StopEngine, 0, 0, string.Empty, true);
            }
            // This value is returned only after an exception was caught.
            return -1;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns the factory key of the matching base image format handler.
        /// </summary>
        /// <param name="factory">The factory name to look up.</param>
        public ushort GetBaseImageFactoryKey(string factory)
        {
            return GetBaseImageFactoryKey(imageInterface, factory);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns the factory key of the matching file system parser.
        /// </summary>
        /// <param name="factory">The factory name to look up.</param>
        public ushort GetDeviceFactoryKey(string factory)
        {
            return GetDeviceFactoryKey(imageInterface, factory);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Indicates whether current image-processing error information is available.
        /// </summary>
        public bool HasImageErrorInformation()
        {
            return HasErrorInformation(imageInterface);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns current image-processing error information when available.
        /// </summary>
        public string GetImageErrorInformation()
        {
            // The native side is given the builder capacity as its limit, so longer error text is
            // cut at STRINGBUILDER_INITIAL_SIZE characters.
            StringBuilder errorInformation = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            GetErrorInformation(imageInterface, errorInformation, errorInformation.Capacity);
            return errorInformation.ToString();
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Adds a file name to the ignore list used by the image frontend.
        /// </summary>
        /// <param name="filename">The file name to ignore.</param>
        public void SetIgnoredFile(string filename)
        {
            SetIgnoredFile(imageInterface, filename);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Clears all configured ignored file entries.
        /// </summary>
        public void ClearIgnoredFiles()
        {
            ClearIgnoredFiles(imageInterface);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Frees one native EAL entry when the native helper is available.
        /// </summary>
        /// <param name="entry">The native EAL entry to release.</param>
        public static bool FreeEntry(IntPtr entry)
        {
            // Returns false without calling native code when the handle is zero or the free helper
            // is absent. The caller then still owns the entry.
            if (entry == IntPtr.Zero || !HasFreeEalEntry.Value)
            {
                return false;
            }

            // The entry must not be used after this call, and a second free of the same handle
            // goes to native code unchecked.
            FreeEalEntryNative(entry);
            return true;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Safely frees one native EAL list handle when inventory exposes FreeList.
        /// </summary>
        internal static void TryFreeList(IntPtr list)
        {
            // A zero handle is ignored, which makes releasing an empty list a no-op.
            if (list == IntPtr.Zero)
            {
                return;
            }

            // A null cache means the export has not been probed yet. The probe result is stored,
            // so the export lookup runs only on the first call.
            bool freeListAvailable = hasFreeList == true;
            if (hasFreeList.HasValue == false)
            {
                // The export is probed by name before the call. Calling a missing entry point
                // would throw at bind time.
                freeListAvailable = NativeExports.Exists("FreeList");
                hasFreeList = freeListAvailable;
            }

            if (!freeListAvailable)
            {
                return;
            }

            // Native free failures are swallowed, so callers get no signal whether the handle was
            // released.
            try
            {
                FreeList(list);
            }
            catch { }
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Safely frees one native EAL string list handle when inventory exposes FreeStringList.
        /// </summary>
        internal static void TryFreeStringList(IntPtr stringList)
        {
            // A zero handle is ignored.
            if (stringList == IntPtr.Zero)
            {
                return;
            }

            // This follows the same lazy, cached probe as TryFreeList, but with its own cache
            // field for FreeStringList.
            bool freeStringListAvailable = hasFreeStringList == true;
            if (hasFreeStringList.HasValue == false)
            {
                freeStringListAvailable = NativeExports.Exists("FreeStringList");
                hasFreeStringList = freeStringListAvailable;
            }

            if (!freeStringListAvailable)
            {
                return;
            }

            try
            {
                // Exceptions from the native free are swallowed.
                FreeStringList(stringList);
            }
            catch { }
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Raised when a frontend communication returns failure and native error information is available.
        /// </summary>
        public static event Action<SilentEngineError>? SilentEngineErrorDetected;
        //*************************************************************************************************************************
        /// <summary>
        /// Last native failure captured by a frontend communication. It is cleared before the next communication.
        /// </summary>
        public static SilentEngineError? LastSilentEngineError { get; private set; }
        //*************************************************************************************************************************
        /// <summary>
        /// Reads the current native error information only when a frontend communication returned failure.
        /// </summary>
        internal static int CheckSilentEngineError(string operation, int result)
        {
            // The previous error is cleared first, so LastSilentEngineError only ever describes
            // the communication that just ended. It stays null when that communication produced
            // nothing.
            LastSilentEngineError = null;

            return EvaluateSilentEngineError(operation, result, SilentEngineErrorHandling,
                () => HasErrorInformation(imageInterface),
                ReadSilentEngineError,
                error =>
                {
                    // The property is stored before subscribers run, so a handler that reads
                    // LastSilentEngineError already sees this error.
                    LastSilentEngineError = error;
                    RaiseSilentEngineError(error);
                });
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Unsigned convenience overload.
        /// </summary>
        internal static uint CheckSilentEngineError(string operation, uint result)
        {
            // The unsigned result is reinterpreted bit for bit rather than converted, so large
            // values such as 0xC0000001 survive the round trip through int. The unchecked cast
            // keeps this from overflowing in a checked context.
            return (uint)CheckSilentEngineError(operation, unchecked((int)result));
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Deterministic policy probe without WinAPI dependencies. report() is diagnostic, fail() returns fatal.
        /// </summary>
        internal static int EvaluateSilentEngineError(string operation, int result, SilentEngineErrorPolicy policy,
            Func<bool> hasErrorInformation, Func<string, SilentEngineError> readError, Action<SilentEngineError> raise)
        {
            // The engine error is called silent because the call itself reported SUCCESS. Any
            // other result, or the Ignore policy, passes through untouched and no error text is
            // read.
            if (result != (int)EngineErrors.SUCCESS || policy == SilentEngineErrorPolicy.Ignore)
            {
                return result;
            }

            bool hasInformation;
            // A throwing probe is treated as "no information" and the original result is returned.
            // That keeps the check from turning a working operation into an exception.
            try { hasInformation = hasErrorInformation(); }
            catch { return result; }
            if (!hasInformation)
            {
                return result;
            }

            SilentEngineError error;
            // If reading the details throws, the event still fires, but with empty text and
            // INVALID_ERROR_CODE for both code fields. Subscribers can always tell that an error
            // existed even when its details could not be read.
            try { error = readError(operation); }
            catch
            {
                error = new SilentEngineError(operation, string.Empty, EngineErrors.INVALID_ERROR_CODE, NtStatusErrors.INVALID_ERROR_CODE);
            }

            raise(error);
            // Only the Fail policy turns a reported success into STATUS_UNSUCCESSFUL. Any other
            // policy that gets this far raises the error but still returns the original success,
            // so the event is purely diagnostic.
            return policy == SilentEngineErrorPolicy.Fail ? STATUS_UNSUCCESSFUL : result;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Reads the existing EAL error text and numeric codes from the current frontend interface.
        /// </summary>
        private static SilentEngineError ReadSilentEngineError(string operation)
        {
            // This uses SilentErrorTextCapacity rather than STRINGBUILDER_INITIAL_SIZE, so its
            // text limit can differ from GetImageErrorInformation.
            StringBuilder errorInformation = new StringBuilder(SilentErrorTextCapacity);
            GetErrorInformation(imageInterface, errorInformation, errorInformation.Capacity);
            // Text and codes are read in separate calls right after each other, with nothing in
            // between that could reset the engine state.
            return new SilentEngineError(operation, errorInformation.ToString(), GetEngineError(), GetNTSTATUS());
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Fault isolated event dispatch: third party subscribers cannot abort the running operation.
        /// </summary>
        private static void RaiseSilentEngineError(SilentEngineError error)
        {
            // Subscriber exceptions are swallowed. A failing handler can neither abort the native
            // operation nor change the returned result.
            try { SilentEngineErrorDetected?.Invoke(error); }
            catch { }
        }

        //*************************************************************************************************************************
        /// <summary>
        /// Processes all status events related to the backup process.
        /// </summary>
        /// <param name="diskImageEALStatus">The complete EAL status information.</param>
        private static DiskImageEALStatus.ResultEnum ProcessBackupStatus(DiskImageEALStatus diskImageEALStatus)
        {
            switch (diskImageEALStatus.Message)
            {
                // Backup callbacks are notifications only. Their return value is ignored, and the
                // engine always receives Success.
                case 25001: if (OnIterateFilesAndFoldersFromDrive is _OnCallback iterateFilesFromDrive) iterateFilesFromDrive(diskImageEALStatus); break;
                case 25002: if (OnCalculateTotalStatus is _OnCallback calculateTotalStatus) calculateTotalStatus(diskImageEALStatus); break;
                case 25003: if (OnCreateBackup is _OnCallback createBackup) createBackup(diskImageEALStatus); break;
                case 25004: if (OnDataThroughputWriting is _OnCallback throughputWriting) throughputWriting(diskImageEALStatus); break;
                case 25005: if (OnDataThroughputReading is _OnCallback throughputReading) throughputReading(diskImageEALStatus); break;
                case 25006: if (OnReadDataFromBackup is _OnCallback readBackupData) readBackupData(diskImageEALStatus); break;
                case 25007: if (OnValidateBackupFile is _OnCallback validateBackup) validateBackup(diskImageEALStatus); break;
                case 25008: if (OnProcessLargeFile is _OnCallback largeFile) largeFile(diskImageEALStatus); break;
                case 25009: if (OnProcessInitializeBackupFile is _OnCallback initializeBackup) initializeBackup(diskImageEALStatus); break;
                // Message 25999 is handled like the other backup messages but is invoked through
                // the null-conditional operator.
                case 25999: OnProcessCurrentFile?.Invoke(diskImageEALStatus); break;
            }

            return DiskImageEALStatus.ResultEnum.Success;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Processes all status events related to the basement process.
        /// </summary>
        /// <param name="diskImageEALStatus">The complete EAL status information.</param>
        private static DiskImageEALStatus.ResultEnum ProcessBasementStatus(DiskImageEALStatus diskImageEALStatus)
        {
            switch (diskImageEALStatus.Message)
            {
                // Messages 1001 and 1002 are forwarded as notifications. Their results are
                // ignored.
                case 1001: if (OnAllProgress is _OnCallback calculateAllProgress) calculateAllProgress(diskImageEALStatus); break;
                case 1002: if (OnWaitForNewDevice is _OnCallback waitForDevices) waitForDevices(diskImageEALStatus); break;
                case 1003:
                    // StartCounter nests start and end messages that may arrive for several
                    // devices. The global start callback fires only on the transition from 0 to 1,
                    // before the per-device callback.
                    lock (StartCounterLock)
                    {
                        // The zero check comes before the increment. With the order reversed, the
                        // global start would never fire.
                        if (StartCounter == 0)
                            OnGlobalStartProcessing?.Invoke(diskImageEALStatus);

                        StartCounter++;
                        if (OnStartProcessing is _OnCallback startDevice) startDevice(diskImageEALStatus);
                    }
                    break;
                case 1004:
                    lock (StartCounterLock)
                    {
                        // Here the decrement comes first, so the global end fires only when the
                        // last outstanding start is closed. It fires before the per-device end
                        // callback for that same message. An end message without a matching start
                        // drives the counter below zero, and the global events for that run then
                        // stay out of step.
                        StartCounter--;
                        if (StartCounter == 0)
                            OnGlobalEndProcessing?.Invoke(diskImageEALStatus);

                        if (OnEndProcessing is _OnCallback endDevice) endDevice(diskImageEALStatus);
                    }
                    break;
            }
            return DiskImageEALStatus.ResultEnum.Success;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Processes all status events related to the EAL filesystem interpreters.
        /// </summary>
        /// <param name="diskImageEALStatus">The complete EAL status information.</param>
        private static DiskImageEALStatus.ResultEnum ProcessFsInterpreterStatus(DiskImageEALStatus diskImageEALStatus)
        {
            switch (diskImageEALStatus.Message)
            {
                // These callbacks return a ResultEnum, and that value goes back to the engine. An
                // unset callback counts as Success, so the operation goes on.
                case 18001: return OnCloneFile?.Invoke(diskImageEALStatus) ?? DiskImageEALStatus.ResultEnum.Success;
                case 18002: return OnReadData?.Invoke(diskImageEALStatus) ?? DiskImageEALStatus.ResultEnum.Success;
                case 18003: return OnReadSectors?.Invoke(diskImageEALStatus) ?? DiskImageEALStatus.ResultEnum.Success;
                case 18004: return OnFindDataInFile?.Invoke(diskImageEALStatus) ?? DiskImageEALStatus.ResultEnum.Success;
                case 18005: return OnScanForFileRecordEntries?.Invoke(diskImageEALStatus) ?? DiskImageEALStatus.ResultEnum.Success;
                case 18006: return OnScanForNamedFilesAndFolders?.Invoke(diskImageEALStatus) ?? DiskImageEALStatus.ResultEnum.Success;
                case 18007: return OnSetFileSecurityPermissions?.Invoke(diskImageEALStatus) ?? DiskImageEALStatus.ResultEnum.Success;
            }
            return DiskImageEALStatus.ResultEnum.Success;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Processes all status events related to the image process.
        /// </summary>
        /// <param name="diskImageEALStatus">The complete EAL status information.</param>
        private static DiskImageEALStatus.ResultEnum ProcessImageStatus(DiskImageEALStatus diskImageEALStatus)
        {
            switch (diskImageEALStatus.Message)
            {
                // Image callbacks are notifications only. This method always reports Success
                // whatever the callback does.
                case 7001: if (OnProcessUsedSectors is _OnCallback processUsedSectors) processUsedSectors(diskImageEALStatus); break;
                case 7002: if (OnProcessForensicSectors is _OnCallback forensicSectors) forensicSectors(diskImageEALStatus); break;
                case 7003: if (OnProcessImageRestore is _OnCallback imageRestore) imageRestore(diskImageEALStatus); break;
                case 7004: if (OnProcessRemainingSectors is _OnCallback remainingSectors) remainingSectors(diskImageEALStatus); break;
                case 7005: if (OnProcessSystemSectors is _OnCallback systemSectors) systemSectors(diskImageEALStatus); break;
                case 7006: if (OnProcessValidatePartitionSectors is _OnCallback validatePartitionSectors) validatePartitionSectors(diskImageEALStatus); break;
                case 7007: if (OnProcessValidateSystemSectors is _OnCallback validateSystemSectors) validateSystemSectors(diskImageEALStatus); break;
                case 7008: if (OnValidateImagefile is _OnCallback validateImageFile) validateImageFile(diskImageEALStatus); break;
                case 7009: if (OnDataChangeSize is _OnCallback dataChangeSize) dataChangeSize(diskImageEALStatus); break;
                case 7010: if (OnReadDataFromImage is _OnCallback readDataFromImage) readDataFromImage(diskImageEALStatus); break;
                case 7011: if (OnWaitForMountedDevice is _OnCallback waitMountedDevice) waitMountedDevice(diskImageEALStatus); break;
                case 7012: if (OnReadFileAndFoldersFromImage is _OnCallback readFilesFromImage) readFilesFromImage(diskImageEALStatus); break;
                case 7013: if (OnReadFileAndFoldersFromDevice is _OnCallback readFilesFromDevice) readFilesFromDevice(diskImageEALStatus); break;
                // Messages 7014 and 7015 reach the same throughput callbacks as backup messages
                // 25004 and 25005, so one handler receives both modules' messages.
                case 7014: if (OnDataThroughputWriting is _OnCallback throughputWriting) throughputWriting(diskImageEALStatus); break;
                case 7015: if (OnDataThroughputReading is _OnCallback throughputReading) throughputReading(diskImageEALStatus); break;
                // Message 7801 is dispatched even though it lies outside the 7001–7015 run above.
                case 7801: OnStartImageRestore?.Invoke(diskImageEALStatus); break;
            }
            return DiskImageEALStatus.ResultEnum.Success;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Processes all status events related to the internal status.
        /// </summary>
        /// <param name="diskImageEALStatus">The complete EAL status information.</param>
        private static DiskImageEALStatus.ResultEnum InternalStatus(DiskImageEALStatus diskImageEALStatus)
        {
            switch (diskImageEALStatus.Message)
            {
                // These internal messages are produced by this class itself around ValidateImage
                // and RestoreImage, not only by the engine.
                case EALInternalMessages.StartEngine: if (OnStartEALGlobalProcessing is _OnCallback OnInternalStartEALEngine) OnInternalStartEALEngine(diskImageEALStatus); break;
                case EALInternalMessages.StopEngine: OnEndEALGlobalProcessing?.Invoke(diskImageEALStatus); break;
            }
            return DiskImageEALStatus.ResultEnum.Success;
        }

        //*************************************************************************************************************************
        /// <summary>
        /// Resets subscribed callbacks to their default behavior by setting all delegate properties to null.
        /// </summary>
        public static void ResetAllCallbacks()
        {
            // Every callback goes back to null, which the dispatchers treat as absent.
            // Notifications are then skipped, and the interpreter queries fall back to Success.
            OnStartEALGlobalProcessing = null;                  //reserverd for future use
            OnEndEALGlobalProcessing = null;                    //reserverd for future use

            OnAllProgress = null;                               //all progress [in %]
            OnAllProgress = null;                               //all progress [in %]
            OnCurrentProgress = null;                           //current device progress [in %]
            OnWaitForNewDevice = null;                          //prepare for a new device
            OnStartProcessing = null;                           //start device processing 
            OnEndProcessing = null;                             //end device processing

            OnGlobalStartProcessing = null;                     //global start processing
            OnGlobalEndProcessing = null;                       //global end proceesing

            OnDetectDataCluster = null;                         //Detect data cluster...(HPA/DCO...)
            OnProcessSystemCall = null;                         //process system call
            OnFindFiles = null;                                 //find files...
            OnSearchInDirectory = null;                         //search in diectory...
            OnInitializeStorageDisks = null;                    //initialize storage disks...
            OnInitializeOpticalDisks = null;                    //initialize optical disks...
            OnInitializeFloppyDisks = null;                     //initialize floppy disks...
            OnInitializeStorageVolumes = null;                  //initialize storage volumes...
            OnProcessCopyFiles = null;                          //process copy files...
            OnUpdateSidRegistry = null;                         //update sid registry...
            OnUpdateSidFilesystem = null;                       //update sid filesystem...
            OnCollectCurrentDeviceInfo = null;                  //collect current device info...
            OnCollectTargetDeviceInfo = null;                   //collect target device info...
            OnSearchForAssumedDevices = null;                   //search for assumed devices
            InstallDetectedDevice = null;                       //install detected device
            InstallDetectedDeviceHardwareID = null;             //install detected device hardware id
            InstallDetectedDeviceDriver = null;                 //install detected device driver

            OnCloneFile = null;                                 //clone file...
            OnReadData = null;                                  //read data...
            OnReadSectors = null;                               //read sectors...
            OnFindDataInFile = null;                            //find data in file...
            OnScanForFileRecordEntries = null;                  //scan for file record entries...
            OnScanForNamedFilesAndFolders = null;               //scan for named files and folder...
            OnSetFileSecurityPermissions = null;                //set filesystem security permissions...

            OnIterateFilesAndFoldersFromDrive = null;           //iterate files and folders from driver...
            OnCalculateTotalStatus = null;                      //calculate total status...
            OnCreateBackup = null;                              //create backup...
            OnReadDataFromBackup = null;                        //read data from backup...
            OnValidateBackupFile = null;                        //validate backup file...
            OnProcessLargeFile = null;                          //process large file...
            OnProcessInitializeBackupFile = null;               //process initialize backup file...
            OnProcessCurrentFile = null;                        //process current file...
            OnBackupFileExist = null;                           //backup file exist...
            OnBackupFileNotFound = null;                        //backup file not found...
            OnTargetDeviceFullRemovable = null;                 //target device full (removable)...
            OnTargetDeviceFullNonRemovable = null;              //target device full (non removable)...
            OnBackupPasswordRequired = null;                    //backup password required
            OnInvalidTargetFreeSize = null;                     //invalid target free size...
            OnOverwriteTargetData = null;                       //overwrite target data...
            OnDataInBackupChanged = null;                       //data in backup changed...
            OnCouldNotOpenSourceFile = null;                    //could not open source file...
            OnCouldNotReadFromSourceFile = null;                //could not read from source file...
            OnSkipDamagedEntries = null;                        //skip damaged entries...
            OnOptionalHasSplittedAnBackupDevice = null;         //optional has splitted an backup device...

            OnProcessUsedSectors = null;                        //process used sectors...
            OnProcessForensicSectors = null;                    //process forensic sectors...
            OnProcessImageRestore = null;                       //process image restore...
            OnProcessRemainingSectors = null;                   //process remaining sectors...
            OnProcessSystemSectors = null;                      //process system sectors...
            OnProcessValidatePartitionSectors = null;           //process validate partition sectors
            OnProcessValidateSystemSectors = null;              //process validate system sectors
            OnValidateImagefile = null;                         //validate image file...
            OnDataChangeSize = null;                            //data change size...
            OnReadDataFromImage = null;                         //read data from image...
            OnWaitForMountedDevice = null;                      //wait for mounted device...
            OnReadFileAndFoldersFromImage = null;               //read files and folders from image...
            OnReadFileAndFoldersFromDevice = null;              //read files and folders from device...
            OnDataThroughputWriting = null;                     //data throughput writing...
            OnDataThroughputReading = null;                     //data throughput reading...
            OnStartImageRestore = null;                         //start image restore...
            OnIgnoreReadErrorsFromDevice = null;                //ignore read errors from device...
            OnCreateImageWithoutDataProtection = null;          //create image without data protection...
            OnSnapshotCacheOverflow = null;                     //snapshot cache overflow...
            OnDataProtectionChangedDuringProcessing = null;     //data protection changed during processing...
            OnOptionalShouldBeDataProtectionFallback = null;    //optional should be data protection fallback...
            OnOptionalVssSnapshotDriverFailed = null;           //optional vss snapshot driver failed...
            OnImageFileExist = null;                            //image file exist...
            OnImageFileNotFound = null;                         //image file not found...
            OnImageFileOnSourceVolume = null;                   //image file on source volume...
            OnImageFileOnTargetVolume = null;                   //image file on target volume...
            OnImagePasswordRequired = null;                     //image password required...
            OnChangeRestoredRegistriesOnly = null;              //change restored registries only...
            OnImageFileOnTargetDrive = null;                    //image file on target drive...
            OnTargetSourceIdentical = null;                     //target source identical...
            OnSourceVolumeWasAlsoBootable = null;               //source volume was also bootable...
            OnClearTargetDrive = null;                          //clear target drive...
            OnClearTargetDriveOnRecoveryPartition = null;       //clear target drive on recovery partition...
            OnDataInImageChanged = null;                        //data in image changed...
            OnConvertMultipleDiskVolume = null;                 //convert multiple disk volume...
            OnIdenticalSourceTargetImagefile = null;            //identical source target image file...
            OnDissolveVhdDiskSignatureCollision = null;         //dissolve vhd disk signature collision...
            OnTargetFilesystemDifferFromSource = null;          //target filesystem differ from source...
            OnDefineTargetVolumeSize = null;                    //define target volume size...
            OnCreateTargetDriveIdenticalWithSource = null;      //create target drive identical with source...
            OnProcessOnlyTheSelectedDisk = null;                //process only the selected disk...
            OnCannotBeReadImageOrPart = null;                   //cannot be read image or part ...
            OnCannotBeReadImagePartLastSplit = null;            //cannot be read image part lastsplit
            OnIgnoreSystemReservedBootmgrPartition = null;      //ignore system reserved or bootmgr partition...
            OnImagePartExists = null;                           //image part exists...
            OnOptionalHasSplittedAnImageDevice = null;          //optional has splitted an image device...
        }

        //*************************************************************************************************************************
        /// <summary>
        /// Processes the specified status message. This routine is called from CommunicationStatus() and redirects all event calls.
        /// </summary>
        /// <param name="message">The main status message ID which have to be processed.</param>
        /// <param name="status">The status state which have to be processed.</param>
        /// <param name="largeStatus">The large status state which have to be processed.</param>
        /// <param name="variable">The variable string which have to be processed.</param>
        /// <param name="globalScope">true if the status was called by a global call otherwise false</param>
        private static int ProcessStatus(ulong message, ulong status = 0, ulong largeStatus = 0, string variable = "", bool globalScope = true)
        {
            DiskImageEALStatus diskImageEALStatus = new DiskImageEALStatus(message, status, largeStatus, variable, globalScope);
            DiskImageEALStatus.ResultEnum result = DiskImageEALStatus.ResultEnum.Success;

            // Messages are routed by the module ID that DiskImageEALStatus derives from the
            // message value. IDs that match no module are ignored and answered with Success.
            switch (diskImageEALStatus.ModuleID)
            {
                //------------------------------ basement 
                case EALBaseModuleMessages.BaseIndex: result = ProcessBasementStatus(diskImageEALStatus); break;

                //------------------------------ system 
                case EALSystemModuleMessages.BaseIndex: result = ProcessSystemStatus(diskImageEALStatus); break;

                //------------------------------ image 
                case EALImageModuleMessages.BaseIndex: result = ProcessImageStatus(diskImageEALStatus); break;

                //------------------------------ fsinterpreter 
                case EALFsiModuleMessages.BaseIndex: result = ProcessFsInterpreterStatus(diskImageEALStatus); break;

                //------------------------------ backup
                case EALBackupModuleMessages.BaseIndex: result = ProcessBackupStatus(diskImageEALStatus); break;

                //------------------------------ internal
                case EALInternalMessages.BaseIndex: result = InternalStatus(diskImageEALStatus); break;
            }

            // This is the value handed back to the engine. Only the filesystem interpreter
            // callbacks can make it anything other than Success.
            return (int)result;
        }

        //*************************************************************************************************************************
        /// <summary>
        /// Forwards status information from the target engine to the corresponding status processor.
        /// This is the frontend receiver method for the TFP call function.
        /// </summary>
        /// <param name="param">Pointer to a COMMUNICATE_STATUS structure.</param>
        internal static int ProcessCommunicateStatus(IntPtr param)
        {
            COMMUNICATE_STATUS? status = (COMMUNICATE_STATUS?)Marshal.PtrToStructure(param, typeof(COMMUNICATE_STATUS));

            // A null structure makes the engine cancel, so that processing does not go on with
            // status it could not read.
            if (status == null || status.HasValue == false) return (int)StatusEnum.CalcelProcessing;

            //--------------------------------- main processing
            int result = 0;
            // One structure can carry a main message and a part message. Each is dispatched only
            // when it is not InvalidMessage; the main one is marked global scope and the part one
            // is not.
            if (status.Value.message != EALInternalMessages.InvalidMessage)
                result = ProcessStatus(status.Value.message, status.Value.status, status.Value.largeValue, status.Value.variableString, true);

            //--------------------------------- parted processing
            if (status.Value.partMessageID != EALInternalMessages.InvalidMessage)
                result = ProcessStatus(status.Value.partMessageID, status.Value.partStatus, status.Value.largeValue, status.Value.variableString, false);

            // When both messages are present, only the part message result reaches the engine and
            // the main result is discarded. When neither is present, the result is 0.
            return result;
        }

        //*************************************************************************************************************************
        /// <summary>
        /// Processes all status events related to the system process.
        /// </summary>
        /// <param name="diskImageEALStatus">The complete EAL status information.</param>
        private static DiskImageEALStatus.ResultEnum ProcessSystemStatus(DiskImageEALStatus diskImageEALStatus)
        {
            // System module callbacks are notifications only. Whatever they return, the engine is
            // told Success.
            switch (diskImageEALStatus.Message)
            {
                //----------------------------------- device detecting
                case EALSystemModuleMessages.DetectDataCluster: if (OnDetectDataCluster is _OnCallback onDetectDataCluster) onDetectDataCluster(diskImageEALStatus); break;
                case EALSystemModuleMessages.ProcessSystemCall: if (OnProcessSystemCall is _OnCallback processSystemCall) processSystemCall(diskImageEALStatus); break;
                case EALSystemModuleMessages.FindFiles: if (OnFindFiles is _OnCallback onFindFiles) onFindFiles(diskImageEALStatus); break;
                case EALSystemModuleMessages.SearchInDirectory: if (OnSearchInDirectory is _OnCallback searchInDirectory) searchInDirectory(diskImageEALStatus); break;
                case EALSystemModuleMessages.InitializeStorageDisks: if (OnInitializeStorageDisks is _OnCallback initializeStorageDisks) initializeStorageDisks(diskImageEALStatus); break;
                case EALSystemModuleMessages.InitializeOpticalDisks: if (OnInitializeOpticalDisks is _OnCallback initializeOpticalDisks) initializeOpticalDisks(diskImageEALStatus); break;
                case EALSystemModuleMessages.InitializeFloppyDisks: if (OnInitializeFloppyDisks is _OnCallback initializeFloppyDisks) initializeFloppyDisks(diskImageEALStatus); break;
                case EALSystemModuleMessages.InitializeStorageVolumes: if (OnInitializeStorageVolumes is _OnCallback initializeStorageVolumes) initializeStorageVolumes(diskImageEALStatus); break;
                case EALSystemModuleMessages.ProcessCopyFiles: if (OnProcessCopyFiles is _OnCallback copyFiles) copyFiles(diskImageEALStatus); break;
                case EALSystemModuleMessages.UpdateSidRegistry: if (OnUpdateSidRegistry is _OnCallback updateSidRegistry) updateSidRegistry(diskImageEALStatus); break;
                case EALSystemModuleMessages.UpdateSidFilesystem: if (OnUpdateSidFilesystem is _OnCallback updateSidFilesystem) updateSidFilesystem(diskImageEALStatus); break;
                case EALSystemModuleMessages.CollectCurrentDeviceInfo: if (OnCollectCurrentDeviceInfo is _OnCallback collectCurrentDeviceInfo) collectCurrentDeviceInfo(diskImageEALStatus); break;
                case EALSystemModuleMessages.CollectTargetDeviceInfo: if (OnCollectTargetDeviceInfo is _OnCallback collectTargetDeviceInfo) collectTargetDeviceInfo(diskImageEALStatus); break;
                case EALSystemModuleMessages.SearchForAssumedDevices: if (OnSearchForAssumedDevices is _OnCallback searchForAssumedDevices) searchForAssumedDevices(diskImageEALStatus); break;
                case EALSystemModuleMessages.InstallDetectedDevice: if (InstallDetectedDevice is _OnCallback installDetectedDevice) installDetectedDevice(diskImageEALStatus); break;
                case EALSystemModuleMessages.InstallDetectedDeviceHardwareID: if (InstallDetectedDeviceHardwareID is _OnCallback installDetectedDeviceHardwareID) installDetectedDeviceHardwareID(diskImageEALStatus); break;
                case EALSystemModuleMessages.InstallDetectedDeviceDriver: InstallDetectedDeviceDriver?.Invoke(diskImageEALStatus); break;
            }
            return DiskImageEALStatus.ResultEnum.Success;
        }

        #region PART_STORAGE
        //*************************************************************************************************************************
        /// <summary>
        /// Calls default initialization for all storage related collections.
        /// </summary>
        public void InitializeStorage()
        {
            InitializeStorage(storageInterface);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Sets the storage device types which have to be initialized.
        /// </summary>
        public void SetInitializedStorageDevices(ushort devices)
        {
            // The value is passed as raw flags. The cast in GetInitializedStorageDevices reads it
            // back as StorageDevice.
            SetInitializedStorageDevices(storageInterface, devices);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns the current count of all stored storage drives.
        /// </summary>
        public ulong GetDriveCount()
        {
            return GetDriveCount(storageInterface);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns the pointer to the initialized drive list.
        /// </summary>
        public nint GetDriveList()
        {
            return GetDriveList(storageInterface);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Indicates the model of an EAL drive object.
        /// </summary>
        /// <param name="drive">The EAL drive object.</param>
        public string GetDriveModel(nint drive)
        {
            // No capacity is passed to the native call here, so the text it writes must fit within
            // STRINGBUILDER_INITIAL_SIZE.
            StringBuilder model = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            GetDriveModel(drive, model);
            return model.ToString();
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Indicates the serial number of an EAL drive object.
        /// </summary>
        /// <param name="drive">The EAL drive object.</param>
        public string GetDriveSerialNumber(nint drive)
        {
            StringBuilder serial = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            GetDriveSerialNumber(drive, serial);
            return serial.ToString();
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Indicates the global unique id of an EAL drive object.
        /// </summary>
        /// <param name="drive">The EAL drive object.</param>
        public string GetDriveGuid(nint drive)
        {
            StringBuilder guid = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            GetDriveGuid(drive, guid);
            return guid.ToString();
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Indicates the name of an EAL drive object.
        /// </summary>
        /// <param name="volume">The EAL drive object.</param>
        public string GetDriveVolumeName(nint volume)
        {
            // The parameter is named volume but is passed as a drive object, as the summary
            // states.
            StringBuilder name = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            GetDriveVolumeName(volume, name);
            return name.ToString();
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Indicates the volume label of a filesystem stored in an EAL volume object.
        /// </summary>
        /// <param name="volume">The EAL volume object.</param>
        public string GetDriveVolumeLabel(nint volume)
        {
            StringBuilder label = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            GetDriveVolumeLabel(volume, label);
            return label.ToString();
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Rescans all detected storages for changes and uninitialized ones.
        /// </summary>
        public bool RescanDisks()
        {
            return RescanDisks(storageInterface);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Indicates whether storage item error information is available.
        /// </summary>
        public bool HasStorageErrorInformation()
        {
            return HasErrorInformation(storageInterface);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns storage item error information when available.
        /// </summary>
        public string GetStorageErrorInformation()
        {
            StringBuilder errorInformation = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            // Storage errors come from storageInterface. Image errors come from imageInterface,
            // and the two are kept apart.
            GetErrorInformation(storageInterface, errorInformation, errorInformation.Capacity);
            return errorInformation.ToString();
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns the list of accessible drives. If the list is not available it will be generated.
        /// </summary>
        /// <param name="refresh">true if the list has to be refreshed otherwise false.</param>
        /// <param name="wantedDevices">The wanted storage devices which have to be returned in the list. Default = storage devices, optical disks, floppy disks and unknown devices</param>
        public DriveList GetDriveList(bool refresh = false, StorageDevice wantedDevices = StorageDevice.DefaultDevices)
        {
            // Every call wraps the native list in a new DriveList. Whether the list is reused or
            // rebuilt is decided natively by refresh.
            return new DriveList(GetStorageDriveList(storageInterface, refresh, (ushort)wantedDevices));
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns the list of accessible volumes. If the list is not available it will be generated.
        /// </summary>
        /// <param name="refresh">true if the list has to be refreshed otherwise false.</param>
        /// <param name="wantedDevices">The wanted storage devices which have to be returned in the list. Default = storage devices, optical disks, floppy disks and unknown devices</param>
        public VolumeList GetVolumeList(bool refresh = false, StorageDevice wantedDevices = StorageDevice.DefaultDevices)
        {
            // The second argument false is passed to every VolumeList built in this class.
            return new VolumeList(GetStorageVolumeList(storageInterface, refresh, (ushort)wantedDevices), false);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns the list of accessible, initialized drives. Depends on storage device type initialization the list might be empty.
        /// </summary>
        public DriveList GetInitializedDriveList()
        {
            // The list holds only drives of the types set through SetInitializedStorageDevices. It
            // is empty when none match.
            return new DriveList(GetInitializedDrives(storageInterface));
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns the list of accessible, initialized volumes. Depends on storage device type initialization the list might be empty.
        /// </summary>
        public VolumeList GetInitializedVolumeList()
        {
            return new VolumeList(GetInitializedVolumes(storageInterface), false);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Returns the currently initialized storage device types.
        /// </summary>
        public StorageDevice GetInitializedStorageDevices()
        {
            // The native ushort is cast straight to the flags enum, so bits without a named value
            // are kept.
            return (StorageDevice)GetInitializedStorageDevices(storageInterface);
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Looks up a available volume using its drive letter
        /// </summary>
        /// <param name="driveLetter">The drive letter to use for the lookup.</param>        
        public Volume? FindStorageVolume(char driveLetter)
        {
            nint volume = StorageFindVolumeByLetter(storageInterface, driveLetter);
            // A zero handle means no match and yields null rather than a wrapper around an invalid
            // pointer.
            return volume != IntPtr.Zero ? new Volume(volume) : null;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Looks up a available volume using its name or label or guid.
        /// </summary>
        /// <param name="identifier">The identifier string (e.g. a path) to use for the lookup.</param>
        /// <param name="identifierType">The type which have to be used for the lookup.</param>
        public Volume? FindStorageVolume(string identifier, StringIdentifier identifierType)
        {
            nint volume = StorageFindVolumeByString(storageInterface, identifier, (ushort)identifierType);
            // Null means no volume matched the identifier for the given identifier type.
            return volume != IntPtr.Zero ? new Volume(volume) : null;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Looks up a available drive using its device number or serial.
        /// </summary>
        /// <param name="driveNumber">The device number which have to be used for the lookup.</param>
        public Drive? FindStorageDrive(uint driveNumber)
        {
            nint drive = StorageFindDriveByNumber(storageInterface, driveNumber);
            // Null means no drive has this number.
            return drive != IntPtr.Zero ? new Drive(drive) : null;
        }
        //*************************************************************************************************************************
        /// <summary>
        /// Looks up a available drive using its serial numner or guid.
        /// </summary>
        /// <param name="identifier">The identifier string (e.g. a path) to use for the lookup.</param>
        /// <param name="identifierType">The type which have to be used for the lookup.</param>
        public Drive? FindStorageDrive(string identifier, StringIdentifier identifierType)
        {
            nint drive = StorageFindDriveByString(storageInterface, identifier, (ushort)identifierType);
            // Null means no drive matched the identifier.
            return drive != IntPtr.Zero ? new Drive(drive) : null;
        }
        #endregion
    }
}
