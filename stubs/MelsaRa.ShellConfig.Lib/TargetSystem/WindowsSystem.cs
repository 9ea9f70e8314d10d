// Stand-in for the maker's MelsaRa.ShellConfig.Lib (not available): the Windows installations on this system's drives, read from their offline registry hives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.ShellConfig.Lib.TargetSystem
{
    public class WindowsSystem
    {
        /// <summary>The title of an installation whose product name cannot be read.</summary>
        public static string UnknownTitle { get; set; } = "Windows";

        public string Title { get; private set; } = UnknownTitle;
        public string Build { get; private set; }
        public string Edition { get; private set; }
        /// <summary>The Windows folder, e.g. "C:\Windows".</summary>
        public string Fullpath { get; private set; }
        public List<MountedDevice> MountedDevices { get; } = new List<MountedDevice>();

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegLoadAppKeyW(string file, out SafeRegistryHandle key, int desired, int options, int reserved);

        private const int KEY_READ = 0x20019;

        /// <summary>The installation in the Windows folder, null when the folder holds none.</summary>
        internal static WindowsSystem FromFolder(string windowsFolder)
        {
            string config = Path.Combine(windowsFolder, "System32", "config");
            if (!File.Exists(Path.Combine(config, "SYSTEM")) || !File.Exists(Path.Combine(config, "SOFTWARE")))
                return null;
            var windows = new WindowsSystem { Fullpath = windowsFolder };
            using (var software = OpenHive(Path.Combine(config, "SOFTWARE")))
            using (var version = software?.OpenSubKey(@"Microsoft\Windows NT\CurrentVersion"))
            {
                windows.Title = version?.GetValue("ProductName") as string ?? UnknownTitle;
                windows.Build = version?.GetValue("CurrentBuild") as string;
                windows.Edition = version?.GetValue("EditionID") as string;
            }
            using (var system = OpenHive(Path.Combine(config, "SYSTEM")))
            using (var mounted = system?.OpenSubKey("MountedDevices"))
            {
                foreach (string name in mounted?.GetValueNames() ?? new string[0])
                {
                    if (name.StartsWith(@"\DosDevices\", StringComparison.OrdinalIgnoreCase) && mounted.GetValue(name) is byte[] data)
                        windows.MountedDevices.Add(new MountedDevice(name, data));
                }
            }
            return windows;
        }

        /// <summary>Loads a hive file privately to this process (RegLoadAppKey); null when it cannot be loaded.</summary>
        private static RegistryKey OpenHive(string file)
        {
            if (RegLoadAppKeyW(file, out var handle, KEY_READ, 0, 0) != 0)
                return null;
            return RegistryKey.FromHandle(handle);
        }
    }

    /// <summary>Finds the Windows installations on the fixed drives other than the running system's.</summary>
    public class WindowsInstallations : Base
    {
        public List<WindowsSystem> WindowsList { get; private set; } = new List<WindowsSystem>();

        /// <summary>Fills a new list and swaps it in, so the UI thread never reads a list being filled.</summary>
        protected override void Read()
        {
            var list = new List<WindowsSystem>();
            string running = Path.GetPathRoot(Environment.SystemDirectory);
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                if (string.Equals(drive.Name, running, StringComparison.OrdinalIgnoreCase))
                    continue;
                var windows = WindowsSystem.FromFolder(Path.Combine(drive.Name, "Windows"));
                if (windows != null)
                    list.Add(windows);
            }
            WindowsList = list;
        }

        public override bool Automate() => false;

        /// <summary>Sets the target; programs started from here find it in %TARGETROOT%.</summary>
        public void SetTargetRoot(string fullpath) => Environment.SetEnvironmentVariable("TARGETROOT", fullpath);
    }
}
