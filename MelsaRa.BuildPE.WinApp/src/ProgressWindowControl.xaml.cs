/*
 * Runs a WinPE build on a BackgroundWorker and shows its progress in a five-step list, a progress
 * bar and status texts, then ends in a boot-menu entry (WinRE mode) or a written medium. Start
 * resets all state and launches the worker. CreateWorker_DoWork loads the profile and walks
 * PEHelper.Steps, marshalling every UI change through Dispatcher.Invoke. Cancel_Click and
 * DeferClose both go through BeginCancelling, which sets the instance flag cancelling, the static
 * Canceled and the shared BuildCancellation. CreateWorker_RunWorkerCompleted reads Canceled and
 * Failed to pick the banner shown on the main window, or closes the window if a close was
 * deferred.
 */
using MelsaRa.BuildPE.MediaWriter;
using MelsaRa.BuildPE.MediaWriter.Models;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace MelsaRa.BuildPE.WinApp
{
    public partial class ProgressWindowControl : UserControl
    {
        /// <summary>
        /// Readonly worker created once per control; Start reuses it for every build, so a new
        /// build can only start after the previous one has completed.
        /// </summary>
        private readonly BackgroundWorker CreateWorker;

        /// <summary>
        /// Set by each constructor call to the newest instance, giving static code a handle to this
        /// control.
        /// </summary>
        public static ProgressWindowControl _this;

        /// <summary>
        /// Wires DoWork and RunWorkerCompleted once; WorkerSupportsCancellation is required or
        /// CancelAsync in BeginCancelling would throw.
        /// </summary>
        public ProgressWindowControl()
        {
            InitializeComponent();
            _this = this;
            this.CreateWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
            };
            this.CreateWorker.DoWork += this.CreateWorker_DoWork;
            this.CreateWorker.RunWorkerCompleted += this.CreateWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Returns true when the caller must not close now. Idle or missing worker gives false; if
        /// the user answers No, it gives true without cancelling; if Yes, or a cancel is already
        /// running, it gives true and leaves the close to RunWorkerCompleted.
        /// </summary>
        public bool DeferClose()
        {
            if (this.CreateWorker?.IsBusy != true)
            {
                return false;
            }
            if (!this.cancelling)
            {
                var answer = MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(
                    MelsaRa.BuildPE.WinApp.Properties.Resources.CancelCreation,
                    MelsaRa.BuildPE.WinApp.Properties.Resources.Cancel,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, false);
                if (answer != MessageBoxResult.Yes)
                {
                    return true;
                }
                this.BeginCancelling();
            }
            // Checked first in CreateWorker_RunWorkerCompleted, which then closes the main window
            // instead of showing a result.
            this.closeWhenFinished = true;
            return true;
        }

        public bool useWinRE;
        /// <summary>
        /// Static so the completion handler and other windows can read the outcome of the last
        /// build; Start resets both.
        /// </summary>
        public static bool Canceled = false;
        public static bool Failed = false;

        /// <summary>
        /// Read on the worker thread and inside dispatched lambdas to stop progress repaints once
        /// the cancel text is shown.
        /// </summary>
        private bool cancelling;
        private bool closeWhenFinished;

        /// <summary>
        /// Returns false without touching any state if the media dialog is cancelled or no medium
        /// was chosen; returns true once the worker has been launched.
        /// </summary>
        public bool Start(bool _useWinRE)
        {
            this.useWinRE = _useWinRE;

            // WinRE mode needs no medium, so the dialog is only shown for media builds.
            if (!_useWinRE)
            {
                var oMediaDialog = new MediaCreationDialog();
                oMediaDialog.ShowDialog();

                if (MediaCreationDialog.Canceled || string.IsNullOrEmpty(MediaCreationDialog.StartMedia))
                {
                    return false;
                }
            }

            // All run state is reset before RunWorkerAsync, because Canceled, Failed,
            // writtenUsbVolume and BuildCancellation are static or shared and still hold the last
            // build's values.
            Canceled = false;
            Failed = false;
            this.cancelling = false;
            ProgressWindowControl.writtenUsbVolume = null;
            MelsaRa.BuildPE.Core.BuildCancellation.Reset();
            this.CancelButton.IsEnabled = true;

            // Every step goes back to Pending first; SetProgressCategory below then marks only the
            // first step as running.
            SetStepState(PrepareStep, StepState.Pending);
            SetStepState(IntegratePackagesStep, StepState.Pending);
            SetStepState(IntegrateDriversStep, StepState.Pending);
            SetStepState(SaveSettingsStep, StepState.Pending);
            SetStepState(CreateMediaStep, StepState.Pending);
            ProgressBar.Value = 0;
            StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.Initialization;
            StatusStep.Text = string.Empty;
            SetProgressCategory(ProgressCategory.Prepare);

            // RunWorkerAsync throws InvalidOperationException if the worker is still busy.
            this.CreateWorker?.RunWorkerAsync();

            return true;
        }

        /// <summary>Colours a step in the list as waiting, running or done.</summary>
        private static void SetStepState(TextBlock step, StepState state)
        {
            // Any state other than Running and Done, in practice Pending, falls to the muted
            // brush.
            string brushKey;
            switch (state)
            {
                case StepState.Running: brushKey = "AccentBrush"; break;
                case StepState.Done: brushKey = "StatusSuccessDarkBrush"; break;
                default: brushKey = "TextMutedBrush"; break;
            }
            // SetResourceReference looks the key up as a dynamic resource, so the colour follows
            // later changes to the brush in the resource tree.
            step.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            step.FontWeight = state == StepState.Pending ? FontWeights.Normal : FontWeights.SemiBold;
        }

        /// <summary>
        /// Raised after DoWork returns or throws. e.Error is set only for exceptions outside the
        /// step loop (profile load, cfg reading, post-build cleanup), because step exceptions are
        /// caught inside the loop and only set Failed.
        /// </summary>
        private void CreateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Failed = true;
                MelsaRa.BuildPE.Core.LogClass.LogException(e.Error);
            }
            if (this.closeWhenFinished)
            {
                this.closeWhenFinished = false;
                // Queued rather than called directly, so the window closes after this handler has
                // returned.
                Dispatcher.BeginInvoke(() => MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance?.Close());
                return;
            }
            // With no main window there is nothing to update.
            if(MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance == null)
            {
                return;
            }
            // Switches back to the main panel and hides both success banners before choosing which
            // result to show; a cancelled build shows none.
            MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance.MainWindowControl.Visibility = System.Windows.Visibility.Visible;
            MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance.ProgressWindowControl.Visibility = System.Windows.Visibility.Collapsed;
            MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance.MainWindowControl.WinRESuccess.Visibility = System.Windows.Visibility.Hidden;
            MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance.MainWindowControl.MediaSuccess.Visibility = System.Windows.Visibility.Hidden;
            if (!Canceled)
            {
                if (this.useWinRE)
                {
                    // In WinRE mode the reset link is hidden whether the integration succeeded or
                    // failed.
                    MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance.MainWindowControl.ResetLink.Visibility = System.Windows.Visibility.Hidden;
                    if (!Failed)
                    {
                        MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance.MainWindowControl.WinRESuccess.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance.MainWindowControl.WinREFailed.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    if (!Failed)
                    {
                        MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance.MainWindowControl.MediaSuccess.Visibility = System.Windows.Visibility.Visible;

                        // The result file is written only after a successful media build, never in
                        // WinRE mode or after a failure.
                        WriteStartupMediaResult();
                    }
                    else
                    {
                        MelsaRa.BuildPE.WinApp.Main.MainWindow.Instance.MainWindowControl.MediaFailed.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Written to the settings directory once a medium has been written successfully.
        /// </summary>
        private const string StartupMediaResultFileName = "startup-media-result.txt";

        /// <summary>Drive root of the medium last written by <see cref="WriteMedium"/>; the result file follows it.</summary>
        private static string writtenUsbVolume;

        /// <summary>
        /// Writes the result file to the settings directory; if that directory is unset or missing,
        /// it does nothing. Any exception is logged and swallowed, so a write error never changes
        /// the success banner already shown.
        /// </summary>
        private static void WriteStartupMediaResult()
        {
            try
            {
                var settingsDirectory = MelsaRa.BuildPE.Core.Constants.SettingsSourceDirectory;
                if (string.IsNullOrEmpty(settingsDirectory) || !Directory.Exists(settingsDirectory))
                {
                    return;
                }

                var mediaType = MelsaRa.BuildPE.Core.MediaDispatch.ResultMediaType(MediaCreationDialog.StartMedia);
                // USB results record the written volume root without its trailing backslash, so
                // "E:\" becomes "E:"; if no volume was recorded the target is empty. Other media
                // record the path chosen in the dialog.
                var target = mediaType == "USB"
                    ? (writtenUsbVolume ?? string.Empty).TrimEnd('\\')
                    : MediaCreationDialog.StartMediaPath ?? string.Empty;

                // Overwrites any earlier file with three key=value lines.
                File.WriteAllLines(
                    Path.Combine(settingsDirectory, StartupMediaResultFileName),
                    new[]
                    {
                        "Success=true",
                        $"MediaType={mediaType}",
                        $"Target={target}",
                    });
            }
            catch (Exception threx)
            {
                MelsaRa.BuildPE.Core.LogClass.LogException(threx);
            }
        }

        /// <summary>
        /// Marks the step for the category as running and the one before it as done; steps before
        /// that keep their earlier state. Initialize and Prepare share the first step, and no
        /// category marks the last step done. The percentage text is reset on every call, including
        /// repeated calls for the same category.
        /// </summary>
        public void SetProgressCategory(
            ProgressCategory category
            )
        {
            switch (category)
            {
                case ProgressCategory.Initialize:
                case ProgressCategory.Prepare:
                    SetStepState(PrepareStep, StepState.Running);
                    break;

                case ProgressCategory.IntegratePackets:
                    SetStepState(PrepareStep, StepState.Done);
                    SetStepState(IntegratePackagesStep, StepState.Running);
                    break;

                case ProgressCategory.IntegrateDrivers:
                    SetStepState(IntegratePackagesStep, StepState.Done);
                    SetStepState(IntegrateDriversStep, StepState.Running);
                    break;

                case ProgressCategory.SaveSettings:
                    SetStepState(IntegrateDriversStep, StepState.Done);
                    SetStepState(SaveSettingsStep, StepState.Running);
                    break;

                case ProgressCategory.CreateMedia:
                    SetStepState(SaveSettingsStep, StepState.Done);
                    SetStepState(CreateMediaStep, StepState.Running);
                    break;

            }

            // Reset because ReportPercent figures belong to the step that just ended.
            StatusPercent.Text = " (0%) ";
        }

        /// <summary>
        /// The numeric values follow the order in which the build reaches the steps in
        /// SetProgressCategory.
        /// </summary>
        public enum ProgressCategory
        {
            Initialize = 0,
            Prepare = 1,
            IntegratePackets = 2,
            IntegrateDrivers = 3,
            SaveSettings = 4,
            CreateMedia = 5
        }

        private enum StepState
        {
            Pending = 0,
            Running = 1,
            Done = 2
        }

        /// <summary>
        /// A maximum of zero or below leaves the bar unchanged. Maximum is set before Value because
        /// the bar clamps Value to the current Maximum: with an old maximum of 10, setting Value 15
        /// first would be clamped to 10.
        /// </summary>
        private void SetProgressBar(int value, int maximum)
        {
            if (maximum > 0)
            {
                this.ProgressBar.Maximum = maximum;
                this.ProgressBar.Value = value;
            }
        }

        /// <summary>
        /// Runs on a worker thread; every control access goes through Dispatcher.Invoke.
        /// </summary>
        private void CreateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker thread gets the application culture so that resource strings read here
            // match the UI language.
            System.Threading.Thread.CurrentThread.CurrentUICulture = MelsaRa.BuildPE.Core.Constants.GetCurrentCultureInfo();
            int iCurrentProgress = 0;
            // Invoke is synchronous, so the build waits until the expert window has been closed.
            Dispatcher.Invoke(() =>
            {
                if (MelsaRa.BuildPE.WinApp.Properties.Settings.Default.ExpertMode)
                {
                    var eWindow = new MelsaRa.BuildPE.WinApp.ExpertWindow();
                    eWindow.ShowDialog();
                }
            });
            // The profile and cfg files are read outside the step loop, so a missing file ends
            // DoWork with an exception that reaches e.Error instead of setting Failed.
            XmlDocument oProfile = new();
            oProfile.Load(Path.Combine(MelsaRa.BuildPE.Core.Constants.EntryAssemblyLocation, "Profiles", "winre.xml"));
            // Three cfg files are appended to CfgLicenses: one beside the program, one in its "en"
            // folder and one in its "de" folder.
            MelsaRa.BuildPE.Core.PEHelper.CfgLicenses.AddRange(MelsaRa.BuildPE.Core.RegMan.ReadCFG(Path.Combine(MelsaRa.BuildPE.Core.Constants.EntryAssemblyLocation, "ooregman.cfg")));
            MelsaRa.BuildPE.Core.PEHelper.CfgLicenses.AddRange(MelsaRa.BuildPE.Core.RegMan.ReadCFG(Path.Combine(MelsaRa.BuildPE.Core.Constants.EntryAssemblyLocation, "en", "ooregman.cfg")));
            MelsaRa.BuildPE.Core.PEHelper.CfgLicenses.AddRange(MelsaRa.BuildPE.Core.RegMan.ReadCFG(Path.Combine(MelsaRa.BuildPE.Core.Constants.EntryAssemblyLocation, "de", "ooregman.cfg")));
            // Order matters: ClearAll, then the config variables, including the ISO output path
            // for the chosen medium, then the profile, then the regman cfg built from them.
            MelsaRa.BuildPE.Core.PEHelper.ClearAll();
            MelsaRa.BuildPE.Core.PEHelper.FillConfigVars(Core.Constants.EntryAssemblyLocation, MelsaRa.BuildPE.Core.MediaDispatch.IsoOutputPath(MediaCreationDialog.StartMedia, MediaCreationDialog.StartMediaPath));
            MelsaRa.BuildPE.Core.PEHelper.FillAll(oProfile);
            MelsaRa.BuildPE.Core.PEHelper.CreateRegmanCFG(Core.Constants.EntryAssemblyLocation);
            // For each step: check for cancellation, skip the ISO if it is not needed, hook
            // progress, update the UI, run, then do the step's follow-up work.
            foreach (MelsaRa.BuildPE.Core.BuildStep s in MelsaRa.BuildPE.Core.PEHelper.Steps)
            {
                try
                {
                    // Both the worker flag and the shared token are checked, and only between
                    // steps; break still lets the cleanup after the loop run.
                    if (this.CreateWorker?.CancellationPending == true || MelsaRa.BuildPE.Core.BuildCancellation.IsCancellationRequested)
                    {
                        break;
                    }

                    // A skipped ISO step does not increment iCurrentProgress and never reaches the
                    // UI.
                    if(s.Name == "CREATE_WINPE_ISO" && !MelsaRa.BuildPE.Core.MediaDispatch.NeedsCanonicalIso(MediaCreationDialog.StartMedia, this.useWinRE))
                    {
                        continue;
                    }

                    // Subscribed before RunStep so that progress raised during the step reaches
                    // ReportPercent.
                    s.BuildStepStatusChangedEvent += S_BuildStepStatusChangedEvent;
                    // Incremented before the UI update so the shown step number starts at 1.
                    iCurrentProgress++;
                    Dispatcher.Invoke(() =>
                {
                    // After a cancel, the UI update is skipped so the cancel message stays
                    // visible; the step counter still advances.
                    if (this.cancelling)
                    {
                        return;
                    }
                    // With 18 steps, the third shown step sets the bar to 3 of 18.
                    this.SetProgressBar(iCurrentProgress, MelsaRa.BuildPE.Core.PEHelper.Steps.Count());
                    // Each known step name sets a status text and a category; an unknown name
                    // keeps the previous text, but the step count below still updates.
                    switch (s.Name)
                    {
                        case "CLEANUP_BUILD":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.CleanupBuild;
                            this.SetProgressCategory(ProgressCategory.Initialize);
                            break;
                        case "PREPARE_IMAGE":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.CacheWinRE;
                            this.SetProgressCategory(ProgressCategory.Prepare);
                            break;
                        case "EXPORT_SYSTEM_DRIVERS":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.ExportDrivers;
                            this.SetProgressCategory(ProgressCategory.Prepare);
                            break;
                        case "CREATE_WINPE_WIM":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.CreateOOBCImage;
                            this.SetProgressCategory(ProgressCategory.Prepare);
                            break;
                        case "USE_WINRE":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.CopyWinRE;
                            this.SetProgressCategory(ProgressCategory.Prepare);
                            break;
                        case "MOUNT_WINPE_WIM":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.MountOOBCImage;
                            this.SetProgressCategory(ProgressCategory.Prepare);
                            break;
                        case "ADD_WINPE_PCKG":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.AddSystemPackage;
                            this.SetProgressCategory(ProgressCategory.IntegratePackets);
                            break;
                        case "ADD_OO_PCKG":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.AddProgramPackage;
                            this.SetProgressCategory(ProgressCategory.IntegratePackets);
                            break;
                        case "COPY_SYSTEM_DRIVERS":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.ImportDrivers;
                            this.SetProgressCategory(ProgressCategory.IntegrateDrivers);
                            break;
                        case "IMPORT_SYSTEM_DRIVERS":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.ImportDrivers;
                            this.SetProgressCategory(ProgressCategory.IntegrateDrivers);
                            break;
                        case "COPY_FILE":
                        case "COPY_FILE_IF_EXISTS":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.CopySystemFile;
                            this.SetProgressCategory(ProgressCategory.SaveSettings);
                            break;
                        case "SET_WINPE_LANGUAGE":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.SetLanguage;
                            this.SetProgressCategory(ProgressCategory.SaveSettings);
                            break;
                        case "FINALIZE_WINPE_WIM":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.SaveChanges;
                            this.SetProgressCategory(ProgressCategory.SaveSettings);
                            break;
                        case "CLEANUP_WINPE_WIM":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.Cleanup;
                            this.SetProgressCategory(ProgressCategory.CreateMedia);
                            break;
                        case "CREATE_WINPE_ISO":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.PrepareMedia;
                            this.SetProgressCategory(ProgressCategory.CreateMedia);
                            break;
                        case "CREATE_WINPE_MEDIA":
                            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.CreateMedia;
                            this.SetProgressCategory(ProgressCategory.CreateMedia);
                            break;
                    }
                    this.StatusStep.Text = $"{MelsaRa.BuildPE.WinApp.Properties.Resources.Step} {iCurrentProgress} {MelsaRa.BuildPE.WinApp.Properties.Resources.Of} {MelsaRa.BuildPE.Core.PEHelper.Steps.Count}";
                });
                    // An ExpectedReturn of -1 accepts any result. Otherwise a mismatch throws, the
                    // catch below sets Failed, and the loop stops.
                    if (s.RunStep() != s.ExpectedReturn && s.ExpectedReturn != -1)
                    {
                        throw new ArgumentException(string.Format(MelsaRa.BuildPE.Core.Properties.Strings.CreatePeBuildProcError, s.Name, s.ExpectedReturn));
                    }

                    // After the program package step, the hive loaded under HKLM as "TempHive" is
                    // unloaded and PEHelper's record of it is cleared.
                    if (s.Name == "ADD_OO_PCKG")
                    {
                        MelsaRa.BuildPE.Core.NativeMethods.RegUnLoadKey(MelsaRa.BuildPE.Core.NativeMethods.HKEY_LOCAL_MACHINE, "TempHive");
                        MelsaRa.BuildPE.Core.PEHelper.currentLoadedHive = null;
                    }

                    if (s.Name == "CLEANUP_BUILD")
                    {
                        // One-shot cleanup: the setting is turned off and saved afterwards, so
                        // only the next build runs it again if the setting is set again.
                        if (MelsaRa.BuildPE.WinApp.Properties.Settings.Default.PreBuildCleanup)
                        {
                            try
                            {
                                // Mounted images are unmounted with false as the second argument,
                                // then mountpoints are cleaned up; an error is logged and the
                                // folder deletion still runs.
                                foreach (var mountedImage in MelsaRa.BuildPE.Core.PEDismHost.Current.GetMountedImages())
                                {
                                    MelsaRa.BuildPE.Core.PEDismHost.Current.UnmountImage(mountedImage.MountPath, false);
                                }

                                MelsaRa.BuildPE.Core.PEDismHost.Current.CleanupMountpoints();
                            }
                            catch (Exception threx)
                            {
                                MelsaRa.BuildPE.Core.LogClass.LogException(threx);
                            }

                            // Each entry in the ProgramData folder is deleted on its own, so one
                            // locked file is logged without stopping the rest.
                            foreach (var folder in Directory.GetFileSystemEntries(MelsaRa.BuildPE.Core.LogClass.ProgramDataFolder))
                            {
                                try
                                {
                                    if (Directory.Exists(folder))
                                    {
                                        Directory.Delete(folder, true);
                                    }

                                    if (File.Exists(folder))
                                    {
                                        File.Delete(folder);
                                    }
                                }
                                catch (Exception threx)
                                {
                                    MelsaRa.BuildPE.Core.LogClass.LogException(threx);
                                }
                            }
                            MelsaRa.BuildPE.WinApp.Properties.Settings.Default.PreBuildCleanup = false;
                            MelsaRa.BuildPE.WinApp.Properties.Settings.Default.Save();
                        }
                        // Runs after every CLEANUP_BUILD step, whether or not the pre-build
                        // cleanup ran.
                        MelsaRa.BuildPE.Core.PEHelper.CreateContentTxt(MelsaRa.BuildPE.Core.Properties.Strings.ContentsTxtStart, MelsaRa.BuildPE.Core.Properties.Strings.ContentsTxtEnd, MelsaRa.BuildPE.WinApp.Configuration.Globals.ProductName, MelsaRa.BuildPE.WinApp.Configuration.Globals.ProductVersion);
                    }

                    // Runs after the CREATE_WINPE_MEDIA step itself has succeeded: WinRE mode adds
                    // a boot entry, and other modes write the chosen medium.
                    if (s.Name == "CREATE_WINPE_MEDIA")
                    {
                        if (this.useWinRE)
                        {
                            ProgressWindowControl.IntegrateIntoBootMenu();
                        }
                        else
                        {
                            this.WriteMedium();
                        }
                    }
                }
                catch (Exception threx)
                {
                    // Step errors are logged and not rethrown, so e.Error stays null and the
                    // completion handler learns of the failure only through Failed.
                    Failed = true;
                    MelsaRa.BuildPE.Core.LogClass.LogException(threx);
                    break;
                }
            }

            // Runs after success, failure or cancel alike; an exception here ends DoWork and
            // reaches e.Error.
            MelsaRa.BuildPE.Core.BuildWorkspace.CleanUpAfterBuild(MelsaRa.BuildPE.Core.PEHelper.Vars["PATH_PE_SOURCE"]);
            DeleteIntermediateIso();
        }

        /// <summary>
        /// A "PREPARED" medium is filled by copying the built media folder onto an existing
        /// partition; every other medium is handed to the media writer facade with progress
        /// reporting and the shared cancellation token.
        /// </summary>
        private void WriteMedium()
        {
            if (MediaCreationDialog.StartMedia == "PREPARED")
            {
                this.FillPreparedPartition(Path.Combine(MelsaRa.BuildPE.Core.PEHelper.Vars["PATH_PE_SOURCE"], "media"), MediaCreationDialog.StartMediaPath);
                return;
            }

            var request = MelsaRa.BuildPE.Core.MediaDispatch.ForMedium(
                MediaCreationDialog.StartMedia,
                MediaCreationDialog.StartMediaPath,
                MediaCreationDialog.StartMediaDisk,
                MediaCreationDialog.StartMediaConfirmCode,
                MelsaRa.BuildPE.Core.PEHelper.Vars["PATH_PE_ISO"],
                MelsaRa.BuildPE.Core.PEHelper.Vars["WIM_FILE"],
                MelsaRa.BuildPE.WinApp.Configuration.Globals.MediaVolumeLabel);

            var result = MelsaRa.BuildPE.Core.MediaDispatch.Facade.Write(
                request, new WriterProgress(this), MelsaRa.BuildPE.Core.BuildCancellation.Token);
            // Kept for WriteStartupMediaResult, which runs later on the UI thread.
            ProgressWindowControl.writtenUsbVolume = result.UsbVolumeRoot;
            if (result.UsbPlan != null)
            {
                MelsaRa.BuildPE.Core.LogClass.WriteToLog($"USB medium written: {result.UsbPlan}");
            }
            // Writer notes go to the log only and do not change the result.
            foreach (var note in result.Notes)
            {
                MelsaRa.BuildPE.Core.LogClass.WriteToLog("Media note: " + note);
            }
        }

        /// <summary>
        /// Deletes the ISO only when MediaDispatch calls it intermediate for this medium and mode;
        /// a missing PATH_PE_ISO entry or missing file is skipped, and a failed delete is only
        /// logged.
        /// </summary>
        private void DeleteIntermediateIso()
        {
            if (!MelsaRa.BuildPE.Core.MediaDispatch.IsIntermediateIso(MediaCreationDialog.StartMedia, this.useWinRE))
            {
                return;
            }
            if (!MelsaRa.BuildPE.Core.PEHelper.Vars.TryGetValue("PATH_PE_ISO", out var isoPath))
            {
                return;
            }
            try
            {
                if (File.Exists(isoPath))
                {
                    File.Delete(isoPath);
                }
            }
            catch (Exception threx)
            {
                MelsaRa.BuildPE.Core.LogClass.LogException(threx);
            }
        }

        private void FillPreparedPartition(string mediaPath, string rootPath)
        {
            // Only the first character of the root path is used as the drive letter; an empty path
            // passes '\0'.
            var volumeLetter = string.IsNullOrEmpty(rootPath) ? '\0' : rootPath[0];

            // Refuse before touching the disk at all: only the partition the
            // host itself prepared is writable.
            if (!MelsaRa.BuildPE.Core.PEHelper.IsPreparedPartition(volumeLetter))
            {
                throw new InvalidOperationException(
                    "'" + rootPath + "' is not the partition the host prepared - nothing was written.");
            }

            // A non-null return is the reason text; throwing here is caught in the step loop and
            // marks the build failed.
            var problem = MelsaRa.BuildPE.Core.PEHelper.CheckPreparedPartition(volumeLetter, mediaPath);
            if (problem != null)
            {
                throw new InvalidOperationException(
                    $"Prepared partition {volumeLetter}: refused: {problem}. Nothing was written.");
            }

            // No diskpart here: the partition already exists, only the payload is copied.
            MelsaRa.BuildPE.Core.LogClass.WriteToLog($"Prepared partition {volumeLetter}: writing the payload, no diskpart");

            var directoryCopy = new MelsaRa.BuildPE.Core.DirectoryCopy();
            directoryCopy.CopyStatusChangedEvent += Dc_CopyStatusChangedEvent;
            // Called on the same instance before CopyFolder; progress from the copy arrives
            // through Dc_CopyStatusChangedEvent.
            directoryCopy.GetFolderSize(mediaPath);
            MelsaRa.BuildPE.Core.LogClass.WriteToLog("Copy " + mediaPath + " to " + rootPath);
            directoryCopy.CopyFolder(mediaPath, rootPath, false);

            // After a cancel the volume is not recorded, so no target is kept for the result file.
            if (!MelsaRa.BuildPE.Core.BuildCancellation.IsCancellationRequested)
            {
                ProgressWindowControl.writtenUsbVolume = rootPath;
            }
        }

        private void Dc_CopyStatusChangedEvent(object sender, ProgressChangedEventArgs args)
        {
            // Copy progress shares ReportPercent with the build steps, so it too stops repainting
            // after a cancel.
            this.ReportPercent(args.ProgressPercentage);
        }

        /// <summary>
        /// Passes the last stored boot entry identifier and product short name from settings to the
        /// in-place write. It runs without progress or cancellation token, so a cancel does not
        /// interrupt it. The returned identifier and boot menu state are saved for the next
        /// integration.
        /// </summary>
        private static void IntegrateIntoBootMenu()
        {
            var result = MelsaRa.BuildPE.Core.MediaDispatch.Facade.Write(
                MelsaRa.BuildPE.Core.MediaDispatch.ForInPlace(
                    MelsaRa.BuildPE.Core.PEHelper.Vars["WIM_FILE"],
                    MelsaRa.BuildPE.WinApp.Configuration.Globals.ProductShort,
                    MelsaRa.BuildPE.WinApp.Configuration.Globals.ProductName + " " + MelsaRa.BuildPE.WinApp.Configuration.Globals.ProductVersion,
                    MelsaRa.BuildPE.WinApp.Properties.Settings.Default.LastBlueConGuid,
                    MelsaRa.BuildPE.WinApp.Properties.Settings.Default.LastIntegrationProductShort),
                progress: null, token: default);

            MelsaRa.BuildPE.WinApp.Properties.Settings.Default.LastBlueConGuid = result.BootEntryIdentifier;
            MelsaRa.BuildPE.WinApp.Properties.Settings.Default.LastIntegrationProductShort = MelsaRa.BuildPE.WinApp.Configuration.Globals.ProductShort;
            MelsaRa.BuildPE.WinApp.Properties.Settings.Default.SavedBootMenuState = result.SavedBootMenuState;
            MelsaRa.BuildPE.WinApp.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Reports DISM progress to the UI, dropping it once the user has pressed Cancel.
        /// </summary>
        private void S_BuildStepStatusChangedEvent(object sender, ProgressChangedEventArgs args)
        {
            // Raised on whatever thread runs the step; ReportPercent does the marshalling.
            this.ReportPercent(args.ProgressPercentage);
        }

        /// <summary>
        /// Checks cancelling twice: on the calling thread to skip a dispatch, and again on the UI
        /// thread, since a cancel may land between the two. Invoke blocks the caller until the text
        /// is set.
        /// </summary>
        private void ReportPercent(int percent)
        {
            if (this.cancelling)
            {
                return;
            }
            Dispatcher.Invoke(() =>
            {
                if (this.cancelling)
                {
                    return;
                }
                this.StatusPercent.Text = " (" + percent.ToString() + "%) ";
            });
        }

        /// <summary>
        /// The button is disabled while the question is open so a second click cannot open another
        /// dialog; answering No enables it again.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (this.cancelling) return;

            this.CancelButton.IsEnabled = false;

            var answer = MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(
                MelsaRa.BuildPE.WinApp.Properties.Resources.CancelCreation,
                MelsaRa.BuildPE.WinApp.Properties.Resources.Cancel,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, false);
            if (answer == MessageBoxResult.Yes)
            {
                this.BeginCancelling();
            }
            else
            {
                this.CancelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sets the local and static flags first so that in-flight repaints are dropped.
        /// CancelAsync only sets CancellationPending, which the loop checks before the next step;
        /// the BuildCancellation token also reaches the media writer while it runs.
        /// </summary>
        private void BeginCancelling()
        {
            this.cancelling = true;
            Canceled = true;
            this.CancelButton.IsEnabled = false;

            MelsaRa.BuildPE.Core.BuildCancellation.Request();
            this.CreateWorker?.CancelAsync();

            // These texts stay because every later UI update checks cancelling.
            this.StatusText.Text = MelsaRa.BuildPE.WinApp.Properties.Resources.CancelInProgress;
            this.StatusPercent.Text = string.Empty;
            this.StatusStep.Text = string.Empty;
        }

        /// <summary>Forwards media writer progress to the UI, logging stage changes and repainting only when the percentage changes.</summary>
        private sealed class WriterProgress : IProgress<WriteProgress>
        {
            /// <summary>
            /// Owner whose ReportPercent receives the rounded percentages.
            /// </summary>
            private readonly ProgressWindowControl owner;

            /// <summary>
            /// Null at start, so the first report is always logged.
            /// </summary>
            private WriteStage? lastStage;
            /// <summary>
            /// Starts at -1 so even a first report of 0% is shown.
            /// </summary>
            private int lastPercent = -1;

            public WriterProgress(ProgressWindowControl owner)
            {
                this.owner = owner;
            }

            public void Report(WriteProgress value)
            {
                if (value.Stage != this.lastStage)
                {
                    this.lastStage = value.Stage;
                    MelsaRa.BuildPE.Core.LogClass.WriteToLog("Media: " + value);
                }

                // Reports without an overall fraction are only used for stage logging.
                if (value.OverallFraction is double fraction)
                {
                    // Math.Round rounds halves to even: 0.456 gives 46, but 0.125 gives 12.5,
                    // which rounds to 12.
                    var percent = (int)Math.Round(fraction * 100);
                    // 0.451 and 0.454 both give 45, so only the first causes a repaint.
                    if (percent != this.lastPercent)
                    {
                        this.lastPercent = percent;
                        this.owner.ReportPercent(percent);
                    }
                }
            }
        }
    }
}
