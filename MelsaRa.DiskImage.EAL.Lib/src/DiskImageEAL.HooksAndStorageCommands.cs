/*
 * Managed storage front end for a native disk-image engine. Process-wide state lives in static
 * fields: native interface handles, callback hooks that start as null, and an error-handling
 * policy. These are shared by every instance. Each storage method passes storageInterface and the
 * diskImageObject handle of its Drive, Volume, Region or DriveList argument to a native call and
 * returns the native result code. When the call hands back a pointer, a zero pointer becomes null
 * and any other value is wrapped in a new Region or Volume. Format and StorageChkdsk also convert
 * a managed progress delegate into a native one and bracket the call with ProcessStatus
 * notifications.
 */
using System.Runtime.InteropServices;
using System.Text;
using CompressionTypes = MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.CompressionTypes;
using ChecksumTypes = MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.ChecksumTypes;
using AlignmentType = MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.AlignmentType;
using FileSystemType = MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemType;

namespace MelsaRa.DiskImage.EAL.Lib;

public partial class DiskImageEAL
{
    /// <summary>
    /// Process-wide native handle that every storage wrapper below passes as its first argument. It
    /// starts as zero, and each call uses whatever value the field holds at that moment.
    /// </summary>
    public static nint storageInterface = IntPtr.Zero;
    public static nint imageInterface = IntPtr.Zero;
    public static nint backupInterface = IntPtr.Zero;

    /// <summary>
    /// Backup-related hooks. They are public static, so one assignment affects every DiskImageEAL
    /// instance, and each stays null until code assigns a delegate.
    /// </summary>
    public static _OnBackupCallback OnBackupFileExist = null;
    public static _OnBackupCallback OnBackupFileNotFound = null;
    public static _OnBackupCallback OnTargetDeviceFullRemovable = null;
    public static _OnBackupCallback OnTargetDeviceFullNonRemovable = null;
    public static _OnBackupCallback OnBackupPasswordRequired = null;
    public static _OnBackupCallback OnInvalidTargetFreeSize = null;
    public static _OnBackupCallback OnOverwriteTargetData = null;
    public static _OnBackupCallback OnDataInBackupChanged = null;
    public static _OnBackupCallback OnCouldNotOpenSourceFile = null;
    public static _OnBackupCallback OnCouldNotReadFromSourceFile = null;
    public static _OnBackupCallback OnSkipDamagedEntries = null;
    public static _OnBackupCallback OnOptionalHasSplittedAnBackupDevice = null;

    /// <summary>
    /// Image-related hooks. Like the backup hooks, they are process-wide and null until assigned.
    /// </summary>
    public static _OnImageCallback OnCreateImageWithoutDataProtection = null;
    public static _OnImageCallback OnSnapshotCacheOverflow = null;
    public static _OnImageCallback OnDataProtectionChangedDuringProcessing = null;
    public static _OnImageCallback OnOptionalShouldBeDataProtectionFallback = null;
    public static _OnImageCallback OnOptionalVssSnapshotDriverFailed = null;
    public static _OnImageCallback OnImageFileExist = null;
    public static _OnImageCallback OnImageFileNotFound = null;
    public static _OnImageCallback OnImageFileOnSourceVolume = null;
    public static _OnImageCallback OnImageFileOnTargetVolume = null;
    public static _OnImageCallback OnImagePasswordRequired = null;
    public static _OnImageCallback OnChangeRestoredRegistriesOnly = null;
    public static _OnImageCallback OnImageFileOnTargetDrive = null;
    public static _OnImageCallback OnTargetSourceIdentical = null;
    public static _OnImageCallback OnSourceVolumeWasAlsoBootable = null;
    public static _OnImageCallback OnClearTargetDrive = null;
    public static _OnImageCallback OnClearTargetDriveOnRecoveryPartition = null;
    public static _OnImageCallback OnDataInImageChanged = null;
    public static _OnImageCallback OnConvertMultipleDiskVolume = null;
    public static _OnImageCallback OnIdenticalSourceTargetImagefile = null;
    public static _OnImageCallback OnDissolveVhdDiskSignatureCollision = null;
    public static _OnImageCallback OnTargetFilesystemDifferFromSource = null;
    public static _OnImageCallback OnDefineTargetVolumeSize = null;
    public static _OnImageCallback OnCreateTargetDriveIdenticalWithSource = null;
    public static _OnImageCallback OnProcessOnlyTheSelectedDisk = null;
    public static _OnImageCallback OnCannotBeReadImageOrPart = null;
    public static _OnImageCallback OnCannotBeReadImagePartLastSplit = null;
    public static _OnImageCallback OnIgnoreSystemReservedBootmgrPartition = null;
    public static _OnImageCallback OnImagePartExists = null;
    public static _OnImageCallback OnOptionalHasSplittedAnImageDevice = null;
    public static _OnImageCallback OnIgnoreReadErrorsFromDevice = null;

