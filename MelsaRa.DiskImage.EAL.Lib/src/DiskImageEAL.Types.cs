/*
 * Declares the enums, structs and delegates used at the native boundary of DiskImageEAL. [Flags]
 * enums are bit sets combined with |, and the others are plain codes, several with an explicit
 * ushort or uint width. FILESYSTEM_ENTRY is read with Marshal.PtrToStructure. For all three
 * structs, the default sequential layout makes field order and array sizes define the native
 * layout. The StdCall delegates are native callback signatures, and the underscore-prefixed
 * delegates are managed callback types.
 */
using MelsaRa.DiskImage.EAL.Lib.Support;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Xml.Serialization;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public partial class DiskImageEAL
    {
        /// <summary>
        /// Bits combine: for example, ForceDismount | VolumeShadowCopyService is 0x5, and
        /// NoProtectionFlag is the empty set.
        /// </summary>
        [Flags]
        public enum DataProtection
        {
            NoProtectionFlag = 0x0,
            ForceDismount = 0x1,
            SnapshotDriver = 0x2,
            VolumeShadowCopyService = 0x4
        }

        public enum DeviceTypes : ushort
        {
            NoDevice = 0x0,
            NativeDevice = 0x101,
            NativeFilesystemDevice = 0x102,
            FTPDevice = 0x103
        }

        /// <summary>
        /// BackupInformation.GetEncryptionType casts the raw native value to this type, so a value
        /// with no matching member keeps its number.
        /// </summary>
        public enum EncryptionTypes : ushort
        {
            NonEncryption = 0x0,
            /// <summary>
            /// The AES members take consecutive codes from 0xAE51 to 0xAE53 for 128, 192 and 256
            /// bits.
            /// </summary>
            AES_CFB_Encryption128Bit = 0xAE51,
            AES_CFB_Encryption192Bit = 0xAE52,
            AES_CFB_Encryption256Bit = 0xAE53,
            DES_MD5_WindowsEncryption = 0x4D53,
            RC2_MD5_WindowsEncryption = 0x4D54,
            RC4_MD5_WindowsEncryption = 0x4D55
        }

        /// <summary>
        /// SUCCESS and ENGINE_ERROR_INTERNAL share the value 0, so they compare equal and ToString
        /// of 0 may print either name. INVALID_ERROR_CODE is -1, below every other member.
        /// </summary>
        public enum EngineErrors
        {
            INVALID_ERROR_CODE = -1,
            SUCCESS = 0x0,
            ENGINE_ERROR_INTERNAL = 0x0,
            ENGINE_ERROR_NEED_DATA = 0x1,
            ERROR_NOT_ENOUGH_MEMORY = 0x2,
            ENGINE_ERROR_DEVICE_OPEN = 0x3,
            ENGINE_ERROR_VOLUME_LOCK = 0x4,
            ENGINE_ERROR_DRIVELAYOUT_INVALID = 0x5,
            ENGINE_ERROR_DISKTYPE_INVALID = 0x6,
            ENGINE_ERROR_OS_INVALID = 0x7,
            ENGINE_ERROR_IMAGEFILE_INVALID = 0x8,
            ERROR_INVALID_KEYWORD_PARAMETER = 0x9,
            ERROR_PASSWORD_INVALID = 0xA,
            ENGINE_ERROR_IMAGEFILE_SOURCE = 0xB,
            ENGINE_ERROR_IMAGEFILE_TARGET = 0xC,
            ENGINE_ERROR_IMAGEFILE_MOUNT = 0xD,
            ENGINE_ERROR_INVALID_BACKUP_CHAIN = 0xE,
            ENGINE_ERROR_TARGET_PREPARE = 0xF,
            ENGINE_ERROR_TARGET_SIZE = 0x10,
            ENGINE_ERROR_SPLITFILE_INVALID = 0x11,
            ENGINE_ERROR_NESTED_MOUNT = 0x12,
            ENGINE_ERROR_SCRIPTFILE_INVALID = 0x13,
            ENGINE_ERROR_CONVERSION = 0x14,
            ENGINE_ERROR_INVALID_ENCRYPTION = 0x15,
            ENGINE_ERROR_INVALID_COMPRESSION = 0x16,
            ENGINE_ERROR_INVALID_CHECKSUM = 0x17,
            ENGINE_ERROR_INVALID_DEVICE = 0x18,
            ERROR_APP_EDITION = 0x19,
            ERROR_SERVICE_BUSY = 0x1A,
            ERROR_MAIL_NOT_EXPECTED_ANSWER = 0x1B,
            ERROR_VERSION_RESTORE_RESTRICTIONS_CONFLICT = 0x1C,
            ERROR_JOB_PRE_PROCESSING = 0x1D,
            ERROR_JOB_POST_PROCESSING = 0x1E,
            ERROR_NEED_CREDENTIALS = 0x1F,
            ERROR_INVALID_IMAGE_PATH = 0x20
        }

        /// <summary>
        /// Field order must match the native entry. The name is not stored inline: it is UTF-16 at
        /// ulNameOffset bytes from the entry start, with usNameLength counted in bytes, so callers
        /// divide by 2 to get characters.
        /// </summary>
        public struct FILESYSTEM_ENTRY
        {
            public long llObjectID;
            /// <summary>
            /// A bit set from FileSystemEntryType; for example, a directory that is also hidden
            /// reads 0x101.
            /// </summary>
            public FileSystemEntryType uiFileType;
            public ulong ullFileSize;
            public long llCreationTime;
            public long llWriteTime;
            public long llLastAccessTime;
            public uint ulNameOffset;
            public ushort usNameLength;
        }

        public enum FactoryType : ushort
        {
            Device = 0x0,
            BaseImage = 0x1
        }

        [Flags]
        public enum FileSystemEntryType : uint
        {
            UnknownFileSystemFlag = 0x0,
            IsDirectory = 0x1,
            IsDeleted = 0x2,
            DataRunsAreCompleted = 0x4,
            IsCompressed = 0x8,
            IsCrypted = 0x10,
            IsStream = 0x20,
            Archive = 0x40,
            System = 0x80,
            Hidden = 0x100,
            ReadOnly = 0x200,
            Temporary = 0x400,
            Sparse = 0x800,
            IsVirtual = 0x1000,
            IsMetaInformation = 0x2000,
            IsHardLink = 0x4000,
            HasHardLinks = 0x8000,
            IsReparsePoint = 0x10000
        }

        /// <summary>
        /// Values are explicit, so listing exFAT (5) before FAT32 (4) changes neither number.
        /// </summary>
        public enum FileSystemType
        {
            Unknown = 0x0,
            RAW = 0x1,
            NTFS = 0x2,
            FAT = 0x3,
            exFAT = 0x5,
            FAT32 = 0x4,
            CDFS = 0x6,
            UDF = 0x7,
            EXT = 0x8,
            EXT2 = 0x9,
            ReFS = 0xA,
            Efi = 0xB,
            SystemReserved = 0xC,
            UNCOMPRESSED_ARCHIVE = 0xD
        }

        /// <summary>
        /// The lowest defined bit is 0x8; the bits 0x1 to 0x4 have no member here.
        /// </summary>
        [Flags]
        public enum ImageEngineParameter
        {
            NoParameterFlag = 0x0,
            PostProcessValidateImage = 0x8,
            PostProcessChkdsk = 0x10,
            PostProcessConvertToVHD = 0x20,
            ChangeInitialCondition = 0x40,
            PostProcessConvertToVHDX = 0x80
        }

        public enum ImageFormat
        {
            UndefinedImage = 0x0,
            OODiskImage = 0x1,
            VHDImage = 0x2,
            VHDXImage = 0x3
        }

        /// <summary>
        /// All is 0x3F, the union of the six flags 0x1 through 0x20.
        /// </summary>
        [Flags]
        public enum ImageParameterList : ushort
        {
            Drives = 0x1,
            Volumes = 0x2,
            Regions = 0x4,
            TargetSourceLinkage = 0x8,
            ConvertInformation = 0x10,
            MountInformation = 0x20,
            All = 0x3F
        }

        public enum ImageTypes
        {
            NoImage = 0x0,
            UsedSectors = 0x1,
            Forensic = 0x2,
            DirectForensic = 0x3
        }

        /// <summary>
        /// Codes here are numbered apart from EngineErrors: ERROR_NEED_CREDENTIALS is 0 here but
        /// 0x1F there, so a raw value must be cast to the right enum.
        /// </summary>
        public enum NtStatusErrors
        {
            INVALID_ERROR_CODE = -1,
            ERROR_NEED_CREDENTIALS = 0x0,
            ERROR_ACCESS_DENIED = 0x1,
            ERROR_LOGON_FAILURE = 0x2,
            ERROR_ACCOUNT_RESTRICTION = 0x3,
            ERROR_INVALID_LOGON_HOURS = 0x4,
            ERROR_PASSWORD_EXPIRED = 0x5,
            ERROR_INVALID_KEYWORD_PARAMETER = 0x6,
            ERROR_ACCOUNT_DISABLED = 0x7,
            ERROR_ACCOUNT_LOCKED_OUT = 0x8,
            ERROR_OBJECT_NAME = 0x9,
            ERROR_OBJECT_PATH = 0xA,
            ERROR_OBJECT_COLLISION = 0xB,
            ERROR_DISK_FULL = 0xC,
            ERROR_SERVICE_BUSY = 0xD,
            ERROR_MAIL_NOT_EXPECTED_ANSWER = 0xE
        }

       

        public enum ProcessControlFlags
        {
            NonProcessControlFlag = 0x0,
            DisableDisplayRequirement = 0x1
        }

        /// <summary>
        /// Some bit values carry two names each (0x10, 0x20, 0x4000 and 0x8000), so testing one
        /// name also matches its partner, and ToString may print either.
        /// </summary>
        [Flags]
        public enum ProcessingParameterFlag : uint
        {
            NoProcessingParameterFlag = 0x0,
            WriteHarddiskDrive = 0x1,
            FillEmptyBlocksNull = 0x2,
            ConsiderLayoutInformation = 0x4,
            UseFilesystemInterpretation = 0x8,
            HashUnchangedData = 0x10,
            RecoverUsingFilesystem = 0x10,
            DontHashUnchangedData = 0x20,
            CreateVolumeLikeSource = 0x20,
            IgnoreReadErrors = 0x40,
            SetBootPartitionBootable = 0x80,
            ClearTargetDrive = 0x100,
            AppendSourceObjects = 0x200,
            CHSAlignmentPreferred = 0x400,
            IgnoreInvalidFreeSizeAppointment = 0x800,
            OverwriteTargetData = 0x1000,
            IgnoreSnapshotCacheOverflow = 0x2000,
            IgnoreDataModification = 0x4000,
            ConvertMultipleDiskVolumeAutomatically = 0x4000,
            OverwriteImageAutomatically = 0x8000,
            DisableMergeMBR = 0x8000,
            DisableAdjustBootBlockEntries = 0x10000,
            DisableMountedDevicesAssignment = 0x20000,
            DisableBCDChanges = 0x40000,
            DisableEnableBigLBA = 0x80000,
            DisableDriveletterAssignment = 0x100000,
            AutomaticallyAdjustLastPartition = 0x200000
        }

         /// <summary>
         /// Sizes fixed by ByValArray are inline: VendorUnique is 3 ushorts, SerialNumber 20 bytes,
         /// FirmwareRev 8, ModelNumber 40 and Reserved3 128. Changing any size or field order
         /// shifts every later field.
         /// </summary>
         public struct SMARTIDENTIFY
        {
            public ushort GenConfig;
            public ushort NumCyls;
            public ushort Reserved1;
            public ushort NumHeads;
            public ushort BytesPerTrack;
            public ushort BytesPerSector;
            public ushort SectorsPerTrack;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public ushort[] VendorUnique;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] SerialNumber;
            public ushort BufferType;
            public ushort BufferSize;
            public ushort ECCSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] FirmwareRev;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] ModelNumber;

            public ushort MoreVendorUnique;
            public ushort DoubleWordIO;
            public ushort Capabilities;
            public ushort Reserved2;
            public ushort PIOTiming;
            public ushort DMATiming;
            public ushort BS;
            public ushort NumCurrentCyls;
            public ushort NumCurrentHeads;
            public ushort NumCurrentSectorsPerTrack;
            public uint CurrentSectorCapacity;
            public ushort MultSectorStuff;
            public uint TotalAddressableSectors;
            public ushort SingleWordDMA;
            public ushort MultiWordDMA;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] Reserved3;
        }

        /// <summary>
        /// HasPercent is marshaled as a 4-byte Win32 BOOL, and Output is kept as a raw native
        /// pointer alongside OutputLines.
        /// </summary>
        internal struct SYSTEM_CALLBACK_INFO
        {
            public uint Command;
            public uint SubAction;
            public uint Percent;
            [MarshalAs(UnmanagedType.Bool)]
            public bool HasPercent;
            public IntPtr Output;
            public uint OutputLines;
        }

        public enum SetupType : ushort
        {
            NoSpecificSetup = 0x0,
            MiniSetup = 0x1
        }

        /// <summary>
        /// DefaultDevices is 0, so Enum.HasFlag(DefaultDevices) returns true for every value.
        /// </summary>
        [Flags]
        public enum StorageDevice : ushort
        {
            DefaultDevices = 0x0,
            AllDevices = 0x1,
            DiskDevice = 0x2,
            CDROMDevice = 0x4,
            FloppyDevice = 0x8
        }

        public enum StringIdentifier : ushort
        {
            UnknownStringIdentifier = 0x0,
            DeviceNameIdentifier = 0x1,
            VolumeLabelIdentifier = 0x2,
            UniqueNameIdentifier = 0x3,
            ModelNameIdentifier = 0x4,
            SerialNumberIdentifier = 0x5
        }

        /// <summary>
        /// InitializeAllSubInterfaces is the empty set, and each other member is one bit that can
        /// be combined.
        /// </summary>
        [Flags]
        public enum SubInterfaces : ushort
        {
            InitializeAllSubInterfaces = 0x0,
            DontInitializeStorageInterface = 0x1,
            DontInitializeSystemPropertiesInterface = 0x2
        }

        /// <summary>
        /// Same uint width as SYSTEM_CALLBACK_INFO.Command. The UnknownN members give every value
        /// from 0x0 to 0x10 a name.
        /// </summary>
        public enum SystemCallbackCommand : uint
        {
            Progress = 0x0,
            DoneWithStructure = 0x1,
            Unknown2 = 0x2,
            Unknown3 = 0x3,
            Unknown4 = 0x4,
            Unknown5 = 0x5,
            InsufficientRights = 0x6,
            FsNotSupported = 0x7,
            VolumeInUse = 0x8,
            Unknown9 = 0x9,
            UnknownA = 0xA,
            Done = 0xB,
            UnknownC = 0xC,
            UnknownD = 0xD,
            Output = 0xE,
            StructureProgress = 0xF,
            ClusterSizeTooSmall = 0x10
        }

        /// <summary>
        /// Native code calls these through StdCall function pointers. A delegate instance handed to
        /// native code must stay referenced from managed code while native code may still call it,
        /// or the garbage collector can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int TFPCommunicateCallback(IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int TFPCommunicateStatus(IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int TFPSystemCallback(IntPtr info);

        /// <summary>
        /// Managed callback shapes: the image and backup callbacks receive bufferToShow, may set
        /// bufferToFill through ref, and return a DiskImageEALStatus result.
        /// </summary>
        public delegate DiskImageEALStatus.ResultEnum _OnBackupCallback(string bufferToShow, ref string bufferToFill);
        public delegate DiskImageEALStatus.ResultEnum _OnCallback(DiskImageEALStatus diskImageEALStatus);
        public delegate DiskImageEALStatus.ResultEnum _OnImageCallback(string bufferToShow, ref string bufferToFill);
        public delegate bool _OnSystemCallback(SystemCallbackInfo info);
    }
}
