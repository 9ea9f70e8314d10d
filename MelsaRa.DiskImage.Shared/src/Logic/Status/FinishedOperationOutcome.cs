using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    /// <summary>
    /// The user-visible outcome of a finished Service operation, derived from a service
    /// <see cref="OperationStatus"/>. The successful bucket needs its own distinction between
    /// Finished, Finished (warning: sources skipped) and Finished (warning: second copy incomplete);
    /// error and cancelled collapse to one class each.
    /// </summary>
    public readonly record struct FinishedOperationOutcome(ProgressEnum Progress, FinishedOperationWarning Warning)
    {
        /// <summary>The engine-facing progress class: finished, cancelled or finished with errors.</summary>
        public ProgressEnum Progress { get; init; } = Progress;

        /// <summary>The warning qualifier; <see cref="FinishedOperationWarning.None"/> for a clean result.</summary>
        public FinishedOperationWarning Warning { get; init; } = Warning;

        /// <summary>True exactly for the warning buckets.</summary>
        public bool IsWarning => Warning != FinishedOperationWarning.None;

        /// <summary>Classifies a service status. Warning detail is read only for successful operations.</summary>
        public static FinishedOperationOutcome From(OperationStatus finalStatus)
        {
            switch (finalStatus.State)
            {
                case EngineJobState.Completed:
                    // Second-copy Failed is checked before Cancelled. When warnings are reported
                    // but neither second-copy state applies, including a missing SecondCopy, the
                    // cause is taken to be skipped sources.
                    var warning = !finalStatus.CompletedWithWarnings
                        ? FinishedOperationWarning.None
                        : finalStatus.SecondCopy?.State == SecondCopyState.Failed
                            ? FinishedOperationWarning.SecondCopyFailed
                            : finalStatus.SecondCopy?.State == SecondCopyState.Cancelled
                                ? FinishedOperationWarning.SecondCopyCancelled
                                : FinishedOperationWarning.SourcesSkipped;
                    return new FinishedOperationOutcome(ProgressEnum.Finished, warning);
                case EngineJobState.Cancelled:
                    return new FinishedOperationOutcome(ProgressEnum.Cancelled, FinishedOperationWarning.None);
                // Every state other than Succeeded and Cancelled is treated as finished with
                // errors.
                default:
                    return new FinishedOperationOutcome(ProgressEnum.FinishedWithErrors, FinishedOperationWarning.None);
            }
        }

        /// <summary>User text for the warning buckets; null for None, Cancelled and Error.</summary>
        public string? WarningText => Warning switch
        {
            FinishedOperationWarning.SourcesSkipped => Resources.Properties.Resources.ActiveOperation_BackupCompletedSourcesSkipped,
            FinishedOperationWarning.SecondCopyFailed => Resources.Properties.Resources.ActiveOperation_BackupCompletedSecondCopyFailed,
            FinishedOperationWarning.SecondCopyCancelled => Resources.Properties.Resources.ActiveOperation_BackupCompletedSecondCopyCancelled,
            _ => null
        };
    }
}
