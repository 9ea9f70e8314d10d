namespace MelsaRa.DiskImage.Shared.Recovery
{
    /// <summary>
    /// Common state model for a recovery technology.
    /// </summary>
    [System.Serializable]
    public abstract class RecoveryTechnologyState
    {
        /// <summary>
        /// Whether the technology is configured.
        /// </summary>
        public bool IsConfigured { get; set; }

        /// <summary>
        /// Last time the technology was updated, UTC. Null while never updated.
        /// </summary>
        public System.Nullable<System.DateTime> LastUpdatedUtc { get; set; }

        /// <summary>
        /// Product version the technology content was installed at.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// See <see cref="RecoveryStatus"/>.
        /// </summary>
        public RecoveryStatus Status { get; set; }

        /// <summary>
        /// An update is recommended for the technology.
        /// </summary>
        public bool UpdateRecommended { get; set; }
    }
}
