using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Restore.Dialogs;

namespace MelsaRa.DiskImage.WinApp.UI.Reports
{
    /// <summary>
    /// Opens the report behind the run a card shows as FAILED — the current
    /// run's OWN report, resolved by the run's real timestamp rather than as
    /// "the set's newest report" (which could be a different, newer run).
    /// </summary>
    internal static class FailedRunReport
    {
        /// <param name="facts">A protection fold's inputs — the failed set and
        /// the time of its last failure.</param>
        public static bool TryOpen(ProtectionFacts facts)
        {
            var set = facts.FailedSet;
            // Both a failed set and a failure time are required; without either there is no
            // specific run to open, and false tells the caller nothing was shown.
            if (set == null || facts.LastFailureTime is not { } at) return false;

            // The lookup uses the failure timestamp, so a newer successful run's report is never
            // picked up. A missing report list or no match both return false.
            var report = set.Reports?.FindBackupRunReport(at);
            if (report == null) return false;

            // No restore point sits at a failed run, so the dialog gets no backup file.
            var reportVm = new ReportFileViewModel(report, new BackupSetViewModel(set));
            // This blocks until the dialog closes, and true is returned only after it has been
            // shown.
            new RestoreInfoDialog(report, null, reportVm, false, false).ShowDialog();
            return true;
        }
    }
}
