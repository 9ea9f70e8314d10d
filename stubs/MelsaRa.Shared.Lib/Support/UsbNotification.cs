// Stand-in for the maker's MelsaRa.Shared.Lib (not available): window notifications of USB device arrival and removal.
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.Base
{
    public static class UsbNotification
    {
        public const int DbtDeviceArrival = 0x8000;
        public const int DbtDeviceRemovecomplete = 0x8004;
        public const int WmDevicechange = 0x0219;
        private const int DbtDevtypDeviceinterface = 5;
        private static readonly Guid GuidDevinterfaceUsbDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        private static IntPtr _notificationHandle;

        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastDeviceinterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            public short Name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>The window gets WM_DEVICECHANGE for every USB device interface that comes or goes.</summary>
        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            var filter = new DevBroadcastDeviceinterface
            {
                DeviceType = DbtDevtypDeviceinterface,
                ClassGuid = GuidDevinterfaceUsbDevice
            };
            filter.Size = Marshal.SizeOf(filter);
            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            try
            {
                Marshal.StructureToPtr(filter, buffer, true);
                _notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static void UnregisterUsbDeviceNotification()
        {
            if (_notificationHandle != IntPtr.Zero)
                UnregisterDeviceNotification(_notificationHandle);
            _notificationHandle = IntPtr.Zero;
        }
    }
}
