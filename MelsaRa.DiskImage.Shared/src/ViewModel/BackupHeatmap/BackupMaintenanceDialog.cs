using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.Base.Support;
using SharedResources = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap
{
    /// <summary>
    /// Runs a delete or move of backup files off the UI thread behind a modal progress window with
    /// a Cancel button, and returns the work's own result.
    /// </summary>
    public static class BackupMaintenanceDialog
    {
        public static T Run<T>(Window owner, string title, Func<IProgress<BackupMaintenanceProgress>, CancellationToken, T> work,
            bool showExplorerButtonOnFailure = true, string folder = null)
        {
            using var cts = new CancellationTokenSource();
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            var bar = new ProgressBar { Maximum = 1, Height = 16 };
            var cancel = new Button { Content = SharedResources.Button_Cancel, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(text);
            panel.Children.Add(bar);
            panel.Children.Add(cancel);
            var window = new Window
            {
                Title = title,
                Content = panel,
                Width = 440,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };

            bool finished = false;
            void RequestCancel()
            {
                if (finished)
                {
                    window.Close();
                    return;
                }
                cts.Cancel();
                cancel.IsEnabled = false;
                text.Text = Properties.Resources.BackupMaintenance_Cancelling;
            }
            cancel.Click += (_, _) => RequestCancel();
            // Closing the window only asks the work to stop; it closes once the work has returned.
            window.Closing += (_, e) =>
            {
                if (finished)
                    return;
                e.Cancel = true;
                RequestCancel();
            };

            var progress = new Progress<BackupMaintenanceProgress>(p =>
            {
                bar.Value = p.Percent;
                if (!cts.IsCancellationRequested)
                    text.Text = $"{Properties.Resources.BackupMaintenance_Progress_Steps} {p.CurrentStep}/{p.TotalSteps}: {p.CurrentItem}";
            });

            T result = default;
            ExceptionDispatchInfo error = null;
            window.Loaded += async (_, _) =>
            {
                try
                {
                    result = await Task.Run(() => work(progress, cts.Token));
                }
                catch (Exception ex)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error($"BackupMaintenanceDialog '{title}': {ex}");
                    error = ExceptionDispatchInfo.Capture(ex);
                }
                finished = true;
                if (error == null || !showExplorerButtonOnFailure || string.IsNullOrEmpty(folder))
                {
                    window.Close();
                    return;
                }
                // On failure the window stays open with the error and a button that shows the folder in Explorer.
                text.Text = error.SourceException.Message;
                cancel.Content = SharedResources.Button_Close;
                cancel.IsEnabled = true;
                var explorer = new Button { Content = Properties.Resources.ReportDialog_Action_OpenBackupLocation, Padding = new Thickness(8, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
                explorer.Click += (_, _) => BrowseFolder.Open(folder);
                panel.Children.Insert(2, explorer);
            };
            window.ShowDialog();

            error?.Throw();
            return result;
        }
    }
}
