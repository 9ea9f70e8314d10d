/*
 * Prepares and runs the main window from startup to the first user action. PrepareMainWindowAsync
 * builds the dashboard and Tools tab while the window is hidden, then waits for the engine before
 * it reconciles and finishes the cold start; RunStartAction then opens a file passed on the
 * command line or takes up a pending fortress-mode restore. Progress and status are sent to
 * listeners as one-way StatusMessage objects through PipeClient. A first-run onboarding overlay,
 * tray navigation, external abort handling and Win32 window procedures for help and session end
 * are wired in here. Boot medium creation launches a separate builder process, stages settings
 * files for it and reports the outcome asynchronously through a callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Communication;
using MelsaRa.DiskImage.Shared.Logic.Communication.Pipe;
using MelsaRa.DiskImage.Shared.Logic.Recovery;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Onboarding;
using MelsaRa.DiskImage.WinApp.UI.Tools;
using MelsaRa.DiskImage.WinApp.UI.Recovery.Services;
using MelsaRa.Shared.FortressMode.Logic;
using MelsaRa.Shared.Lib.UI.Windows;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.ResDict._Full;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;

namespace MelsaRa.DiskImage.WinApp.Main
{

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only by CompleteOnboarding, so it turns true once the user finishes or skips the
        /// overlay in this run. Unlike HasCompletedOnboarding in the user settings, it is not
        /// saved.
        /// </summary>
        internal bool OnboardingCompletedThisSession { get; private set; }

        // Prepares the main window while it is still hidden, so we don't see paints etc.
        private async Task PrepareMainWindowAsync()
        {
            // On the first call this creates the dashboard; later calls refresh it with
            // returnToStart. Either way a Ready status goes out over the pipe through SendReset.
            ResetMainContent(true);
            InitToolsTab();

            // External abort requests reach OnExternalAbort, which cancels only while a session or
            // an unfinished progress exists.
            HookExternalAbort();

            // In fortress mode no ResDictSwitch is created here, so ToggleResourceSheme creates it
            // on demand if it is called later.
            if (SharedConfig.IsFortressMode)
            {
                // There is no normal exec process that has to be terminated.
                this.Title = _appLicensing.ApplicationTitle;
                this.ResizeMode = ResizeMode.NoResize;
                this.ShowInTaskbar = false;

                // Prevent the user aborting the fortress app gracefully.
                MelsaRa.Shared.FortressMode.Logic.FortressModeHelper.HookSessionEnding(this);
            }
            else
            {
                // The same switch instance is reused later by ToggleResourceSheme to apply view
                // mode changes.
                ResDictSwitch = new ResDictSwitch(this, StyleDictionaries);
                ResDictSwitch.ToggleResourceSheme(SharedConfig.UserSettings.AppViewMode);
            }
            await Task.Delay(50);

            // The work that needs the engine follows once it has started: the drives, the jobs the
            // service holds from an earlier session, the licence and the start action.
            await PrepareMainWindowAfterEngineStartAsync();
            // When the engine does not report ready, the reconcile and finish steps are skipped
            // and the method simply returns.
            if (App.IsEngineReady)
            {
                try
                {
                    // A failing reconciliation is logged and swallowed, so FinishColdStartAsync
                    // still runs afterwards.
                    await ColdStartReconcileAsync();
                }
                catch (Exception ex)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("Cold-start reattach failed", ex);
                }
                await FinishColdStartAsync();
            }
        }

        // Called from the Loaded event, after the first paint cycle, to display any pending message dialogs.
        private async Task ShowDialogsAfterStartAsync()
        {
            await Task.Delay(50);

            // Check .NET framework version and show warning if too old
            string? frameworkWarning = MelsaRa.DiskImage.Shared.Logic.Util.DotNetFrameworkChecker.GetLatestVersionWarningMessage();
            // A null or empty result from the checker means no warning box is shown.
            if (!string.IsNullOrEmpty(frameworkWarning))
            {
                MessageBoxEx.Show(frameworkWarning, MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName, icon: MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// returnToStart is only used when the dashboard already exists; on first creation Init
        /// runs and the flag is ignored.
        /// </summary>
        private void ResetMainContent(bool returnToStart = false)
        {
            if (DashboardControl == null)
            {
                // Dashboard events are routed back into this window: navigation actions, backup
                // and restore clicks, and manage requests. A request to open destinations just
                // selects that tab.
                DashboardControl = new DashboardControl
                {
                    DashboardEventCallback = new Action<ActionEventEnum>(NavigateDashboardAction),
                    ActionClickEventCallback = new Action<BackupSetEventEnum, object?>(BackupRestoreClickEventCallback),
                    ManageBackupSetRequested = new Action<BackupSetViewModel, bool>(NavigateToManageBackupSetFromDashboard),
                    OpenBackupDestinationsRequested = () => TabItem_BackupDestinations.IsSelected = true,
                    SetTitleCallback = SetTitle
                };

                DashboardControl.Init();
            }
            else
            {
                DashboardControl.Refresh(false, returnToStart: returnToStart);
            }

            SetMainContent(DashboardControl);
            SendReset();
        }

        // Shows the first-run onboarding as an overlay above the dashboard.
        private void ShowOnboardingIfNeeded()
        {
            if (!ShouldShowOnboarding())
            {
                return;
            }

            // The control and its two handlers are created once and then reused, so handlers are
            // never attached twice.
            if (_onboardingControl == null)
            {
                _onboardingControl = new OnboardingControl();
                _onboardingControl.CreateBackupRequested += (_, _) => CompleteOnboarding(true);
                _onboardingControl.SkipRequested += (_, _) => CompleteOnboarding(false);
            }

            OnboardingOverlayHost.Content = _onboardingControl;
            OnboardingOverlayHost.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Onboarding is suppressed for background runs, for any file-open start action, and in
        /// fortress mode or the IsBlueCon configuration. In all other cases it depends only on the
        /// saved HasCompletedOnboarding flag.
        /// </summary>
        private bool ShouldShowOnboarding()
        {
            if (StartParameters.RunApplicationInBackground || StartParameters.RunBackupInBackground)
            {
                return false;
            }

            if (StartParameters.OpenAction is not AppParameters.FileOpenAction.None)
            {
                return false;
            }

            if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
            {
                return false;
            }

            return !SharedConfig.UserSettings.HasCompletedOnboarding;
        }

        /// <summary>
        /// Both the create and skip buttons end up here. Either way onboarding is marked done and
        /// saved before the overlay closes, so a later start won't show it even if the user only
        /// skipped.
        /// </summary>
        private void CompleteOnboarding(bool startPcBackup)
        {
            OnboardingCompletedThisSession = true;

            SharedConfig.UserSettings.HasCompletedOnboarding = true;
            SharedConfig.UserSettings.Save();

            OnboardingOverlayHost.Content = null;
            OnboardingOverlayHost.Visibility = Visibility.Collapsed;

            ResetMainContent(true);
            TabItem_Start.IsSelected = true;

            // The PC backup action runs only after the dashboard has been reset and the Start tab
            // selected, so it starts from a clean Start page.
            if (startPcBackup)
            {
                NavigateDashboardAction(ActionEventEnum.CreatePCBackup);
            }
        }

        // In fortress mode, takes up a restore that was started before a restart.
        // Returns true if a pending restore has been taken up.
        private bool RunPendingRestore()
        {
            if (!SharedConfig.IsFortressMode)
            {
                return false;
            }

            // Consume gets the exclusive mode identifier (an empty string when none is set) and
            // the current UTC time. A null result means nothing is taken up and the method returns
            // false.
            PendingRestore? pending = PendingRestore.Consume(SharedConfig.GlobalSettings.ExclusiveModeIdentifier ?? string.Empty, DateTime.UtcNow);
            if (pending is null)
            {
                return false;
            }

            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(
                "PendingRestore: taking up the restore of '" + pending.ImagePath + "' started before the restart.");

            (BackupSet backupSet, BackupFile backupFile)? item = LoadOrImportBackupFile(pending.ImagePath, false);
            // If the image cannot be loaded or imported, this is logged and false is returned.
            // RunStartAction then reaches no other action, because OpenAction is None on this
            // path.
            if (item is null)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning(
                    "PendingRestore: '" + pending.ImagePath + "' could not be opened in the environment - continuing without it.");
                return false;
            }

            RestoreOneBackupFile(item.Value.backupSet, item.Value.backupFile);
            return true;
        }

        private void RunStartAction()
        {
            // A restore started before a restart is only taken up when no start action
            // was given on the command line.
            if (StartParameters.OpenAction is AppParameters.FileOpenAction.None && RunPendingRestore())
            {
                return;
            }

            if (StartParameters.OpenAction is not AppParameters.FileOpenAction.None)
            {
                // Manage, Mount and Restore each load or import the named file first and do
                // nothing when that yields null. Any other action value passes through the switch
                // with no effect.
                switch (StartParameters.OpenAction)
                {
                    case AppParameters.FileOpenAction.Manage:
                        var toManage = LoadOrImportBackupFile(StartParameters.Filename, true);
                        if (toManage is not null)
                        {
                            ManageOneBackupSet(toManage.Value.BackupSet, toManage.Value.BackupFile);
                        }
                        break;

                    case AppParameters.FileOpenAction.Mount:
                        var toMount = LoadOrImportBackupFile(StartParameters.Filename, true);
                        if (toMount is not null)
                        {
                            // false is passed as the first argument with the loaded file. The
                            // restore utilities tab instead passes true and no file.
                            MountOneBackupFile(false, toMount.Value.BackupFile);
                        }
                        break;

                    case AppParameters.FileOpenAction.Restore:
                        var toRestore = LoadOrImportBackupFile(StartParameters.Filename, true);
                        if (toRestore is not null)
                        {
                            RestoreOneBackupFile(toRestore.Value.BackupSet, toRestore.Value.BackupFile);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Every Send method builds one StatusMessage and hands it to PipeClient; no reply is read.
        /// </summary>
        private void SendStatusUpdate(ActionStatus status)
        {
            StatusMessage msg = new(StatusMessage.ActionEnum.UpdateStatus, status.Status);
            PipeClient.SendMessage(msg);
        }

        // With max progress value
        public void SendStart(Guid backupID)
        {
            // The Guid-only constructor is the form used to announce the start of the given
            // backup.
            StatusMessage msg = new(backupID);
            PipeClient.SendMessage(msg);
        }

        public void SendFinished(PhaseEnum? phase)
        {
            // Phase mapping: Failed becomes Failed, Aborted becomes Aborted, and anything else,
            // null included, becomes Succeeded. For example, SendFinished(null) reports Succeeded.
            ProgressEnum value = ProgressEnum.Succeeded;

            if (phase is PhaseEnum.Failed)
            {
                value = ProgressEnum.Failed;
            }
            else if (phase is PhaseEnum.Aborted)
            {
                value = ProgressEnum.Aborted;
            }

            StatusMessage msg = new(StatusMessage.ActionEnum.UpdateStatus, value);
            PipeClient.SendMessage(msg);
        }

        public void SendProgress(ulong globalValue)
        {
            // The ulong is narrowed to int. In the default unchecked context, a value of
            // 2147483648 would arrive as -2147483648.
            StatusMessage msg = new((int)globalValue);
            PipeClient.SendMessage(msg);
        }

        public void SendStatusText(string text)
        {
            StatusMessage msg = new(StatusMessage.ActionEnum.UpdateText, text);
            PipeClient.SendMessage(msg);
        }

        // Reset the already waiting UI composition
        private void SendReset()
        {
            // Sent by every ResetMainContent call, so listeners return to Ready whenever the
            // dashboard is reset.
            StatusMessage msg = new(StatusMessage.ActionEnum.UpdateStatus, ProgressEnum.Ready);
            PipeClient.SendMessage(msg);
        }

        private void HookExternalAbort()
        {
            AbortMessage.Init(this, OnExternalAbort);
        }

        // Treats an external abort as a user abort, but only while an operation is running.
        private void OnExternalAbort()
        {
            // Busy means a session object exists, or a progress object exists that has not reached
            // a terminal state. If both are null, the abort is ignored.
            bool busy = _currentSession is not null ||
                        (_progress is not null && !_progress.IsTerminal);

            if (busy)
            {
                Cancel();
            }
            else
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("External abort received while no backup, restore or clone runs; ignored.");
            }
        }

        // Switches the resources to the user's view mode
        private void ToggleResourceSheme()
        {
            // The switch is created on demand because fortress-mode startup never creates it.
            ResDictSwitch ??= new ResDictSwitch(this, StyleDictionaries);
            ResDictSwitch.ToggleResourceSheme(SharedConfig.UserSettings.AppViewMode);
        }


        /// <summary>
        /// Static, so it needs no window instance. For each style dictionary it merges a
        /// default-theme colours dictionary and then a styles dictionary into the application
        /// resources.
        /// </summary>
        public static void OnStartup()
        {
            DesktopCompositionHelper.EnsureRenderingCompatibility();

            foreach (var styleDictionary in StyleDictionaries)
            {
                // Each load is wrapped on its own, so a dictionary that fails is silently left out
                // while the others still merge.
                try
                {
                    ResourceDictionary colors = new ResourceDictionary { Source = new Uri(ResourceDictionaries.GetColorsPath(styleDictionary, ResourceDictionaries.ThemeLoaded.Default), UriKind.Absolute) };
                    Application.Current.Resources.MergedDictionaries.Add(colors);
                }
                catch
                { }

                try
                {
                    ResourceDictionary styles = new ResourceDictionary { Source = new Uri(ResourceDictionaries.GetStylesPath(styleDictionary), UriKind.Absolute) };
                    Application.Current.Resources.MergedDictionaries.Add(styles);
                }
                catch
                { }
            }
        }

        // Selects Tools tab using code side
        private void SelectTools()
        {
            TabItem_Tools.IsSelected = true;
        }

        // First creation of the Tools tab
        private void InitToolsTab()
        {
            // On later calls only the licence state is refreshed. The page explanation below is
            // set on every call.
            if (ToolsControl != null)
            {
                ToolsControl.RefreshLicense();
            }
            else
            {
                ToolsControl = new ToolsControl
                {
                    SetTitleCallback = SetTitle
                };

                ToolsControl.Init();
                ToolsControl.HideBackButton();

                ToolsContentControl.Content = ToolsControl;
            }

            ToolsControl.SetPageExplanation(PageDescriptions.ForTools());
        }

        // Launches the bundled boot medium builder as a separate process.
        // onCompleted receives the result once the process has exited.
        public bool CreateBootMedium(Action<StartupMediaCreationResult>? onCompleted = null)
        {
            // The product's UI language is passed on so the medium follows it.
            string? langCode = ((App)Application.Current).LangCode;

            // The builder runs as a separate process, so the settings files are staged for it.
            string? settingsDir = StageSettingsFilesForBootMedium();

            // Language and settings folder are added only when known, but the product version and
            // media-only flag are always added. So the array is never empty: with both optional
            // values it holds four entries, without them two.
            List<string> args = new();
            if (langCode is not null)
            {
                args.Add(BaseParameters.CreateLanguageParameter(langCode));
            }
            if (settingsDir is not null)
            {
                // The whole argument is quoted so that a staging path containing spaces stays one
                // argument.
                args.Add("\"/SETTINGSDIR:" + settingsDir + "\"");
            }
            args.Add("/PRODUCTVERSION:" + Product.MajorString);
            args.Add("/MEDIAONLY");

            Process? p = ProcessManager.StartProcess("alravio.exe", new ProcessManager.Parameters
            {
                WorkingDirectory = Product.ExecutableFolder ?? string.Empty,
                Args = args.Count > 0 ? args.ToArray() : null
            });

            // If the launch fails, the staged folder is removed, an error is shown and false is
            // returned; onCompleted is then never called.
            if (p is null)
            {
                TryDeleteBootMediumStaging(settingsDir);
                MessageBoxEx.Show(Tools.BuildPE_Error, Tools.BuildPE_Error_Title, icon: MessageBoxImage.Error);
                return false;
            }

            try
            {
                // Exited is only raised when EnableRaisingEvents is true, so this must be set for
                // the result to be reported at all.
                p.EnableRaisingEvents = true;
                p.Exited += (_, _) =>
                {
                    // The builder's record is read from the staging folder before that folder is
                    // deleted. When staging failed, settingsDir is null and TryRead receives null.
                    StartupMediaCreationResult? recorded = StartupMediaResultReader.TryRead(settingsDir);
                    TryDeleteBootMediumStaging(settingsDir);

                    int exitCode = p.ExitCode;
                    // The raw exit code is converted to a POSIX-style status before it is compared
                    // with ProcessExitCodes.
                    int status = MelsaRa.Shared.Lib.Base.Support.NativeConsoleProcessExitCode.ToPosixStatus(exitCode);

                    // Only the builder's record tells that a medium was written; without one it created nothing.
                    Dispatcher.BeginInvoke(() => onCompleted?.Invoke(status switch
                    {
                        ProcessExitCodes.SUCCESS => recorded ?? StartupMediaCreationResult.Aborted,
                        ProcessExitCodes.CANCELLED => StartupMediaCreationResult.Aborted,
                        _ => StartupMediaCreationResult.Failed
                    }));
                };
            }
            catch
            {
                // If wiring up the handler throws, the staging folder is still removed. True is
                // returned anyway, because the process was already started.
                TryDeleteBootMediumStaging(settingsDir);
            }

            // True only means the builder process started; whether a medium was written arrives
            // later through onCompleted.
            return true;
        }

        // Copies the settings files into a staging folder that the boot medium builder can read.
        private static string? StageSettingsFilesForBootMedium()
        {
            try
            {
                // Any exception during staging is logged and null is returned. The builder then
                // starts without a /SETTINGSDIR argument.
                string stagingDir = SharedConfig.CreateSettingsStagingFolder();

                string[] sources = SharedConfig.GetSettingsFiles(stagingDir);
                foreach (string source in sources)
                {
                    // Each file keeps its name in the staging folder and overwrites an earlier
                    // copy. Missing sources are skipped, as are sources already at the destination
                    // path (compared case-insensitively).
                    string dest = Path.Combine(stagingDir, Path.GetFileName(source));

                    if (File.Exists(source) &&
                        !string.Equals(Path.GetFullPath(source), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(source, dest, overwrite: true);
                    }
                }

                // The current UI culture name is staged with the files, in addition to the
                // language argument passed on the command line.
                SharedConfig.StageBootMediaLanguage(stagingDir, UICulture.CurrentLangCode.CurrentUICulture.Name);
                return stagingDir;
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("CreateBootMedium: staging settings files failed (" + ex.Message + ") — medium is built without an embedded license.");
            }

            return null;
        }

        private static void TryDeleteBootMediumStaging(string? stagingDir)
        {
            // Called both after a failed launch and after the builder exits, with null when
            // staging did not succeed.
            SharedConfig.DeleteSettingsStagingFolder(stagingDir);
        }

        private void RestoreOverviewToolbar()
        {
            // A dashboard in the main area is refreshed. Any other BaseControl is deselected, and
            // other content is left alone.
            DashboardControl? d = MainContentControl.Content as DashboardControl;
            if (d is not null)
            {
                d.Refresh(false, false);
                return;
            }

            var b = MainContentControl.Content as BaseControl;
            b?.SetSelected(false);
        }

        // First creation of the Backup utilities tab
        private void InitBackupUtilitiesTab()
        {
            // The view is created once with callbacks for the backup scope (import and convert);
            // each later call only refreshes it.
            if (_backupUtilitiesView == null)
            {
                _backupUtilitiesView = new UtilitiesView(UtilitiesScope.Backup)
                {
                    ImportBackupCallback = ImportBackupFromRestoreOverview,
                    ConvertBackupCallback = OpenConvertToVirtualDiskDialog
                };

                BackupUtilitiesContentControl.Content = _backupUtilitiesView;
            }

            _backupUtilitiesView.Refresh();
        }

        // First creation of the Restore utilities tab
        private void InitRestoreUtilitiesTab()
        {
            // The restore-scope view gets validate, mount and import callbacks. Mount passes true
            // and no file, unlike the command-line Mount action.
            if (_restoreUtilitiesView == null)
            {
                _restoreUtilitiesView = new UtilitiesView(UtilitiesScope.Restore)
                {
                    ValidateBackupCallback = OpenValidateDialog,
                    MountBackupCallback = () => MountOneBackupFile(true),
                    ImportBackupCallback = ImportBackupFromRestoreOverview
                };

                RestoreUtilitiesContentControl.Content = _restoreUtilitiesView;
            }

            _restoreUtilitiesView.Refresh();
        }

        private static void ShowOnlineHelp(int helpID)
        {
            // Any negative ID is replaced by the fixed default 100. The filter passed on is always
            // null.
            if (helpID < 0)
            {
                helpID = 100;
            }

            string? filter = null;
            GoID.OpenHelpID(helpID, filter);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // OnSourceInitialized is the first point where the window has its HWND, which the
            // native-level hooks below work with.
            _ = MaximizeWindow.InitMaximizeWindow(this);

            // Single-instance handling and tray navigation are set up only when the app is not
            // running in the background.
            if (!App.RunInBackground)
            {
                _ = SingleInstanceEx.InitSingleInstance(this);
                _trayNavigation.Init(this, OnTrayNavigation);
            }

            HookExternalAbort();
            SnapLayoutEx.InitSnapLayout(this);

            // The window is first fitted to the work area. Fortress mode then maximizes it;
            // otherwise a saved position, if any, is applied.
            WindowPlacement.FitToWorkArea(this);

            if (SharedConfig.IsFortressMode)
            {
                this.WindowState = WindowState.Maximized;
            }
            else if (!String.IsNullOrEmpty(SharedConfig.UserSettings.WindowPosition))
            {
                MainWindowEx.SetPlacement(this, SharedConfig.UserSettings.WindowPosition, false);
            }

            HelpInitialize();
        }

        private void OnTrayNavigation(NavigationTarget target)
        {
            // Navigation is queued on the dispatcher rather than run inside the tray callback.
            Dispatcher.BeginInvoke(() => NavigateToTarget(target));
        }

        /// <summary>
        /// Picks the last visible window in Application.Windows that is enabled and is not this
        /// window. It is restored if minimized and forced to the front; failures are only logged.
        /// </summary>
        private void ActivateModalDialog()
        {
            try
            {
                Window? dialog = Application.Current?.Windows
                    .OfType<Window>()
                    .LastOrDefault(w => w != this && w.IsVisible && NativeMethods.IsWindowEnabled(new WindowInteropHelper(w).Handle));

                if (dialog is null) return;

                if (dialog.WindowState == WindowState.Minimized)
                {
                    dialog.WindowState = WindowState.Normal;
                }

                dialog.Activate();
                dialog.ForceToForeground();
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Bringing the modal dialog to the front failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Settings opens a dialog instead of selecting a tab. Targets not listed here are ignored.
        /// </summary>
        private void NavigateToTarget(NavigationTarget target)
        {
            switch (target)
            {
                case NavigationTarget.RestoreBackups:
                    TabItem_RestoreBackups.IsSelected = true;
                    break;

                case NavigationTarget.Settings:
                    OpenSettingsDialog(null, null);
                    break;

                case NavigationTarget.Tasks:
                    TabItem_Tasks.IsSelected = true;
                    break;

                case NavigationTarget.Reports:
                    TabItem_Reports.IsSelected = true;
                    break;

                case NavigationTarget.Start:
                    TabItem_Start.IsSelected = true;
                    break;
            }
        }

        private static IntPtr ShowHelp_WindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // Either the app's help message or a WM_KEYDOWN for F1 opens online help for that
            // window handle and marks the message handled. The return value is zero in every case.
            if (msg == WindowsMessageShowHelp || (msg == NativeMethods.WM_KEYDOWN && wparam.ToInt32() == NativeMethods.VK_F1))
            {
                HelpProviderBase.ShowOnlineHelpWnd(hwnd);
                handled = true;
            }

            return IntPtr.Zero;
        }

        // When the session end is cancelled, the armed restart watchdog is told so.
        private static IntPtr SessionEnding_WindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // A WM_ENDSESSION with wParam zero means the session is not ending after all. The
            // watchdog is told only while it is armed.
            if (msg == NativeMethods.WM_ENDSESSION && wparam == IntPtr.Zero && RestartWatchdog.IsArmed)
            {
                RestartWatchdog.NotifyRestartCancelled();
            }

            return IntPtr.Zero;
        }
    }
}
