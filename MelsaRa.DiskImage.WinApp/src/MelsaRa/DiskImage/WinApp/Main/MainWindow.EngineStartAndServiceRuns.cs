/*
 * Confirms restore passwords for encrypted backup chains, reacts to changes in service-initiated
 * runs, and finishes main-window startup once the engine is ready. Startup first awaits the
 * engine, then runs post-engine setup off the UI thread and reads drives under a timeout. It then
 * updates backups and enables the UI before showing the post-start dialogs. UI work is marshalled
 * through the Dispatcher, because several steps continue on pool threads.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using static MelsaRa.Shared.FileSystem.AbstractVolumes;
using MelsaRa.Shared.Lib.DiskControls.Dialogs;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Help;
using System;
using System.Threading.Tasks;
using System.Windows;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskImage.WinApp.Main
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true when no parent in the chain is encrypted, or when the stored or newly typed
        /// password passes the check. Its awaits do not use ConfigureAwait(false), so after the
        /// Task.Run it resumes on the caller's context, where the WPF dialog and message box are
        /// shown.
        /// </summary>
        public static async Task<bool> CheckRestorePasswordAsync(BackupFile backupFile, BackupSet backupSet, bool requireReadableContent = false)
        {
            // The chain's encryption state is learned on a pool thread so that
            // IsAnyParentBackupEncrypted reflects it on the next line.
            if (backupFile.IsChainEncryptionUnknown)
            {
                await Task.Run(() => backupFile.TryLearnChainEncryption());
            }

            if (!backupFile.IsAnyParentBackupEncrypted)
                return true;

            var password = backupSet.RestoreSecurePassword;

            // A null or zero-length stored password counts as none, so it goes straight to the
            // prompt without a check.
            bool havePassword = password != null && password.Length > 0;
            if (havePassword)
            {
                var existingResult = await CheckRestorePasswordAsync(backupFile.Filename, password);
                havePassword = ShouldAcceptPasswordCheck(existingResult, requireReadableContent);
            }
            if (havePassword)
                return true;

            var dialog = new PasswordDialog(PasswordDialogMode.EverythingOneTimeAsk);
            HelpProvider.SetHelpID(dialog, 216);

            var messageBoxResult = dialog.ShowDialog();
            // A cancelled dialog, or one with no password, returns false without any error
            // message.
            if (!messageBoxResult.GetValueOrDefault() || dialog.SecurePassword == null)
                return false;

            // The typed password is stored on the set before it is checked.
            backupSet.RestoreSecurePassword = dialog.SecurePassword;

            var result = await CheckRestorePasswordAsync(backupFile.Filename, dialog.SecurePassword);
            var moot = ShouldAcceptPasswordCheck(result, requireReadableContent);
            if (moot == true)
                return true;

            // Any failed result other than WrongPassword shows the generic cannot-open message.
            bool isWrongPassword = result == PasswordCheckResult.WrongPassword;
            MessageBoxEx.Show(isWrongPassword ? MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackupControl_WrongPassword_Text : MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackupControl_CannotOpen_Text,
                isWrongPassword ? MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackupControl_WrongPassword_Title : MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackupControl_CannotOpen_Title,
                MessageBoxButton.OK, MessageBoxImage.Error, false);
            return false;
        }

        private async Task OnServiceRunChangedAsync(bool runEnded)
        {
            bool observed = false;
            try
            {
                // InvokeAsync yields a DispatcherOperation wrapping a Task<bool>. The first await
                // gets the inner task started on the UI thread, and the second await gets its
                // result.
                observed = await await Dispatcher.InvokeAsync(() => TryObserveServiceInitiatedRunAsync(null, false));
            }
            catch (Exception ex)
            {
                Log?.Error("Looking for a running service backup failed", ex);
            }

            // Reconciliation runs only when the run ended and no running service backup was found.
            // It also runs when the lookup threw, since observed then stays false.
            if (runEnded && !observed)
                await ReconcileServiceInitiatedBackupsAsync().ConfigureAwait(false);
        }

        private async Task PrepareMainWindowAfterEngineStartAsync()
        {
            try
            {
                // If the engine failed, drives are marked failed. A foreground app shows the
                // error, while a background app shuts down with exit code 1. The return skips all
                // later startup steps.
                await App.EngineReady;
            }
            catch (Exception ex)
            {
                Log?.Error("DiskImage engine failed to start", ex);
                App.MarkDrivesFailed(ex);
                if (!StartParameters.RunApplicationInBackground)
                {
                    await Dispatcher.InvokeAsync(() => MessageBoxEx.Show(
                        string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.Startup_BackupEngineCouldNotBeStarted_Msg, ex.Message),
                        MelsaRa.DiskImage.Resources.Properties.Resources.Startup_Error_Title,
                        MessageBoxButton.OK, MessageBoxImage.Error, false));
                }
                else
                {
                    await Dispatcher.InvokeAsync(() => { Application.Current.Shutdown(1); });
                }
                return;
            }

            try
            {
                try
                {
                    // Setup runs on a pool thread. A failure is only logged, so startup carries
                    // on.
                    await Task.Run(() => { ((App)Application.Current).OnEngineReadyStartupSetup(); });
                }
                catch (Exception ex)
                {
                    Log?.Error("Post-engine service setup failed", ex);
                }

                RepaintOnFirstScheduleStatus();
                Log?.Info("Reading partitions with timeout protection");

                System.Timers.Timer slowEnumerationTimer = null;
                if (!StartParameters.RunApplicationInBackground)
                {
                    // This one-shot timer (AutoReset false) only logs a warning and is created
                    // only when a window is shown.
                    slowEnumerationTimer = new System.Timers.Timer(SharedConfig.DiskEnumerationWarningThresholdSeconds * 1000);
                    slowEnumerationTimer.Elapsed += (sender, e) =>
                    {
                        Dispatcher.Invoke(() => { Log?.Warning("Disk enumeration is taking longer than expected - this may be caused by slow USB drives"); });
                    };
                    slowEnumerationTimer.AutoReset = false;
                    slowEnumerationTimer.Start();
                }

                try
                {
                    var readTask = App.DriveListReader.ReadInBackground();
                    // The delay races the read. If the delay wins, the disks read so far are put
                    // in place, and a foreground app refreshes later without awaiting it.
                    if (await Task.WhenAny(readTask, Task.Delay(App.DriveListReadWait)) != readTask)
                    {
                        Log?.Error($"Disk enumeration timed out after {SharedConfig.DiskEnumerationTimeoutSeconds} seconds; showing the drives read so far, reading the others in the background");
                        App.DriveListReader.PutDisksReadSoFarInPlace();
                        if (!StartParameters.RunApplicationInBackground)
                            RefreshWhenAllDrivesReadAsync(readTask);
                    }
                }
                finally
                {
                    // The finally stops the timer and marks drives ready, even when reading
                    // throws.
                    slowEnumerationTimer?.Stop();
                    slowEnumerationTimer?.Dispose();
                    App.MarkDrivesReady();
                }

                Log?.Info("Updating backups");
                SharedConfig.UpdateBackups();

                if (!StartParameters.RunApplicationInBackground)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        SetToolbarEnabled(true);
                        DashboardControl?.Refresh(!TabItem_Start.IsSelected, false);
                    });
                }

                // As above, the double await makes ShowDialogsAfterStartAsync start on the UI
                // thread and be awaited to its end. This step also runs in background mode.
                await await Dispatcher.InvokeAsync<Task>(ShowDialogsAfterStartAsync);
            }
            catch (Exception ex)
            {
                Log?.Error("Error preparing main window", ex);
                // Drives are also marked ready when a failure comes before the inner finally, such
                // as in the repaint call.
                App.MarkDrivesReady();
                if (!StartParameters.RunApplicationInBackground)
                {
                    await Dispatcher.InvokeAsync(() => MessageBoxEx.Show(
                        string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.Startup_ErrorDuringStartup_Msg, ex.Message),
                        MelsaRa.DiskImage.Resources.Properties.Resources.Startup_Error_Title,
                        MessageBoxButton.OK, MessageBoxImage.Error, false));
                }
            }
        }

        private async Task ReconcileServiceInitiatedBackupsAsync()
        {
            // In direct mode there is no service run to reconcile.
            if (App.Engine.IsDirectMode)
                return;

            try
            {
                // ConfigureAwait(false) may leave the rest of this method on a pool thread, so
                // BackupsChanged is marshalled through the Dispatcher.
                await ServiceRunReconciler.SynchronizeAsync(default).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    // A refresh failure is logged apart from a synchronisation failure.
                    try
                    {
                        BackupsChanged();
                    }
                    catch (Exception ex)
                    {
                        Log?.Error("Refresh after a service-initiated backup failed", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                Log?.Error("Reconciling service-initiated backups failed", ex);
            }
        }
    }
}