    /// <summary>
    /// Evaluated once, on the first read of Value, and cached for the process. It is true only when
    /// the library loads through the assembly's search rules and exports FreeEalEntry. A failed
    /// load short-circuits the &amp;&amp; so the export lookup is skipped.
    /// </summary>
    private static readonly Lazy<bool> HasFreeEalEntry = new(() =>
        NativeLibrary.TryLoad("oodieal.dll", typeof(DiskImageEAL).Assembly, null, out nint handle) &&
        NativeLibrary.TryGetExport(handle, "FreeEalEntry", out _));

    // Decides what happens when an unhandled internal error surfaces at a
    // boundary. Process-wide; defaults to Report.
    public static SilentEngineErrorPolicy SilentEngineErrorHandling { get; set; } = SilentEngineErrorPolicy.Report;

    /// <summary>
    /// General progress and processing hooks. They share the same process-wide, null-by-default
    /// lifetime as the groups above.
    /// </summary>
    public static _OnCallback OnIterateFilesAndFoldersFromDrive = null;
    public static _OnCallback OnCalculateTotalStatus = null;
    public static _OnCallback OnCreateBackup = null;
    public static _OnCallback OnReadDataFromBackup = null;
    public static _OnCallback OnValidateBackupFile = null;
    public static _OnCallback OnProcessLargeFile = null;
    public static _OnCallback OnProcessInitializeBackupFile = null;
    public static _OnCallback OnProcessCurrentFile = null;
    public static _OnCallback OnAllProgress = null;
    public static _OnCallback OnCurrentProgress = null;
    public static _OnCallback OnWaitForNewDevice = null;
    public static _OnCallback OnStartProcessing = null;
    public static _OnCallback OnEndProcessing = null;
    public static _OnCallback OnGlobalStartProcessing = null;
    public static _OnCallback OnGlobalEndProcessing = null;
    public static int StartCounter = 0;
    /// <summary>
    /// Private lock object. StartCounter itself is public, so nothing shown here makes its updates
    /// go through this lock.
    /// </summary>
    private static readonly object StartCounterLock = new object();
    public static _OnCallback OnCloneFile = null;
    public static _OnCallback OnReadData = null;
    public static _OnCallback OnReadSectors = null;
    public static _OnCallback OnFindDataInFile = null;
    public static _OnCallback OnScanForFileRecordEntries = null;
    public static _OnCallback OnScanForNamedFilesAndFolders = null;
    public static _OnCallback OnSetFileSecurityPermissions = null;

    public static _OnCallback OnProcessUsedSectors = null;
    public static _OnCallback OnProcessForensicSectors = null;
    public static _OnCallback OnProcessImageRestore = null;
    public static _OnCallback OnProcessRemainingSectors = null;
    public static _OnCallback OnProcessSystemSectors = null;
    public static _OnCallback OnProcessValidatePartitionSectors = null;
    public static _OnCallback OnProcessValidateSystemSectors = null;
    public static _OnCallback OnValidateImagefile = null;
    public static _OnCallback OnDataChangeSize = null;
    public static _OnCallback OnReadDataFromImage = null;
    public static _OnCallback OnWaitForMountedDevice = null;
    public static _OnCallback OnReadFileAndFoldersFromImage = null;
    public static _OnCallback OnReadFileAndFoldersFromDevice = null;
    public static _OnCallback OnDataThroughputWriting = null;
    public static _OnCallback OnDataThroughputReading = null;
    public static _OnCallback OnStartImageRestore = null;
    public static _OnCallback OnStartEALGlobalProcessing = null;
    public static _OnCallback OnEndEALGlobalProcessing = null;

    public static _OnCallback OnDetectDataCluster = null;
    public static _OnCallback OnProcessSystemCall = null;
    public static _OnCallback OnFindFiles = null;
    public static _OnCallback OnSearchInDirectory = null;
    public static _OnCallback OnInitializeStorageDisks = null;
    public static _OnCallback OnInitializeOpticalDisks = null;
    public static _OnCallback OnInitializeFloppyDisks = null;
    public static _OnCallback OnInitializeStorageVolumes = null;
    public static _OnCallback OnProcessCopyFiles = null;
    public static _OnCallback OnUpdateSidRegistry = null;
    public static _OnCallback OnUpdateSidFilesystem = null;
    public static _OnCallback OnCollectCurrentDeviceInfo = null;
    public static _OnCallback OnCollectTargetDeviceInfo = null;
    public static _OnCallback OnSearchForAssumedDevices = null;
    public static _OnCallback InstallDetectedDevice = null;
    public static _OnCallback InstallDetectedDeviceHardwareID = null;
    public static _OnCallback InstallDetectedDeviceDriver = null;

    /// <summary>
    /// Backed by ushort so a member can be passed to the native side as a 16-bit value, as the
    /// (ushort) casts below do for the other enums.
    /// </summary>
    public enum ChecksumTypes : ushort
    {
        NonHashFunction = 0x0,
        MD5HashFunction = 0x1,
        SHA1HashFunction = 0x2,
        SHA2HashFunction256Bit = 0x3,
        SHA2HashFunction512Bit = 0x4,
        CRC32HashFunction = 0x5,
        CRC16HashFunction = 0x6
    }

