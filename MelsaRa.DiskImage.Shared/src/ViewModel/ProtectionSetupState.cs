/*
 * Records which of the four setup steps are done and derives a progress count from them.
 */
namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public class ProtectionSetupState
    {
        public bool HasFirstBackup { get; set; }
        public bool HasStartupMedia { get; set; }
        public bool HasAutomaticBackups { get; set; }
        public bool HasVerifiedRestore { get; set; }

        public const int TotalSteps = 4;

        /// <summary>
        /// Counts the true flags, from 0 to 4. TotalSteps has to match the number of flags here, or
        /// IsComplete can never become true.
        /// </summary>
        public int CompletedCount => 
            (HasFirstBackup ? 1 : 0) +
            (HasStartupMedia ? 1 : 0) +
            (HasAutomaticBackups ? 1 : 0) +
            (HasVerifiedRestore ? 1 : 0);

        public bool IsComplete => CompletedCount == TotalSteps;
    }
}
