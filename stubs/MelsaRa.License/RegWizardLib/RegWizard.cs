// Stand-in for the maker's MelsaRa.License (not available): registration wizard; every activation is refused.
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.License.ClientLib;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.License.RegWizardLib
{
    public class RegWizardInfo
    {
        public RegWizardInfo(ClientLicense license)
        {
            License = license;
        }

        public ClientLicense License { get; }
        public bool AllowOverdueTrial { get; set; }
        public Action BuyNowCallback { get; set; }
        public Action OpenHomePageCallback { get; set; }
        public string ProductIcon { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
    }
}

namespace MelsaRa.License.RegWizardLib.Properties
{
    public static class Resources
    {
        public static string About_WindowsVersion => "Windows version";
        public static string WindowsVersion_Edition => "Edition";
        public static string WindowsVersion_Version => "Version";
        public static string WindowsVersion_OSBuild => "OS build";
        public static string WindowsVersion_Codename => "Codename";
        public static string WindowsVersion_SystemType => "System type";
    }
}

namespace MelsaRa.License.RegWizardLib.Logic
{
    /// <summary>Licence result type under the name the registration logic uses.</summary>
    public class DraroRio : OOLicenseResult
    {
    }

    public static class InternetConnection
    {
        public static bool IsConnected => NetworkInterface.GetIsNetworkAvailable();
    }

    /// <summary>Asks for a serial number; the stand-in's licence refuses it. Buy now and the home page go to the product's callbacks.</summary>
    public class RegWizard
    {
        private readonly RegWizardInfo _info;
        private readonly Action _licenseChanged;

        public RegWizard(RegWizardInfo info, Action licenseChanged)
        {
            _info = info;
            _licenseChanged = licenseChanged;
        }

        /// <summary>Shows the wizard modally; topmost keeps it above other windows. Returns whether a licence was activated (never).</summary>
        public bool ShowDialog(bool topmost)
        {
            bool activated = false;
            var window = new Window
            {
                Title = _info.ProductName + " " + _info.ProductVersion,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                Topmost = topmost,
                Owner = Application.Current?.MainWindow?.IsVisible == true ? Application.Current.MainWindow : null,
                Icon = string.IsNullOrEmpty(_info.ProductIcon) ? null : AppIcon.GetIcon(_info.ProductIcon)
            };
            window.WindowStartupLocation = window.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            var serial = new TextBox { MinWidth = 320 };
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 360, Foreground = System.Windows.Media.Brushes.Firebrick };
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "Serial number", Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(serial);
            panel.Children.Add(message);
            var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            AddButton(buttons, "Activate", () =>
            {
                activated = _info.License?.ActivateLicense(serial.Text.Trim()) == true;
                message.Text = activated ? string.Empty : "The licence could not be activated.";
                if (activated)
                    window.Close();
            });
            if (_info.BuyNowCallback != null)
                AddButton(buttons, "Buy now", _info.BuyNowCallback);
            if (_info.OpenHomePageCallback != null)
                AddButton(buttons, "Home page", _info.OpenHomePageCallback);
            AddButton(buttons, "Close", window.Close);
            panel.Children.Add(buttons);
            window.Content = panel;
            window.ShowDialog();
            _licenseChanged?.Invoke();
            return activated;
        }

        private static void AddButton(Panel panel, string text, Action action)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
            b.Click += (s, e) => action();
            panel.Children.Add(b);
        }
    }
}

namespace MelsaRa.License.RegWizardLib.UI.Controls
{
    /// <summary>Band that shows the days left of a trial, or that it is over, with a button to register.</summary>
    public class TrialBar2Control : UserControl
    {
        private readonly TextBlock _text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        private int _daysLeft;
        private bool _isTrialOverdue;

        public TrialBar2Control()
        {
            var register = new Button { Content = "Register", Padding = new Thickness(10, 2, 10, 2) };
            register.Click += (s, e) => LaunchRegWizardCallback?.Invoke();
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(_text);
            panel.Children.Add(register);
            Content = panel;
            UpdateText();
        }

        public Action LaunchRegWizardCallback { get; set; }

        public bool IsTrialOverdue
        {
            get => _isTrialOverdue;
            set
            {
                _isTrialOverdue = value;
                UpdateText();
            }
        }

        public void SetDaysLeft(int daysLeft)
        {
            _daysLeft = daysLeft;
            UpdateText();
        }

        private void UpdateText() => _text.Text = _isTrialOverdue || _daysLeft <= 0 ? "Trial period expired" : $"Trial: {_daysLeft} day(s) left";
    }
}
