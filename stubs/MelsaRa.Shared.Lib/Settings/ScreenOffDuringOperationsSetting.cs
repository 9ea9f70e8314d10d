// Stand-in for the maker's MelsaRa.Shared.Lib (not available): the engine's "display not required" process control flag under HKLM.
using System;
using MelsaRa.Shared.Lib.Base.Logging;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.Settings
{
    public static class ScreenOffDuringOperationsSetting
    {
        private const string ValueName = "ProcessControlFlags";
        private const int DisableDisplayRequirement = 0x1;

        /// <summary>Without a key, the one the engine library published for the native engine (EALProcessControlRegistryKey).</summary>
        private static string KeyOf(string regKey) => regKey ?? Environment.GetEnvironmentVariable("EALProcessControlRegistryKey");

        /// <summary>Whether the engine may let the screen go off while it works.</summary>
        public static bool IsEnabled(string regKey = null)
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyOf(regKey));
                return key?.GetValue(ValueName) is int flags && (flags & DisableDisplayRequirement) != 0;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("ProcessControlFlags could not be read: " + ex.Message);
                return false;
            }
        }

        /// <summary>Sets or clears the flag, keeping the other flags; false when it could not be written.</summary>
        public static bool SetEnabled(bool enabled, string regKey = null)
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyOf(regKey), true);
                int flags = key.GetValue(ValueName) is int value ? value : 0;
                flags = enabled ? flags | DisableDisplayRequirement : flags & ~DisableDisplayRequirement;
                key.SetValue(ValueName, flags, RegistryValueKind.DWord);
                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("ProcessControlFlags could not be written: " + ex.Message);
                return false;
            }
        }
    }
}
