using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.WinApp.UI.Progress;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.WinApp.UI.Backup;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.Shared.Lib.UI.Settings;
using MelsaRa.DiskImage.WinApp.UI.Tools;
using MelsaRa.License.ClientLib;
using MelsaRa.License.RegWizardLib;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskImage.Shared.Configuration;
using System.Runtime.InteropServices;
using MelsaRa.DiskImage.WinApp.UI.Settings;
using MelsaRa.DiskImage.WinApp.UI.Clone;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using System.Windows.Controls.Primitives;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.WinApp.Main
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolves the restore source for the version the user picked: the version's own file,
        /// or -- when it cannot be reached -- its second copy.
        /// </summary>
        private async Task<BackupFile> ResolveRestoreSourceAsync(BackupSet backupSet, BackupFile version)
        {
            // Three cases keep the picked version as it is: it already comes from the second copy,
            // it is presumed reachable, or it has no second copy to fall back on. The caller
            // restores from whatever comes back.
            if (version.IsFromSecondCopy || version.IsPresumedAccessible || !version.CanRestoreFromSecondCopy)
            {
                return version;
            }

            // A cloud second copy is never opened in place. The user is told to download it first,
            // and null tells the caller to abandon the restore.
            if (backupSet.SecondCopy.IsCloud)
            {
                MessageBoxEx.Show(
                    string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackup_Version_CloudCopy_DownloadFirst,
                        backupSet.SecondCopy.RemoteName ?? backupSet.SecondCopy.TargetFolder),
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            // Opening the second copy touches the target folder, which can be a slow share, so it
            // runs off the UI thread. ConfigureAwait(true) brings the rest back to the dispatcher
            // for the message box.
            BackupFile secondCopy = await Task.Run(() =>
            {
                // Any failure to open counts as "no copy". It is logged and folded into the same
                // null that the caller and the message below expect.
                try
                {
                    return SecondCopyLocator.OpenCopy(backupSet, version);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Warning($"Second copy of '{version.Filename}' could not be opened: {ex.Message}");
                    return null;
                }
            }).ConfigureAwait(true);

            // A null from OpenCopy and a null from the catch end the same way. The user sees one
            // warning that names the target folder, and the restore does not start.
            if (secondCopy == null)
            {
                MessageBoxEx.Show(
                    string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackup_Version_SecondCopy_OpenFailed, backupSet.SecondCopy.TargetFolder),
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            Logging.Internals.Log?.Info($"Restoring '{version.Filename}' from its second copy '{secondCopy.Filename}': its own file cannot be reached.");
            return secondCopy;
        }

        public void OnProgressClosed(OperationProgressView view)
        {
            // A page that has since been replaced reports its close too. Only the current page may
            // clear _progress and release the band.
            if (!ReferenceEquals(_progress, view))
            {
                return;
            }

            // _progress is cleared first, because the running-plan notice and the navigation lock
            // both read it to decide whether a run is still on screen.
            _progress = null;
            NotifyRunningPlanChanged();
            UpdateOperationNavigationLock();
            // A completed band only waited for this page's done action, so it goes with the page.
            // A band for a run still going stays up.
            if (_operationBandCompleted)
            {
                HideOperationBand();
            }

            // A force-closed page does not pull a waiting service run into view. Only a regular
            // close moves on to it.
            if (!view.IsForceClosed)
            {
                ShowServiceRunWhenIdle();
            }
        }

        /// <summary>
        /// The synchronizer is created on first use and then kept. Its retention hook calls
        /// ApplyRetentionPolicy with the arguments in the other order: result first, then set.
        /// </summary>
        private ServiceRunReportSynchronizer ServiceRunReconciler
            => _serviceRunReportSynchronizer ??= new ServiceRunReportSynchronizer
            {
                ApplyRetention = (backupSet, taskResult) => ApplyRetentionPolicy(taskResult, backupSet)
            };

        // Watches the service's own event log for runs it initiates itself -- scheduled and
        // startup jobs -- and keeps the Dashboard cards, the colored Type text and the nav lock
        // in step with them, exactly as for a run this app started (OnBackupCompleted handles
        // those directly).
        private void SubscribeToServiceInitiatedBackups()
        {
            // With no schedule status cache there is nothing to watch, and no handlers are added.
            // Service-initiated runs then update no cards.
            ScheduleStatusCache cache = App.ScheduleStatusCache;
            if (cache == null)
            {
                return;
            }

            // A start reconciles without reporting success, and a completion does the same with
            // reportSucceeded true. Both are fire-and-forget.
            cache.AutomaticRunStarted += (_, _) => OnServiceRunChangedAsync(runEnded: false);
            cache.AutomaticRunCompleted += (_, _) => OnServiceRunChangedAsync(runEnded: true);
            cache.AutomaticRunStarted += (_, _) => RaisePlanUseChanged(refreshCards: true);
            cache.AutomaticRunCompleted += (_, _) => RaisePlanUseChanged(refreshCards: true);
            cache.SecondCopyUploadsChanged += (_, _) => RaisePlanUseChanged(refreshCards: false);

            // While a second copy uploads, the cards are repainted; once one finishes, the
            // service-initiated runs are reconciled.
            cache.SecondCopyUploadsChanged += (_, change) =>
            {
                // Once an upload has ended, reconciliation does the work, so the repaint is
                // skipped. Only uploads still in progress get a plain repaint.
                if (change.Ended.Count > 0)
                {
                    _ = ReconcileServiceInitiatedBackupsAsync();
                    return;
                }

                // Cache events can arrive on any thread, so the cards are repainted on the
                // dispatcher. A failed repaint is only logged, because it is cosmetic.
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { _backupsOverviewView?.RefreshCards(); }
                    catch (Exception ex) { Logging.Internals.Log?.Debug("Refreshing the cards for an upload's progress failed: " + ex.Message); }
                }));
            };
        }

        // The cards paint at startup with whatever the cache knows then. The service's first
        // snapshot repaints the cards, so the amber dot and the next-run time show.
        private void RepaintOnFirstScheduleStatus()
        {
            ScheduleStatusCache cache = App.ScheduleStatusCache;
            // Nothing is hooked when there is no cache, when its snapshot is already in, or when
            // this cache is already watched. That keeps repeated calls from stacking handlers on
            // the same cache.
            if (cache == null || cache.HasSnapshot || ReferenceEquals(cache, _firstScheduleStatusWatched))
            {
                return;
            }

            _firstScheduleStatusWatched = cache;
            // The handler is attached before HasSnapshot is checked again. A snapshot that lands
            // between the first check and the subscription is still caught by the check below, so
            // the cards repaint at least once.
            cache.FirstSnapshotTaken += (_, _) => RepaintWithServiceScheduleStatus();

            if (cache.HasSnapshot)
            {
                RepaintWithServiceScheduleStatus();
            }
        }

        private void RepaintWithServiceScheduleStatus()
        {
            // The snapshot event may come from a background thread. BackupsChanged touches WPF
            // elements, so it is posted to the dispatcher, and a failure is only logged.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    BackupsChanged();
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Debug("Repainting with the service's schedule status failed: " + ex.Message);
                }
            }));
        }

        /// <summary>True while a backup, a restore or the automatic cleanup is running.</summary>
        public bool IsOperationRunning
        {
            get
            {
                // A live session always counts as running. Without one, a page that is open and
                // not terminal also counts. A terminal page or no page at all falls through to the
                // tool scope.
                if (_currentSession == null)
                {
                    if (_progress == null || _progress.IsTerminal)
                    {
                        // A tool (file verification, disk image validation) runs without a
                        // progress page, so the scope is what tells that it is still going.
                        return ToolOperationScope.IsActive;
                    }
                }
                return true;
            }
        }

        // A run that has ended, while its page still waits for the affirmative done action.
        private bool IsFinishedResultUnacknowledged
            => _operationBandCompleted || _progress is { IsTerminal: true };

        // True while the in-process engine is busy with something other than a page the user
        // can see - a pushed job or shadow copy cleanup, instead of backup, restore or cleanup.
        public bool IsInProcessEngineBusy
            => _currentSession == null && _progress is { IsTerminal: false } || ToolOperationScope.IsActive;

        /// <summary>
        /// The same rule as BlockIfOperationRunning: show the message and return true so the caller
        /// leaves. The property is read a second time, so a state that changes in between gives an
        /// answer that differs from the message.
        /// </summary>
        public bool BlockIfInProcessEngineBusy()
        {
            if (IsInProcessEngineBusy)
            {
                ShowOperationAlreadyRunning();
            }
            return IsInProcessEngineBusy;
        }

        /// <summary>
        /// Offers the backup or restore that is currently running to the user, instead of a new
        /// run for a second instance.
        /// </summary>
        public void BringProgressToForeground()
        {
            // An open page, finished or not, is simply raised. Only with no page at all is a
            // service run looked up and shown.
            if (_progress != null)
            {
                _progress.BringToForeground();
                return;
            }

            ShowServiceRunInForegroundAsync();
        }

        private async Task ShowServiceRunInForegroundAsync()
        {
            // With nothing selected, the first plan that is not a files backup is used. With no
            // such plan there is nothing to show.
            BackupSet serviceRunPlan = SelectedBackupSet ?? SharedConfig.GlobalSettings.BackupSets.FirstOrDefault(plan => !plan.IsBackupScopeFiles);
            if (serviceRunPlan == null)
            {
                return;
            }

            BackupFile backupFile = new BackupFile();
            backupFile.SetFromExistingFile(serviceRunPlan.LastBackupFilename);
            // Filename is set explicitly after SetFromExistingFile, so the page shows the plan's
            // last backup file whatever that call derives.
            backupFile.Filename = serviceRunPlan.LastBackupFilename;
            ShowServiceProgressWindow(serviceRunPlan, backupFile);
       }
        private void OperationBand_Click(object sender, MouseButtonEventArgs e)
        {
            // With no page behind it, the band belongs to nothing. A click hides it and hands over
            // to any waiting service run.
            if (_progress == null)
            {
                HideOperationBand();
                ShowServiceRunWhenIdle();
                return;
            }

            BringProgressToForeground();
        }

        private void OperationBandDismiss_Click(object sender, RoutedEventArgs e)
        {
            // The band hides first. A page is closed only once its run is terminal, and _progress
            // is cleared before Close so that OnProgressClosed finds no match and skips its own
            // teardown.
            HideOperationBand();
            OperationProgressView view = _progress;
            if (view is { IsTerminal: true })
            {
                _progress = null;
                view.Close();
            }

            ShowServiceRunWhenIdle();
        }

        // Shown only while another page is on top: on the page operated the title, the action
        // text and the bar are right there.
        private void ShowOperationBand(string title)
        {
            OperationBandTitle.Text = title;
            TabItem_Operation.PageTitle = title;
            OperationContentControl.Title = title;
            // A new run resets the completed state and the subtle action colour left by the last
            // finished band.
            _operationBandCompleted = false;
            OperationBandAction.Foreground = TryFindResource("OperationBandSubtleTextBrush") as Brush ?? OperationBandAction.Foreground;

            // While running: title and the action text, with a bar and the percentage.
            OperationBandProgressColumn.Width = new GridLength(180);
            OperationBandProgress.Visibility = Visibility.Visible;
            OperationBandPercent.Visibility = Visibility.Visible;
            OperationBandDismiss.Visibility = Visibility.Collapsed;
            UpdateOperationBandVisibility();
            // A null status starts the running-progress report from empty, so the previous run's
            // numbers are not carried over.
            ReportRunningOperationProgress(null);
            NotifyRunningPlanChanged();
        }

        // The run's task is over, the page still waits for the done action. The band keeps
        // the final action text and the result colour until that one is done, too.
        private void ShowCompletedOperationBand(TaskResult taskResult)
        {
            NotifyRunningPlanChanged();
            // Once the page is gone, nothing waits for a done action, so the band is hidden rather
            // than kept as completed.
            if (_progress == null)
            {
                HideOperationBand();
                return;
            }

            // This flag keeps the band visible after IsOperationRunning turns false, until the
            // page or the dismiss button clears it.
            _operationBandCompleted = true;

            // The page's last action text is carried over when there is one. Otherwise the band
            // keeps whatever its last status update wrote.
            string currentAction = _progressControl?.CurrentActionText;
            if (!string.IsNullOrEmpty(currentAction))
            {
                OperationBandAction.Text = currentAction;
            }

            // Only the result colour of the action text, which is usable in every theme.
            string brush = taskResult.Success ? "StatusSuccessBrush" : taskResult.Cancelled ? "StatusWarningBrush" : "StatusErrorBrush";
            OperationBandAction.Foreground = TryFindResource(brush) as Brush ?? OperationBandAction.Foreground;

            OperationBandProgress.Visibility = Visibility.Collapsed;
            OperationBandPercent.Visibility = Visibility.Collapsed;
            // The progress column is collapsed to width 0 so that the dismiss button takes its
            // place in the row.
            OperationBandProgressColumn.Width = new GridLength(0);
            OperationBandDismiss.Visibility = Visibility.Visible;
            UpdateOperationBandVisibility();
        }

        // The "bring the page to the front" request gives no callback when nothing displays the
        // window in time, so the indicator would not clear without this: recheck both states.
        public void OnProgressVisibilityChanged(OperationProgressView view)
        {
            if (ReferenceEquals(_progress, view))
            {
                UpdateOperationBandVisibility();
            }
        }

        private void UpdateOperationBandVisibility()
        {
            // The band is redundant while the page is in front, or about to be shown. It appears
            // only for a running or completed run whose page is not visible.
            bool visible = _progress?.IsInForeground == true
                           || _operationPageShowPending;
            OperationBand.Visibility = (IsOperationRunning || _operationBandCompleted) && !visible
                                               ? Visibility.Visible
                                               : Visibility.Collapsed;
        }

        private void UpdateOperationBand(OperationStatus status)
        {
            // Status updates come from the session or control off the UI thread, so every band
            // write is posted to the dispatcher.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                OperationBandAction.Text = status.Action ?? string.Empty;
                OperationBandProgress.Value = status.PercentComplete;
                // The percentage is cut down, not rounded: 99.9 shows as "99 %".
                OperationBandPercent.Text = $"{(int)status.PercentComplete} %";

                ReportRunningOperationProgress(status);
            }));
        }

        private void HideOperationBand()
        {
            // Both the flag and the visibility are reset. Without the flag reset,
            // UpdateOperationBandVisibility would bring a completed band back.
            _operationBandCompleted = false;
            OperationBand.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Use this in front of anything that would override the current progress.
        /// </summary>
        /// <returns>True when the calling code must leave.</returns>
        public bool BlockIfOperationRunning()
        {
            // Same pattern as BlockIfInProcessEngineBusy: the message is shown and the property is
            // read again for the return value.
            if (IsOperationRunning)
            {
                ShowOperationAlreadyRunning();
            }
            return IsOperationRunning;
        }

        private void ShowServiceProgressWindow(BackupSet backupSet, BackupFile newBackupFile, bool bringToForeground = true)
        {
            // A finished run's page still holds _progress; the page holds the UI, not the run.
            CloseFinishedProgress();

            // The new page becomes the current page and control before it opens, so the status and
            // close callbacks it raises match ReferenceEquals.
            OperationProgressView view = new OperationProgressView { PlanId = backupSet.ID };
            view.InitBackup(backupSet, newBackupFile);
            _progress = view;
            _progressControl = view.ProgressControl;
            // The page's own status updates drive the band too, besides the session's, so the band
            // moves even before a session exists.
            _progressControl.StatusUpdated += (_, status) => UpdateOperationBand(status);

            OpenProgress(view, bringToForeground);

            // The status band follows the run even with the page elsewhere or closed, and lists
            // the backup's plan in the tab. The description is what the plan is called on the page.
            ShowOperationBand(string.IsNullOrWhiteSpace(backupSet?.Description) ? Title : backupSet.Description);
        }
        /// <summary>
        /// Pushes the current checkbox state to the service backup in flight.
        /// </summary>
        public void OnVerifyAfterBackupChanged(bool verifyAfterBackup)
        {

            // The job id is read once into a local, so the check and the call use the same job
            // even if the field changes meanwhile.
            string jobId = _serviceBackupJobId;
            // The setting is pushed only to a live service job. In direct mode, with no job, or
            // once a cancel was asked for that job, nothing is sent.
            if (!App.Engine.IsDirectMode && jobId != null && jobId != _serviceCancelRequestedJobId)
            {
                _ = App.Engine.SetVerifyAfterBackupAsync(jobId, verifyAfterBackup);
            }

        }


        /// <summary>
        /// Shows the restore window if a restore was started while the window was not running.
        /// </summary>
        public async Task TryRestoreOperationsAsync()
        {
            // The value compared is RestoreOperation itself, so for the rest of this method
            // backupType is that operation's own value.
            int backupType = GlobalSettings.AppMode.RestoreOperation;


            if (backupType > 0)
            {
                // A startup restore never overrides a run in progress. It is dropped, not queued.
                if (BlockIfOperationRunning())
                    return;

                // Force UI refresh and UI update before backup starts
                _ = Dispatcher.BeginInvoke(new Action(() =>
                  {
                      // NOTE: Job mode always targets the primary (first) backup set.
                      BackupSet backupSet = SelectedBackupSet ?? SharedConfig.GlobalSettings.BackupSets.FirstOrDefault() ?? new BackupSet();

                      if (backupType > 0)
                      {
                          // The startup file is stored in the static FastAccessBackupfilename,
                          // which the file built below reads back.
                          BackupSet.FastAccessBackupfilename = GlobalSettings.ExecuteBackupAfterStartup;

                          if (backupType == GlobalSettings.AppMode.CloneOperation)
                          {
                              _ = TryStartCloneOperationAsync();
                              return;
                          }
                      }

                      if (backupType == GlobalSettings.AppMode.RestoreOperation ||
                          backupType == GlobalSettings.AppMode.CreateWinRE)
                      {

                          // Note:
                          // There is no selection related code in this path.
                          // This is the startup path when Dug was started via "Restore" or a prepared Mediam,
                          // and it is called just once, not on user selection.
                          //
                          // FilesToInclude, FilesToExclude stay null here intentionally => Restore full!

                          BackupFile selectedBackupFile = new BackupFile
                          {
                              Filename = BackupSet.FastAccessBackupfilename
                          };

                          // The unnamed flags and the startup file are passed in StartRunAsync's
                          // order. The task is not awaited, so its failures do not come back here.
                          StartRunAsync(
                              backupSet,
                              selectedBackupFile,
                              backupType,
                              false,
                              true,
                              GlobalSettings.ExecuteBackupAfterStartup,
                              false);
                      }
                      else
                      {
                          ShowUnsupportedTaskModeAsync(backupType);
                      }
                      return;
                  }));
            }
        }
        /// <summary>
        /// Re-attaches the UI to a backup job that is already running in the service.
        /// </summary>
        private void ReattachRunningJob(EngineJob job)
        {
            (BackupSet backupSet, BackupFile backupFile) = ReconstructFromJob(job);
            // Without its set or its destination, the job cannot be shown on a page. It is logged
            // and left to run unwatched.
            if (backupSet == null || backupFile == null)
            {
                Logging.Internals.Log?.Warning($"Cold-start reattach: cannot reconstruct running job {job.Id}.");
                return;
            }

            Logging.Internals.Log?.Info($"Cold-start: reattaching running backup job {job.Id}.");

            // A reattach after a cold start does not steal focus. The page opens in the background
            // and the band reports the run.
            ShowServiceProgressWindow(backupSet, backupFile, bringToForeground: false);
            // The job's own second-copy entry wins when it has one. Only a job without that entry
            // falls back to what the backup set would configure.
            if (job.SecondCopy != null
                    ? !string.IsNullOrEmpty(job.SecondCopy.DestinationPath)
                    : BuildSecondCopy(backupSet) != null)
            {
                // A running job copies to its second copy only once the primary is complete --
                // say so rather than leaving the page silent about it, and what the job reports
                // as its own copy-out begins.
                CurrentProgressControl?.AnnounceSecondCopy(
                    SecondCopyDisplayName(backupSet, job.SecondCopy?.DestinationPath ?? string.Empty));
            }

            // The job id is stored before the session starts, so cancel and verify requests made
            // from now on reach this job.
            _serviceBackupJobId = job.Id;
            StartOperationSession(backupSet, backupFile, job.Id, OperationKind.Backup);
        }

        /// <summary>
        /// Terminal verdict for a backup job we are monitoring: server first, disk catch-up second.
        /// Shared between the live WaitAsync path and the one-shot QueryJobAsync result.
        /// </summary>
        private async Task ReconcileTerminalJobAsync(EngineJob job)
        {
            // A job whose completion the supervisor owns is not completed here as well, which
            // would record its result twice.
            if (ServiceJobOwnership.CompletionOwner(job) == ServiceJobOwnership.Owner.Supervisor)
            {
                return; // the service's own checkpoint-verified finish will land the defer mark
            }

            await ReconcileJobOnColdStartAsync(job);
        }

        private static (BackupSet backupSet, BackupFile backupFile) ReconstructFromJob(EngineJob job)
        {
            if (job.ContextMetadata is not { } context)
            {
                return (null, null);
            }

            // A context without these keys leaves both values null. A missing destination rejects
            // the job, and a missing set id matches no set.
            context.TryGetValue("BackupSetId", out string setId);
            context.TryGetValue("Destination", out string destination);
            if (String.IsNullOrEmpty(destination))
            {
                return (null, null);
            }

            // Sets are matched by the text of their ID. A set removed since the job started makes
            // the reconstruction fail.
            BackupSet backupSet = SharedConfig.GlobalSettings.BackupSets
                .FirstOrDefault(s => s.ID.ToString() == setId);

            if (backupSet == null)
            {
                return (null, null);
            }
            BackupFile backupFile = new BackupFile { Filename = destination };
            return (backupSet, backupFile);
        }

        private static bool IsTerminalState(EngineJobState state)
            => state is EngineJobState.Completed or EngineJobState.Failed or EngineJobState.Cancelled;


        // Step 1b discounts an idle job's "Copying" text: the supervisor leaves its last phase name
        // behind when it finishes this backup for good.
        private static bool IsCopying(EngineJob job) => ServiceJobOwnership.IsCopying(job);

        // Step 0 cancels every job without one: a job with a context is always our backup.
        private static bool HasAppContext(EngineJob job) => ServiceJobOwnership.HasAppContext(job);

        /// <summary>
        /// Runs the backup through the service: registers the drive-mapping state, then starts and
        /// monitors the backup job supervised in LocalService.
        /// </summary>
        private async Task StartBackupViaServiceAsync(BackupSet backupSet, BackupFile newBackupFile)
        {
            // BeginStart opens the window in which a cancel is only noted. The checks further on
            // and EndStart in the catch decide whether that cancel ends the start.
            _serviceStartCancel.BeginStart();

            try
            {

                // Register/update the backup set so the service can reconstruct it from the job context.
                SharedConfig.GlobalSettings.AddBackupSet(backupSet);


                newBackupFile.SetBaseFilename(backupSet, App.RunInBackground);
                newBackupFile.SetType(backupSet);
                newBackupFile.MatchVirtualDiskExtension(backupSet);
                // The service runs as LocalSystem: a drive letter is its sign-in's mapping, not
                // ours, so the service is handed the share itself. The file the card and the
                // backup set record keeps the letter the user sees -- only what the engine opens.
                newBackupFile.Filename = NetworkDrivePathResolver.ResolveMappedDriveToUnc(newBackupFile.Filename) ?? newBackupFile.Filename;

                // A single-volume backup does not read the disks it leaves out -- the
                // plain VSS safety net would otherwise have to cover a plain run again only.
                SourceVolumeSelectionResolver.ResolvedSources sources = backupSet.IsBackupScopeFiles ?
                    null :
                     await Task.Run(() =>SourceVolumeSelectionResolver.Resolve(backupSet, newBackupFile.Filename));
                newBackupFile.SourceDisksLeftOut = sources?.SourceDisksLeftOut ?? new List<string>();

                // The page opens before credentials are stored and the job starts, so the user
                // sees progress while the slower steps run.
                ShowServiceProgressWindow(backupSet, newBackupFile);
                CreateBackupFinished(false);
                HookExternalAbort();

                await EnsureServiceNetworkCredentialsAsync(newBackupFile.Filename);
                if (backupSet.IsBackupScopeFiles)
                {
                    await StoreSourceShareCredentialsAsync(backupSet);
                }

                await StoreSecondCopyShareCredentialAsync(backupSet);

                // Every volume selected and none could be snapshotted: returning without a
                // service run would leave a page that shows progress of a run that never
                // happens. The message says which disks and folders the run skipped and why.
                if (sources is { Tokens.Count: 0 })
                {
                    throw new InvalidOperationException(MelsaRa.DiskImage.Resources.Properties.Resources.BackupSource_NoneFound);
                }

                EngineBackupRequest request = BuildEngineBackupRequest(backupSet, newBackupFile, sources);

                if (request.TransferAfterBackup != null)
                {
                    // These runs answer the "+ 2.Kopie" prompt with no (the Premium thin driver),
                    // so without this the page never said a second copy would ever run.
                    CurrentProgressControl?.AnnounceSecondCopy(SecondCopyDisplayName(backupSet, request.TransferAfterBackup.DestinationPath));
                }

                // A cancel noted during the preparation above ends the run as cancelled before any
                // job is created.
                if (IsServiceStartCancelled("backup"))
                {
                    await CompleteServiceBackupAsync(backupSet, newBackupFile, CancelledBeforeStartResult(newBackupFile.Filename), false);
                    return;
                }

                EngineJob job = await App.Engine.StartBackupAsync(request);
                // The job id is stored before a cancel that was asked for during the start is
                // forwarded, so that the forward goes to this job.
                _serviceBackupJobId = job.Id;
                Logging.Internals.Log?.Info($"Service backup started: jobId={job.Id}, destination={newBackupFile.Filename}");
                ForwardCancelRequestedDuringStart(job.Id);
                StartOperationSession(backupSet, newBackupFile, job.Id, OperationKind.Backup);
            }
            catch (Exception ex)
            {
                // A failure after the user had already cancelled is completed as a cancel rather
                // than an error. Either way nothing is registered.
                if (_serviceStartCancel.EndStart())
                {
                    Logging.Internals.Log?.Warning($"Service backup was cancelled while starting; the start failed: {ex.Message}");
                    await CompleteServiceBackupAsync(backupSet, newBackupFile, CancelledBeforeStartResult(newBackupFile.Filename), false);
                    return;
                }

                Logging.Internals.Log?.Error("Failed to start or monitor service backup", ex);
                await CompleteServiceBackupAsync(
                    backupSet,
                    newBackupFile,
                    new TaskResult
                    {
                        Result = -1,
                        Cancelled = false,
                        Filename = newBackupFile.Filename,
                        ErrorInformation = ex.Message
                    },
                    false);
            }
        }

        /// <summary>
        /// Runs the service job through OperationSession and gives the finished state to the code
        /// that completes the run. The session is the one waiting loop for engine and service mode.
        /// </summary>

        private void StartOperationSession(BackupSet backupSet, BackupFile newBackupFile, string jobId, OperationKind kind)
        {
            // A session left behind is cancelled and disposed, so that only one waiting loop ever
            // reports to the page.
            _currentSessionCts?.Cancel();
            _currentSessionCts?.Dispose();
            CancellationTokenSource cts = new CancellationTokenSource();

            OperationSession session = new OperationSession(App.Engine, jobId, kind);
            session.StatusChanged += (_, status) => UpdateProgressControl(status);
            session.Completed += async (_, outcome) =>
            {
                // Both branches clear the session before reporting, so IsOperationRunning is
                // already false when the completion code runs.
                if (kind == OperationKind.Restore)
                {
                    _currentSession = null;
                    _currentSessionCts?.Dispose();
                    _currentSessionCts = null;
                    _serviceBackupJobId = null;

                    TaskResult restoreResult = ToTaskResult(outcome, newBackupFile.Filename);

                    await Dispatcher.BeginInvoke(new Action(() => CompleteServiceRestore(restoreResult)));

                }
                else
                {
                    _currentSession = null;
                    _currentSessionCts?.Dispose();
                    _currentSessionCts = null;
                    _serviceBackupJobId = null;

                    TaskResult backupResult = ToTaskResult(outcome, newBackupFile.Filename);

                    // Backup completions return to the dispatcher. This path registers the file
                    // and passes the job's second-copy outcome and warnings along.
                    await Dispatcher.BeginInvoke(() => CompleteServiceBackupAsync(
                          backupSet,
                          newBackupFile,
                          backupResult,
                          true, outcome.SecondCopy ,jobId, outcome.Warnings));
                }
            };
            // The fields are set before RunAsync starts, so a completion that comes early still
            // finds and clears this session.
            _currentSession = session;
            _currentSessionCts = cts;
            _ = session.RunAsync(cts.Token);
        }

        // Releases the control only when it still is the run's -- a newer page has replaced it.
        private void ReleaseProgressControl(BackupAndRestoreProgressControl finishedControl)
        {
            if (ReferenceEquals(_progressControl, finishedControl))
            {
                _progressControl = null;
            }
        }

        /// <summary>
        /// Takes over a service backup that finished successfully: the backup file is brought up
        /// to date from the supervisor's record of the job.
        /// </summary>
        private async Task TakeOverServiceFullBackupAsync(BackupFile newBackupFile, string jobId)
        {
            await BackfillSourceFilesAsync(newBackupFile, jobId);
        }

        private async Task<bool> CompleteServiceBackupAsync(BackupSet backupSet, BackupFile newBackupFile, TaskResult taskResult, bool registerBackupFile, SecondCopyOutcomeDto secondCopy = null, string jobId = null, IReadOnlyList<string> runWarnings = null)
        {
            
            // Only a successful, registered service job has its file brought up to date from the
            // supervisor before it is registered.
            if (taskResult.Success && registerBackupFile && jobId != null)
            {
                await TakeOverServiceFullBackupAsync(newBackupFile, jobId);
            }

            bool backupFileRegistered = await RegisterCompletedBackupAsync(backupSet, newBackupFile, taskResult, registerBackupFile);

            // A failed registration is tried exactly once more. A second failure is returned to
            // the caller, not retried.
            if (!backupFileRegistered && registerBackupFile)
            {
                // The run's one result event went out while the progress page was still open.
                // A driver error behind that would end the run here without the database row
                // ever existing -- the next run then asks the user again. Once more, like the
                // schedule's own sweep.
                Logging.Internals.Log?.Warning($"Registering the backup of '{backupSet.Description}' failed; trying once more: {newBackupFile.Filename}");
                backupFileRegistered = await RegisterCompletedBackupAsync(backupSet, newBackupFile, taskResult, registerBackupFile);
            }

            // A registered run is acknowledged, so the next start does not take it in again; an
            // unregistered one stays pending and is reconciled then.
            if (backupFileRegistered && registerBackupFile && jobId != null)
            {
                try
                {
                    await App.Engine.AcknowledgeJobAsync(jobId);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Warning("AcknowledgeJob (backup) failed: " + ex.Message);
                }
            }

            CurrentProgressControl?.ReportServiceVerification(taskResult);

            // Warnings are reported only for a successful run. A failed or cancelled run's
            // warnings are left out.
            if (runWarnings != null && taskResult.Success)
            {
                // Sources a run of many left out -- e.g. sources not found, or double entries in the list.
                // A cancelled run gets no warnings: the backup was not complete anyway.
                Logging.Internals.Log?.Warning($"Service backup of '{backupSet.Description}' completed with warnings: {string.Join(" | ", runWarnings)}");
                CurrentProgressControl?.ReportSourcesSkipped(runWarnings);
            }

            RecordSecondCopy(backupSet, newBackupFile, secondCopy, jobId, CurrentProgressControl);
            // An outside cancel of the second copy is treated like an in-app cancel, so the
            // post-run shutdown does not take the computer down.
            if (!_userCancelledRun && PostRunShutdown.StoppedByUser(false, secondCopy?.State))
            {
                // The second copy was cancelled outside the app (service stop, host shutdown, or
                // another instance): same rule as an in-app cancel -- the user stopped, the
                // computer does not come down.
                Logging.Internals.Log?.Info($"The second copy of job {jobId} was cancelled outside the app; the run counts as stopped by the user and does not shut down the computer");
                _userCancelledRun = true;
            }

            // FinishProcess comes last, after the registration, the reports and the cancel flag it
            // may depend on.
            FinishProcess(taskResult);
            return backupFileRegistered;
        }

        // The controller's first report before the plan is known (ShowProgress) has no result line.
        // While the page runs, its latest status goes out each second; once it closed, the showing
        // card -- this run's, or a newer one, finished or not -- carries the rest.
        private BackupAndRestoreProgressControl CurrentProgressControl
        {
            get
            {
                OperationProgressView view = _progress;
                // A running page reports to its own control. Once the page is terminal or gone,
                // the last control that was kept gets the reports.
                return view is { IsTerminal: false } ? view.ProgressControl : _progressControl;
            }
        }

        // The OUTCOME of the second copy is the JOB's (ADR-0037 Dec. 7); the backup set keeps the
        // newest per destination, told apart BY that destination. False when nothing was recorded
        // or the destination is not in the list (the user changed the destination while the run
        // was under way -- the outcome has no place then; the log keeps the run's one fact).
        private static bool RecordSecondCopy(BackupSet backupSet, BackupFile backupFile, SecondCopyOutcomeDto outcome, string jobId, BackupAndRestoreProgressControl progressControl = null)
        {
            // An upload still running has no final result yet. The page shows it as uploading and
            // nothing is recorded on the set.
            if (outcome != null && outcome.IsUploadingInBackground)
            {
                progressControl?.ReportSecondCopyUploading(SecondCopyDisplayName(backupSet, outcome.DestinationPath), SecondCopyUpload.From(outcome), jobId);
                return false;
            }

            SecondCopyResult result = SecondCopyResult.FromOutcome(outcome, backupFile.Filename, jobId);
            // An outcome that gives no result, such as a null one, records nothing and reports
            // nothing.
            if (result == null)
            {
                return false;
            }

            bool recorded = backupSet.RecordSecondCopyResult(result);
            Logging.Internals.Log?.Info($"Second copy of '{backupFile.Filename}': {result.State} ({result.FilesCopied} copied, {result.FilesFailed} failed){(result.Error != null ? ": " + result.Error : string.Empty)}");
            // The set's configured target folder is shown first. The job's destination is used
            // only when no folder is configured.
            progressControl?.ReportSecondCopy(result, backupSet.SecondCopy.TargetFolder ?? outcome.DestinationPath);
            return recorded;
        }
    }
}
