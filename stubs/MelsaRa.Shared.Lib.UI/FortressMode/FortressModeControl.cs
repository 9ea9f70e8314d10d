// Stand-in for the maker's FortressMode library (not available): the dialogs that build the recovery environment and restart into it.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using MelsaRa.Shared.FortressMode.Dialogs;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Help;

namespace MelsaRa.Shared.FortressMode.Properties
{
    public static class Resources
    {
        public static string RestartSystemNow => "Restart system now";
    }
}

namespace MelsaRa.Shared.FortressMode.Logic
{
    public static class FortressModeControl
    {
        /// <summary>Builds (or refreshes) the environment when the user confirms, then offers the restart into it.</summary>
        public static bool ShowDialog(FortressModeParameters parameters)
        {
            if (new FortressModeDialog(parameters).ShowDialog() != true)
                return false;
            new ExclusiveMode(parameters).ShowDialog();
            return true;
        }
    }

    public static class FortressModeHelper
    {
        private const int WM_QUERYENDSESSION = 0x0011;

        /// <summary>Refuses the end of the session while the window lives, so logoff/shutdown cannot close the program.</summary>
        public static void HookSessionEnding(Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                window.SourceInitialized += (s, e) => HookSessionEnding(window);
                return;
            }
            HwndSource.FromHwnd(hwnd)?.AddHook((IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg == WM_QUERYENDSESSION)
                    handled = true;
                return IntPtr.Zero;
            });
        }
    }
}

namespace MelsaRa.Shared.FortressMode.Dialogs
{
    using MelsaRa.Shared.FortressMode.Logic;
    using FortressTexts = MelsaRa.Shared.FortressMode.Properties.Resources;

    public abstract class FortressModeWindow : Window
    {
        protected readonly TextBlock Status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        protected readonly StackPanel Buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };

        protected FortressModeWindow(FortressModeParameters parameters, string text)
        {
            Title = $"{parameters.ProductName} {parameters.FortressMode}";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Owner = MessageBoxEx.ActiveWindow();
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            HelpProvider.SetHelpID(this, parameters.HelpID);
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(Status);
            panel.Children.Add(Buttons);
            Content = panel;
        }

        protected Button AddButton(string name, string text, RoutedEventHandler click)
        {
            var button = new Button { Name = name, Content = text, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
            button.Click += click;
            Buttons.Children.Add(button);
            return button;
        }
    }

    /// <summary>Explains the environment; OK builds it into \Recovery and registers its boot entry.</summary>
    public class FortressModeDialog : FortressModeWindow
    {
        private bool _building;

        public FortressModeDialog(FortressModeParameters parameters)
            : base(parameters, $"{parameters.FortressMode} starts {parameters.ProductName} from a recovery environment on this computer, "
                + "without Windows running, so the Windows drive can be backed up and restored. "
                + (string.IsNullOrEmpty(parameters.ExclusiveModeIdentifier) ? "Build the environment now?" : "Build the environment again with this version?"))
        {
            if (!string.IsNullOrEmpty(parameters.ExclusiveModeVersion))
                Status.Text = "Built with " + parameters.ExclusiveModeVersion;
            Button ok = AddButton("OKButton", "OK", null);
            Button cancel = AddButton("CancelButton", MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel, (s, e) => DialogResult = false);
            ok.IsDefault = true;
            cancel.IsCancel = true;
            ok.Click += async (s, e) =>
            {
                _building = true;
                ok.IsEnabled = cancel.IsEnabled = false;
                bool built = await Task.Run(() => FortressModeEnvironment.Build(parameters, text => Dispatcher.InvokeAsync(() => Status.Text = text)));
                _building = false;
                if (built)
                {
                    parameters.SaveSettingsCallback?.Invoke(parameters);
                    DialogResult = true;
                    return;
                }
                MessageBoxEx.Show("The environment could not be built: " + Status.Text, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                ok.IsEnabled = cancel.IsEnabled = true;
            };
            Closing += (s, e) => e.Cancel = _building;
        }
    }

    /// <summary>The environment is ready: restart into it now, or later.</summary>
    public class ExclusiveMode : FortressModeWindow
    {
        public ExclusiveMode(FortressModeParameters parameters)
            : base(parameters, $"The {parameters.FortressMode} environment is ready. Restart now to start {parameters.ProductName} in it, or later from its boot entry \"{parameters.BootEntryDescription}\".")
        {
            AddButton("RestartButton", FortressTexts.RestartSystemNow, (s, e) =>
            {
                var messages = new FortressModeLifecycle.Messages
                {
                    ArmFailed = "the one-time boot into the environment could not be set",
                    RestartFailed = "the restart could not be started"
                };
                if (FortressModeLifecycle.ActivateFortressMode(parameters, null, null, null, messages, null))
                    Close();
                else
                    Status.Text = "The restart into the environment failed; see the log file.";
            });
            AddButton("LaterButton", MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Close, (s, e) => Close()).IsCancel = true;
        }
    }
}
