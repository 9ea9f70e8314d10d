// Stand-in for the maker's MelsaRa.Shared.Lib (not available): size and free space of a file system, read with a time limit.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MelsaRa.Shared.Lib.Support;

namespace MelsaRa.Shared.Lib.Fortress
{
    public static class FileSystemProperties
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

        /// <summary>Reads size and free space at the path; null when that fails or takes longer than the timeout (a share that does not answer).</summary>
        public static FileSystemSpace? GetProperties(string path, int timeoutMilliseconds)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            Task<FileSystemSpace?> read = Task.Run(() => Read(path));
            return read.Wait(timeoutMilliseconds) ? read.Result : null;
        }

        private static FileSystemSpace? Read(string path)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    string folder = path.EndsWith(":", StringComparison.Ordinal) ? path + "\\" : path;
                    if (!GetDiskFreeSpaceEx(folder, out ulong available, out ulong total, out _))
                        return null;
                    return new FileSystemSpace { TotalBytes = (long)total, FreeBytes = (long)available };
                }
                var drive = new DriveInfo(Path.GetFullPath(path));
                return new FileSystemSpace { TotalBytes = drive.TotalSize, FreeBytes = drive.AvailableFreeSpace };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
