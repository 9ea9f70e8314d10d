/*
 * Asks Windows to keep the system from sleeping while an operation runs, and clears that request
 * on Dispose.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.Shared.Support
{
    /// <summary>Keeps the system awake while an operation runs; disposing lets it sleep again.</summary>
    public sealed class PowerManagementHelper : IDisposable
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        private bool _preventing;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public void PreventSleep()
        {
            // SetThreadExecutionState returns 0 on failure, so the flag is true only when the
            // request took effect. ES_CONTINUOUS makes the setting last until the next call.
            _preventing = SetState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        }

        public void Dispose()
        {
            if (_preventing)
            {
                // ES_CONTINUOUS alone drops the system-required flag.
                SetState(ES_CONTINUOUS);
                _preventing = false;
            }
        }

        private static bool SetState(uint flags)
        {
            try
            {
                return SetThreadExecutionState(flags) != 0;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // A missing DLL or entry point is logged and counts as not preventing sleep.
                Logging.Internals.Log?.Debug("PowerManagementHelper: " + ex.Message);
                return false;
            }
        }
    }
}
