// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): asks for a backup password.
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.Dialogs
{
    public enum PasswordDialogMode { Regular, Prompt, Old, VerifyFile, EnterPasswordForChecking, EverythingOneTimeAsk, Set }

    /// <summary>In Set mode the password is typed twice and both must match; otherwise it is asked once. An empty password is not accepted.</summary>
    public class PasswordDialog : Window
    {
        private readonly PasswordBox _first = new PasswordBox();
        private readonly PasswordBox _second = new PasswordBox();
        private readonly TextBlock _error = new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

        public PasswordDialog(PasswordDialogMode mode)
        {
            Mode = mode;
            Title = mode == PasswordDialogMode.Set ? "Set password" : "Password";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Owner = Application.Current?.MainWindow?.IsVisible == true ? Application.Current.MainWindow : null;
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = mode == PasswordDialogMode.Old ? "Current password" : "Password", Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(_first);
            if (mode == PasswordDialogMode.Set)
            {
                panel.Children.Add(new TextBlock { Text = "Repeat password", Margin = new Thickness(0, 8, 0, 4) });
                panel.Children.Add(_second);
            }
            panel.Children.Add(_error);
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
            ok.Click += (s, e) => Accept();
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            Content = panel;
            Loaded += (s, e) => _first.Focus();
        }

        public PasswordDialogMode Mode { get; }

        public SecureString SecurePassword { get; private set; }

        private void Accept()
        {
            if (_first.SecurePassword.Length == 0)
            {
                _error.Text = "Please enter the password.";
                return;
            }
            if (Mode == PasswordDialogMode.Set && _first.Password != _second.Password)
            {
                _error.Text = "The passwords do not match.";
                return;
            }
            SecurePassword = _first.SecurePassword.Copy();
            SecurePassword.MakeReadOnly();
            DialogResult = true;
        }
    }
}
