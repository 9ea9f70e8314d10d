using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    /// <summary>
    /// Post-run machine shutdown policy without UI/process dependencies: a shutdown follows a
    /// successful terminal outcome except when the run was cancelled or the user stopped it.
    /// Pure functions keep the policy unit-testable away from the hosts that consume it.
    /// </summary>
    public static class PostRunShutdown
    {
        /// <summary>True only for an armed, successful run the user did not cut short.</summary>
        public static bool ShouldShutDown(bool armed, TaskResult result, bool userCancelled)
        {
            // The cancellation flag from the result and the user's stop are checked separately, so
            // either one on its own suppresses the shutdown.
            return armed && result.Success && !result.Cancelled && !userCancelled;
        }

        /// <summary>
        /// True when the user stopped the run itself: the built-in stop button always wins and
        /// a cancelled second-copy attempt also counts as user intent.
        /// </summary>
        public static bool StoppedByUser(bool cancelledInApp, SecondCopyState? secondCopy)
        {
            // A cancelled second copy counts as a user stop even when the app's stop button was
            // not used.
            return cancelledInApp || secondCopy == SecondCopyState.Cancelled;
        }
    }
}
