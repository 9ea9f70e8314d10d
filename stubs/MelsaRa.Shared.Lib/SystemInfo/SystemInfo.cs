// Stand-in for the maker's MelsaRa.Shared.Lib (not available): the Windows version as the registry states it.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.SystemInfo
{
    public static class SystemInfo
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        private static object Value(string name)
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
                return key?.GetValue(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Edition name ("Windows 10 Pro"); Windows 11 still writes "Windows 10" there, which the build corrects.</summary>
        public static string ProductName
        {
            get
            {
                string name = Value("ProductName") as string ?? RuntimeInformation.OSDescription;
                return Build >= 22000 ? name.Replace("Windows 10", "Windows 11") : name;
            }
        }

        /// <summary>The feature update ("23H2"; older builds give the release id "1909").</summary>
        public static string ReleaseId => Value("DisplayVersion") as string ?? Value("ReleaseId") as string ?? string.Empty;

        public static int Build
            => int.TryParse(Value("CurrentBuildNumber") as string ?? Value("CurrentBuild") as string, out int build) ? build : Environment.OSVersion.Version.Build;

        /// <summary>Update build revision (the number after the build).</summary>
        public static int UBR => Value("UBR") is int ubr ? ubr : 0;

        public static string OSBuildText => $"{Build}.{UBR}";

        /// <summary>Development name of the Windows release, where the build is a known one.</summary>
        public static string Codename => Build switch
        {
            >= 26100 => "Germanium",
            >= 22000 => "Sun Valley",
            >= 19041 => "Vibranium",
            >= 18362 => "19H1",
            >= 17763 => "Redstone 5",
            >= 17134 => "Redstone 4",
            >= 16299 => "Redstone 3",
            >= 15063 => "Redstone 2",
            >= 14393 => "Redstone 1",
            >= 10586 => "Threshold 2",
            >= 10240 => "Threshold 1",
            _ => string.Empty
        };

        public static string SystemTypeText
            => $"{(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit operating system, {RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}-based processor";
    }
}