    public enum CompressionTypes : ushort
    {
        NonCompression = 0x0,
        LZNT1Standard = 0x1,
        LZNT1Maximum = 0x2,
        BZIP2BlockSize1K = 0x3,
        BZIP2BlockSize4K = 0x4,
        BZIP2BlockSize9K = 0x5,
        ZIPDeflateCompression = 0x6,
        CompressVHD = 0x7,
        CompressVHDX = 0x8
    }

    /// <summary>
    /// Flag values combine with |. For example, OverwriteTargetData | SkipDamagedEntries is 0x100 |
    /// 0x2000 = 0x2100, and NoParameterFlag (0) means none are set.
    /// </summary>
    [Flags]
    public enum BackupEngineParameter
    {
        NoParameterFlag = 0x000,
        PostProcessValidateBackup = 0x008,
        ChangeInitialCondition = 0x010,                      // change the conditions from the loaded bmr-XML
        IgnoreReadErrors = 0x040,
        IgnoreInvalidFreeSizeAppointment = 0x080,
        OverwriteTargetData = 0x100,
        IgnoreSnapshotCacheOverflow = 0x200,
        IgnoreDataModification = 0x400,
        OverwriteBackupAutomatically = 0x800,
        ConsiderSecurityPermissions = 0x1000,
        SkipDamagedEntries = 0x2000
    }

    public enum BackupType : ushort
    {
        NonBackup = 0,
        ExtendedZIPFileBackup = 1,                          // zip streaming format to create a single file backup
        FileBackupV2 = 2                                    // multi file backup with diverse formats
    }

    /// <summary>
    /// These are plain values rather than [Flags]. Each call below casts the chosen member to
    /// ushort, so DefaultWindowsAlignment travels as 1.
    /// </summary>
    public enum AlignmentType : ushort
    {
        NoAlignment = 0,                                    // the file copy function based on block copy functions without any alignment
        DefaultWindowsAlignment = 1,                        // partition alignment to standard windows default cylinders (boundaries dividible by 32 KiB)
        CHSAlignment = 2,                                   // partition alignment based on CHS (cylinder-head-sector) boundaries taken from the system (dividible CSH byte end value)
        SSDAlignment = 4                                    // partition alignment mostly 4 MiB for a device (dividible by 4 MiB), so that is should be optimal for alignment on SSD devices as well
    }

    /// <summary>
    /// Managed copy of one native SYSTEM_CALLBACK_INFO record, built by WrapSystemCallback. Percent
    /// is null when the native record reports no percentage, and Output is null when the native
    /// string pointer is zero.
    /// </summary>
    public sealed class SystemCallbackInfo
    {
        public SystemCallbackCommand Command { get; init; }
        public uint SubAction { get; init; }
        public uint? Percent { get; init; }
        public string Output { get; init; }
        public uint OutputLines { get; init; }

        /// <summary>
        /// Omits each missing piece. With Percent 42 and Output "done" the result is
        /// "&lt;Command&gt; 42% 'done'". With no percent and an empty or null Output, it is just
        /// the command name.
        /// </summary>
        public override string ToString()
        {
            string lead = $"{Command}";
            string progress = Percent.HasValue ? $" {Percent.Value}%" : string.Empty;
            string output = string.IsNullOrEmpty(Output) ? string.Empty : " '" + Output + "'";
            return lead + progress + output;
        }
    }

    /// <summary>
    /// Returns null for a null delegate so the native side receives no callback at all. Otherwise
    /// the returned lambda reads the native struct at infoPointer, copies it into a
    /// SystemCallbackInfo, and maps the managed true/false to 1/0. Any exception thrown while
    /// marshaling or inside the user delegate is swallowed and reported as 1, so managed exceptions
    /// never unwind into native frames. Callers must keep the returned delegate reachable for the
    /// whole native call, which is what the GC.KeepAlive calls below do.
    /// </summary>
    private static TFPSystemCallback WrapSystemCallback(_OnSystemCallback onSystemCallback)
    {
        if (onSystemCallback == null)
            return null;

        return infoPointer =>
        {
            try
            {
                SYSTEM_CALLBACK_INFO raw = Marshal.PtrToStructure<SYSTEM_CALLBACK_INFO>(infoPointer);
                SystemCallbackInfo info = new SystemCallbackInfo
                {
                    Command    = (SystemCallbackCommand)raw.Command,
                    SubAction  = raw.SubAction,
                    Percent    = raw.HasPercent ? raw.Percent : null,
                    Output     = raw.Output != IntPtr.Zero ? Marshal.PtrToStringUni(raw.Output) : null,
                    OutputLines = raw.OutputLines
                };

                return onSystemCallback(info) ? 1 : 0;
            }
            catch
            {
                return 1;        // never break the engine's call stack
            }
        };
    }

