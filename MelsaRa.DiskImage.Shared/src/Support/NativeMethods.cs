/*
 * Platform calls for the Shift key state, known-folder paths and byte-size text.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.DiskImage.Shared.Support
{
    public static class NativeMethods
    {
        private const int VK_SHIFT = 0x10;

        /// <summary>
        /// GetKeyState sets the high bit while the key is down, which makes the returned short
        /// negative.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);

        /// <summary>Whether a Shift key is held down right now.</summary>
        public static bool IsShiftKeyPressed => GetKeyState(VK_SHIFT) < 0;

        [DllImport("shell32.dll")]
        internal static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr StrFormatByteSizeW(long qdw, StringBuilder pszBuf, int cchBuf);

        /// <summary>A size as Windows shows it ("1.5 GB").</summary>
        internal static string ToFileSize(long bytes)
        {
            var text = new StringBuilder(32);
            // Windows writes the size text into the 32-character buffer, and ToString returns what
            // was written.
            StrFormatByteSizeW(bytes, text, text.Capacity);
            return text.ToString();
        }
    }
}
