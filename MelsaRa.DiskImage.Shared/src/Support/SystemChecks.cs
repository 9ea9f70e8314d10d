using System.ComponentModel;
using Microsoft.Win32;

namespace MelsaRa.DiskImage.Shared.Support
{
    public static class OSVersionChecker
    {
        /// <summary>A Windows client (desktop) edition, not a server.</summary>
        public static bool IsWindowsDesktop
        {
            get
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    return !string.Equals(key?.GetValue("InstallationType") as string, "Server", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }
    }

    /// <summary>Recognises "not enough quota" failures (too many window handles or desktop heap exhausted).</summary>
    public static class QuotaExhaustionDetector
    {
        private const int ERROR_NOT_ENOUGH_QUOTA = 1816;
        private const int ERROR_NO_SYSTEM_RESOURCES = 1450;

        public static bool IsQuotaExhaustion(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is Win32Exception win32 && win32.NativeErrorCode is ERROR_NOT_ENOUGH_QUOTA or ERROR_NO_SYSTEM_RESOURCES)
                    return true;
                if (current.HResult == unchecked((int)(0x80070000 | ERROR_NOT_ENOUGH_QUOTA)) || current.HResult == unchecked((int)(0x80070000 | ERROR_NO_SYSTEM_RESOURCES)))
                    return true;
            }
            return false;
        }
    }

    /// <summary>Where the pipe trust checks report to (set by the host application).</summary>
    public static class PipeServerTrust
    {
        public static Action<string> Log { get; set; }
    }

    /// <summary>
    /// What Fortress Mode offers after an unhandled error: continuing (only with a main window and
    /// while errors do not keep recurring) and restarting the program (only when the boot script
    /// passed the exit code that makes it start the program again).
    /// </summary>
    public class FortressModeErrorRecovery
    {
        private static readonly TimeSpan RecurrenceWindow = TimeSpan.FromMinutes(1);
        private const int MaxErrorsInWindow = 3;

        private readonly Queue<DateTime> _errors = new();

        public readonly record struct Choices(bool CanContinue, bool CanRestartProgram)
        {
            public bool Any => CanContinue || CanRestartProgram;
        }

        public Choices Evaluate(DateTime utcNow, bool mainWindowLoaded, bool relaunchCodeValid)
        {
            _errors.Enqueue(utcNow);
            while (_errors.Count > 0 && utcNow - _errors.Peek() > RecurrenceWindow)
                _errors.Dequeue();
            bool recurring = _errors.Count > MaxErrorsInWindow;
            return new Choices(mainWindowLoaded && !recurring, relaunchCodeValid);
        }

        public static int? ParseRelaunchExitCode(string value)
            => int.TryParse(value?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int code) ? code : null;
    }
}
