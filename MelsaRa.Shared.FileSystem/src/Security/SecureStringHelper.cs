using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MelsaRa.Shared.FileSystem.Security
{
    /// <summary>
    /// Helpers for moving a SecureString into unmanaged memory and back out, zeroing each
    /// plain-text copy before it is released.
    /// </summary>
    public static class SecureStringHelper
    {
        /// <summary>
        /// Converts SecureString to unmanaged string that must be freed later
        /// </summary>
        /// <param name="secureString">The SecureString to convert</param>
        /// <returns>Pointer to unmanaged Unicode string</returns>
        /// <remarks>
        /// IMPORTANT: Caller MUST call Marshal.ZeroFreeGlobalAllocUnicode() to free the string
        /// Use try/finally to ensure cleanup happens
        /// </remarks>
        public static IntPtr SecureStringToGlobalAllocUnicode(SecureString secureString)
        {
            // A null or empty secret yields IntPtr.Zero, so callers must accept a zero pointer as
            // "no password" and must not free it.
            if (secureString == null || secureString.Length == 0)
            {
                return IntPtr.Zero;
            }

            return Marshal.SecureStringToGlobalAllocUnicode(secureString);
        }

        /// <summary>
        /// Disposes a SecureString safely
        /// </summary>
        public static void DisposeSecureString(SecureString secureString)
        {
            secureString?.Dispose();
        }

        /// <summary>
        /// Creates a SecureString from a char array and immediately clears the array
        /// </summary>
        public static SecureString CreateSecureStringAndClear(char[] chars)
        {
            var secure = new SecureString();
            try
            {
                foreach (char c in chars)
                {
                    secure.AppendChar(c);
                }
                // Read-only so the returned secret cannot be changed by whoever receives it.
                secure.MakeReadOnly();
                return secure;
            }
            finally
            {
                // Runs on success and on failure alike, so the caller's plain-text characters are
                // wiped even if AppendChar throws.
                Array.Clear(chars, 0, chars.Length);
            }
        }

        /// <summary>
        /// Executes an action with a temporarily unmarshalled SecureString
        /// Ensures cleanup happens automatically
        /// </summary>
        public static void UseUnmanagedString(SecureString secureString, Action<IntPtr> action)
        {
            // An empty secret still calls the action, with IntPtr.Zero, so the callee decides what
            // a missing password means.
            if (secureString == null || secureString.Length == 0)
            {
                action(IntPtr.Zero);
                return;
            }

            IntPtr unmanagedPointer = IntPtr.Zero;
            try
            {
                unmanagedPointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                action(unmanagedPointer);
            }
            finally
            {
                // The pointer stays zero if marshalling threw, and in that case there is nothing
                // to free.
                if (unmanagedPointer != IntPtr.Zero)
                {
                    // Zeroes the unmanaged copy before releasing it, so the plain text does not
                    // stay in freed memory.
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedPointer);
                }
            }
        }
    }
}
