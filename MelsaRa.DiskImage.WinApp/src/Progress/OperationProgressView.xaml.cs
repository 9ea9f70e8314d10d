using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Shared;

namespace MelsaRa.DiskImage.WinApp.UI.Progress
{
    /// <summary>
    ///     The operation frame: live progress and the action button row (detach, close, cancel) of a
    ///     running operation, hosted either on a page or in an operation window.
    /// </summary>
    public partial class OperationProgressView : UserControl
    {
        /// <summary>
        /// Starts false; a view counts as running until SetRunningChrome(false) makes it terminal.
        /// </summary>
        private bool _isTerminal;
        /// <summary>
        /// Set once by OnHostClosed so a deferred send-to-background does not act on a closed view.
        /// </summary>
        private bool _closed;

        public BackupAndRestoreProgressControl ProgressControl { get; }

        /// <summary>Plan identity of the run; null outside a plan run.</summary>
        public Guid? PlanId { get; init; }

        /// <summary>Whether the view offers detaching the running operation.</summary>
        public bool SupportsDetach { get; init; } = true;

        /// <summary>Current title text.</summary>
        public string TitleText { get; private set; } = "O&O DiskImage";

        /// <summary>Raised when <see cref="TitleText"/> changes.</summary>
        public event EventHandler TitleChanged;

        public bool IsTerminal => _isTerminal;

        /// <summary>Raised once the run has ended.</summary>
        public event EventHandler RunEnded;

        /// <summary>
        ///     True once the user confirmed cancellation while closing; the view then closes when the
        ///     run reaches its terminal state.
        /// </summary>
        public bool CancelRequested { get; private set; }

        /// <summary>True once the view was force-closed.</summary>
        public bool IsForceClosed { get; private set; }

        /// <summary>The window or page hosting this view.</summary>
        public IOperationProgressHost Host { get; set; }

        /// <summary>True while the host is in the foreground.</summary>
        public bool IsInForeground => Host?.IsInForeground ?? false;

        public OperationProgressView()
        {
            InitializeComponent();
            ProgressControl = new BackupAndRestoreProgressControl();
            ProgressHost.Content = ProgressControl;

            // Keep the title in step with the current action.
            ProgressControl.StatusUpdated += (_, status) => ApplyActionToTitle(status.Action);
        }

        /// <summary>Host taskbar bound to this operation; null outside an operation window.</summary>
        public System.Windows.Shell.TaskbarItemInfo Taskbar { get; set; }

        /// <summary>True when the taskbar item is shared with the application.</summary>
        public bool TaskbarIsShared { get; set; }

        /// <summary>
        ///     Sets the content of the compact toggle button.
        /// </summary>
        public void SetCompactButtonContent(object content)
        {
            CompactButton.Content = content;
        }

        /// <summary>
        ///     Tightens the spacing for embedding in the compact operation window.
        /// </summary>
        public void SetCompactSpacing(bool compact)
        {
            ProgressControl.SetCompactInset(compact);
            Thickness margin = FooterRow.Margin;
            FooterRow.Margin = new Thickness(margin.Left, compact ? 8 : 20, margin.Right, margin.Bottom);
        }

        /// <summary>
        ///     Adjusts the spacing for hosting on a page.
        /// </summary>
        public void UsePageLayout()
        {
            ProgressControl.SetPageInset();
            FooterRow.Margin = new Thickness(0, 20, 0, 0);
        }

