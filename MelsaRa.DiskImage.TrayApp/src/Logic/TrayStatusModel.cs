using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.TrayApp.Logic
{
    /// <summary>
    /// The rules that turn the live activity, the last run's outcome, the service's reachability and the
    /// configured plans into the tray's <see cref="TrayStatus"/>.
    /// </summary>
    public static class TrayStatusModel
    {
        /// <summary>
        /// A live activity shows first (the main app reports its own runs over the tray pipe even while
        /// the service is down), then an unreachable service, then the frozen outcome, then the plans.
        /// </summary>
        public static TrayStatus Resolve(bool serviceAvailable, TrayActivity activity, TrayOutcome outcome,
            bool anyScheduled, bool anyHotplug) => activity switch
        {
            TrayActivity.Starting => TrayStatus.Starting,
            TrayActivity.Running => TrayStatus.Running,
            TrayActivity.Waiting => TrayStatus.Waiting,
            _ when !serviceAvailable => TrayStatus.ServiceUnavailable,
            _ => outcome switch
            {
                TrayOutcome.Success => TrayStatus.Success,
                TrayOutcome.Warning => TrayStatus.Warning,
                TrayOutcome.Error => TrayStatus.Error,
                _ => anyScheduled ? TrayStatus.Scheduled : anyHotplug ? TrayStatus.Watching : TrayStatus.Idle,
            },
        };

        /// <summary>The live activity of a job in the given state; None once it has ended and its session (which follows a second copy) no longer runs.</summary>
        public static TrayActivity ActivityOf(EngineJobState state, bool running) => state switch
        {
            EngineJobState.Queued => TrayActivity.Starting,
            EngineJobState.Running or EngineJobState.Cancelling => TrayActivity.Running,
            EngineJobState.Waiting => TrayActivity.Waiting,
            _ => running ? TrayActivity.Running : TrayActivity.None,
        };

        /// <summary>
        /// Whether the window takes a report of the main app (its status, or null for a progress or a text): none while
        /// the monitor follows a session; Ready, Initializing and an end only while a main-app run shows.
        /// </summary>
        public static bool TakesReport(ProgressEnum? status, bool appRun, bool sessionFollowed) => !sessionFollowed
            && (appRun || status is not (ProgressEnum.Ready or ProgressEnum.Initializing or ProgressEnum.Finished
                or ProgressEnum.FinishedWithErrors or ProgressEnum.Cancelled or ProgressEnum.Aborted or ProgressEnum.Failed
                or ProgressEnum.Succeeded));

        /// <summary>
        /// Whether losing the service ends the shown run: a run of the service can no longer be followed, while one
        /// the main app reports over the tray pipe keeps showing.
        /// </summary>
        public static bool EndsWithService(TrayActivity activity, bool appRun) => activity != TrayActivity.None && !appRun;

        /// <summary>
        /// The outcome of an ended job. A run whose end could not be read, or that was cancelled, did not
        /// finish and counts as a warning.
        /// </summary>
        public static TrayOutcome OutcomeOf(EngineJobState state, bool completedWithWarnings, bool confirmed) =>
            !confirmed ? TrayOutcome.Warning : state switch
            {
                EngineJobState.Completed => completedWithWarnings ? TrayOutcome.Warning : TrayOutcome.Success,
                EngineJobState.Failed => TrayOutcome.Error,
                _ => TrayOutcome.Warning,
            };
    }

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