    ////////////////////////////////////////////////////
    //
    // DISK IMAGE CALLBACK COMMANDS, SET COMMAND ENTRIES
    //
    ////////////////////////////////////////////////////

    public struct COMMUNICATE_STATUS
    {
        /// <summary>
        /// Marshaled with the default sequential layout, so field order and the ulong widths must
        /// match the native struct exactly. Reordering or resizing a field shifts every later
        /// field.
        /// </summary>
        public ulong status;
        public ulong message;
        public ulong largeValue;
        public ulong partMessageID;
        public ulong partStatus;

        /// <summary>
        /// Marshaled as a pointer to a NUL-terminated UTF-16 string, not inline characters.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string variableString;
    }

    public struct COMMUNICATE_CALLBACK
    {
        /// <summary>
        /// The three nint fields are pointer-sized, so this layout differs between 32-bit and
        /// 64-bit processes.
        /// </summary>
        public ulong messageID;
        public nint bufferToShow;
        public nint bufferToFill;
        public nint bufferSize;
    }

    /// <summary>
    /// Static fields in a nested private class keep any delegate assigned to them rooted for the
    /// process lifetime, so the garbage collector cannot reclaim one that native code may still
    /// call.
    /// </summary>
    private static class Callbacks
    {
        public static TFPCommunicateStatus CommunicateStatus = null;
        public static TFPCommunicateCallback CommunicateCallback = null;
        public static Func<string, SilentEngineError> CommunicateError = null;
    }

    //
    // ENA DISK IMAGE STORAGE COMMANDS
    //

    public Region FindStorageRegion(uint driveNumber, ulong regionStart)
    {
        // A zero pointer from the native lookup means no region matched and is returned as null,
        // so callers must check the result before use.
        IntPtr regionPtr = StorageFindRegionByDriveAndOffset(storageInterface, driveNumber, regionStart);
        if (regionPtr != IntPtr.Zero)
            return new Region(regionPtr);
        else
            return null;
    }

    /// <summary>
    /// The enum is narrowed to ushort for the native call. A zero pointer again yields null.
    /// </summary>
    public Region FindStorageRegion(string identifier, StringIdentifier identifierType, ulong regionStart)
    {
        IntPtr regionPtr = StorageFindRegionByString(storageInterface, identifier, (ushort)identifierType, regionStart);
        if (regionPtr != IntPtr.Zero)
            return new Region(regionPtr);
        else
            return null;
    }

    public List<char> GetStorageUnusedDriveLetters()
    {
        // Only the first character of each non-empty entry is kept, so an entry "E:" contributes
        // 'E'. Empty entries are skipped, and an empty native list gives an empty result.
        List<string> list = ToStringList(GetStorageUnusedDriveLetters(storageInterface), true);
        List<char> listChar = new List<char>();
        foreach (string item in list)
        {
            if (item.Length > 0)
                listChar.Add(item[0]);
        }
        return listChar;
    }

    public char GetNextUnusedDriveLetter()
    {
        return GetNextUnusedDriveLetter(storageInterface);
    }

    public int AssignDriveLetter(Volume volume, char driveLetter)
    {
        return AssignDriveLetter(storageInterface, volume.diskImageObject, driveLetter);
    }

    public int AssignDriveLetterFromOfflineOperatingSystem(Volume offlineOperatingSystem = null)
    {
        // A null volume is sent as a zero handle, letting the native side decide what to do
        // without a specific offline system.
        return AssignDriveLetterFromOfflineOperatingSystem(
            storageInterface, offlineOperatingSystem != null ? offlineOperatingSystem.diskImageObject : IntPtr.Zero);
    }

    /// <summary>
    /// MBR form: the partition type is a single byte. The out volume is null whenever the native
    /// call leaves the pointer at zero, whatever result code it returns.
    /// </summary>
    public int CreatePartition(Region region, ulong partitionSize, byte partitionType, out Volume createdVolume,
        AlignmentType alignment = AlignmentType.DefaultWindowsAlignment, char driveLetter = '\0')
    {
        IntPtr newVolumePtr = IntPtr.Zero;
        int nResult = CreatePartitionInRegion(
            storageInterface, region.diskImageObject, partitionSize, partitionType, (ushort)alignment, driveLetter, ref newVolumePtr);

        createdVolume = (newVolumePtr == IntPtr.Zero) ? null : new Volume(newVolumePtr);
        return nResult;
    }

    /// <summary>
    /// Same as the region overload, but the caller gives an explicit start offset on the drive
    /// instead of an existing region.
    /// </summary>
    public int CreatePartition(Drive drive, ulong partitionBegin, ulong partitionSize, byte partitionType, out Volume createdVolume,
        AlignmentType alignment = AlignmentType.DefaultWindowsAlignment, char driveLetter = '\0')
    {
        IntPtr newVolumePtr = IntPtr.Zero;
        int nResult = CreatePartitionOnDrive(
            storageInterface, drive.diskImageObject, partitionBegin, partitionSize, partitionType, (ushort)alignment, driveLetter, ref newVolumePtr);

        createdVolume = (newVolumePtr == IntPtr.Zero) ? null : new Volume(newVolumePtr);
        return nResult;
    }

