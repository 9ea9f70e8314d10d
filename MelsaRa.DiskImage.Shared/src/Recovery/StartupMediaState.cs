using System.Xml.Serialization;

namespace MelsaRa.DiskImage.Shared.Recovery
{
    /// <summary>
    /// Startup Media: bootable recovery medium.
    /// </summary>
    [System.Serializable]
    public class StartupMediaState : RecoveryTechnologyState
    {
        /// <summary>
        /// How the medium boots.
        /// </summary>
        public StartupMediaType MediaType { get; set; }

        /// <summary>
        /// The medium the setup was carried out on (e.g. \\.\PhysicalDriveN).
        /// </summary>
        public string TargetDevice { get; set; }

        /// <summary>
        /// Architecture of the prepared medium, PROCESSOR_ARCHITECTURE form ("AMD64"/"ARM64").
        /// </summary>
        public string Architecture { get; set; }

        /// <summary>
        /// Windows version of the engine on the medium.
        /// </summary>
        public string WindowsVersion { get; set; }

        /// <summary>
        /// Runtime-only: the prepared medium was not found by the last probe.
        /// </summary>
        [XmlIgnore]
        public bool MediumMissing { get; set; }
    }
}
