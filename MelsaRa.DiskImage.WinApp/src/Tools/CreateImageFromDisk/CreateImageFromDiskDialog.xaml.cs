/*
 * Lets the user pick a physical disk and a target file, then copies that disk into a new VHD or
 * VHDX on a worker thread. PopulateSourceDisks fills the list at construction. CreateButton_Click
 * starts DoProcessing on a new thread. DoProcessing reports progress and the final outcome back
 * through a Progress callback, which runs on the UI thread, shows the result and resets the
 * controls. The CancellationToken field being set is the single marker of a running job.
 * UpdateButtons and CancelButton_Click read it to choose between Cancel and Close.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Res = MelsaRa.DiskImage.Resources.Properties.Tools;

namespace MelsaRa.DiskImage.WinApp.UI.Tools.CreateImageFromDisk;

/// <summary>
/// Dialog that drives <see cref="VirtualDiskCreator"/>: pick a physical disk and a target
/// file, and the disk is copied into a new VHDX (or VHD, by the file's extension).
/// </summary>
public partial class CreateImageFromDiskDialog : Window
{
    /// <summary>
    /// One entry of the source combo box: DisplayName is shown, and DevicePath is the physical path
    /// handed to the creator.
    /// </summary>
    private sealed class SourceDiskItem
    {
        public string DisplayName { get; init; } = string.Empty;
        public string DevicePath { get; init; } = string.Empty;
    }

    /// <summary>
    /// Non-null only from the start of a job until the final report resets it, so it doubles as the
    /// "job running" flag for the buttons.
    /// </summary>
    private CancellationTokenSource? CancellationToken = null;
    private Thread? WorkerThread = null;

    private bool IsValid => SourceDiskComboBox.SelectedItem is SourceDiskItem && !string.IsNullOrWhiteSpace(TargetPathTextBox.Text);

    public CreateImageFromDiskDialog()
    {
        InitializeComponent();
        this.CenterWindow();

        Title = Res.CreateImageFromDiskDialog_Title;
        ExplanationText.Text = Res.CreateImageFromDiskDialog_Explanation;
        SourceDiskLabel.Text = Res.CreateImageFromDiskDialog_SourceDisk;
        TargetPathLabel.Text = Res.CreateImageFromDiskDialog_TargetPath;
        CreateButton.Content = Res.Button_CreateImageFromDisk;

        PopulateSourceDisks();
        UpdateButtons();
    }

    private void PopulateSourceDisks()
    {
        // Keeps only whole drives that are neither optical nor RAM disks and whose physical path
        // resolves and whose snapshot can be read. Others are dropped silently. The label prefers
        // the snapshot's model, then the partition's model, then the physical path, followed by
        // the physical path in parentheses. With no model at all, the path appears twice.
        var disks = SharedGlobals.DiskImageControl.DiskImagePartitionList
            .Where(p => p.IsDrive && p.IsOptical == false && p.IsRAMDISK == false)
            .Select(p => (Partition: p, Path: DriveLayoutOps.ResolvePhysicalDrivePath(p.Path)))
            .Where(d => d.Path != null)
            .Select(d => (d.Partition, Snapshot: PhysicalDiskTarget.Read(d.Path!)))
            .Where(d => d.Snapshot != null)
            .Select(d => new SourceDiskItem
            {
                DisplayName = $"{(d.Snapshot!.Identity.Model.Length > 0 ? d.Snapshot.Identity.Model : d.Partition.Model ?? d.Snapshot.PhysicalPath)} ({d.Snapshot.PhysicalPath})",
                DevicePath = d.Snapshot.PhysicalPath,
            })
            .ToList();

        SourceDiskComboBox.ItemsSource = disks;
        // Nothing is preselected, so IsValid stays false and Create stays disabled until the user
        // picks a disk.
        SourceDiskComboBox.SelectedIndex = -1;

        if (disks.Count == 0)
        {
            MessageBoxEx.Show(Res.CreateImageFromDiskDialog_Msg_NoDisksAvailable, Res.CreateImageFromDiskDialog_Msg_NoDisksAvailable_Title,
                                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void SourceDiskComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
    }

    private void TargetPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateButtons();
    }

    private void TargetBrowseForFile_Click(object sender, RoutedEventArgs e)
    {
        string? targetFilename = FileDialogs.BrowseForBackupFileToSave(TargetPathTextBox.Text,
            FileDialogs.BuildFileDialogFilter(true, DiskImageEAL.ImageFormat.VHDXImage, "vhdx"));
        if (targetFilename != null)
        {
            TargetPathTextBox.Text = targetFilename;
        }
    }

    private void EnableProgressGrid(bool enable)
    {
        ProgressGrid.Visibility = enable ? Visibility.Visible : Visibility.Hidden;
        CreateButton.IsEnabled = !enable;
        SourceDiskComboBox.IsEnabled = !enable;
        TargetPathTextBox.IsEnabled = !enable;
        TargetBrowseForFile.IsEnabled = !enable;
    }

    private void UpdateButtons(bool reset = false)
    {
        if (reset)
        {
            // Clearing the token ends the running state, so the checks below re-enable Create and
            // turn Cancel back into Close.
            CancellationToken = null;
            CancelButton.IsEnabled = true;
            EnableProgressGrid(false);
        }

        // Create needs a chosen disk and a non-blank path, and no job in progress.
        CreateButton.IsEnabled = IsValid && CancellationToken == null;
        CancelButton.Content = CancellationToken != null ? MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel : MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Close;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (CancellationToken != null)
        {
            // Disabled at once so a second click cannot request cancellation again. It is only
            // re-enabled by the reset after the worker's final report.
            CancelButton.IsEnabled = false;
            if (WorkerThread?.IsAlive == true)
            {
                CancellationToken.Cancel();
            }
        }
        else
        {
            // With no job running, the button acts as Close.
            DialogResult = false;
            Close();
        }
    }

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        if (SourceDiskComboBox.SelectedItem is not SourceDiskItem source)
        {
            return;
        }

        // A mapped drive is written through its UNC path, as the other disk tools do.
        string targetPath = DiskImage.Shared.Logic.Network.NetworkDrivePathResolver.ResolveMappedDriveToUnc(TargetPathTextBox.Text) ?? TargetPathTextBox.Text;
        // Only a ".vhd" extension, in any case, selects VHD. For example, "D:\img.VHD" gives VHD,
        // while "D:\img.vhdx" or "D:\img.bin" give VHDX.
        VirtualDiskFormat format = string.Equals(Path.GetExtension(targetPath), ".vhd", StringComparison.OrdinalIgnoreCase) ? VirtualDiskFormat.VHD : VirtualDiskFormat.VHDX;

        Internals.Log?.Info($"Prepare image from disk: '{source.DevicePath}' -> '{targetPath}' ({format})");
        CancellationToken = new CancellationTokenSource();
        // Captured by both the worker and the progress callback. The callback uses it to tell a
        // cancelled run from a failed one.
        CancellationToken token = CancellationToken.Token;

        // Created on the UI thread, so the reports from the worker arrive there.
        Progress<(int Percent, bool? Success, string? Failure)> progress = new(state =>
        {
            ProgressBar.Value = state.Percent;
            ProgressBarText.Text = $"{state.Percent}%";
            // A null Success is an ordinary percent tick. Only the final report carries true or
            // false.
            if (state.Success == null)
            {
                return;
            }

            if (state.Success == true)
            {
                MessageBoxEx.Show(Res.CreateImageFromDiskDialog_Msg_CaptureSucceeded, Res.CreateImageFromDiskDialog_Msg_CaptureSucceeded_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (token.IsCancellationRequested)
            {
                MessageBoxEx.Show(Res.CreateImageFromDiskDialog_Msg_CaptureCancelled, Res.CreateImageFromDiskDialog_Msg_CaptureCancelled_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                string message = string.IsNullOrEmpty(state.Failure) ? Res.CreateImageFromDiskDialog_Msg_CaptureFailed : Res.CreateImageFromDiskDialog_Msg_CaptureFailed + Environment.NewLine + Environment.NewLine + state.Failure;
                MessageBoxEx.Show(message, Res.CreateImageFromDiskDialog_Msg_CaptureFailed_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs after the message box is closed, so the controls stay locked while the result
            // is shown.
            UpdateButtons(reset: true);
        });

        EnableProgressGrid(true);
        UpdateButtons();

        // DevicePath, targetPath, format and token are captured here, so later edits to the
        // controls do not affect the running job.
        WorkerThread = new Thread(() => DoProcessing(progress, source.DevicePath, targetPath, format, token));
        WorkerThread.Start();
    }

    private static void DoProcessing(IProgress<(int Percent, bool? Success, string? Failure)> progress, string sourcePath, string targetPath, VirtualDiskFormat format, CancellationToken token)
    {
        try
        {
            // Forwards only the percentage of each tick with Success null, so the dialog treats it
            // as progress. The indeterminate flag is dropped.
            var innerProgress = new InlineProgress<(int PercentComplete, bool? IsIndeterminate)>(tick => progress.Report((tick.PercentComplete, null, null)));
            // A false result from TryRun means the creator never ran. It is reported as a failure
            // with the interlock-busy text at 0%.
            if (!MachineImagingGuard.TryRun(() =>
                {
                    VirtualDiskCreator.CreateFromPhysicalDisk(sourcePath, targetPath, format, innerProgress, token);
                    return true;
                }, out _))
            {
                Internals.Log?.Error("Imaging interlock busy: another imaging operation is already running on this machine (image from disk refused)");
                progress.Report((0, false, DiskImage.Resources.Properties.Errors.ENGINE_ERROR_IMAGING_INTERLOCK_BUSY));
                return;
            }

            Internals.Log?.Info($"Image from disk succeeded: '{sourcePath}' -> '{targetPath}'");
            progress.Report((100, true, null));
        }
        catch (OperationCanceledException)
        {
            Internals.Log?.Info($"Image from disk cancelled: '{sourcePath}'");
            // Reported as unsuccessful with no failure text. The callback then shows the cancelled
            // message because the token is cancelled.
            progress.Report((100, false, null));
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"Image from disk failed: '{sourcePath}' -> '{targetPath}': {ex.Message}");
            // Any other exception ends the job as failed, with UserFacingError's description
            // appended to the failure message.
            progress.Report((100, false, UserFacingError.Describe(ex)));
        }
    }
}
