namespace MelsaRa.DiskImage.Shared.Base
{
    /// <summary>
    /// Watches a restart the app asked Windows for: armed with what to do when the session end is
    /// called off, told so by the main window's WM_ENDSESSION hook.
    /// </summary>
    public static class RestartWatchdog
    {
        private static Action _onCancelled;

        public static bool IsArmed { get; private set; }

        public static void Arm(Action onCancelled)
        {
            _onCancelled = onCancelled;
            IsArmed = true;
        }

        public static void Disarm()
        {
            IsArmed = false;
            _onCancelled = null;
        }

        /// <summary>Disarms and runs the armed action once.</summary>
        public static void NotifyRestartCancelled()
        {
            Action onCancelled = _onCancelled;
            Disarm();
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("RestartWatchdog: the requested restart was cancelled.");
            onCancelled?.Invoke();
        }
    }
}
