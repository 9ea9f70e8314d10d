using MelsaRa.DiskImage.Contracts.Engine;

namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    /// <summary>
    /// Which operation a tray cancel should abort. Pure decision data (no UI or I/O): it records the service job id/kind
    /// being shown, or that a legacy operation is running, and <see cref="Decide"/> decides what the cancel aborts against
    /// the state as it stands now, since that state can change while a dialog is open.
    /// </summary>
    public readonly record struct TrayCancelTarget(bool ServiceMode, string? JobId, OperationKind Kind)
    {
        /// <summary>Decides the cancel action against the truth as it stands now.</summary>
        public TrayCancelAction Decide(bool serviceModeNow, string? activeJobIdNow, bool operationRunningNow)
        {
            // In service mode the decision uses the job captured when the dialog opened, not the
            // current mode, so a changed job is never cancelled by mistake.
            if (this.ServiceMode)
            {
                // If there was no job when the dialog opened, or none is running now, there is
                // nothing to cancel.
                if (this.JobId is null || activeJobIdNow is null)
                {
                    return TrayCancelAction.Nothing;
                }

                // A different job id means the shown operation finished and another one started,
                // so that other job must not be aborted.
                return activeJobIdNow == this.JobId
                    ? TrayCancelAction.CancelServiceJob
                    : TrayCancelAction.AnotherOperationShown;
            }

            // The legacy abort is sent only while the app is still in legacy mode and an operation
            // is still running.
            if (serviceModeNow || !operationRunningNow)
            {
                return TrayCancelAction.Nothing;
            }

            return TrayCancelAction.BroadcastLegacyAbort;
        }
    }
}