    /// <summary>
    /// GPT form: the type Guid goes across as its default ToString text, 36 hyphenated lowercase
    /// hex characters, together with the partition name.
    /// </summary>
    public int CreatePartition(Drive drive, ulong partitionBegin, ulong partitionSize, Guid partitionType, string partitionName,
        out Volume createdVolume, AlignmentType alignment = AlignmentType.DefaultWindowsAlignment, char driveLetter = '\0')
    {
        IntPtr newVolumePtr = IntPtr.Zero;
        int nResult = CreatePartitionGpt(
            storageInterface, drive.diskImageObject, partitionBegin, partitionSize, partitionType.ToString(), partitionName, (ushort)alignment, driveLetter, ref newVolumePtr);

        createdVolume = (newVolumePtr == IntPtr.Zero) ? null : new Volume(newVolumePtr);
        return nResult;
    }

    /// <summary>
    /// The out region receives the unallocated space the native call reports after deletion, or
    /// null if the pointer stays zero.
    /// </summary>
    public int DeletePartition(Region regionToDelete, out Region unallocatedRegion)
    {
        IntPtr unallocPtr = IntPtr.Zero;
        int nResult = DeletePartition(storageInterface, regionToDelete.diskImageObject, ref unallocPtr);

        unallocatedRegion = (unallocPtr == IntPtr.Zero) ? null : new Region(unallocPtr);
        return nResult;
    }

    public int GrowPartition(Volume volumeToGrow, long bytesToGrow)
    {
        return GrowPartition(storageInterface, volumeToGrow.diskImageObject, bytesToGrow);
    }

    public int SetPartitionActive(Volume partition, bool setActive = true)
    {
        return SetPartitionActive(storageInterface, partition.diskImageObject, setActive);
    }

    public int SetPartitionType(Volume partition, byte partitionType)
    {
        return SetPartitionType(storageInterface, partition.diskImageObject, partitionType);
    }

    /// <summary>
    /// GPT overload: the Guid travels as its hyphenated string form rather than as a byte.
    /// </summary>
    public int SetPartitionType(Volume partition, Guid partitionType)
    {
        return SetPartitionTypeGpt(storageInterface, partition.diskImageObject, partitionType.ToString());
    }

    /// <summary>
    /// Begin and size are passed by reference, so any aligned values the native call writes back
    /// land directly in the caller's variables.
    /// </summary>
    public int AlignPartitionParameter(
        Drive drive, ref ulong partitionBegin, ref ulong partitionSize, AlignmentType alignment = AlignmentType.DefaultWindowsAlignment)
    {
        return AlignPartitionParameter(
            storageInterface, drive.diskImageObject, ref partitionBegin, ref partitionSize, (ushort)alignment);
    }

    public bool IsVolumeSizeAligned(Volume volume, ulong volumeSize)
    {
        return IsVolumeSizeInAlignedVolumeSize(storageInterface, volume.diskImageObject, volumeSize);
    }

    public void DetectAndSetDriveAlignment(Drive drive)
    {
        DetectAndSetDriveAlignment(storageInterface, drive.diskImageObject);
    }

    public int ClearDrive(Drive drive, bool driveIsSuperFloppy = false)
    {
        return ClearDrive(storageInterface, drive.diskImageObject, driveIsSuperFloppy);
    }

    public int InitializeMBR(Drive drive)
    {
        return InitializeMBR(storageInterface, drive.diskImageObject);
    }

    public int InitializeGPT(Drive drive,
        ulong msftReservedOffset = 0, ulong msftReservedSize = 0,
        ulong efiSystemPartitionOffset = 0, ulong efiSystemPartitionSize = 0,
        ulong recoveryPartition1Offset = 0, ulong recoveryPartition1Size = 0,
        ulong recoveryPartition2Offset = 0, ulong recoveryPartition2Size = 0,
        ulong recoveryPartition3Offset = 0, ulong recoveryPartition3Size = 0)
    {
        return InitializeGPT(storageInterface, drive.diskImageObject,
            msftReservedOffset, msftReservedSize, efiSystemPartitionOffset, efiSystemPartitionSize,
            recoveryPartition1Offset, recoveryPartition1Size,
            recoveryPartition2Offset, recoveryPartition2Size,
            recoveryPartition3Offset, recoveryPartition3Size);
    }

    public bool IsSuperFloppy(Drive drive)
    {
        return IsSuperFloppy(storageInterface, drive.diskImageObject);
    }

