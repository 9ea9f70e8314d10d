/*
 * Restores a disk image onto a physical disk chosen by the operator, and can give the target a new
 * disk identifier. The constructor lists eligible disks, each with a snapshot taken at listing
 * time. A restore passes a chain of refusals: the chosen disk is re-read and compared with its
 * snapshot, then checked against the disk that stores the image and for sector size, then
 * confirmed, then compared again. The write runs on a worker thread. Its outcome returns through a
 * progress callback, which reports the result, rebuilds the disk list and re-enables the controls.
 */
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Res = MelsaRa.DiskImage.Resources.Properties.Tools;

namespace MelsaRa.DiskImage.WinApp.UI.Tools.RestoreImageToDisk;

/// <summary>
/// Dialog that drives <see cref="VirtualDiskRestorer"/>: pick an image, pick a physical
/// disk other than the system disk to restore it onto, and optionally regenerate the
/// target's disk identifier.
///
/// Writing the raw disk is done by the managed <see cref="VirtualDiskRestorer"/>.
/// </summary>
public partial class RestoreImageToDiskDialog : Window
{
    /// <summary>
    /// A physical disk offered as a restore target. The combo box shows only the
    /// display name; the snapshot taken when this list was compiled rides along as
    /// hidden state, so the restore can check the operator is about to
    /// overwrite exactly the disk they were looking at - and note that this
    /// snapshot, not a device path recomputed later, is what is compared.
    /// </summary>
    private sealed class TargetDiskItem
    {
        public string DisplayName { get; init; } = string.Empty;
        public string DevicePath { get; init; } = string.Empty;
        public PhysicalDiskSnapshot Snapshot { get; init; } = null!;

        /// <summary>The imaging engine's own model name for this disk, used for the
        /// display name when the disk itself reports none.</summary>
        public string EngineModel { get; init; } = string.Empty;
    }

