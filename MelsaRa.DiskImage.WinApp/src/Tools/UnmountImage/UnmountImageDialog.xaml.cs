/*
 * Offers to unmount drives that are currently mounted, including drives backed by a virtual disk.
 * On Unmount, a worker thread goes through the selected drives in order and stops at the first
 * failure. The result reaches the UI thread through a Progress instance, which shows a message box
 * and closes the dialog. A flag set when the window closes makes that callback do nothing if the
 * dialog is already gone.
 */
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using static MelsaRa.DiskImage.Shared.Logic.MountFailureDiagnostics;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;



namespace MelsaRa.DiskImage.WinApp.UI.Tools.UnmountImage
{
	// ------------------------------------------------------------------------
	/// <summary>
	/// Interaction logic for UnmountImageDialog.xaml
	/// </summary>
	public partial class UnmountImageDialog : Window
    {
        /// <summary>
        /// Runs DoProcessing off the UI thread; it is started once per Unmount click and is never
        /// joined.
        /// </summary>
        private Thread WorkerThread;
        /// <summary>
        /// Set by OnClosed and read by the progress handler, which skips the message box and Close
        /// once the window has been closed.
        /// </summary>
        private bool IsDialogClosed;

        // --------------------------------------------------------------------
        // construction / destruction

        #region Construction / Destruction

        public UnmountImageDialog()
        {
            InitializeComponent();
            this.CenterWindow();

            Init();
        }

		#endregion

		// --------------------------------------------------------------------
		// methods

		#region Methods

		private void Init()
        {
            // Only partitions that the shared list already marks as mounted are offered.
            var currentDrives = SharedGlobals.DiskImageControl.DiskImagePartitionList.Where(p => p.IsMounted).ToList();

            // add virtual-disk-backed mounts so they can be unmounted via the regular drive-selection UI
            var virtualDiskEntries = MountedVirtualDiskRegistry.Default.Refresh();
            // Each registered virtual-disk mount becomes a synthetic drive entry, and
            // VirtualDiskFilePath keeps the file path so DoProcessing can detach it by that path.
            foreach (var entry in virtualDiskEntries)
            {
                currentDrives.Add(new DiskImagePartition
                {
                    IsDrive             = true,
                    IsMounted           = true,
                    Model               = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_VirtualDisk_Model, Path.GetFileName(entry.FilePath)),
                    Path                = entry.PhysicalPath,
                    Size                = entry.SizeBytes,
                    VirtualDiskFilePath = entry.FilePath,
                    Children            = new DiskImagePartitionCollection()
                });
            }

            // With no drives, the control is hidden and never initialised, so
            // AtLeastOneDriveSelected stays false and Unmount stays disabled.
            if (currentDrives.Count > 0)
            {
                var sourceImageInfoList = new DiskImagePartitionCollectionViewModel(currentDrives);
                
                // This must be assigned before Init, because Init copies the callback into the
                // inner control.
                UnmountImageControl.UpdateButtonsCallback = new Action(UpdateButtons);
                UnmountImageControl.Init(sourceImageInfoList);

                UnmountImageControl.Visibility = Visibility.Visible;
            }
            else
            {
                UnmountImageControl.Visibility = Visibility.Collapsed;
            }

            // Runs in both branches to set the initial button state and focus.
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            if (UnmountImageControl.AtLeastOneDriveSelected)
            {
                UnmountButton.IsEnabled = true;
                UnmountButton.Focus();
            }
            else
            {
                UnmountButton.IsEnabled = false;
                CancelButton.Focus();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The flag is set before base.OnClosed, so any progress callback queued after this
            // point sees the dialog as closed.
            IsDialogClosed = true;
            base.OnClosed(e);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void UnmountImage()
        {
            Internals.Log?.Info("Prepare unmounting drives");

            // Progress captures the UI thread's synchronization context here, so this handler runs
            // on the UI thread, where it may set DialogResult and call Close.
            var progress = new Progress<(bool Succeeded, string ErrorMessage)>(state =>
            {
                if (IsDialogClosed)
                {
                    return;
                }

                var succeeded = state.Succeeded;
                // On failure, the worker's message is used if there is one; otherwise the generic
                // failure text is shown.
                var message   = succeeded ? string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_Msg_UnmountingSucceeded, string.Empty)
                                          : state.ErrorMessage ?? MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_Msg_UnmountingFailed;
                var title = succeeded ? MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_Msg_UnmountingSucceeded_Title
                                      : MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_Msg_UnmountingFailed_Title;

                MessageBoxEx.Show(message, title, MessageBoxButton.OK, succeeded ? MessageBoxImage.Information : MessageBoxImage.Stop);

                DialogResult = succeeded;
                Close();
            });

            // The unmount runs on a separate thread so the window stays responsive while drives
            // are unmounted.
            WorkerThread = new Thread(() =>
            {
                DoProcessing(progress);
            });

            WorkerThread.Start();
        }

        /// <summary>
        /// Builds the message shown to the user after a failed unmount. Falls back to the
        /// generic message when no hint is available.
        /// </summary>
        private static string DescribeUnmountFailure(string driveName, Details diagnostics)
        {
            // With no UserHint, only the generic text is used; with a hint, the result is the
            // drive-specific line, a blank line, then the hint.
            var headline = string.IsNullOrEmpty(diagnostics.UserHint) ? MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_Msg_UnmountingFailed
                                                               : string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_Msg_DriveNotUnmounted, driveName) + "\n\n" + diagnostics.UserHint;

