/*
 * Declares the Win32 functions from kernel32.dll and mpr.dll that this assembly can call through
 * P/Invoke, together with the enums and structs whose memory layouts those calls marshal. A
 * directory search starts with FindFirstFileEx, continues with FindNextFile on the handle it
 * returned, and ends with FindClose on that same handle; INVALID_HANDLE_VALUE is the handle value
 * the first call returns on failure. CreateFile hands back a SafeFileHandle, and LargeInteger
 * carries the 64-bit sizes that GetFileInformationByHandleEx writes into FILE_STANDARD_INFO. The
 * mpr.dll entries translate local paths and drive names into network names and report failure as
 * Win32 error codes such as ERROR_CONNECTION_UNAVAIL.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32.SafeHandles;


namespace MelsaRa.Shared.FileSystem
{
    public static class NativeMethods
    {
        /// <summary>
        /// A Win32 error number, kept as int so it compares directly with the int that
        /// WNetGetConnection and WNetGetUniversalName return.
        /// </summary>
        public const int ERROR_CONNECTION_UNAVAIL = 1201;

        /// <summary>
        /// A static field rather than a const because IntPtr cannot be a compile-time constant;
        /// handles from FindFirstFileEx are compared with it using ==.
        /// </summary>
        internal static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Explicit offsets make QuadPart share its eight bytes with Low (bytes 0-3) and High
        /// (bytes 4-7), so on little-endian Windows writing the halves also sets QuadPart.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct LargeInteger
        {
            [FieldOffset(0)]
            internal Int32 Low;
            [FieldOffset(4)]
            internal Int32 High;
            [FieldOffset(0)]
            internal Int64 QuadPart;	// In c++, this is a union between (HighPart, LowPart) and QuadPart

            /// <summary>
            /// The cast of Low to UInt32 stops sign extension: with High = 1 and Low = -1 (all bits
            /// set) the result is 0x1FFFFFFFF = 8589934591, while a signed Low would spread ones
            /// over the high half and give -1.
            /// </summary>
            internal Int64 ToInt64()
            {
                return (((Int64)this.High) << 32) | (UInt32)this.Low;
            }
            /// <summary>
            /// Both casts truncate: 0x100000005 gives Low = 5 and High = 1; for negative values the
            /// arithmetic shift keeps High negative, so ToInt64 returns the same number.
            /// </summary>
            internal static LargeInteger FromInt64(Int64 value)
            {
                return new LargeInteger() { Low = (Int32)value, High = (Int32)(value >> 32) };
            }
        }

        /// <summary>
        /// Numbered 1 to 5 as dwCreationDisposition expects; no member is 0, so
        /// default(ECreationDisposition) matches none of them.
        /// </summary>
        internal enum ECreationDisposition : uint
        {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5
        }

        /// <summary>
        /// Several names share one bit because the same right means something different on files
        /// and directories, for example FILE_READ_DATA and FILE_LIST_DIRECTORY are both 1.
        /// Composite members are ORs of the others: FILE_GENERIC_READ 0x120089 = Synchronize
        /// 0x100000 | ReadControl 0x20000 | FILE_READ_ATTRIBUTES 0x80 | FILE_READ_EA 0x8 |
        /// FILE_READ_DATA 0x1.
        /// </summary>
        [Flags]
        internal enum EFileAccess : uint
        {
            AccessSystemSecurity = 0x01000000,
            MaximumAllowed = 0x02000000,
            Delete = 0x00010000,
            ReadControl = 0x00020000,
            WriteDAC = 0x00040000,
            WriteOwner = 0x00080000,
            Synchronize = 0x00100000,
            StandardRightsRequired = 0x000F0000,
            StandardRightsRead = 0x00020000,
            StandardRightsWrite = 0x00020000,
            StandardRightsExecute = 0x00020000,
            StandardRightsAll = 0x001F0000,
            SpecificRightsAll = 0x0000FFFF,
            FILE_READ_DATA = 0x00000001,
            FILE_LIST_DIRECTORY = 0x00000001,
            FILE_WRITE_DATA = 0x00000002,
            FILE_ADD_FILE = 0x00000002,
            FILE_APPEND_DATA = 0x00000004,
            FILE_ADD_SUBDIRECTORY = 0x00000004,
            FILE_CREATE_PIPE_INSTANCE = 0x00000004,
            FILE_READ_EA = 0x00000008,
            FILE_WRITE_EA = 0x00000010,
            FILE_EXECUTE = 0x00000020,
            FILE_TRAVERSE = 0x00000020,
            FILE_DELETE_CHILD = 0x00000040,
            FILE_READ_ATTRIBUTES = 0x00000080,
            FILE_WRITE_ATTRIBUTES = 0x00000100,
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,
            SPECIFIC_RIGHTS_ALL = 0x0000FFFF,
            FILE_ALL_ACCESS = 0x001F01FF,
            FILE_GENERIC_READ = 0x00120089,
            FILE_GENERIC_WRITE = 0x00120116,
            FILE_GENERIC_EXECUTE = 0x001200A0
        }

        /// <summary>
        /// Attribute bits in the low word and open-behaviour flags in the high bits share one enum
        /// because CreateFile takes both in its single dwFlagsAndAttributes argument;
        /// BackupSemantics is the flag that lets CreateFile open a directory.
        /// </summary>
        [Flags]
        internal enum EFileAttributes : uint
        {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }

        /// <summary>
        /// None (0) refuses every other open of the file while this handle exists; the other bits
        /// can be combined.
        /// </summary>
        [Flags]
        internal enum EFileShare : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004
        }

        /// <summary>
        /// The numeric value is what the native call receives, so the order must stay as listed; of
        /// these classes only FileStandardInfo matches the FILE_STANDARD_INFO out parameter
        /// declared below.
        /// </summary>
        internal enum FILE_INFO_BY_HANDLE_CLASS : int
        {
            FileBasicInfo = 0,
            FileStandardInfo = 1,
            FileNameInfo = 2,
            FileRenameInfo = 3,
            FileDispositionInfo = 4,
            FileAllocationInfo = 5,
            FileEndOfFileInfo = 6,
            FileStreamInfo = 7,
            FileCompressionInfo = 8,
            FileAttributeTagInfo = 9,
            FileIdBothDirectoryInfo = 10,
            FileIdBothDirectoryRestartInfo = 11,
            FileIoPriorityHintInfo = 12,
            FileRemoteProtocolInfo = 13,
            FileFullDirectoryInfo = 14,
            FileFullDirectoryRestartInfo = 15,
            FileStorageInfo = 16,
            FileAlignmentInfo = 17,
            FileIdInfo = 18,
            FileIdExtdDirectoryInfo = 19,
            FileIdExtdDirectoryRestartInfo = 20,
            MaximumFileInfoByHandlesClass = 21
        }

        /// <summary>
        /// Two 8-byte LargeIntegers, a UInt32 and two one-byte booleans; the U1 marshaling matches
        /// the native one-byte BOOLEAN instead of the default four-byte Win32 BOOL, which would
        /// misplace Directory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct FILE_STANDARD_INFO
        {
            internal LargeInteger AllocationSize;
            internal LargeInteger EndOfFile;
            internal UInt32 NumberOfLinks;
            [MarshalAs(UnmanagedType.U1)]
            internal Boolean DeletePending;
            [MarshalAs(UnmanagedType.U1)]
            internal Boolean Directory;
        }

        /// <summary>
        /// FindExInfoBasic leaves cAlternateFileName empty, sparing the lookup of short 8.3 names.
        /// </summary>
        internal enum FindexInfoLevels : int
        {
            FindExInfoStandard = 0,
            FindExInfoBasic = 1
        }

        internal enum FindexSearchOps : int
        {
            FindExSearchNameMatch = 0,
            FindExSearchLimitToDirectories = 1,
            FindExSearchLimitToDevices = 2
        }

        /// <summary>
        /// On failure this returns INVALID_HANDLE_VALUE, and SetLastError lets
        /// Marshal.GetLastWin32Error report why; a successful handle belongs to the caller until
        /// FindClose.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr FindFirstFileEx(string lpFileName,
                                                      FindexInfoLevels fInfoLevelId,
                                                      out Win32FindData lpFindFileData,
                                                      FindexSearchOps fSearchOp,
                                                      IntPtr lpSearchFilter,
                                                      int dwAdditionalFlags);

        /// <summary>
        /// The 260-character cFileName buffer is the classic MAX_PATH limit, and 14 characters hold
        /// an 8.3 short name. The full size is (nFileSizeHigh &lt;&lt; 32) | nFileSizeLow computed
        /// in 64 bits, so high 1 and low 0 mean 4294967296 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct Win32FindData
        {
            /// <summary>
            /// Marshaled as a four-byte integer straight into System.IO.FileAttributes, whose
            /// values are the Win32 attribute bits.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            internal FileAttributes dwFileAttributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            internal UInt32 nFileSizeHigh;
            internal UInt32 nFileSizeLow;
            internal UInt32 dwReserved0;
            internal UInt32 dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            internal string cAlternateFileName;
        }

        /// <summary>
        /// Returns false when no entries remain or the call fails, and refills the struct on each
        /// success.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        internal static extern bool FindNextFile(
        IntPtr hFindFile,
        out Win32FindData lpFindFileData);

        /// <summary>
        /// Takes only a handle that FindFirstFileEx returned and released it once; a file handle
        /// from CreateFile is closed through its SafeFileHandle instead.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern bool FindClose(IntPtr hChangeHandle);

        /// <summary>
        /// hFile is a raw handle, so a caller holding a SafeFileHandle passes its
        /// DangerousGetHandle value; dwBufferSize gives the byte size of the out structure,
        /// Marshal.SizeOf&lt;FILE_STANDARD_INFO&gt;().
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetFileInformationByHandleEx(
            IntPtr hFile,
            FILE_INFO_BY_HANDLE_CLASS infoClass,
            out FILE_STANDARD_INFO dirInfo,
            UInt32 dwBufferSize);

        /// <summary>
        /// The returned SafeFileHandle closes the native handle on Dispose; a failed open gives a
        /// handle whose IsInvalid is true, with the cause from Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName,
            [MarshalAs(UnmanagedType.U4)] EFileAccess dwDesiredAccess,
            [MarshalAs(UnmanagedType.U4)] EFileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            [MarshalAs(UnmanagedType.U4)] ECreationDisposition dwCreationDisposition,
            [MarshalAs(UnmanagedType.U4)] EFileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        ///     Definition to the native PInvoke API: GetCompressedFileSize 
        /// </summary>
        /// <param name="lpFileName">A file name</param>
        /// <param name="lpFileSizeHigh">the high bits</param>
        /// <returns>The lower 32 bits</returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetCompressedFileSizeW([In, MarshalAs(UnmanagedType.LPWStr)] string lpFileName, [Out, MarshalAs(UnmanagedType.U4)] out uint lpFileSizeHigh);

        /// <summary>
        /// Returns nonzero on success. Free bytes are free clusters times sectors per cluster times
        /// bytes per sector, which overflows 32 bits quickly: 8 sectors of 512 bytes times
        /// 2,000,000 clusters is 8,192,000,000, so the product needs ulong.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern Int32 GetDiskFreeSpaceW([In, MarshalAs(UnmanagedType.LPWStr)] string lpRootPathName, out UInt32 lpSectorsPerCluster, out UInt32 lpBytesPerSector, out UInt32 lpNumberOfFreeClusters, out UInt32 lpTotalNumberOfClusters);

        /// <summary>
        /// With no CharSet given the marshaler uses ANSI strings here; nameSize and fileSysNameSize
        /// give how many characters each StringBuilder can hold, usually its Capacity.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetVolumeInformation(string vol, StringBuilder name, int nameSize, out uint serialNum, out uint maxNameLen, out uint flags, StringBuilder fileSysName, int fileSysNameSize);

        /// <summary>
        /// This overload marshals the result into the struct directly.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetGetUniversalName", CharSet = CharSet.Auto)]
        public static extern int WNetGetUniversalName(string lpLocalPath, InfoLevel dwInfoLevel, ref UNIVERSAL_NAME_INFO lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// This overload takes a raw buffer, because the native function writes the universal name
        /// string into the same buffer right after the struct's pointer; the caller allocates
        /// lpBufferSize bytes and reads the struct back with Marshal.PtrToStructure. A buffer that
        /// is too small makes the call fail with the needed size written back into lpBufferSize.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetGetUniversalName", CharSet = CharSet.Auto)]
        public static extern int WNetGetUniversalName(string lpLocalPath, InfoLevel dwInfoLevel, IntPtr lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// Passed as dwInfoLevel; UniversalName is the level whose result layout is
        /// UNIVERSAL_NAME_INFO.
        /// </summary>
        public enum InfoLevel
        {
            UniversalName = 0x00000001,
            RemoteName = 0x00000002
        }

        /// <summary>
        /// A single string pointer; LPTStr turns the native pointer back into a managed string when
        /// the struct is marshaled out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct UNIVERSAL_NAME_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUniversalName;
        }

        /// <summary>
        /// Maps a local device name such as "Z:" to its remote name; lpnLength is the buffer length
        /// in characters going in and the length needed when the buffer is too short. It returns 0
        /// on success, or ERROR_CONNECTION_UNAVAIL when the device is remembered but not currently
        /// connected.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetGetConnection", CharSet = CharSet.Auto)]
        public static extern int WNetGetConnection(string lpLocalName, StringBuilder lpRemoteName, ref Int32 lpnLength);
    }
}