        /// <summary>
        ///     Whether the compact toggle button is shown.
        /// </summary>
        public bool ShowsCompactButton
        {
            get => CompactButton.Visibility == Visibility.Visible;
            set => CompactButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        ///     Content of the detach button.
        /// </summary>
        public object DetachButtonContent
        {
            get => DetachButton.Content;
            set => DetachButton.Content = value;
        }

        /// <summary>Raised by the compact toggle button; hosts own the layout switch.</summary>
        public event EventHandler CompactToggleRequested;

        public void InitBackup(BackupSet backupSet, BackupFile newBackupFile)
        {
            ProgressControl.InitBackup(backupSet, newBackupFile);
            ShowChrome();
        }

        public void InitRestore(BackupSet backupSet, BackupFile backupFileToRestore, ulong estimatedSizeToProcess)
        {
            ProgressControl.InitRestore(
                backupSet, backupFileToRestore, estimatedSizeToProcess,
                ManageBackups.BackupSetEventEnum.RestoreDrives, null);
            ShowChrome();
        }

        public void InitClone(ulong sizeOfSourceDisks)
        {
            ProgressControl.InitClone(sizeOfSourceDisks);
            ShowChrome();
        }

        public void ShowChrome()
        {
            ApplyActionToTitle(ProgressControl.CurrentActionText);
            SetRunningChrome(true);
        }

        public void ApplyServiceProgress(OperationStatus status)
        {
            ProgressControl.ApplyServiceProgress(status);
            UpdateTaskbarProgress(status);
        }

        public void UpdateTaskbarProgress(OperationStatus status)
        {
            // Queued on the UI thread because service progress can arrive from other threads; the
            // terminal check runs at dispatch time so late updates cannot overwrite the final
            // taskbar state.
            Dispatcher.BeginInvoke(() =>
            {
                if (_isTerminal || Taskbar == null)
                {
                    return;
                }

                Taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                // Clamped so out-of-range percentages stay within the taskbar's 0..1 range, e.g.
                // 150 gives 1.0.
                Taskbar.ProgressValue = Math.Clamp(status.PercentComplete, 0, 100) / 100d;
            });
        }

        /// <summary>Returns the outcome reported by the progress control.</summary>
        public bool FinishRun(TaskResult taskResult)
        {
            bool outcomeSuccessful = ProgressControl.FinishRun(taskResult);

            if (Taskbar != null)
            {
                // Success clears the taskbar progress, a cancel shows it paused, any other failure
                // shows an error.
                Taskbar.ProgressState = taskResult.Success
                    ? System.Windows.Shell.TaskbarItemProgressState.None
                    : taskResult.Cancelled
                        ? System.Windows.Shell.TaskbarItemProgressState.Paused
                        : System.Windows.Shell.TaskbarItemProgressState.Error;
            }

            // Run before the title update so the terminal chrome and completed actions exist when
            // the final title is shown.
            SetRunningChrome(false);
            ApplyActionToTitle(ProgressControl.CurrentActionText);

            // In fortress mode, a shown host is brought to the front once the run has ended.
            if (SharedConfig.IsFortressMode)
            {
                var operationHost = Host;
                if (operationHost is { IsShown: true })
                {
                    operationHost.BringToForeground();
                }
            }

            return outcomeSuccessful;
        }

        private void ApplyActionToTitle(string action)
        {
            TitleText = string.IsNullOrWhiteSpace(action)
                ? "O&O DiskImage"
                : action + " - O&O DiskImage";
            TitleChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SetRunningChrome(bool running)
        {
            bool wasTerminal = _isTerminal;
            // The wasTerminal check makes the end-of-run work run only on the running-to-terminal
            // transition, not again on repeated calls.
            _isTerminal = !running;

            CancelButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            DetachButton.Visibility = running && SupportsDetach ? Visibility.Visible : Visibility.Collapsed;
            CloseButton.Visibility = running ? Visibility.Collapsed : Visibility.Visible;

            if (_isTerminal && !wasTerminal)
            {
                CompletedActionsHost.Content = ProgressControl.GetWizardActions();
                // RunEnded is raised before any pending close, so handlers see the view still
                // open.
                RunEnded?.Invoke(this, EventArgs.Empty);

                // A requested cancellation could not close the still-working view;
                // it closes here, now that the run has ended.
                if (CancelRequested)
                {
                    Close();
                }
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (!ProgressControl.AskUserForCancel())
            {
                return;
            }

            // Only sends the cancel request; the view stays open until the run reaches its
            // terminal state.
            MainWindow.Instance?.Cancel();
        }

        /// <summary>Disables the cancel button while <paramref name="pending"/> is set, as long as the run has not ended.</summary>
        public void SetCancelPending(bool pending)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_isTerminal)
                {
                    return;
                }

                // Ignored once the run has ended, so a late reset cannot enable a hidden cancel
                // button.
                CancelButton.IsEnabled = !pending;
            });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Detach_Click(object sender, RoutedEventArgs e)
        {
            Host?.SendToBackground();
        }

        private void ToggleCompact_Click(object sender, RoutedEventArgs e)
        {
            CompactToggleRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Brings the host window above other windows.</summary>
        public void BringToForeground()
        {
            Host?.BringToForeground();
        }

        public void Close()
        {
            Host?.Close();
        }

        /// <summary>Closes the host unconditionally.</summary>
        public void ForceClose()
        {
            IsForceClosed = true;
            // IsForceClosed is set first so ConfirmClose, asked during the close, lets it through.
            Host?.Close(true);
        }

        /// <summary>
        ///     Decides whether the host may close: a finished or force-closed view closes; a running
        ///     operation detaches into the background or, where detaching is not offered, asks to cancel.
        /// </summary>
        public bool ConfirmClose()
        {
            if (IsForceClosed || _isTerminal)
            {
                return true;
            }

            // Close is refused and the host is sent to the background instead; deferred so it runs
            // after the current close attempt has been rejected.
            if (SupportsDetach)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (!_closed && !_isTerminal)
                    {
                        Host?.SendToBackground();
                    }
                });

                return false;
            }

            // Asks at most once; after a confirmed cancel, later close attempts are refused
            // silently until the run ends and closes the view.
            if (!CancelRequested && ProgressControl.AskUserForCancel())
            {
                // The view closes once the run has ended.
                CancelRequested = true;
                MainWindow.Instance?.Cancel();
            }

            return false;
        }

        /// <summary>
        ///     The host closed for good: free the view for the next session. A shared taskbar has its
        ///     progress cleared.
        /// </summary>
        public void OnHostClosed()
        {
            // Repeated host-closed notifications raise Closed only once.
            if (_closed)
            {
                return;
            }

            _closed = true;

            // A taskbar owned by the operation window needs no clearing, as it leaves with that
            // window.
            if (TaskbarIsShared && Taskbar != null)
            {
                Taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
            }

            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Raised when the host closed and the instance may be discarded for a new session.</summary>
        public event EventHandler Closed;
    }
}
