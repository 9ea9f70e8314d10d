/*
 * Declares the mpr.dll call WNetAddConnection2 and the NETRESOURCE layout it reads, with only the
 * constants this code uses. The call returns a Win32 code, such as those listed in
 * ErrorHandling.ExitCodes.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// Windows networking (mpr.dll), used to connect network drives.
    /// </summary>
    internal static class NativeMethods
    {
        internal enum NETRESOURCEType : uint
        {
            RESOURCETYPE_ANY = 0x0
        }

        internal enum CONNECT : uint
        {
            /// <summary>
            /// Windows does not remember a temporary connection for reconnection at the next logon.
            /// </summary>
            CONNECT_TEMPORARY = 0x4
        }

        /// <summary>
        /// Sequential layout, so the field order must match the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class NETRESOURCE
        {
            public uint dwScope;
            public NETRESOURCEType dwType;
            public uint dwDisplayType;
            public uint dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// No CharSet is given, so the strings are marshaled as ANSI.
        /// </summary>
        [DllImport("mpr.dll")]
        internal static extern uint WNetAddConnection2(NETRESOURCE netResource, string password, string username, CONNECT flags);
    }
}
