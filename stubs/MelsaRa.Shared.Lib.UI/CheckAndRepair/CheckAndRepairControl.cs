// Stand-in for the maker's CheckAndRepair library (not available): checks and repairs a volume's file system with chkdsk.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.CheckAndRepair.Library;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Help;

namespace MelsaRa.Shared.CheckAndRepair.Dialog
{
    public class CheckAndRepairControl : UserControl
    {
        private readonly ListBox _volumes = new ListBox { Height = 120 };
        private readonly CheckBox _repair = new CheckBox { Content = "Repair errors found (chkdsk /f)", Margin = new Thickness(0, 8, 0, 0) };
        private readonly Button _start = new Button { Content = "Start", MinWidth = 90, Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBox _output = new TextBox { IsReadOnly = true, Height = 220, FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBlock _result = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) };

        public CheckAndRepairControl()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable) && d.IsReady))
                _volumes.Items.Add(new ListBoxItem { Tag = drive.Name.TrimEnd('\\'), Content = $"{drive.Name.TrimEnd('\\')}  {drive.VolumeLabel}  ({drive.DriveFormat}, {drive.TotalSize / (1024 * 1024 * 1024)} GB)" });
            _volumes.SelectedIndex = _volumes.Items.Count > 0 ? 0 : -1;
            _start.Click += async (s, e) => await RunAsync();
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "Volume:" });
            panel.Children.Add(_volumes);
            panel.Children.Add(_repair);
            panel.Children.Add(_start);
            panel.Children.Add(_output);
            panel.Children.Add(_result);
            Content = panel;
        }

        public bool IsRunning { get; private set; }

        public static void ShowDialog(CheckAndRepairParameters parameters)
        {
            var control = new CheckAndRepairControl();
            var window = new Window
            {
                Title = $"{parameters?.ProductName} - Check and repair",
                Width = 640,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Owner = MessageBoxEx.ActiveWindow(),
                Content = control
            };
            window.WindowStartupLocation = window.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            window.Closing += (s, e) => e.Cancel = control.IsRunning;
            if (parameters != null && parameters.HelpID >= 0)
                HelpProvider.SetHelpID(window, parameters.HelpID);
            window.ShowDialog();
        }

        private async Task RunAsync()
        {
            if (_volumes.SelectedItem is not ListBoxItem item)
                return;
            string volume = (string)item.Tag;
            bool repair = _repair.IsChecked == true;
            if (repair && MessageBoxEx.Show($"To repair {volume}, chkdsk locks it: open files on it are closed, or, when Windows uses it, the repair runs at the next restart. Continue?",
                    "Check and repair", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            IsRunning = true;
            _start.IsEnabled = _volumes.IsEnabled = _repair.IsEnabled = false;
            _output.Clear();
            _result.Text = "Checking " + volume + " ...";
            int exitCode = await Task.Run(() => RunChkdsk(volume, repair, line => Dispatcher.InvokeAsync(() =>
            {
                _output.AppendText(line + Environment.NewLine);
                _output.ScrollToEnd();
            })));
            _result.Text = exitCode switch
            {
                0 => $"{volume}: no errors were found.",
                1 => $"{volume}: errors were found and repaired.",
                2 => $"{volume}: the volume was cleaned up, or the repair was scheduled for the next restart.",
                3 => repair ? $"{volume}: the volume could not be checked or repaired." : $"{volume}: errors were found; check again with repair switched on.",
                _ => $"{volume}: chkdsk could not run (code {exitCode})."
            };
            Internals.Log?.Info("CheckAndRepair: " + _result.Text);
            _start.IsEnabled = _volumes.IsEnabled = _repair.IsEnabled = true;
            IsRunning = false;
        }

        /// <summary>Runs chkdsk on the volume ("C:"), answering its questions (dismount / schedule) with yes; the exit code, -1 when it did not start.</summary>
        private static int RunChkdsk(string volume, bool repair, Action<string> output)
        {
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "chkdsk.exe"), repair ? volume + " /f" : volume)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            };
            try
            {
                using Process process = Process.Start(info);
                process.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                        output(e.Data);
                };
                process.BeginOutputReadLine();
                if (repair)
                    process.StandardInput.Write("Y\r\nY\r\n");
                process.StandardInput.Close();
                process.WaitForExit();
                return process.ExitCode;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("CheckAndRepair: chkdsk could not be run", ex);
                output(ex.Message);
                return -1;
            }
        }
    }
}
