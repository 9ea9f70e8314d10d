namespace MelsaRa.DiskImage.Shared.Recovery
{
    /// <summary>
    /// Recovery state of the installation: one entry per recovery technology.
    /// </summary>
    [System.Serializable]
    public class RecoveryState
    {
        /// <summary>
        /// Fortress Mode.
        /// </summary>
        public FortressModeState FortressMode { get; set; } = new FortressModeState();

        /// <summary>
        /// Startup Media.
        /// </summary>
        public StartupMediaState StartupMedia { get; set; } = new StartupMediaState();
    }
}
