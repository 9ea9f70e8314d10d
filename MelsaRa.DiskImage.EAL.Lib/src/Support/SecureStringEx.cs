/*
 * Copies a SecureString into an ordinary managed string. The characters are marshalled into an
 * unmanaged Unicode buffer and read back, and the buffer is zeroed and freed in the finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MelsaRa.DiskImage.EAL.Lib.Support;

public static class SecureStringEx
{
    public static string ConvertToString(this SecureString secureString)
    {
        // A null or zero-length input returns the empty string without allocating any unmanaged
        // memory.
        if (secureString == null || secureString.Length == 0)
        {
            return string.Empty;
        }

        IntPtr bstr = IntPtr.Zero;

        try
        {
            bstr = Marshal.SecureStringToGlobalAllocUnicode(secureString);

            return Marshal.PtrToStringUni(bstr) ?? string.Empty;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(bstr);
        }
    }
}
