/*
 * Drives a WPF dialog that mounts either a backup image or a virtual disk file, chosen by typing a
 * path or by browsing. Choosing a file loads it into BackupFile, and that sets which panels show
 * and whether Mount is enabled. Mount may check the chain password, then hands off to
 * MountImageAsync or MountVirtualDiskAsync. Backup mounts run DoProcessing on a worker thread,
 * which mounts the selected entries in order and sends percent values and the final outcome to an
 * IProgress handler on the UI thread; that handler shows the messages and closes the window.
 * _cancellationTokenSource is shared by the running mount and the Cancel button, and _isClosed
 * keeps late results from touching a closed window.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using static MelsaRa.Shared.FileSystem.AbstractVolumes;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.DiskControls.Dialogs;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Help;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using System.Windows.Controls;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Grid = System.Windows.Controls.Grid;
using CheckBox = System.Windows.Controls.CheckBox;

namespace MelsaRa.DiskImage.WinApp.UI.Tools.MountImage;
/// <summary>
/// Interaction logic for MountImageDialog.xaml
/// </summary>
public partial class MountImageDialog : Window
{
    /// <summary>
    /// Plain copy of one selected entry's view-model values, read by DoProcessing instead of the
    /// view model. TargetLetter is the text of the chosen target item, or empty when none is
    /// chosen. A volume entry with an empty target is skipped during processing.
    /// </summary>
    private class MountVolumeInfo
    {
        public bool IsDrive { get; set; }
        public bool IsVolume { get; set; }
        public ImageDrive ImageDrive { get; set; }
        public ImageVolume ImageVolume { get; set; }
        public string TargetLetter { get; set; } = string.Empty;
        public string VolumeName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Set when a mount starts and cleared by RestoreUIState after a failed one. While it is set
    /// and not yet cancelled, the Cancel button cancels instead of closing. The progress handler
    /// also reads it to recognise a user cancel.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Set in OnClosed. The progress handler and the virtual-disk path check it after their awaits,
    /// so they neither show messages nor set DialogResult on a window that is already closed.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Upper bound for a whole backup mount in MountImageAsync. When it passes, the linked token
    /// cancels and the timeout message is shown instead of the cancelled one.
    /// </summary>
    private const int MountOperationTimeoutSeconds = 300;

    /// <summary>
    /// Win32 call that returns a bit mask of the drive letters in use, bit 0 for A, bit 1 for B and
    /// so on. WaitForDriveLetter polls it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern uint GetLogicalDrives();

    /// <summary>
    /// Mount is enabled only when the text names a mountable file type and that file exists. Both
    /// are checked on every call, so a file removed after selection disables the button at the next
    /// UpdateButtons.
    /// </summary>
    private bool IsValid => IsMountableFile(PathTextBox.Text) && NetworkAwareFile.Exists(PathTextBox.Text);

    /// <summary>
    /// Checks whether a selected file can be mounted, judged by its name/extension only,
    /// without opening it.
    /// </summary>
    private static bool IsMountableFile(string filename)
    {
        // An empty or null name is rejected before GetFileType is called.
        return !string.IsNullOrEmpty(filename) &&
            BackupFile.IsMountableFileType(BackupFile.GetFileType(filename));
    }

    /// <summary>
    /// Shows the standard "cannot be mounted" message for a selected file.
    /// </summary>
    public static void ShowNotMountable(string filename)
    {
        // File-level backups get their own message, and every other unmountable type shares one.
        // The file name without its directory fills the message placeholder.
        var message = BackupFile.GetFileType(filename) == BackupFile.FileTypeEnum.FileBackup
            ? MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_FileBackupNotMountable
            : MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_FileTypeNotMountable;

        MessageBoxEx.Show(
            string.Format(message, Path.GetFileName(filename)),
            MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_NotMountable_Title,
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
    
    private BackupFile BackupFile { get; set; }
    
    /// <summary>
    /// A null backupFile opens the dialog empty, with all panels hidden and Mount disabled, until
    /// the user types or browses to a file.
    /// </summary>
    public MountImageDialog(BackupFile backupFile = null)
    {
        InitializeComponent();
        
        BackupFile = backupFile;
        UpdateBackupFile();
    }
    
    /// <summary>
    /// Refreshes the backup and rebuilds the panels from it. A virtual disk shows the read-only
    /// option instead of the partition list, an image with a known volume list shows the selection
    /// control, and a null BackupFile hides everything. Setting PathTextBox.Text here fires
    /// PathTextBox_TextChanged, which ignores it because the text now matches BackupFile.Filename.
    /// </summary>
    private void UpdateBackupFile()
    {
        if (BackupFile != null)
        {
            BackupFile.Update();

            // Show the description block only if a description is available.
            if (!string.IsNullOrEmpty(BackupFile.Description))
            {
                DescriptionText.Text = BackupFile.Description;
                DescriptionGrid.Visibility = Visibility.Visible;
            }
            else
            {
                DescriptionGrid.Visibility = Visibility.Collapsed;
            }

            PathTextBox.Text = BackupFile.Filename;

            // Handle virtual disk files
            if (BackupFile.IsVirtualDisk)
            {
                MountImageControl.Visibility = Visibility.Collapsed;
                VirtualDiskGrid.Visibility = Visibility.Visible;
            }
            else
            {
                VirtualDiskGrid.Visibility = Visibility.Collapsed;

                // Show partitions selection
                if (BackupFile.BackedUpVolumesInFile != null)
                {
                    // Initialize mount image control
                    MountImageControl.UpdateButtonsCallback = UpdateButtons;
                    MountImageControl.Init(new DiskImagePartitionCollectionViewModel(BackupFile.BackedUpVolumesInFile));
                    MountImageControl.Visibility = Visibility.Visible;
                }
                else
                {
                    MountImageControl.Visibility = Visibility.Collapsed;
                }
            }
        }
        else
        {
            DescriptionGrid.Visibility = Visibility.Collapsed;
            MountImageControl.Visibility = Visibility.Collapsed;
            VirtualDiskGrid.Visibility = Visibility.Collapsed;
        }
        
        // Runs in every branch, so the Mount button and the focus follow the new state.
        UpdateButtons();
    }

    /// <summary>
    /// Reacts only when the text names an existing file that differs from the loaded one. That
    /// check stops the reload loop that UpdateBackupFile would start by writing the path back.
    /// Partial paths typed one character at a time are ignored until they name an existing file.
    /// </summary>
    private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (PathTextBox.Text != null && NetworkAwareFile.Exists(PathTextBox.Text))
        {
            if (BackupFile?.Filename != PathTextBox.Text)
            {
                // An unmountable type clears the loaded backup first, so the panels hide and Mount
                // is disabled before the message box appears.
                if (!IsMountableFile(PathTextBox.Text))
                {
                    Logging.Internals.Log?.Info($"Mount: file type cannot be mounted: {PathTextBox.Text}");
                    BackupFile = null;
                    UpdateBackupFile();
                    ShowNotMountable(PathTextBox.Text);
                    return;
                }

                var backupFile = BackupSet.CreateNewBackupFileFromFile(PathTextBox.Text);

                // A file that passes the type check but cannot be read as a backup closes the
                // whole dialog after the message, not just the selection.
                if (backupFile == null)
                {
                    MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_InvalidFile, MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_InvalidFile_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    return;
                }

                BackupFile = backupFile;
                UpdateBackupFile();
            }
        }
    }

    private void BrowseForFile_Click(object sender, RoutedEventArgs e)
    {
        var fileName = FileDialogs.BrowseForBackupFile(MelsaRa.DiskImage.Resources.Properties.Resources.BrowseForFile_MountImageFile_Title, true, false, true);
        // A null result means the file dialog was cancelled, and nothing changes. Setting the text
        // fires PathTextBox_TextChanged, which loads the file; UpdateButtons then sets the button
        // state for the outcome.
        if (fileName != null)
        {
            PathTextBox.Text = fileName;
            UpdateButtons();
        }
    }

    /// <summary>
    /// Moves focus as well as setting the button state: focus goes to Mount when the file is valid,
    /// otherwise to Cancel.
    /// </summary>
    private void UpdateButtons()
    {
        if (IsValid)
        {
            MountButton.IsEnabled = true;
            MountButton.Focus();
        }
        else
        {
            MountButton.IsEnabled = false;
            CancelButton.Focus();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _isClosed = true;
        base.OnClosed(e);
    }

    /// <summary>
    /// The button has two roles. While a mount holds an uncancelled token source, a click requests
    /// cancellation, disables the button and relabels it, and the dialog stays open until the mount
    /// reports back. Otherwise the click closes the dialog with DialogResult false. Because the
    /// button is disabled during cancellation, a second click cannot close the dialog early.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
        {
            CancelButton.IsEnabled = false;
            CancelButton.Content = MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_Cancelling;
            Cancel();
        }
        else
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Virtual disks skip password handling and go straight to MountVirtualDiskAsync. For backup
    /// images, the chain's encryption is learned on a worker thread if it is unknown. A password is
    /// asked for only when some backup in the chain is encrypted, and it is checked on a worker
    /// thread under a wait cursor. Only after that are the inputs locked and MountImageAsync run.
    /// </summary>
    private async void MountButton_Click(object sender, RoutedEventArgs e)
    {
        if (BackupFile != null)
        {
            // If a virtual disk, go directly to mounting
            if (BackupFile.IsVirtualDisk)
            {
                ProgressGrid.Visibility = Visibility.Visible;
                MountButton.IsEnabled = false;
                PathTextBox.IsEnabled = false;
                BrowseForFile.IsEnabled = false;

                // IsChecked != false counts the indeterminate null state as read-only, so only an
                // explicitly cleared box mounts the disk writable.
                await MountVirtualDiskAsync(BackupFile.Filename, VirtualDiskReadOnlyCheckBox.IsChecked != false);
                return;
            }

            // First, ensure the parent chain is discovered (done off UI thread)
            if (BackupFile.IsChainEncryptionUnknown)
            {
                await Task.Run(() => BackupFile.TryLearnChainEncryption());
            }

            // Password handling
            SecureString password = null;

            if (BackupFile.IsAnyParentBackupEncrypted)
            {
                password = GetPassword();
                // A null password means the password dialog was cancelled. The inputs were not
                // locked yet, so returning leaves the dialog usable.
                if (password == null)
                {
                    // Cancel
                    return;
                }

                var cursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                PasswordCheckResult result;
                try
                {
                    // The file name is copied into a local before Task.Run, so the worker does not
                    // read the BackupFile property.
                    var filenameToCheck = BackupFile.Filename;
                    result = await Task.Run(() => CheckPassword(filenameToCheck, password));
                }
                finally
                {
                    // Restored in finally, so the wait cursor does not stay if the check throws.
                    Mouse.OverrideCursor = cursor;
                }

                // Only WrongPassword stops here, and it keeps the dialog editable. Any other
                // result goes on to mount with the entered password.
                if (result == PasswordCheckResult.WrongPassword)
                {
                    MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackupControl_WrongPassword_Text, MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackupControl_WrongPassword_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            ProgressGrid.Visibility = Visibility.Visible;
            MountButton.IsEnabled = false;
            PathTextBox.IsEnabled = false;
            BrowseForFile.IsEnabled = false;

            await MountImageAsync(BackupFile.Filename, password);
        }
    }
    
    private SecureString GetPassword()
    {
        // Returns the entered password only when the dialog is confirmed. Null on cancel tells
        // MountButton_Click to stop.
        var dialog = new PasswordDialog(PasswordDialogMode.Old);
        HelpProvider.SetHelpID(dialog, HelpID.PasswordDialog_Mount);

        if (dialog.ShowDialog() == true)
        {
            return dialog.SecurePassword;
        }

        return null;
    }
    
    /// <summary>
    /// DoProcessing and its wait callback check the token only at their own points, so the engine's
    /// AbortCurrentProcessing is called as well.
    /// </summary>
    public void Cancel()
    {
        _cancellationTokenSource?.Cancel();
        DiskImageEAL.AbortCurrentProcessing();
    }
    
    /// <summary>
    /// Runs on the UI thread. It validates the selection, copies it into MountVolumeInfo entries
    /// and records the drives mounted beforehand. It then runs DoProcessing on a worker, with a
    /// token linked to both the user's cancel and the timeout. Results come back through progress.
    /// The catch blocks handle user cancel, timeout and other failures, and the paths that do not
    /// close the dialog end in RestoreUIState(false) so the user can retry.
    /// </summary>
    private async Task MountImageAsync(string filename, SecureString? password = null)
    {
        Logging.Internals.Log?.Info($"Prepare mounting file: {filename}");

        var drivesWithTargets = MountImageControl.SelectedDrivesWithTargets;

        // Check if we have valid drives to mount
        if (drivesWithTargets == null || drivesWithTargets.Count == 0)
        {
            // Nothing selected, or a null selection, ends here with the inputs re-enabled.
            Logging.Internals.Log?.Error($"No drives selected for mounting file: {filename}");

            await Dispatcher.InvokeAsync(() =>
            {
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_NoVolumeSelected,
                    MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingFailed_Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                RestoreUIState(false);
            });

            return;
        }

        // Collect volume info before passing to thread (UI elements can't be accessed from background thread)
        var volumesToMount = new List<MountVolumeInfo>();

        // Entries keep the order of SelectedDrivesWithTargets. DoProcessing mounts them in that
        // order and stops at the first failure.
        foreach (DiskImagePartitionViewModel driveWithTargets in drivesWithTargets)
        {
            // Skip the drive itself if any child is selected (to avoid mounting the whole drive)
            if (driveWithTargets.IsParentAsTargetSelected == false)
            {
                volumesToMount.Add(new MountVolumeInfo
                {
                    IsDrive = driveWithTargets.IsDrive,
                    IsVolume = driveWithTargets.IsVolume,
                    ImageDrive = driveWithTargets.DiskImagePartition.ImageDrive,
                    ImageVolume = driveWithTargets.DiskImagePartition.ImageVolume,
                    TargetLetter = driveWithTargets.SelectedTargetItem?.ToString() ?? string.Empty,
                    VolumeName = driveWithTargets.Name ?? MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_UnknownVolume
                });
            }
        }

        // Drives that are already mounted before the engine runs — see RemoveHalfMountedDrive().
        var mountedBefore = MountedEngineDrivePaths();

        // A fresh source for each attempt. From here on, the Cancel button cancels instead of
        // closing.
        _cancellationTokenSource = new CancellationTokenSource();

        // Progress created here captures the UI synchronization context, so every report from the
        // worker, the engine callback included, runs this handler on the UI thread. Each report
        // carries a percent, a result that stays null while work is in progress, and optional
        // failure text. Once the user has asked to cancel, any report, even a plain percent
        // update, shows the cancelled message and closes the dialog.
        IProgress<(int Percent, bool? Result, string? ResultDetails)> progress = new Progress<(int Percent, bool? Result, string? ResultDetails)>(state =>
        {
            // A window closed while the mount ran shows no message and gets no DialogResult,
            // which would throw on a closed window; a finished mount still counts as verified.
            if (_isClosed)
            {
                if (state.Result == true)
                {
                    ProtectionSetupTracker.MarkRestoreVerified();
                }
                return;
            }

            // Percent values from the engine callback are its cast status value. Every final
            // result is sent with 100.
            ProgressBar.Value = state.Percent;
            ProgressBarText.Text = $"{state.Percent}%";

            if (_cancellationTokenSource?.IsCancellationRequested == true)
            {
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingCancelled,
                    MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingCancelled_Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);

                DialogResult = false;
                Close();
                return;
            }

            // Only a report with a result ends the dialog; null results are progress only.
            if (state.Result != null)
            {
                var result = state.Result.Value;
                string message;
                string title;

                if (result)
                {
                    // Success case
                    message = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingSucceeded, PathTextBox.Text);
                    title = MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingSucceeded_Title;

                    // Verified mount
                    ProtectionSetupTracker.MarkRestoreVerified();

                    // Get the mounted drive letters for explorer
                    var mountedDrivesList = volumesToMount.Select(v => v.TargetLetter).Where(letter => !string.IsNullOrWhiteSpace(letter)).ToList();

                    if (mountedDrivesList.Count > 0)
                    {
                        var mountedDrives = string.Join(", ", mountedDrivesList);
                        var mountedMessage = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImage_Msg_MountedAs, mountedDrives);

                        var explorerResult = MessageBoxEx.Show(mountedMessage,
                            title, MessageBoxButton.YesNo, MessageBoxImage.Information);

                        // Yes opens the first target through the shell. A failure there is only
                        // logged, and the dialog still closes with success.
                        if (explorerResult == MessageBoxResult.Yes)
                        {
                            try
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = mountedDrivesList[0],
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception ex)
                            {
                                Logging.Internals.Log?.Error($"Opening mounted drive failed: {ex.Message}");
                            }
                        }
                        DialogResult = true;
                        Close();
                        return;
                    }
                }
                else
                {
                    // Error case. Prefer the details reported by the mount
                    // processing; otherwise name the file.
                    title = MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingFailed_Title;
                    var runnerDetails = state.ResultDetails;

                    if (!string.IsNullOrEmpty(runnerDetails))
                    {
                        message = runnerDetails;
                    }
                    else
                    {
                        message = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingFailed, PathTextBox.Text);
                    }
                }

                MessageBoxEx.Show(message, title,
                    MessageBoxButton.OK, result ? MessageBoxImage.Information : MessageBoxImage.Error);

                // DialogResult mirrors the outcome, so the caller of ShowDialog sees true only for
                // a successful mount.
                DialogResult = result;
                Close();
            }
        });

        try
        {
            // Combined token: manual cancel or overall timeout
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(MountOperationTimeoutSeconds));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, timeoutCts.Token);

            await Task.Run(() =>
            {
                // Runs on a thread-pool thread. DoProcessing reports its other failures through
                // progress itself and rethrows only OperationCanceledException to the handlers
                // below.
                DoProcessing(progress, filename, password, volumesToMount, mountedBefore, linkedCts.Token);
            });
        }
        catch (OperationCanceledException) when (_cancellationTokenSource.IsCancellationRequested)
        {
            // Cancelled by the user; the progress handler shows the message
            // and closes the dialog.
            Logging.Internals.Log?.Info($"Mount operation cancelled by user: {filename}");

            // A final report with a null result makes the handler see the cancel request, show the
            // cancelled message and close.
            await Dispatcher.InvokeAsync(() => progress.Report((100, null, null)));
        }
        catch (OperationCanceledException)
        {
            // Timeout fired - cancelled but not by the user
            Logging.Internals.Log?.Error($"Mount operation timed out after {MountOperationTimeoutSeconds} seconds: {filename}");

            await Dispatcher.InvokeAsync(() =>
            {
                MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingTimeout,
                    MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingFailed_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                RestoreUIState(false);
            });
        }
        catch (Exception ex)
        {
            // Covers failures that DoProcessing did not turn into a progress report. The message
            // adds a user-facing description of the exception to the generic failure text.
            Logging.Internals.Log?.Error("Unexpected error during mount preparation: " + ex.Message, ex);

            await Dispatcher.InvokeAsync(() =>
            {
                MessageBoxEx.Show(
                    string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingFailed, filename) + "\n\n" + UserFacingError.Describe(ex),
                    MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingFailed_Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                RestoreUIState(false);
            });
        }
    }
    
    /// <summary>
    /// Mounts a virtual disk file.
    /// </summary>
    private async Task MountVirtualDiskAsync(string filename, bool readOnly)
    {
        // Unlike backup mounts, there is no per-volume selection or password.
        // VirtualDiskMounter.Mount runs on a worker with the user's token, and the outcome is
        // handled inline on the UI thread after the await instead of through a progress handler.
        Logging.Internals.Log?.Info($"Prepare mounting virtual disk: {filename} (readOnly={readOnly})");

        // A missing file re-enables the inputs, and the dialog stays open for another attempt.
        if (!NetworkAwareFile.Exists(filename))
        {
            Logging.Internals.Log?.Error($"Virtual disk file does not exist: {filename}");
            MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_FileNotFound,
                MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingFailed_Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
            RestoreUIState(false);
            return;
        }

        // From here on, the Cancel button cancels this mount. The source is not cleared on success
        // because the dialog closes.
        _cancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _cancellationTokenSource.Token;

        // Mounting is indeterminate (no byte-level progress) - show an animation instead of 0%.
        ProgressBar.IsIndeterminate = true;
        ProgressBarText.Text = string.Empty;

        try
        {
            // The token goes to Task.Run, so a cancel before the work starts cancels the task, and
            // it also goes to Mount itself.
            var mountedDisk = await Task.Run(
                () => VirtualDiskMounter.Mount(filename, readOnly, cancellationToken: cancellationToken),
                cancellationToken);

            // Verified mount
            ProtectionSetupTracker.MarkRestoreVerified();

            if (_isClosed)
            {
                return;
            }

            // There are three outcomes. With letters assigned, the user is offered to open the
            // first one. An offline disk gets a warning naming the physical path. Otherwise an
            // information message shows the physical path. All three close the dialog with
            // success.
            if (mountedDisk.DriveLetters.Count > 0)
            {
                var driveLetters = string.Join(", ", mountedDisk.DriveLetters);
                var message = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImage_Msg_MountedAs, driveLetters);

                var result = MessageBoxEx.Show(message, MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingSucceeded_Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = mountedDisk.DriveLetters[0] + "\\",
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        Logging.Internals.Log?.Error($"Opening mounted drive failed: {ex.Message}");
                    }
                }
            }
            else if (mountedDisk.IsOffline)
            {
                MessageBoxEx.Show(string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_VirtualDiskOffline, mountedDisk.PhysicalPath),
                    MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingSucceeded_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBoxEx.Show(string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_VirtualDiskMounted, mountedDisk.PhysicalPath),
                    MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingSucceeded_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }

            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            Logging.Internals.Log?.Info($"Mount of virtual disk cancelled by user: {filename}");
            MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingCancelled,
                MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingCancelled_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = false;
            Close();
        }
        catch (VirtualDiskAlreadyMountedException ex)
        {
            Logging.Internals.Log?.Info($"Virtual disk is already mounted: {filename} as {ex.PhysicalPath}");
            // The letters are shown when the exception has any, otherwise the physical path. The
            // dialog stays open so a different file or setting can be tried.
            var driveInfo = ex.DriveLetters.Count > 0
                ? string.Join(", ", ex.DriveLetters)
                : ex.PhysicalPath;

            MessageBoxEx.Show(string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_AlreadyMounted, driveInfo),
                MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_AlreadyMounted_Title, MessageBoxButton.OK, MessageBoxImage.Information);

            // Reset UI but don't close - user might want to mount with different settings
            RestoreUIState(false);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error($"Mounting virtual disk failed: {filename}: {ex.Message}", ex);

            MessageBoxEx.Show(
                string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingFailed, filename) + "\n\n" + UserFacingError.Describe(ex),
                MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountingFailed_Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
            RestoreUIState(false);
        }
        finally
        {
            // Runs on every exit, so a later backup mount in the same dialog shows percent values
            // again.
            ProgressBar.IsIndeterminate = false;
        }
    }


    /// <summary>
    /// Hides the progress area, re-enables Cancel, restores its label and drops the token source,
    /// so Cancel closes the dialog again. With success false, the path, browse and Mount controls
    /// are unlocked for a retry; every call here passes false.
    /// </summary>
    private void RestoreUIState(bool success)
    {
        ProgressGrid.Visibility = Visibility.Hidden;

        if (!success)
        {
            MountButton.IsEnabled = true;
            PathTextBox.IsEnabled = true;
            BrowseForFile.IsEnabled = true;
        }

        CancelButton.IsEnabled = true;
        // The attempt is over, so the Cancel button closes the dialog again.
        _cancellationTokenSource = null;
        CancelButton.Content = MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel;
    }

    /// <summary>
    /// Composes the user-facing error message shown when a volume (or a whole
    /// drive) could not be mounted.
    /// </summary>
    private static string DescribeMountFailure(string volumeDescription, MountFailureDiagnostics.Details diagnostics)
    {
        // The headline depends on whether a hint exists. With UserHint and TechnicalSummary both
        // set, the message is the could-not-be-mounted headline, then the hint, then the details
        // line, separated by blank lines. With null diagnostics, it is only the mount-failed
        // headline with the volume name.
        var hasHint = !string.IsNullOrEmpty(diagnostics?.UserHint);

        var message = string.Format(hasHint
            ? MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_VolumeCouldNotBeMounted
            : MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_VolumeMountFailed, volumeDescription);

        if (diagnostics == null)
        {
            return message;
        }

        if (hasHint)
        {
            message += "\n\n" + diagnostics.UserHint;
        }

        if (!string.IsNullOrEmpty(diagnostics.TechnicalSummary))
        {
            message += "\n\n" + string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountFailureDetails, diagnostics.TechnicalSummary);
        }

        return message;
    }

    /// <summary>
    /// How long to wait for the drive letter of a mounted volume to appear.
    /// </summary>
    private static readonly TimeSpan MountedDriveLetterWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long to wait for a mounted volume to answer the access probe.
    /// </summary>
    private static readonly TimeSpan MountedVolumeAccessWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Blocks until the drive letter becomes visible in GetLogicalDrives(),
    /// polling every 250 ms.
    /// False on timeout, cancellation, or an invalid letter.
    /// </summary>
    private static bool WaitForDriveLetter(string driveLetter, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Blank input fails at once. Only the first non-space character is used, uppercased, so
        // "e:" and "E:\" both test E.
        if (string.IsNullOrWhiteSpace(driveLetter))
        {
            return false;
        }

        var letter = char.ToUpperInvariant(driveLetter.Trim()[0]);
        if (letter is < 'A' or > 'Z')
        {
            return false;
        }
        // Worked example: for E the offset is 4, so the bit is 1 << 4 = 16, which is set in the
        // GetLogicalDrives mask while E is in use.
        var bit = 1u << (letter - 'A');

        var timer = Stopwatch.StartNew();
        // The do-while reads the mask once before any wait, so a letter that is already present
        // returns at once, even with a zero timeout. WaitOne(250) returns true when the token is
        // cancelled, which ends the loop. With the 10 s wait, the mask is read about 40 times.
        do
        {
            if ((GetLogicalDrives() & bit) != 0)
            {
                return true;
            }
        }
        while (timer.Elapsed < timeout && !cancellationToken.WaitHandle.WaitOne(250));

        return false;
    }

    /// <summary>
    /// Builds the failure details for a volume the engine reported as mounted but
    /// Windows cannot open; a BitLocker volume is reported as locked.
    /// </summary>
    private static MountFailureDiagnostics.Details DescribeInaccessibleVolume(
        string targetLetter, MountedVolumeAccess.Result access, MountFailureDiagnostics.Details engine)
    {
        // Whitespace and a trailing backslash are removed, so a target of "E:\" becomes "E:", and
        // log lines read "E:\: ...".
        var drive = targetLetter.Trim().TrimEnd('\\');

        string headline;
        // BitLocker volumes get a fixed headline without system error text. Other volumes get a
        // headline naming the drive, plus the Windows message for the error code when one is
        // known.
        if (access.IsBitLockerEncrypted)
        {
            headline = MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_VolumeBitLockerLocked;
        }
        else
        {
            headline = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_VolumeNotAccessible, drive);
            var systemMessage = MountFailureDiagnostics.SystemMessageForWin32Error(access.Win32Error);
            if (systemMessage != null)
            {
                headline += " " + systemMessage;
            }
        }

        // The log part says whether the probe timed out or failed with an error code, for example
        // "E:\: no answer within 10 s". engine is dereferenced without a null check, so callers
        // pass the result of MountFailureDiagnostics.Collect.
        var log = access.TimedOut
            ? $"{drive}\\: no answer within {MountedVolumeAccessWait.TotalSeconds:0} s"
            : $"{drive}\\: Win32 error {access.Win32Error}";

        return new MountFailureDiagnostics.Details
        {
            LogText = $"{log}, BitLocker={access.IsBitLockerEncrypted}, {engine.LogText}",
            UserHint = headline,
            TechnicalSummary = string.IsNullOrEmpty(engine.TechnicalSummary)
                ? log
                : log + " | " + engine.TechnicalSummary
        };
    }

    /// <summary>
    /// Paths of the drives that are mounted before the engine runs, so that a
    /// failed mount can tell newly attached disks from existing ones.
    /// </summary>
    private static HashSet<string> MountedEngineDrivePaths()
    {
        try
        {
            // The set ignores case, so differences in path spelling do not make an existing drive
            // look new. If reading the list fails, the empty set makes every mounted drive count
            // as new later, and RemoveHalfMountedDrive removes one only when exactly one such
            // drive qualifies.
            return SharedGlobals.DiskImageControl.DiskImagePartitionList
                .Where(p => p.IsDrive && p.IsMounted && !string.IsNullOrEmpty(p.Path))
                .Select(p => p.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Warning($"Reading the mounted disks failed: {ex.Message}");
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Failure heuristic, deliberately on the conservative side: a *whole* drive is
    /// removed only if exactly ONE disk, which was not mounted before, showed
    /// up during the failed mount and none of its children got a drive letter.
    /// Several new disks, or one where a volume was apparently mounted after all,
    /// stay untouched.
    /// </summary>
    private void RemoveHalfMountedDrive(HashSet<string> mountedBefore, IReadOnlyCollection<char> lettersMountedNow, string volumeDescription)
    {
        // Called on the worker thread from DoProcessing, so both rescans go through
        // Dispatcher.Invoke and block until the UI thread has run them. Every failure inside is
        // only logged, so a cleanup problem never replaces the mount failure that is reported
        // afterwards.
        try
        {
            // Rescan so that the newly attached disk is listed
            Dispatcher.Invoke(() => ((App)Application.Current).RescanDisks());

            var candidates = SharedGlobals.DiskImageControl.DiskImagePartitionList
                .Where(p =>
                    p.IsDrive &&
                    p.IsMounted &&
                    p.StorageObjectDrive != null &&
                    !mountedBefore.Contains(p.Path))
                .Where(p =>
                {
                    var children = p.Children;
                    return children == null || !children.Any(child =>
                        !string.IsNullOrEmpty(child.Name) &&
                        lettersMountedNow.Contains(char.ToUpperInvariant(child.Name[0])));
                })
                .ToList();

            if (candidates.Count != 1)
            {
                Logging.Internals.Log?.Warning(
                    $"Mount of {volumeDescription} failed; {candidates.Count} newly mounted disk(s) found " +
                    $"({string.Join(", ", candidates.Select(p => p.Path))}), none removed");
                return;
            }

            var drive = candidates[0];
            // The returned status is only logged. Whether the removal worked is judged by asking
            // IsMounted afterwards.
            var status = drive.StorageObjectDrive!.Unmount();

            if (drive.StorageObjectDrive.IsMounted())
            {
                Logging.Internals.Log?.Error($"Mount of {volumeDescription} failed; removing the left-over disk {drive.Path} failed, status 0x{status:X8}");
            }
            else
            {
                Logging.Internals.Log?.Info($"Mount of {volumeDescription} failed; removed the left-over disk {drive.Path} (status 0x{status:X8})");
            }

            // Rescan so that the removed disk is dropped from the list
            Dispatcher.Invoke(() => ((App)Application.Current).RescanDisks());
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Warning($"Mount of {volumeDescription} failed; removing a left-over disk failed: {ex.Message}");
        }
    }

    private void DoProcessing(IProgress<(int Percent, bool? Result, string? ResultDetails)> progress, string filename, SecureString? password,
        List<MountVolumeInfo> volumesToMount, HashSet<string> mountedBefore, CancellationToken cancellationToken)
    {
        // Runs on a worker thread for one mount attempt. It checks that the engine exists and the
        // file is present, installs the engine's static wait callback, then mounts the entries in
        // order. It stops at the first failure, which is reported through progress with a
        // description. Entries mounted before that failure are not unmounted here. Success is
        // reported as (100, true, null) once every entry has been handled.
        try
        {
            Logging.Internals.Log?.Info($"Starting mount operation for file: {filename}, volumes to mount: {volumesToMount.Count}");

            // Both early checks report before the wait callback is installed.
            if (App.DiskImageEAL == null)
            {
                Logging.Internals.Log?.Error("DiskImageEAL is not initialized");
                progress.Report((100, false, MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_EALNotInitialized));
                return;
            }

            if (!NetworkAwareFile.Exists(filename))
            {
                Logging.Internals.Log?.Error($"Backup file does not exist: {filename}");
                progress.Report((100, false, MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_FileNotFound));
                return;
            }

            // Set callback for wait operations with cancellation support.
            DiskImageEAL.OnWaitForMountedDevice = (diskImageEALStatus) =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Return Cancel to stop the operation
                    return DiskImageEALStatus.ResultEnum.Cancel;
                }

                progress.Report(((int)diskImageEALStatus.Status, null, null));
                return DiskImageEALStatus.ResultEnum.Success;
            };

            // Drive letters successfully mounted so far — used to decide whether a
            // left-over disk from a failed mount can be removed (see RemoveHalfMountedDrive)
            var volumesMountedSoFar = 0;
            var lettersMountedNow = new List<char>();

            // Mount each selected volume with its specific target
            foreach (var volumeInfo in volumesToMount)
            {
                volumesMountedSoFar++;

                // Checked only between entries. A cancel during an engine call is seen through the
                // wait callback or the engine abort in Cancel.
                if (cancellationToken.IsCancellationRequested)
                {
                    Logging.Internals.Log?.Info($"Mount operation cancelled before mounting volume {volumesMountedSoFar}/{volumesToMount.Count}");
                    // Thrown so that MountImageAsync can tell a user cancel from the timeout and
                    // show the matching message.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                bool result = false;
                var volumeName = volumeInfo.VolumeName;
                MountFailureDiagnostics.Details mountFailure = null;
                // Set when the engine reported success but the letter never appeared or Windows
                // could not open the volume. Only in that case may a left-over disk be removed.
                var wasMountedButInaccessible = false;

                try
                {
                    // Get the partition and mount it with its target
                    if (volumeInfo.IsDrive && volumeInfo.ImageDrive != null)
                    {
                        Logging.Internals.Log?.Info($"Mounting drive {volumesMountedSoFar}/{volumesToMount.Count}: {volumeName}");

                        string passwordStr = null;
                        try
                        {
                            // A null conversion result is passed as an empty string. The engine
                            // signals success with a non-null return.
                            passwordStr = SecureStringEx.ConvertToString(password) ?? string.Empty;
                            result = volumeInfo.ImageDrive.MountFromImage(filename, passwordStr) != null;
                        }
                        finally
                        {
                            // Clear password from memory as soon as possible
                            passwordStr = null;
                        }

                        if (!result)
                        {
                            Logging.Internals.Log?.Error($"Failed to mount drive: {volumeName}");
                            // For a whole drive, diagnostics are collected right after the failure
                            // with an empty target.
                            mountFailure = MountFailureDiagnostics.Collect(App.DiskImageEAL!, string.Empty);
                        }
                        else
                        {
                            Logging.Internals.Log?.Info($"Successfully mounted drive: {volumeName}");
                        }
                    }
                    else if (volumeInfo.IsVolume && volumeInfo.ImageVolume != null && !string.IsNullOrEmpty(volumeInfo.TargetLetter))
                    {
                        Logging.Internals.Log?.Info($"Mounting volume {volumesMountedSoFar}/{volumesToMount.Count}: {volumeName} to {volumeInfo.TargetLetter}");

                        string passwordStr = null;
                        MountedVolumeAccess.Result? accessCheck = null;
                        try
                        {
                            passwordStr = SecureStringEx.ConvertToString(password) ?? string.Empty;
                            result = volumeInfo.ImageVolume.MountFromImage(filename, passwordStr, volumeInfo.TargetLetter) != null;

                            // An engine success is followed by two checks. First the letter must
                            // show up in GetLogicalDrives within MountedDriveLetterWait; then the
                            // volume must answer MountedVolumeAccess.Probe within
                            // MountedVolumeAccessWait. Failing either check turns the result into
                            // a failure.
                            if (result && !WaitForDriveLetter(volumeInfo.TargetLetter, MountedDriveLetterWait, cancellationToken))
                            {
                                // The drive letter never appeared.
                                Logging.Internals.Log?.Error($"Engine reported volume {volumeName} as mounted, but drive {volumeInfo.TargetLetter} did not appear within {MountedDriveLetterWait.TotalSeconds:0} s");
                                result = false;
                                wasMountedButInaccessible = true;
                            }
                            else if (result)
                            {
                                // The engine reported success, but Windows may still be
                                // unable to open the volume, e.g. a locked BitLocker volume.
                                var access = MountedVolumeAccess.Probe(volumeInfo.TargetLetter, MountedVolumeAccessWait, cancellationToken);
                                if (!access.IsAccessible)
                                {
                                    Logging.Internals.Log?.Error($"Engine reported volume {volumeName} as mounted, but Windows cannot open the file system of {volumeInfo.TargetLetter}");
                                    result = false;
                                    wasMountedButInaccessible = true;
                                    accessCheck = access;
                                }
                            }
                        }
                        finally
                        {
                            passwordStr = null;
                        }

                        if (!result)
                        {
                            Logging.Internals.Log?.Error($"Failed to mount volume: {volumeName} to {volumeInfo.TargetLetter}");
                            // Only a probe failure sets accessCheck, so only it gets the BitLocker
                            // or Win32 detail. A missing letter or an engine failure gets the
                            // engine's diagnostics for the target letter.
                            mountFailure = accessCheck != null
                                ? DescribeInaccessibleVolume(volumeInfo.TargetLetter, accessCheck, MountFailureDiagnostics.Collect(App.DiskImageEAL!, string.Empty))
                                : MountFailureDiagnostics.Collect(App.DiskImageEAL!, volumeInfo.TargetLetter);
                        }
                        else
                        {
                            Logging.Internals.Log?.Info($"Successfully mounted volume: {volumeName} to {volumeInfo.TargetLetter}");
                            // The first non-space character, uppercased, is recorded; for example
                            // " f:" gives F. That matches the form that RemoveHalfMountedDrive
                            // compares child names against.
                            lettersMountedNow.Add(char.ToUpperInvariant(volumeInfo.TargetLetter.Trim()[0]));
                        }
                    }
                    else
                    {
                        // An entry that fits neither branch is logged and skipped, and it does not
                        // count as a failure. If every entry is skipped, the attempt still reports
                        // success.
                        Logging.Internals.Log?.Warning($"Skipping volume {volumesMountedSoFar}/{volumesToMount.Count} - invalid configuration: IsDrive={volumeInfo.IsDrive}, IsVolume={volumeInfo.IsVolume}, HasTarget={!string.IsNullOrEmpty(volumeInfo.TargetLetter)}");
                        continue; // Skip this iteration
                    }
                }
                catch (UnauthorizedAccessException uaEx)
                {
                    Logging.Internals.Log?.Error($"Access denied while mounting {volumeName}: {uaEx.Message}", uaEx);
                    progress.Report((100, false, MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_AccessDenied));
                    return;
                }
                catch (IOException ioEx)
                {
                    Logging.Internals.Log?.Error($"IO error while mounting {volumeName}: {ioEx.Message}", ioEx);
                    progress.Report((100, false, string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_IOError, UserFacingError.Describe(ioEx))));
                    return;
                }
                catch (Exception volumeEx)
                {
                    Logging.Internals.Log?.Error($"Error mounting {volumeName}: {volumeEx.Message}", volumeEx);
                    progress.Report((100, false, string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_MountError, volumeName, UserFacingError.Describe(volumeEx))));
                    return;
                }

                // The first failed entry ends the attempt. The callback is cleared, a left-over
                // disk is removed only for volumes that were mounted but inaccessible, and the
                // composed failure text is sent.
                if (!result)
                {
                    Logging.Internals.Log?.Error($"Mount failed for volume: {volumeName}");
                    DiskImageEAL.OnWaitForMountedDevice = null;

                    // A volume that was attached but could not be opened may have
                    // left a disk behind; remove it so it is not mistaken for a
                    // mounted backup later.
                    if (wasMountedButInaccessible)
                    {
                        RemoveHalfMountedDrive(mountedBefore, lettersMountedNow, volumeName);
                    }

                    progress.Report((100, false, DescribeMountFailure(volumeName, mountFailure)));
                    return;
                }
            }

            // Clear callback
            DiskImageEAL.OnWaitForMountedDevice = null;

            Logging.Internals.Log?.Info($"Mount operation completed successfully for file: {filename}");
            progress.Report((100, true, null));
        }
        catch (OperationCanceledException)
        {
            // Rethrown after the callback is cleared, so MountImageAsync can tell the user's
            // cancel from the timeout.
            Logging.Internals.Log?.Info($"Mount operation cancelled: {filename}");
            DiskImageEAL.OnWaitForMountedDevice = null;
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is reported with the raw exception message as the failure text.
            Logging.Internals.Log?.Error($"Unexpected error during mount processing: {ex.Message}", ex);
            DiskImageEAL.OnWaitForMountedDevice = null;

            progress.Report((100, false, ex.Message));
        }
    }
}
