namespace MelsaRa.DiskImage.Shared.Recovery
{
    /// <summary>
    /// State of the Fortress Mode recovery technology.
    /// </summary>
    [System.Serializable]
    public class FortressModeState : RecoveryTechnologyState
    {
        /// <summary>
        /// Where the installation lives.
        /// </summary>
        public string InstallPath { get; set; }

        /// <summary>
        /// Whether Windows' own recovery was re-enabled.
        /// </summary>
        public bool WindowsReEnabled { get; set; }

        /// <summary>
        /// Fingerprint of the license Fortress Mode was set up with
        /// (see <see cref="RecoverySnapshotFingerprint"/>).
        /// </summary>
        public string EmbeddedLicenseFingerprint { get; set; }

        /// <summary>
        /// Which kind of update the most recent update was.
        /// </summary>
        public FortressModeUpdateReason UpdateReason { get; set; }
    }
}
