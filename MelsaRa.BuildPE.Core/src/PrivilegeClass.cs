using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MelsaRa.BuildPE.Core
{
    public static class PrivilegeClass
    {
        /// <summary>
        /// One privilege of the process token: <see cref="Enable"/> turns it on, <see cref="Revert"/>
        /// puts back the state it had before.
        /// </summary>
        public class Privilege
        {
            public const string TakeOwnership = "SeTakeOwnershipPrivilege";

            private readonly string name;
            private bool restoreDisabled;

            public Privilege(string name)
            {
                this.name = name;
            }

            /// <exception cref="PrivilegeNotHeldException">The token does not hold the privilege.</exception>
            public void Enable()
            {
                bool wasEnabled = Adjust(NativeMethods.SE_PRIVILEGE_ENABLED);
                restoreDisabled = !wasEnabled;
            }

            public void Revert()
            {
                if (restoreDisabled)
                {
                    Adjust(0);
                    restoreDisabled = false;
                }
            }

            /// <summary>Sets the privilege's attributes and tells whether it was enabled before.</summary>
            private bool Adjust(int attributes)
            {
                if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(),
                        NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, out IntPtr token))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    if (!NativeMethods.LookupPrivilegeValue(null, name, out NativeMethods.LUID luid))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    var state = new NativeMethods.TokPriv1Luid { Count = 1, Luid = luid, Attr = attributes };
                    if (!NativeMethods.AdjustTokenPrivileges(token, false, ref state, Marshal.SizeOf<NativeMethods.TokPriv1Luid>(),
                            out NativeMethods.TokPriv1Luid previous, out _))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // ERROR_NOT_ALL_ASSIGNED: the call succeeds but the token lacks the privilege.
                    if (Marshal.GetLastWin32Error() == 1300)
                    {
                        throw new System.Security.AccessControl.PrivilegeNotHeldException(name);
                    }
                    // An unchanged privilege leaves no previous state (count 0): it already had the wanted state.
                    return previous.Count == 0 ? attributes != 0 : (previous.Attr & NativeMethods.SE_PRIVILEGE_ENABLED) != 0;
                }
                finally
                {
                    NativeMethods.CloseHandle(token);
                }
            }
        }
    }
}