    /// <summary>
    /// The managed callback is wrapped first so the same native delegate instance is both passed
    /// and kept alive. ProcessStatus runs with 99001 before the call and 99002 in finally, so the
    /// second notification is sent even when the call throws. The native result is returned from
    /// inside the try; finally still runs before the method exits. If anything throws, the
    /// exception is swallowed and -1 is returned.
    /// </summary>
    public int Format(Volume volume, FileSystemType fileSystemType, bool quickFormat = true, bool enableCompression = false,
        bool forceDismount = false, uint allocationUnitSize = 0, string label = null, _OnSystemCallback onSystemCallback = null)
    {
        TFPSystemCallback nativeCallback = WrapSystemCallback(onSystemCallback);
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return FormatVolume(
                storageInterface, volume.diskImageObject, quickFormat, enableCompression, forceDismount,
                (ushort)fileSystemType, allocationUnitSize, label,
                nativeCallback, CommunicateStatus, CommunicateCallback);
        }
        catch
        {}
        finally
        {
            // Keeps the wrapped delegate reachable until the native call has returned. Without
            // this, the collector could reclaim it while native code still holds its function
            // pointer.
            GC.KeepAlive(nativeCallback);
            ProcessStatus(99002, 0, 0, string.Empty, true);
        }
        return -1;
    }

    /// <summary>
    /// Same bracket as Format: wrap the callback, send 99001, call native, then keep the delegate
    /// alive and send 99002 in finally. An exception is swallowed and gives -1.
    /// </summary>
    public int StorageChkdsk(Volume volume, bool correctErrors = false, bool verbose = false, bool checkOnlyIfDirty = false,
        bool locateBadSectors = false, _OnSystemCallback onSystemCallback = null)
    {
        TFPSystemCallback nativeCallback = WrapSystemCallback(onSystemCallback);
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return StorageChkdsk(
                storageInterface, volume.diskImageObject, correctErrors, verbose, checkOnlyIfDirty, locateBadSectors,
                nativeCallback, CommunicateStatus, CommunicateCallback);
        }
        catch
        { }
        finally
        {
            GC.KeepAlive(nativeCallback);
            ProcessStatus(99002, 0, 0, string.Empty, true);
        }
        return -1;
    }

    public int SetVolumeLabel(Volume volume, string volumeLabel)
    {
        return SetStorageVolumeLabel(storageInterface, volume.diskImageObject, volumeLabel);
    }

    /// <summary>
    /// Each null target is sent as a zero handle, so a caller can name just a drive, a volume or a
    /// region and leave the others out.
    /// </summary>
    public int StorageFillDiskSectors(Drive drive = null, Volume volume = null, Region region = null, int valueToFill = 0)
    {
        return StorageFillDiskSectors(storageInterface,
            drive != null ? drive.diskImageObject : IntPtr.Zero,
            volume != null ? volume.diskImageObject : IntPtr.Zero,
            region != null ? region.diskImageObject : IntPtr.Zero,
            valueToFill);
    }

    /// <summary>
    /// Same null-to-zero mapping as StorageFillDiskSectors for the three optional targets.
    /// </summary>
    public int StorageFillUnusedDiskSectors(Drive drive = null, Volume volume = null, Region region = null, int valueToFill = 0)
    {
        return StorageFillUnusedDiskSectors(storageInterface,
            drive != null ? drive.diskImageObject : IntPtr.Zero,
            volume != null ? volume.diskImageObject : IntPtr.Zero,
            region != null ? region.diskImageObject : IntPtr.Zero,
            valueToFill);
    }

    public bool SupportsDynamicDisks()
    {
        return SupportDynamicDisks(storageInterface);
    }

    public bool SupportsGPTDisks()
    {
        return SupportGPTDisks(storageInterface);
    }

    public int ConvertDiskToDynamic(Drive drive)
    {
        return ConvertDiskToDynamic(storageInterface, drive.diskImageObject);
    }

    public int ConvertDynamicDiskToBasic(Drive dynamicDrive)
    {
        return ConvertDynamicDiskToBasic(storageInterface, dynamicDrive.diskImageObject);
    }

    public int ImportDynamicDisks(DriveList drives)
    {
        return ImportDynamicDisks(storageInterface, drives.diskImageObject);
    }

    public int CreateSimpleVolume(Drive dynamicDrive, ulong volumeSize, out Volume createdVolume, char driveLetter = '\0')
    {
        IntPtr newVolumePtr = IntPtr.Zero;
        int nResult = CreateSimpleVolume(storageInterface, dynamicDrive.diskImageObject, volumeSize, driveLetter, ref newVolumePtr);

        createdVolume = (newVolumePtr == IntPtr.Zero) ? null : new Volume(newVolumePtr);
        return nResult;
    }

    public int CreateStripedVolume(DriveList drives, ulong volumeSize, out Volume createdVolume, char driveLetter = '\0')
    {
        IntPtr newVolumePtr = IntPtr.Zero;
        int nResult = CreateStripedVolume(storageInterface, drives.diskImageObject, volumeSize, driveLetter, ref newVolumePtr);

        createdVolume = (newVolumePtr == IntPtr.Zero) ? null : new Volume(newVolumePtr);
        return nResult;
    }

    public int CreateMirroredVolume( Drive dynamicDrive1, Drive dynamicDrive2, ulong volumeSize, out Volume createdVolume, char driveLetter = '\0')
    {
        IntPtr newVolumePtr = IntPtr.Zero;
        int nResult = CreateMirroredVolume(storageInterface, dynamicDrive1.diskImageObject, dynamicDrive2.diskImageObject, volumeSize, driveLetter, ref newVolumePtr);

        createdVolume = (newVolumePtr == IntPtr.Zero) ? null : new Volume(newVolumePtr);
        return nResult;
    }

    /// <summary>
    /// A null or empty sizes array returns -1 without calling native code, with createdVolume
    /// already set to null. Otherwise the array length is sent as the per-drive count, so three
    /// drives' sizes give a count of 3.
    /// </summary>
    public int CreateSpannedVolume(DriveList drives, ulong[] sizesPerDrive, ulong volumeSize, out Volume createdVolume, char driveLetter = '\0')
    {
        IntPtr newVolumePtr = IntPtr.Zero;
        createdVolume = null;
        if (sizesPerDrive == null || sizesPerDrive.Length == 0)
            return -1;
        int nResult = CreateSpannedVolume(storageInterface,
            drives.diskImageObject, sizesPerDrive, (uint)sizesPerDrive.Length, volumeSize, driveLetter, ref newVolumePtr);

        createdVolume = (newVolumePtr == IntPtr.Zero) ? null : new Volume(newVolumePtr);
        return nResult;
    }

    public int CreateRaid5Volume(DriveList drives, ulong raidColumnSize, ulong volumeSize, out Volume createdVolume, char driveLetter = '\0')
    {
        IntPtr newVolumePtr = IntPtr.Zero;
        int nResult = CreateRaid5Volume(storageInterface, drives.diskImageObject, raidColumnSize, volumeSize, driveLetter, ref newVolumePtr);

        createdVolume = (newVolumePtr == IntPtr.Zero) ? null : new Volume(newVolumePtr);
        return nResult;
    }

    public int AddMirror(Volume volume, Drive dynamicDrive, out Volume createdVolume)
    {
        IntPtr newVolumePtr = IntPtr.Zero;
        int nResult = AddMirror(storageInterface, volume.diskImageObject, dynamicDrive.diskImageObject, ref newVolumePtr);

        createdVolume = (newVolumePtr == IntPtr.Zero) ? null : new Volume(newVolumePtr);
        return nResult;
    }

    public int RemoveMirror(Volume volume, Drive dynamicDrive)
    {
        return RemoveMirror(storageInterface, volume.diskImageObject, dynamicDrive.diskImageObject);
    }

    public int SplitMirror(Volume volume, Drive dynamicDrive, char driveLetter = '\0')
    {
        return SplitMirror(storageInterface, volume.diskImageObject, dynamicDrive.diskImageObject, driveLetter);
    }

    public int DeleteVolume(Volume volume)
    {
        return DeleteVolume(storageInterface, volume.diskImageObject);
    }

    /// <summary>
    /// The drive list and sizes are forwarded only when both are present and the array is
    /// non-empty. If drives is given but sizes is null or empty, native code gets a zero list, a
    /// null array and a count of 0.
    /// </summary>
    public int GrowVolume(Volume volumeToGrow, long bytesToGrow, DriveList drives = null, ulong[] sizesPerDrive = null)
    {
        if (drives == null || sizesPerDrive == null || sizesPerDrive.Length == 0)
            return GrowVolume(storageInterface, volumeToGrow.diskImageObject, bytesToGrow, IntPtr.Zero, null, 0);
        else
            return GrowVolume(storageInterface, volumeToGrow.diskImageObject, bytesToGrow, drives.diskImageObject, sizesPerDrive, (uint)sizesPerDrive.Length);
    }

    public int SetReadOnly(Drive drive)
    {
        return SetReadOnlyFlag(storageInterface, drive.diskImageObject);
    }

    public int RevokeReadOnly(Drive drive)
    {
        return RevokeReadOnlyFlag(storageInterface, drive.diskImageObject);
    }

    public int SetDiskOnline(Drive drive)
    {
        return SetDiskOnline(storageInterface, drive.diskImageObject);
    }

    public int SetDiskOffline(Drive drive)
    {
        return SetDiskOffline(storageInterface, drive.diskImageObject);
    }

    public int ReconnectDisk(Drive drive)
    {
        return ReconnectDisk(storageInterface, drive.diskImageObject);
    }

    public int RestartVolume(Volume volume)
    {
        return RestartVolume(storageInterface, volume.diskImageObject);
    }

    public int RemoveDisk(Drive drive)
    {
        return RemoveDisk(storageInterface, drive.diskImageObject);
    }

    public void RefreshDriveList()
    {
        RefreshDriveList(storageInterface);
    }

    public void RefreshVolume(Volume volume)
    {
        RefreshVolume(storageInterface, volume.diskImageObject);
    }

    public int ScanForHardwareChanges()
    {
        return ScanForHardwareChanges(storageInterface);
    }

    public bool IsStorageRefreshNecessary()
    {
        return IsStorageRefreshNecessary(storageInterface);
    }

    /// <summary>
    /// A false native result yields an empty string instead of whatever partial text the builder
    /// may hold.
    /// </summary>
    public string GetLastStorageDeviceChangeTimestamp()
    {
        StringBuilder builder = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        if (GetLastStorageDeviceChangeTimestamp(storageInterface, builder, 2048u) == false)
            return string.Empty;
        return builder.ToString();
    }

    public void FreeGarbageCollector()
    {
        FreeGarbageCollector(storageInterface);
    }

    public bool LockStorageObjectAccess()
    {
        return LockStorageObjectAccess(storageInterface);
    }

    public bool UnlockStorageObjectAccess()
    {
        return UnlockStorageObjectAccess(storageInterface);
    }

    public int MapNetworkDrive(string remoteName, string localName = null, string userID = null, string password = null)
    {
        return MapNetworkDrive(storageInterface, remoteName, localName, userID, password);
    }

    public int DisconnectNetworkDrive(string localName)
    {
        return DisconnectNetworkDrive(storageInterface, localName);
    }

    /// <summary>
    /// The out struct is created before the call, so the caller always receives an initialized
    /// value even when the native call fails.
    /// </summary>
    public int GetSmartIdentify(Drive drive, out SMARTIDENTIFY smartIdentify)
    {
        smartIdentify = new SMARTIDENTIFY();
        return GetSMARTIdentify(storageInterface, drive.diskImageObject, ref smartIdentify);
    }

    /// <summary>
    /// ATA identify strings pack two characters per 16-bit word in swapped byte order, so each pair
    /// is swapped back. Bytes 'B','A',' ','C' become 'A','B','C',' ', and trimming NULs and spaces
    /// gives "ABC". An odd trailing byte has no partner and is copied unchanged, so 'B','A','X'
    /// gives "ABX". A null or empty field returns an empty string.
    /// </summary>
    public static string GetSmartString(byte[] field)
    {
        if (field == null || field.Length == 0)
            return string.Empty;

        byte[] swapped = new byte[field.Length];
        for (int i = 0; i + 1 < field.Length; i += 2)
        {
            swapped[i] = field[i + 1];
            swapped[i + 1] = field[i];
        }
        if ((field.Length & 1) != 0)
            swapped[field.Length - 1] = field[field.Length - 1];

        return Encoding.ASCII.GetString(swapped).Trim('\0', ' ');
    }

    public List<int> GetDiskSignatures()
    {
        // Each entry is parsed as a signed int, and any that does not parse is dropped. For
        // example, "4294967295" is above int.MaxValue and is skipped rather than wrapped to a
        // negative value.
        List<string> diskSignatureList = ToStringList(GetDiskSignatures(storageInterface), true);
        List<int> signatureList = new List<int>();

        foreach (string strValue in diskSignatureList)
        {
            if (int.TryParse(strValue, out int value))
                signatureList.Add(value);
        }

        return signatureList;
    }

    /// <summary>
    /// Forwards the sleep duration in milliseconds to the native stub and returns its result code
    /// unchanged.
    /// </summary>
    public int StorageStub(uint sleepInMilliseconds)
    {
        return StorageStub(storageInterface, sleepInMilliseconds);
    }
    //
    // STORAGE REPORT COMMANDS
    //

    public int CreateStorageReport(string reportAndPath, string description = null, string jobName = null, string jobId = null, string jobStart = null, string jobEnd = null)
    {
        // Every optional text argument may be null and is passed through as null. The native call
        // receives the path and job details as given.
        return CreateStorageReport(storageInterface, reportAndPath, description, jobName, jobId, jobStart, jobEnd);
    }

    public int ClearStorageReport()
    {
        return ClearStorageReport(storageInterface);
    }

    /// <summary>
    /// The managed name differs from the native one. Both take the same activate flag and return
    /// the native result.
    /// </summary>
    public int SetStorageReportCreation(bool activate)
    {
        return ChangeStorageReportCreation(storageInterface, activate);
    }

    /// <summary>
    /// Activation takes a path, and DeactivateStorageStatusOutputFile below takes only the
    /// interface handle.
    /// </summary>
    public int ActivateStorageStatusOutputFile(string statusFileAndPath)
    {
        return ActivateStorageStatusOutputFile(storageInterface, statusFileAndPath);
    }

    public void DeactivateStorageStatusOutputFile()
    {
        DeactivateStorageStatusOutputFile(storageInterface);
    }

    /// <summary>
    /// Credentials are passed as plain strings and have no return value to report failure.
    /// </summary>
    public void SetStorageGlobalUserCredentials(string userName, string password)
    {
        SetStorageGlobalUserCredentials(storageInterface, userName, password);
    }
}