            // The technical summary is added in both cases, so even the generic headline can end
            // with details.
            if (!string.IsNullOrEmpty(diagnostics.TechnicalSummary))
            {
                headline += "\n\n" + string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountFailureDetails, diagnostics.TechnicalSummary);
            }

            return headline;
        }

        private void DoProcessing(IProgress<(bool Succeeded, string ErrorMessage)> progress)
        {
            try
            {
                Internals.Log?.Info("Unmounting drives");

                // The selection is read from this worker thread when processing starts.
                var driveControls = UnmountImageControl.SelectedDrives;

                // Returns without calling progress.Report, so this path does not close the dialog.
                if (driveControls == null || driveControls.Count == 0)
                {
                    Internals.Log?.Error("No drives selected for unmounting");
                    return;
                }

                var isSucceeded  = true;
                string failureMessage = null;

                var driveControlList = driveControls;
                // Drives are processed in list order, and a failure breaks out of the loop, so
                // drives already unmounted stay unmounted.
                foreach (DiskImagePartitionViewModel driveControl in driveControlList)
                {
                    // virtual-disk mount: detach the virtual disk instead of unmounting a drive
                    if (driveControl.DiskImagePartition.IsVirtualDiskMount)
                    {
                        var vdPath = driveControl.DiskImagePartition.VirtualDiskFilePath;
                        try
                        {
                            Internals.Log?.Info("Unmounting virtual disk: " + vdPath);
                            VirtualDiskMounter.Unmount(vdPath);
                            Internals.Log?.Info("Unmounting virtual disk succeeded: " + vdPath);
                        }
                        catch (Exception ex)
                        {
                            Internals.Log?.Error("Unmounting virtual disk failed: " + vdPath + ": " + ex.Message, ex);

                            isSucceeded = false;
                            break;
                        }

                        continue;
                    }

                    // This check comes after the virtual-disk branch, so virtual disks can still
                    // be detached when DiskImageEAL is null.
                    if (App.DiskImageEAL == null)
                    {
                        Internals.Log?.Error("DiskImageEAL invalid");

                        isSucceeded = false;
                        break;
                    }

                    // A drive uses its own storage object and a volume uses its parent disk's;
                    // anything else gets null and is counted as a success.
                    var unmountDrive = driveControl.IsDrive   ? driveControl.DiskImagePartition.StorageObjectDrive
                                     : driveControl.IsVolume  ? driveControl.DiskImagePartition.ParentDisk?.StorageObjectDrive
                                     : null;

                    // Starting at 0 means a null or already-unmounted drive counts as a success.
                    var errorCode   = (uint?)0;
                    Details? diagnostics = null;

                    if (unmountDrive != null)
                    {
                        if (unmountDrive.IsMounted())
                        {
                            Internals.Log?.Info("Unmounting drive: " + driveControl.DisplayName);

                            errorCode = (uint)unmountDrive.Unmount();

                            // collect the diagnostics right after the unmount attempt;
                            // skip them when the unmount succeeded.
                            if (errorCode != 0)
                            {
                                diagnostics = MountFailureDiagnostics.CollectUnmount(App.DiskImageEAL, errorCode.Value);
                            }

                            // re-check IsMounted before declaring failure: if the drive is in fact
                            // gone, treat the unmount as succeeded.
                            if (errorCode != 0 && !unmountDrive.IsMounted())
                            {
                                Internals.Log?.Warning($"Unmount reported code {errorCode} but drive is no longer mounted, treating as success: {driveControl.DisplayName}");
                                errorCode = 0;
                            }
                        }
                        else
                        {
                            Internals.Log?.Info("Drive is not mounted, skipping unmount: " + driveControl.DisplayName);
                        }
                    }
                    
                    if (errorCode != 0)
                    {
                        // The code is logged as eight hex digits, so 5 becomes 0x00000005.
                        Internals.Log?.Error($"Unmounting drive failed: {driveControl.DisplayName}, ErrorCode: 0x{errorCode:X8}, {diagnostics?.LogText}");

                        // Without diagnostics, failureMessage stays null and the generic text is
                        // shown.
                        if (diagnostics is { } d)
                        {
                            failureMessage = DescribeUnmountFailure(driveControl.DisplayName, d);
                        }

                        isSucceeded = false;
                        break;
                    }

                    Internals.Log?.Info("Unmounting drive succeeded: " + driveControl.DisplayName);
                }

                if (isSucceeded)
                {
                    Internals.Log?.Info("Unmount succeeded");
                }

                // One report is sent per run, carrying the overall result and the message from the
                // first failure.
                progress.Report((isSucceeded, failureMessage));
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Unexpected error during unmount: " + ex.Message, ex);

                // An unexpected exception is reported as a failure with a null message, so the
                // generic text appears.
                progress.Report((false, null));
            }
        }

		private void UnmountButton_Click(object sender, RoutedEventArgs e)
		{
			// The button is disabled first so a second click cannot start another worker thread.
			UnmountButton.IsEnabled = false;
			UnmountImage();
		}
		#endregion
	}
}
