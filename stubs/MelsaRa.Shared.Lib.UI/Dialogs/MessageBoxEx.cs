// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): message box with logging and relabelled buttons.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.UI.Dialogs
{
    public static class MessageBoxEx
    {
        /// <summary>Up to three buttons with own texts; Button1 answers OK, Button2 Yes, Button3 No.</summary>
        public class MessageBoxButtonOverride
        {
            public enum Button { None = 0, Button1 = 1, Button2 = 2, Button3 = 3, NO = Button3, PREVENT_RESULT_3 = Button3 }

            public string Button1 { get; set; }
            public string Button2 { get; set; }
            public string Button3 { get; set; }
            public Button DefaultButton { get; set; } = Button.Button1;
            public Button CancelButton { get; set; } = Button.None;
        }

        public static MessageBoxResult Show(string message, string caption = null, MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, bool logMessage = true)
        {
            if (logMessage)
                Internals.Log?.Info($"MessageBox '{caption}': {message}");
            Window owner = ActiveWindow();
            return owner != null
                ? MessageBox.Show(owner, message ?? string.Empty, caption ?? string.Empty, button, icon)
                : MessageBox.Show(message ?? string.Empty, caption ?? string.Empty, button, icon);
        }

        /// <summary>Shows the relabelled buttons; returns the answer and whether "don't ask again" was ticked.</summary>
        public static (MessageBoxResult, bool) Show(string message, string caption, MessageBoxButtonOverride buttons,
            MessageBoxImage icon = MessageBoxImage.None, bool logMessage = true, bool showDontAskAgain = false)
        {
            if (logMessage)
                Internals.Log?.Info($"MessageBox '{caption}': {message}");

            MessageBoxResult result = ToResult(buttons.CancelButton);
            var window = new Window
            {
                Title = caption ?? string.Empty,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                MaxWidth = 640,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = ActiveWindow(),
                ShowInTaskbar = false
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = message ?? string.Empty, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            var dontAsk = new CheckBox { Content = "Don't ask again", Visibility = showDontAskAgain ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(dontAsk);
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var (text, which) in new[] { (buttons.Button1, MessageBoxButtonOverride.Button.Button1), (buttons.Button2, MessageBoxButtonOverride.Button.Button2), (buttons.Button3, MessageBoxButtonOverride.Button.Button3) })
            {
                if (string.IsNullOrEmpty(text))
                    continue;
                var b = new Button { Content = text, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsDefault = which == buttons.DefaultButton, IsCancel = which == buttons.CancelButton };
                b.Click += (s, e) => { result = ToResult(which); window.DialogResult = true; };
                row.Children.Add(b);
            }
            panel.Children.Add(row);
            window.Content = panel;
            window.ShowDialog();
            return (result, dontAsk.IsChecked == true);
        }

        public static MessageBoxButtonOverride.Button TranslateMessageBoxResult(MessageBoxResult result) => result switch
        {
            MessageBoxResult.OK => MessageBoxButtonOverride.Button.Button1,
            MessageBoxResult.Yes => MessageBoxButtonOverride.Button.Button2,
            MessageBoxResult.No => MessageBoxButtonOverride.Button.Button3,
            _ => MessageBoxButtonOverride.Button.None
        };

        private static MessageBoxResult ToResult(MessageBoxButtonOverride.Button button) => button switch
        {
            MessageBoxButtonOverride.Button.Button1 => MessageBoxResult.OK,
            MessageBoxButtonOverride.Button.Button2 => MessageBoxResult.Yes,
            MessageBoxButtonOverride.Button.Button3 => MessageBoxResult.No,
            _ => MessageBoxResult.None
        };

        internal static Window ActiveWindow()
        {
            var app = Application.Current;
            if (app == null)
                return null;
            return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? (app.MainWindow?.IsVisible == true ? app.MainWindow : null);
        }
    }
}
