using System;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    /// <summary>
    /// The finished look of the main window's operation section, derived from the outcome plus
    /// the service's own status: the status line of the operation list and the end-of-run
    /// timestamp/duration next to it. Pure — the caller formats, so the mapping is unit-testable
    /// without the WPF event thread.
    /// </summary>
    public sealed record FinishedResultView(DateTime FinishedAtUtc, TimeSpan? Duration, string StatusLine)
    {
        /// <summary>
        /// Builds the finished view. Completion time and duration come from the service status;
        /// the plain <paramref name="nowUtc"/> fallback covers a missing completion time only.
        /// With <paramref name="confirmed"/> false the recorded terminal outcome is disregarded and
        /// the line says the last operation is incomplete; the duration stays.
        /// </summary>
        public static FinishedResultView From(
            OperationStatus? finalStatus,
            OperationKind kind,
            FinishedOperationOutcome outcome,
            DateTime nowUtc,
            bool confirmed = true) =>
            new(
                finalStatus?.CompletedAtUtc ?? nowUtc,
                DurationOf(finalStatus),
                confirmed ? StatusLineFor(kind, outcome) : TrayApp.Menu_LastOperationIncomplete);

        /// <summary>The elapsed operation time from the service status, preferring both endpoints over the engine's own clock.</summary>
        public static TimeSpan? DurationOf(OperationStatus? finalStatus)
        {
            if (finalStatus == null)
            {
                return null;
            }

            // Both timestamps are used only when completion is not earlier than the start, so a
            // negative span from skewed clocks is never returned.
            if (finalStatus.StartedAtUtc is { } started &&
                finalStatus.CompletedAtUtc is { } completed &&
                completed >= started)
            {
                return completed - started;
            }

            // Without usable timestamps this falls back to the engine's elapsed seconds. Zero or
            // less counts as unknown, for example 0 gives null and 90 gives 1:30.
            return finalStatus.ElapsedSeconds > 0 ? TimeSpan.FromSeconds(finalStatus.ElapsedSeconds) : null;
        }

        /// <summary>
        /// The finished status line: the backup warning texts for the warning buckets,
        /// otherwise the kind's completed/cancelled/failed text.
        /// </summary>
        public static string StatusLineFor(OperationKind kind, FinishedOperationOutcome outcome) =>
            outcome.WarningText
            ?? (outcome.Progress switch
            {
                ProgressEnum.Finished => kind switch
                {
                    OperationKind.Restore => Resources.Properties.Resources.ActiveOperation_RestoreCompletedSuccessfully,
                    OperationKind.Clone => Resources.Properties.Resources.ActiveOperation_CloneCompletedSuccessfully,
                    _ => Resources.Properties.Resources.ActiveOperation_BackupCompletedSuccessfully
                },
                ProgressEnum.Cancelled => kind switch
                {
                    OperationKind.Restore => Resources.Properties.Resources.ActiveOperation_RestoreCancelled,
                    OperationKind.Clone => Resources.Properties.Resources.ActiveOperation_CloneCancelled,
                    _ => Resources.Properties.Resources.ActiveOperation_BackupCancelled
                },
                _ => kind switch
                {
                    OperationKind.Restore => Resources.Properties.Resources.ActiveOperation_RestoreFailed,
                    OperationKind.Clone => Resources.Properties.Resources.ActiveOperation_CloneFailed,
                    _ => Resources.Properties.Resources.ActiveOperation_BackupFailed
                }
            });
    }
}
