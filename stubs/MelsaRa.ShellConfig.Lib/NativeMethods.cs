// Stand-in for the maker's MelsaRa.ShellConfig.Lib (not available): kernel32 mount point calls.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.ShellConfig.Lib
{
    public static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, StringBuilder volumeName, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathNamesForVolumeNameW(string volumeName, char[] pathNames, int length, out int returnLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteVolumeMountPointW(string mountPoint);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetVolumeMountPointW(string mountPoint, string volumeName);

        /// <summary>The volume ("\\?\Volume{...}\") mounted at the mount point, null when none is.</summary>
        public static string GetVolumeNameForVolumeMountPoint(string mountPoint)
        {
            var name = new StringBuilder(64);
            return GetVolumeNameForVolumeMountPointW(mountPoint, name, name.Capacity) ? name.ToString() : null;
        }

        /// <summary>The drive letters ("D:\") the volume is mounted at.</summary>
        public static List<string> GetDriveLettersOfVolume(string volumeName)
        {
            var letters = new List<string>();
            var buffer = new char[1024];
            if (!GetVolumePathNamesForVolumeNameW(volumeName, buffer, buffer.Length, out _))
                return letters;
            foreach (string path in new string(buffer).Split('\0'))
            {
                if (path.Length == 3 && path[1] == ':')
                    letters.Add(path);
            }
            return letters;
        }
    }
}