    /// <summary>
    /// The selection may have changed between the confirmation and the write, so the
    /// state being confirmed is checked one last time against what is now there.
    /// </summary>
    /// <returns>The display name of the target, or null when the selection changed and
    /// nothing should be written.</returns>
    private string? ConfirmTargetUnchanged(TargetDiskItem item)
    {
        // Reads the disk again by its device path; the comparison is against the snapshot stored
        // in the item when the list was built, not against a fresh listing.
        PhysicalDiskSnapshot? now = PhysicalDiskTarget.Read(item.DevicePath);
        PhysicalDiskTargetState state = PhysicalDiskTarget.Compare(item.Snapshot, now);
        if (state != PhysicalDiskTargetState.Unchanged)
        {
            Logging.Internals.Log?.Warning($"RestoreImageToDisk: refused '{item.DevicePath}' as target - {state}; chosen: {item.Snapshot}, now: {now?.ToString() ?? "no disk"}.");
            MessageBoxEx.Show(DiskImage.Resources.Properties.Resources.RestoreListControl_TargetsChanged_Msg, DiskImage.Resources.Properties.Resources.RestoreListControl_TargetsChanged_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            // Rebuilding the list clears the selection, so the following UpdateButtons disables
            // Restore until the operator picks a disk again.
            PopulateTargetDisks();
            UpdateButtons();
            return null;
        }

        // The name comes from the fresh reading, so every prompt and message names the disk as it
        // is now.
        return FormatDisplayName(now!, item.EngineModel);
    }
    /// <summary>
    /// Also serves as the "restore running" flag. It is non-null from the start of Restore until
    /// the completion callback resets it, and UpdateButtons and CancelButton_Click branch on it.
    /// </summary>
    private CancellationTokenSource? CancellationToken = null;
    private Thread? WorkerThread = null;

    private bool IsValid
    {
        get
        {
            // Both a readable source (checked with the network-aware exists test) and a listed
            // disk must be present; the combo box holds no other item type.
            return NetworkAwareFile.Exists(SourcePathTextBox.Text) && TargetDiskComboBox.SelectedItem is TargetDiskItem;
        }
    }

    public RestoreImageToDiskDialog()
    {
        InitializeComponent();
        this.CenterWindow();

        // The list is filled before UpdateButtons, so the first IsValid check sees the real combo
        // box contents.
        PopulateTargetDisks();
        UpdateButtons();
    }

    private void PopulateTargetDisks()
    {
        int systemDriveNumber = DriveLayoutOps.GetSystemPhysicalDriveNumber();
        // Each step drops candidates: drives that are optical or a RAM disk, those whose physical
        // path cannot be resolved, the system drive (matched by drive number), and any whose
        // snapshot cannot be read. Only disks that pass every filter are offered.
        var disks = SharedGlobals.DiskImageControl.DiskImagePartitionList
            .Where(p => p.IsDrive && p.IsOptical == false && p.IsRAMDISK == false)
            .Select(p => (Partition: p, Path: DriveLayoutOps.ResolvePhysicalDrivePath(p.Path)))
            .Where(d => d.Path != null && DriveLayoutOps.ParsePhysicalDriveNumber(d.Path!) != systemDriveNumber)
            .Select(d => (d.Partition, Snapshot: PhysicalDiskTarget.Read(d.Path!)))
            .Where(d => d.Snapshot != null)
            .Select(d => new TargetDiskItem
            {
                DisplayName = FormatDisplayName(d.Snapshot!, d.Partition.Model),
                DevicePath = d.Snapshot!.PhysicalPath,
                Snapshot = d.Snapshot,
                EngineModel = d.Partition.Model ?? string.Empty,
            })
            .ToList();

        TargetDiskComboBox.ItemsSource = disks;
        // No disk is preselected, so after each rebuild the operator must choose a target
        // explicitly.
        TargetDiskComboBox.SelectedIndex = -1;

        if (disks.Count == 0)
        {
            MessageBoxEx.Show(Res.RestoreImageToDiskDialog_Msg_NoDisksAvailable, Res.RestoreImageToDiskDialog_Msg_NoDisksAvailable_Title,
                                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private static string FormatDisplayName(PhysicalDiskSnapshot disk, string engineModel)
    {
        // The label falls back in order: the model reported by the disk, then the engine's model,
        // then the device path. For a disk with no reported model and engine model "X" of 1536
        // bytes, this gives "X — 1.5 KB (path)".
        string label = disk.Identity.Model.Length > 0 ? disk.Identity.Model : (string.IsNullOrWhiteSpace(engineModel) ? disk.PhysicalPath : engineModel);
        return $"{label} — {FormatBytes(disk.Size)} ({disk.PhysicalPath})";
    }

    private static string FormatBytes(ulong bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        double value = bytes;
        int i = 0;
        // Divides by 1024 until the value is below 1024 or the last unit is reached, so 1536
        // becomes 1.5 with i = 1 ("KB"). Values of 1024 PB or more stay in PB.
        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024;
            i++;
        }

        // The "0.##" format keeps at most two decimals and drops trailing zeros, and the current
        // culture picks the decimal separator.
        return string.Format(CultureInfo.CurrentCulture, "{0:0.##} {1}", value, units[i]);
    }

    private void SourcePathTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateButtons();
    }

    private void TargetDiskComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
    }

    private void SourceBrowseForFile_Click(object sender, RoutedEventArgs e)
    {
        // A null name means the browse dialog was dismissed; the current path is then left as it
        // was.
        string? fileName = FileDialogs.BrowseForBackupFile(Res.BrowseForFile_ConvertFile_Source_Title, false, false, true);
        if (fileName != null)
        {
            SourcePathTextBox.Text = fileName;
            UpdateButtons();
        }
    }

    private void EnableProgressGrid(bool enable)
    {
        // Locks every input while a restore runs, so the values already handed to the worker
        // cannot be changed on screen.
        ProgressGrid.Visibility = enable ? Visibility.Visible : Visibility.Hidden;
        RestoreButton.IsEnabled = !enable;
        SourcePathTextBox.IsEnabled = !enable;
        SourceBrowseForFile.IsEnabled = !enable;
        TargetDiskComboBox.IsEnabled = !enable;
        RegenerateDiskIdCheckBox.IsEnabled = !enable;
    }

    private void UpdateButtons(bool reset = false)
    {
        // The reset runs only from the completion callback. It clears the running flag, re-enables
        // Cancel (which was disabled when cancel was pressed) and hides the progress area.
        if (reset)
        {
            CancellationToken = null;
            CancelButton.IsEnabled = true;
            EnableProgressGrid(false);
        }

        // Restore is offered only when the inputs are valid and nothing is running; otherwise
        // focus moves to the Cancel/Close button.
        if (IsValid && CancellationToken == null)
        {
            RestoreButton.IsEnabled = true;
            RestoreButton.Focus();
        }
        else
        {
            RestoreButton.IsEnabled = false;
            CancelButton.Focus();
        }

        // The same button reads "Cancel" during a restore and "Close" otherwise, which matches the
        // two branches in CancelButton_Click.
        CancelButton.Content = CancellationToken != null ? MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel : MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Close;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (CancellationToken != null)
        {
            // Disabled so cancel cannot be requested twice. The completion callback re-enables it
            // once the worker reports its outcome.
            CancelButton.IsEnabled = false;
            Cancel();
        }
        else
        {
            // With nothing running, the button closes the dialog with a false result.
            DialogResult = false;
            Close();
        }
    }

    private void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (TargetDiskComboBox.SelectedItem is not TargetDiskItem targetItem)
        {
            return;
        }

        // The list may be stale, so the selection must be proven to be the same disk
        // that was listed before it is overwritten.
        string? confirmedTargetName = ConfirmTargetUnchanged(targetItem);
        if (confirmedTargetName == null)
        {
            return;
        }

        // A mapped drive letter is replaced with its UNC path when one is found; otherwise the
        // typed text is used unchanged. The same path is used for all later checks and for the
        // worker.
        string? sourcePath = DiskImage.Shared.Logic.Network.NetworkDrivePathResolver.ResolveMappedDriveToUnc(SourcePathTextBox.Text) ?? SourcePathTextBox.Text;
        string targetDevicePath = targetItem.DevicePath;
        // All inputs are read here on the UI thread, before any prompt, and passed to the worker
        // as values.
        bool regenerateDiskId = RegenerateDiskIdCheckBox.IsChecked == true;

        // Refuse a target that may be the very disk the image is stored on, before
        // the destructive-confirmation prompt is even offered.
        HostingDisks sourceHost = PathHostingDisks.ForPath(sourcePath);
        // If it cannot be determined which disk stores the image, the restore is refused outright.
        // It does not go ahead on a guess.
        if (sourceHost.IsUnknown)
        {
            Logging.Internals.Log?.Warning($"RestoreImageToDisk: refused '{targetDevicePath}' as target - the disk storing '{sourcePath}' is unknown ({sourceHost.UnknownReason}).");
            MessageBoxEx.Show(Res.RestoreImageToDiskDialog_Msg_SourceDiskUnknown, Res.RestoreImageToDiskDialog_Msg_TargetHoldsSource_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (sourceHost.MayHost(targetDevicePath))
        {
            Logging.Internals.Log?.Warning($"RestoreImageToDisk: refused '{targetDevicePath}' as target - it stores the source '{sourcePath}'.");
            MessageBoxEx.Show(string.Format(Res.RestoreImageToDiskDialog_Msg_TargetHoldsSource, confirmedTargetName), Res.RestoreImageToDiskDialog_Msg_TargetHoldsSource_Title,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Refuse a target whose sector size does not match the image.
        VirtualDiskSectorSizeMismatchException? sectorSizeMismatch = VirtualDiskRestorer.FindSectorSizeMismatch(sourcePath, targetDevicePath);
        if (sectorSizeMismatch != null)
        {
            Logging.Internals.Log?.Warning($"RestoreImageToDisk: refused '{targetDevicePath}' as target - {sectorSizeMismatch.Message}");
            MessageBoxEx.Show(UserFacingError.Summary(sectorSizeMismatch), DiskImage.Resources.Properties.Resources.RestoreWizard_VirtualDiskWholeDiskOnly_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Ask before overwriting; the prompt names the target as it was just confirmed.
        if (!DestructiveConfirmation.Confirm(
                string.Format(Res.RestoreImageToDiskDialog_Msg_ConfirmOverwrite, confirmedTargetName, sourcePath),
                Res.RestoreImageToDiskDialog_Msg_ConfirmOverwrite_Title,
                MessageBoxImage.Warning))
        {
            return;
        }

        // The prompt above may have been on screen for a while, so check the target again.
        confirmedTargetName = ConfirmTargetUnchanged(targetItem);
        if (confirmedTargetName == null)
        {
            return;
        }

        Restore(sourcePath, targetDevicePath, confirmedTargetName, regenerateDiskId);
    }

    public void Cancel()
    {
        // The token is signalled only while the worker is alive. The restorer must observe it;
        // this call does not wait for the worker.
        if (WorkerThread?.IsAlive == true)
        {
            CancellationToken?.Cancel();
        }
    }

    private void Restore(string sourcePath, string targetDevicePath, string targetDisplayName, bool regenerateDiskId)
    {
        Logging.Internals.Log?.Info($"Prepare restore: '{sourcePath}' -> '{targetDevicePath}' (regenerateDiskId={regenerateDiskId})");

        // The token is created before UpdateButtons runs, so UpdateButtons already sees a restore
        // in progress: Restore is disabled and the button reads "Cancel".
        CancellationToken = new CancellationTokenSource();

        // The Progress is created on the UI thread, so its callback is posted to that thread's
        // synchronization context. This lets the worker's reports update controls safely.
        IProgress<ProgressState> progress = new Progress<ProgressState>(state =>
        {
            ProgressBar.Value = state.Percent;
            ProgressBarText.Text = $"{state.Percent}%";

            // A failed completion after a cancel request is treated as a cancellation and shown as
            // information, not as an error.
            if (state.Completion == false && CancellationToken?.IsCancellationRequested == true)
            {
                MessageBoxEx.Show(Res.RestoreImageToDiskDialog_Msg_RestoreCancelled, Res.RestoreImageToDiskDialog_Msg_RestoreCancelled_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                PopulateTargetDisks();
                UpdateButtons(reset: true);
            }
            else if (state.Completion.HasValue)
            {
                if (state.Completion.Value)
                {
                    MessageBoxEx.Show(string.Format(Res.RestoreImageToDiskDialog_Msg_RestoreSucceeded, sourcePath, targetDisplayName),
                                        Res.RestoreImageToDiskDialog_Msg_RestoreSucceeded_Title, MessageBoxButton.OK, MessageBoxImage.Information);

                    // Another drive already owns this disk's identifier and it was not
                    // regenerated, so two drives now share the same identity; warn about it.
                    if (state.RestoreResult is VirtualDiskRestoreResult { CollidingDriveNumber: >= 0 } collision &&
                        collision.DiskIdentifierRegenerated == false)
                    {
                        MessageBoxEx.Show(DiskImage.Resources.Properties.Resources.RestoreToDisk_IdentifierCollision_Msg,
                                            Res.RestoreImageToDiskDialog_Msg_IdentifierCollision_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    MessageBoxEx.Show(string.Format(Res.RestoreImageToDiskDialog_Msg_RestoreFailed, sourcePath, targetDisplayName, state.FailureMessage ?? string.Empty),
                                        Res.RestoreImageToDiskDialog_Msg_RestoreFailed_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                PopulateTargetDisks();
                UpdateButtons(reset: true);
            }
        });

        // Gives the restorer a plain (percent, completion) reporter and forwards each tick to the
        // main callback as a ProgressState without a result or message.
        Progress<(int Percent, bool? Completion)> innerProgress = new(tick =>
        {
            progress.Report(new ProgressState { Percent = tick.Percent, Completion = tick.Completion });
        });

        EnableProgressGrid(true);
        UpdateButtons();

        // The worker gets the captured values, never the controls. All of its outcomes return
        // through the progress reporter.
        WorkerThread = new Thread(() => DoProcessing(progress, innerProgress, sourcePath, targetDevicePath, regenerateDiskId));
        WorkerThread.Start();
    }

    /// <summary>
    /// Completion: null means still running, true means success (RestoreResult is set), and false
    /// means failure or cancellation (FailureMessage is set only for failures).
    /// </summary>
    private struct ProgressState
    {
        public int Percent;
        public bool? Completion;

        public VirtualDiskRestoreResult? RestoreResult;
        public string? FailureMessage;
    }

    private void DoProcessing(IProgress<ProgressState> progress, IProgress<(int Percent, bool? Completion)> innerProgress,
                              string sourcePath, string targetDevicePath, bool regenerateDiskId)
    {
        VirtualDiskRestoreResult restoreResult = default;
        try
        {
            Logging.Internals.Log?.Info($"Restore disk: '{sourcePath}' -> '{targetDevicePath}' (regenerateDiskId={regenerateDiskId})");
            // Captured once; without a source, the restorer receives CancellationToken.None and
            // cannot be cancelled.
            CancellationToken? ct = CancellationToken?.Token;

            // Could not reserve the imaging interlock: report the failure and stop.
            if (!MachineImagingGuard.TryRun(() => VirtualDiskRestorer.RestoreToPhysicalDisk(
                                                      sourcePath, targetDevicePath,
                                                      regenerateDiskId,
                                                      innerProgress,
                                                      ct ?? System.Threading.CancellationToken.None),
                                              out restoreResult))
            {
                Logging.Internals.Log?.Error("Imaging interlock busy: another imaging operation is already running on this machine (VHD/VHDX restore to disk refused)");

                // Reports a failure with a fixed message at 0 percent, so the UI shows the busy
                // reason instead of a generic error.
                progress.Report(new ProgressState
                {
                    Percent = 0,
                    Completion = false,
                    FailureMessage = DiskImage.Resources.Properties.Errors.ENGINE_ERROR_IMAGING_INTERLOCK_BUSY,
                });
                return;
            }

            // A cancel that arrives after the restorer returned is only logged; the run is still
            // reported as a success below.
            if (CancellationToken?.IsCancellationRequested == true)
            {
                // The restore completed before the cancel request could take effect.
                Logging.Internals.Log?.Info($"Restore: the cancel request came after the restore had completed: '{sourcePath}'");
            }

            Logging.Internals.Log?.Info($"Restore succeeded: '{sourcePath}' -> '{targetDevicePath}' " +
                $"(collidingDrive={restoreResult.CollidingDriveNumber}, regenerated={restoreResult.DiskIdentifierRegenerated})");

            // The result is attached so the UI can warn about a disk identifier shared with
            // another drive.
            progress.Report(new ProgressState { Percent = 100, Completion = true, RestoreResult = restoreResult });
        }
        catch (OperationCanceledException)
        {
            Logging.Internals.Log?.Info($"Restore cancelled: '{sourcePath}'");
            // No failure message is set; the callback sees the signalled token and shows the
            // cancellation notice instead.
            progress.Report(new ProgressState { Percent = 100, Completion = false });
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error($"Restore failed: '{sourcePath}' -> '{targetDevicePath}': {ex.Message}");
            // Any other exception ends the run as a failure. UserFacingError.Describe turns it
            // into the text placed in the failure message.
            progress.Report(new ProgressState { Percent = 100, Completion = false, FailureMessage = UserFacingError.Describe(ex) });
        }
    }
}
