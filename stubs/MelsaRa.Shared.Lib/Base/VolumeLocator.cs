// Stand-in for the maker's MelsaRa.Shared.Lib (not available): partitions named the way Windows records them under MountedDevices.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.Shared.Lib.Base
{
    /// <summary>One "\DosDevices\X:" value of a Windows installation's MountedDevices key.</summary>
    public class MountedDevice
    {
        public enum DeviceType
        {
            Undefined,
            Mbr,
            Gpt
        }

        private static readonly byte[] GptPrefix = Encoding.ASCII.GetBytes("DMIO:ID:");

        public MountedDevice(string valueName, byte[] data)
        {
            const string prefix = @"\DosDevices\";
            MountPoint = valueName != null && valueName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? valueName.Substring(prefix.Length) : string.Empty;
            if (data?.Length == 12)
            {
                Type = DeviceType.Mbr;
                PartitionIdentity = MbrIdentity(BitConverter.ToUInt32(data, 0), BitConverter.ToInt64(data, 4));
            }
            else if (data?.Length == 24 && data.AsSpan(0, 8).SequenceEqual(GptPrefix))
            {
                Type = DeviceType.Gpt;
                PartitionIdentity = GptIdentity(new Guid(data.AsSpan(8, 16)));
            }
        }

        /// <summary>The drive ("C:"), empty for a volume GUID entry.</summary>
        public string MountPoint { get; }

        public DeviceType Type { get; }

        /// <summary>"MBR:signature:offset" or "GPT:partition guid"; null when the entry names no partition.</summary>
        public string PartitionIdentity { get; }

        internal static string MbrIdentity(uint signature, long offset) => $"MBR:{signature:X8}:{offset}";

        internal static string GptIdentity(Guid partitionId) => "GPT:" + partitionId.ToString("D").ToUpperInvariant();
    }

    public static class VolumeLocator
    {
        private const uint IOCTL_DISK_GET_PARTITION_INFO_EX = 0x00070048;
        private const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x00070050;
        private const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstVolumeW(StringBuilder volumeName, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextVolumeW(IntPtr handle, StringBuilder volumeName, int length);

        [DllImport("kernel32.dll")]
        private static extern bool FindVolumeClose(IntPtr handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr inBuffer, int inSize, IntPtr outBuffer, int outSize, out int returned, IntPtr overlapped);

        /// <summary>Every partition volume of this system ("\\?\Volume{...}\") by its partition identity.</summary>
        public static Dictionary<string, string> GetVolumesByPartitionIdentity(Action<string> log)
        {
            var volumes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var name = new StringBuilder(260);
            IntPtr find = FindFirstVolumeW(name, name.Capacity);
            if (find == new IntPtr(-1))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                do
                {
                    string volume = name.ToString();
                    try
                    {
                        string identity = IdentityOf(volume);
                        if (identity != null)
                            volumes[identity] = volume;
                        log?.Invoke($"{volume}: {identity ?? "no partition"}");
                    }
                    catch (Exception ex)
                    {
                        log?.Invoke($"{volume}: {ex.Message}");
                    }
                }
                while (FindNextVolumeW(find, name, name.Capacity));
            }
            finally
            {
                FindVolumeClose(find);
            }
            return volumes;
        }

        private static string IdentityOf(string volume)
        {
            using SafeFileHandle handle = Open(volume.TrimEnd('\\'));
            byte[] partition = Query(handle, IOCTL_DISK_GET_PARTITION_INFO_EX, 144);
            int style = BitConverter.ToInt32(partition, 0);
            long offset = BitConverter.ToInt64(partition, 8);
            if (style == 1)
                return MountedDevice.GptIdentity(new Guid(partition.AsSpan(48, 16)));
            if (style != 0)
                return null;
            byte[] extents = Query(handle, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, 32);
            int disk = BitConverter.ToInt32(extents, 8);
            using SafeFileHandle diskHandle = Open(@"\\.\PhysicalDrive" + disk);
            byte[] layout = Query(diskHandle, IOCTL_DISK_GET_DRIVE_LAYOUT_EX, 48 + 128 * 144);
            return MountedDevice.MbrIdentity(BitConverter.ToUInt32(layout, 8), offset);
        }

        private static SafeFileHandle Open(string path)
        {
            SafeFileHandle handle = CreateFileW(path, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return handle;
        }

        private static byte[] Query(SafeFileHandle handle, uint code, int size)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (!DeviceIoControl(handle, code, IntPtr.Zero, 0, buffer, size, out int returned, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                byte[] result = new byte[size];
                Marshal.Copy(buffer, result, 0, size);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
