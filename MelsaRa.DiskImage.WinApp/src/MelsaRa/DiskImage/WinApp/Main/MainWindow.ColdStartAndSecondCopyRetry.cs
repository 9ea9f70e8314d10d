using System;
using System.Threading.Tasks;
using System.Windows;

using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskImage.WinApp.Main
{
    public partial class MainWindow
    {
        /// <summary>
        /// Registers a terminal job found on the service at cold start
        /// (finished while the app was closed): reconstructs the backup set,
        /// runs the usual completion path, then acknowledges.
        /// </summary>
        async Task ReconcileJobOnColdStartAsync(MelsaRa.DiskImage.Contracts.Engine.EngineJob job)
        {
            var (backupSet, backupFile) = ReconstructFromJob(job);

            if (backupSet == null || backupFile == null)
            {
                // Can't rebuild the set: note it and still acknowledge so
                // the job doesn't reappear.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning(
                    $"Cold-start reconcile: cannot reconstruct terminal job {job.Id}; acknowledging without registration.");

                try
                {
                    // Errors are swallowed because a job the service has already removed needs no
                    // acknowledgement.
                    await App.Engine.AcknowledgeJobAsync(job.Id);
                }
                catch
                {
                    // Already gone is fine.
                }

                return;
            }

            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(
                $"Cold-start: reconciling terminal backup job {job.Id} (state {job.State}).");

            // Any state other than Completed maps to Result -1, so a cancelled job also counts as
            // not successful, with Cancelled set to tell it apart from a failure.
            var result = new MelsaRa.DiskImage.Shared.Logic.Status.TaskResult
            {
                Result = job.State == MelsaRa.DiskImage.Contracts.Engine.EngineJobState.Completed ? 0 : -1,
                Cancelled = job.State == MelsaRa.DiskImage.Contracts.Engine.EngineJobState.Cancelled,
                Filename = backupFile.Filename,
                ErrorInformation = ServiceRunReportSynchronizer.LocalizeServiceError(job.ErrorMessage),
            };

            // The trailing true marks this as the cold-start path for the shared completion
            // routine.
            var registered = await RegisterCompletedBackupAsync(
                backupSet, backupFile, result, true);

            // The second copy outcome travels back with the job: record it
            // into the restored set and persist.
            if (RecordSecondCopy(backupSet, backupFile, job.SecondCopy, job.Id))
                MelsaRa.DiskImage.Shared.Configuration.SharedConfig.GlobalSettings.Save();

            // With a remote service, write the report for this job now the
            // registration is visible.
            if (!App.Engine.IsDirectMode)
                await ServiceRunReconciler.TryWriteReportForAppJobAsync(
                    backupSet, job.Id);

            // Register → then acknowledge: if registration were lost the
            // job stays pending and is reconciled again next start.
            BackupsChanged();

            // The backup list is refreshed before this check, so a failed registration still shows
            // whatever the second-copy record changed.
            if (!registered)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning(
                    $"Cold-start reconcile: job {job.Id} left unacknowledged after a failed registration; retried on the next start.");
                return;
            }

            try
            {
                // Acknowledging only after a successful registration keeps the job pending on the
                // service, so a lost registration is retried on the next start instead of being
                // dropped.
                await App.Engine.AcknowledgeJobAsync(job.Id);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning(
                    $"Cold-start reconcile: acknowledge failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Waits for the drive read started at startup, then shows all
        /// drives once the list is complete. A failed read is logged.
        /// </summary>
        private async Task ShowAllDrivesAfterStart(Task read)
        {
            try
            {
                // Awaiting the startup read rethrows its failure into the catch below, so a failed
                // read is logged and the drives are not shown.
                await read;

                // An incomplete list after the read leaves the current display unchanged.
                if (App.IsDriveListComplete)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(
                        "All drives have been read after the start; showing them");
                    ShowAllDrives();
                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(
                    "Showing all drives after the start failed", ex);
            }
        }

        /// <summary>
        /// Retries a backup whose second copy failed, from the Backup list.
        /// </summary>
        private async Task RetrySecondCopyAsync(BackupSet backupSet)
        {
            // A retry never overrides a run that is still going.
            if (IsOperationRunning)
            {
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.Shell_BackupAlreadyRunning_Text, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var latest = backupSet.LatestSecondCopyResult;
            var jobId = latest?.BackupJobId;

            // No job to resume, or a retry is already running: nothing to do.
            if (string.IsNullOrEmpty(jobId) || !SecondCopyRetry.MarkRetrying(backupSet.ID, true))
                return;

            try
            {
                try
                {
                    BackupsChanged();

                    // A shared path may need a credential the service's
                    // account doesn't hold. Set it before the retry.
                    await StoreSecondCopyShareCredentialAsync(backupSet);

                    var job = await App.Engine.RetrySecondCopyAsync(jobId);

                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(
                        $"Second copy of backup job {jobId} ({backupSet.Description}) is being made again.");

                    // The loop polls until the second copy settles; it leaves early when the
                    // upload moves to the background or the job disappears, and in those cases no
                    // result is recorded here.
                    while (true)
                    {
                        if (job.SecondCopy is { IsSettled: false })
                        {
                            // The upload goes on in the background: refresh
                            // the status and stop polling here.
                            if (job.SecondCopy.IsUploadingInBackground)
                            {
                                App.ScheduleStatusCache?.RefreshNow();
                                return;
                            }

                            // Each poll waits SecondCopyRetryPollInterval, so the number of
                            // service calls grows with the length of the retry.
                            await Task.Delay(SecondCopyRetryPollInterval);
                            job = await App.Engine.GetJobAsync(jobId);

                            if (job == null)
                            {
                                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning(
                                    $"Second copy retry: backup job {jobId} is gone from the service.");
                                return;
                            }

                            continue;
                        }

                        // Only the filename is rebuilt from the latest result; a missing name
                        // becomes an empty string so RecordSecondCopy always receives a non-null
                        // file.
                        var reconstructed = new BackupFile
                        {
                            Filename = latest.BackupFilename ?? string.Empty,
                        };

                        // Settings are saved only when RecordSecondCopy reports a change, which
                        // avoids a write on every retry that ends unchanged.
                        if (RecordSecondCopy(backupSet, reconstructed, job.SecondCopy,
                                jobId))
                        {
                            MelsaRa.DiskImage.Shared.Configuration.SharedConfig.GlobalSettings.Save();
                        }

                        break;
                    }
                }
                catch (Exception ex)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(
                        $"Retrying the second copy of backup job {jobId} failed", ex);

                    // The failure is shown to the user as well as logged, since the retry was
                    // started from the Backup list and would otherwise end silently.
                    MessageBoxEx.Show(
                        string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_RetryFailed, ex.Message),
                        Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        false);
                }
            }
            finally
            {
                SecondCopyRetry.MarkRetrying(backupSet.ID, false);
                BackupsChanged();
            }
        }

        /// <summary>
        /// Restores the operations at cold start, then subscribes to the
        /// service, reconciles its backups and runs the start action.
        /// </summary>
        private async Task FinishColdStartAsync()
        {
            try
            {
                // A failed restore is logged and does not stop the subscriptions below, so service
                // backups are still watched.
                await TryRestoreOperationsAsync();
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("Cold-start operation restore failed", ex);
            }

            // Subscribing comes before reconciling, so a backup the service finishes in between is
            // seen by the subscription rather than missed.
            SubscribeToServiceInitiatedBackups();
            RegisterSecondCopyRetry();
            RegisterCloudCopyRemovals();

            // While an observed service run is in progress, reconciling is skipped; the call is
            // not awaited, so start-up continues while it runs.
            if (!IsObservingServiceRun)
                ReconcileServiceInitiatedBackupsAsync();

            try
            {
                App.ShowServiceCompatibilityMessage();
                CheckForProfessionalEdition();
                _appLicensing.Init();
                RunStartAction();
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("Post-start dialogs failed", ex);
            }
        }

        /// <summary>
        /// Observer entry at the start boundary (foreground resume). Errors
        /// are contained — a crash here must not kill the start action chain.
        /// </summary>
        private async Task TryStartObservingServiceInitiatedRun()
        {
            try
            {
                if (await TryObserveServiceInitiatedRunAsync(null, true))
                    _progress?.BringToForeground();
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(
                    "Showing the service's running backup failed", ex);
            }
        }

        /// <summary>
        /// Looks for a backup the service is running; errors are logged.
        /// </summary>
        private async Task ShowServiceRunWhenIdleAsync()
        {
            try
            {
                await TryObserveServiceInitiatedRunAsync(null, false);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(
                    "Looking for a running service backup failed", ex);
            }
        }

        /// <summary>
        /// Starts a backup unless the service or a local operation is
        /// already running one; otherwise the run is held back.
        /// </summary>
        private async Task StartBackupWhenFreeAsync(BackupSet backupSet, BackupFile newBackupFile)
        {
            try
            {
                // Observing a running service backup here only logs the hold-back; the actual
                // decision is made by the checks below.
                if (await TryObserveServiceInitiatedRunAsync(null, true))
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(
                        $"Backup of '{backupSet.Description}' held back: the service is running a backup of its own.");

                // The service check runs only when no local operation is running, because a local
                // operation already blocks the start through BlockIfOperationRunning.
                bool blockedByService = !IsOperationRunning && await BlockIfServiceImagingElsewhereAsync();

                if (blockedByService)
                {
                    HoldBackRun(backupSet);
                    return;
                }

                // Either block defers the run through HoldBackRun instead of discarding it.
                if (BlockIfOperationRunning())
                {
                    HoldBackRun(backupSet);
                    return;
                }

                StartBackupNow(backupSet, newBackupFile);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("Starting the backup failed", ex);
            }
        }
    }
}
