// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): product, licence and update information with support text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Support;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using Image = System.Windows.Controls.Image;

namespace MelsaRa.Shared.Lib.UI.Dialogs
{
    public class AboutDialog : Window
    {
        public class Parameters
        {
            public enum LicenseValidityEnum { TrialActivated, TrialExpired, RegValid, RegExpired }

            public enum AppStatusEnum { None, Installed, Portable, FortressMode, BlueCon }

            public Parameters(string applicationName, string version)
            {
                ApplicationName = applicationName;
                Version = version;
            }

            public string ApplicationName { get; }
            public string Version { get; }
            public string ApplicationIcon { get; set; }
            public string AppBaseName { get; set; }
            public string InstallPath { get; set; }
            public int HelpID { get; set; } = -1;
            public bool ShowEULALink { get; set; }
            public AppStatusEnum AppStatus { get; set; }
            public bool AppUpdateAvailable { get; set; }
            public string NewVersionAvailable { get; set; }
            public LicenseValidityEnum LicenseValidity { get; set; }
            public DateTime? LicenseEndTimeLocal { get; set; }
            public string LicenseSerialNoWithDashes { get; set; }
            public Action OpenHomePageCallback { get; set; }
            public Action RevokeLicenseCallback { get; set; }
            public Action<bool> DoUpdateCheckCallback { get; set; }
            public Func<Parameters, string> GetSupportTextCallback { get; set; }
            public Func<IEnumerable<SupportDataSource>> SupportDataSourcesProvider { get; set; }
            public string SupportDataTargetFolder { get; set; }

            public string AppStatusText => AppStatus.ToString();

            public string AppUpdateText => AppUpdateAvailable
                ? "Update available" + (string.IsNullOrEmpty(NewVersionAvailable) ? string.Empty : ": " + NewVersionAvailable)
                : "Up to date";

            public string AppLicenseText => LicenseValidity
                + (LicenseEndTimeLocal.HasValue ? ", until " + LicenseEndTimeLocal.Value.ToString("d") : string.Empty)
                + (string.IsNullOrEmpty(LicenseSerialNoWithDashes) ? string.Empty : ", " + LicenseSerialNoWithDashes);
        }

        private readonly Parameters _parameters;

        public AboutDialog(Parameters parameters)
        {
            _parameters = parameters;
            Title = parameters.ApplicationName;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Owner = MessageBoxEx.ActiveWindow();
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            if (parameters.HelpID >= 0)
                HelpProvider.SetHelpID(this, parameters.HelpID);

            var panel = new StackPanel { Margin = new Thickness(24), MinWidth = 420 };
            ImageSource icon = string.IsNullOrEmpty(parameters.ApplicationIcon) ? null : AppIcon.GetIcon(parameters.ApplicationIcon);
            if (icon != null)
                panel.Children.Add(new Image { Source = icon, Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Left });
            panel.Children.Add(new TextBlock { Text = parameters.ApplicationName, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(new TextBlock { Text = parameters.Version });
            panel.Children.Add(new TextBlock { Text = parameters.AppStatusText, Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(new TextBlock { Text = parameters.AppLicenseText });
            panel.Children.Add(new TextBlock { Text = parameters.AppUpdateText });

            var buttons = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            AddButton(buttons, "Register", parameters.LicenseValidity != Parameters.LicenseValidityEnum.RegValid, () => { ShowRegWizard = true; Close(); });
            AddButton(buttons, "Revoke licence", parameters.RevokeLicenseCallback != null && parameters.LicenseValidity == Parameters.LicenseValidityEnum.RegValid, () => parameters.RevokeLicenseCallback());
            AddButton(buttons, "Check for updates", parameters.DoUpdateCheckCallback != null, () => parameters.DoUpdateCheckCallback(true));
            AddButton(buttons, "Home page", parameters.OpenHomePageCallback != null, () => parameters.OpenHomePageCallback());
            AddButton(buttons, "Licence agreement", parameters.ShowEULALink, () => new EULADialog.EULADialog(new EULADialog.EULADialog.EULAOptions { AppName = parameters.ApplicationName, ShowEULAOnly = true, CallingAssembly = System.Reflection.Assembly.GetEntryAssembly() }).ShowDialog());
            AddButton(buttons, "Copy support information", parameters.GetSupportTextCallback != null, () => ClipboardEx.CopyTo(parameters.GetSupportTextCallback(parameters), true));
            AddButton(buttons, "Save support data", parameters.SupportDataSourcesProvider != null, SaveSupportData);
            AddButton(buttons, "Close", true, Close);
            panel.Children.Add(buttons);
            Content = panel;
        }

        /// <summary>Set when the user asked to register; the caller opens the registration wizard after the dialog closed.</summary>
        public bool ShowRegWizard { get; private set; }

        /// <summary>Zips the sources (opt-in groups only when the user agrees) into the target folder, or where the user picks.</summary>
        private void SaveSupportData()
        {
            string name = $"{_parameters.AppBaseName ?? "Support"}_SupportData_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
            string zipFile;
            if (!string.IsNullOrEmpty(_parameters.SupportDataTargetFolder))
                zipFile = Path.Combine(_parameters.SupportDataTargetFolder, name);
            else
            {
                var save = new Microsoft.Win32.SaveFileDialog { FileName = name, DefaultExt = ".zip", Filter = "Zip (*.zip)|*.zip", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
                if (save.ShowDialog(this) != true)
                    return;
                zipFile = save.FileName;
            }
            try
            {
                List<SupportDataSource> sources;
                using (new WaitCursor())
                    sources = _parameters.SupportDataSourcesProvider().ToList();
                var optIn = sources.Where(s => !s.IncludedByDefault).Select(s => s.Group ?? s.Category).Distinct()
                    .Where(group => MessageBoxEx.Show($"Include \"{group}\" in the support data?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    .ToList();
                int count;
                using (new WaitCursor())
                {
                    File.Delete(zipFile);
                    count = SupportDataPackage.Write(sources.Where(s => s.IncludedByDefault || optIn.Contains(s.Group ?? s.Category)), zipFile);
                }
                MessageBoxEx.Show($"{count} files were saved to {zipFile}", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                MessageBoxEx.Show("The support data could not be saved: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void AddButton(Panel panel, string text, bool visible, Action action)
        {
            if (!visible)
                return;
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 4, 10, 4) };
            b.Click += (s, e) => action();
            panel.Children.Add(b);
        }
    }
}
