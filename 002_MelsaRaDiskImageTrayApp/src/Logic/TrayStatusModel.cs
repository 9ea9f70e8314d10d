namespace MelsaRa.DiskImage.TrayApp.Logic
{
    /// <summary>
    /// Pure state model behind the tray icon's overlay and accessibility text. The
    /// state comes from the BackupService's `ServiceStatus`
    /// or, when the service is unreachable, `ServiceUnavailable`.
    /// </summary>
    public enum TrayStatus
    {
        /// <summary>
        /// Default member, and the one the overlay mapping leaves without an icon, since the base
        /// icon already reads as not set up.
        /// </summary>
        Idle,         // no (enabled) backup configured yet
        Scheduled,    // a trigger is active; nothing running right now
        Watching,     // armed for file-driven runs (ad-hoc / per-save); nothing running right now
        Starting,
        Running,
        /// <summary>
        /// Waiting on a prompt; shown with the Paused overlay.
        /// </summary>
        Waiting,
        Success,      // the last run succeeded
        Warning,      // the last run completed with some failures
        Error,        // the last run failed outright
        /// <summary>
        /// Not from the service's own status; set when the service can't be reached, and shares the
        /// Paused overlay with Waiting.
        /// </summary>
        ServiceUnavailable, // backup service not reachable
    }

    /// <summary>
    /// High-level activity driven by live BackupService notifications.
    /// </summary>
    public enum TrayActivity
    {
        /// <summary>
        /// Reset to None once a run ends, so the last result has to come from TrayOutcome instead.
        /// </summary>
        None,
        Starting,
        Running,
        Waiting,
    }

    /// <summary>
    /// Frozen result of the most recent run. Needed because the live activity state resets to
    /// `None` once the run ends — without this there'd be nothing to keep showing the result.
    /// <see cref="Warning"/> covers "completed with some failures".
    /// </summary>
    public enum TrayOutcome
    {
        /// <summary>
        /// No run has finished yet, so there is no result to keep showing.
        /// </summary>
        None,
        Success,
        Warning,
        Error,
    }

    /// <summary>
    /// One ad-hoc / one-time attempt's outcome, plus `Busy` for the higher-level "skip this tick
    /// because a run or another attempt is already in flight" case.
    /// </summary>
    internal enum BackupTriggerResult
    {
        /// <summary>The service accepted the request.</summary>
        Started,
        /// <summary>The service didn't answer.</summary>
        ServiceUnavailable,
        /// <summary>A run is already in progress on the service side.</summary>
        Refused,
        /// <summary>No active ad-hoc-capable backup to protect against (nothing saved to run it for).</summary>
        NotScheduled,
        /// <summary>A user-facing prompt was declined.</summary>
        Declined,
        /// <summary>An unexpected error happened — unrelated to any specific failure above.</summary>
        Failed,
        /// <summary>A scheduled run currently in flight, OR another attempt already underway.</summary>
        Busy,
    }
}
