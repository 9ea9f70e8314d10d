// Stand-in for the maker's MelsaRa.Shared.WinRE (not available): declarations of the DISM API (dismapi.dll).
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.WinRE.Dism
{
    internal static class DismNative
    {
        private const string Dll = "dismapi.dll";

        internal const string OnlineImage = "DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}";
        internal const uint MountReadOnly = 0x1;
        internal const uint DiscardImage = 0x1;
        internal const int ImageIdentifierIndex = 0;
        internal const int PackageIdentifierPath = 2;
        internal const int ErrorCancelled = unchecked((int)0x800704C7);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void ProgressCallback(uint current, uint total, IntPtr userData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        internal struct SystemTime
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        internal struct MountedImageInfo
        {
            public string MountPath;
            public string ImageFilePath;
            public uint ImageIndex;
            public int MountMode;
            public int MountStatus;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        internal struct DriverPackage
        {
            public string PublishedName;
            public string OriginalFileName;
            public int InBox;
            public string CatalogFile;
            public string ClassName;
            public string ClassGuid;
            public string ClassDescription;
            public int BootCritical;
            public int DriverSignature;
            public string ProviderName;
            public SystemTime Date;
            public uint MajorVersion, MinorVersion, Build, Revision;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        internal struct Package
        {
            public string PackageName;
            public int PackageState;
            public int ReleaseType;
            public SystemTime InstallTime;
        }

        /// <summary>The leading fields of DismPackageInfo.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        internal struct PackageInfo
        {
            public string PackageName;
            public int PackageState;
            public int ReleaseType;
            public SystemTime InstallTime;
            public int Applicable;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        internal struct ImageInfo
        {
            public int ImageType;
            public uint ImageIndex;
            public string ImageName;
            public string ImageDescription;
            public ulong ImageSize;
            public uint Architecture;
            public string ProductName, EditionId, InstallationType, Hal, ProductType, ProductSuite;
            public uint MajorVersion, MinorVersion, Build, SpBuild, SpLevel;
            public int Bootable;
            public string SystemRoot;
            public IntPtr Language;
            public uint LanguageCount;
            public uint DefaultLanguageIndex;
            public IntPtr CustomizedInfo;
        }

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern int DismInitialize(DismLogLevel logLevel, string logFilePath, string scratchDirectory);

        [DllImport(Dll)]
        internal static extern int DismShutdown();

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern int DismMountImage(string imageFilePath, string mountPath, uint imageIndex, string imageName,
            int imageIdentifier, uint flags, IntPtr cancelEvent, ProgressCallback progress, IntPtr userData);

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern int DismUnmountImage(string mountPath, uint flags, IntPtr cancelEvent, ProgressCallback progress, IntPtr userData);

        [DllImport(Dll)]
        internal static extern int DismCleanupMountpoints();

        [DllImport(Dll)]
        internal static extern int DismGetMountedImageInfo(out IntPtr mountedImageInfo, out uint count);

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern int DismOpenSession(string imagePath, string windowsDirectory, string systemDrive, out uint session);

        [DllImport(Dll)]
        internal static extern int DismCloseSession(uint session);

        [DllImport(Dll)]
        internal static extern int DismCommitImage(uint session, uint flags, IntPtr cancelEvent, ProgressCallback progress, IntPtr userData);

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern int DismAddDriver(uint session, string driverPath, bool forceUnsigned);

        [DllImport(Dll)]
        internal static extern int DismGetDrivers(uint session, bool allDrivers, out IntPtr driverPackage, out uint count);

        [DllImport(Dll)]
        internal static extern int DismGetPackages(uint session, out IntPtr package, out uint count);

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern int DismGetPackageInfo(uint session, string identifier, int packageIdentifier, out IntPtr packageInfo);

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern int DismAddPackage(uint session, string packagePath, bool ignoreCheck, bool preventPending,
            IntPtr cancelEvent, ProgressCallback progress, IntPtr userData);

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern int DismGetImageInfo(string imageFilePath, out IntPtr imageInfo, out uint count);

        [DllImport(Dll)]
        internal static extern int DismGetLastErrorMessage(out IntPtr errorMessage);

        [DllImport(Dll)]
        internal static extern int DismDelete(IntPtr dismStructure);
    }
}
