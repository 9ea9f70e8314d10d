// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): pages of a settings dialog and the dialog that shows them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Help;

namespace MelsaRa.Shared.Lib.UI.Settings
{
    public class SettingsPage
    {
        public SettingsPage(string key, string header, string glyph)
        {
            Key = key;
            Header = header;
        }

        public string Key { get; }
        public string Header { get; }
        public string Section { get; set; }
        public int HelpID { get; set; } = -1;
        public Func<bool> VisibleWhen { get; set; }
        public List<SettingsItem> Items { get; } = new List<SettingsItem>();

        public void Add(SettingsItem item) => Items.Add(item);

        public void AddGroup(params SettingsItem[] items) => Items.Add(new SettingsGroup(items));

        public void AddParagraph(string text) => Items.Add(new SettingsParagraph { Description = text });
    }

    public class SettingsModel
    {
        internal ISettingsDialogHost Host { get; set; }

        public string Title { get; set; }
        public int HelpID { get; set; } = -1;
        public string InitialPageKey { get; set; }
        public double Width { get; set; } = 800;
        public double Height { get; set; } = 600;
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public Func<bool> ConfirmEnabledWhen { get; set; }
        public object FooterContent { get; set; }
        public List<SettingsPage> Pages { get; } = new List<SettingsPage>();

        /// <summary>Raised when the dialog has opened.</summary>
        public event EventHandler Opened;

        /// <summary>Raised when the user confirms, before the dialog closes.</summary>
        public event EventHandler Committing;

        /// <summary>Takes every getter, EnabledWhen and VisibleWhen anew.</summary>
        public void Refresh() => Host?.Refresh();

        internal void RaiseOpened() => Opened?.Invoke(this, EventArgs.Empty);

        internal void RaiseCommitting() => Committing?.Invoke(this, EventArgs.Empty);

        public GeneralSettingsPage AddGeneralPage(IGeneralSettings settings, IEnumerable<string> languages, GeneralSettingsPageOptions options)
        {
            var general = new GeneralSettingsPage(settings, languages, options);
            Pages.Add(general.Page);
            return general;
        }

        public SettingsPage AddLogPage(ILogSettings settings, LogSettingsPageOptions options)
        {
            var page = new SettingsPage("log", options?.Header, null);
            page.AddGroup(new SettingsToggle
            {
                Key = "log.enabled",
                Title = options?.LogTitle,
                Description = options?.LogDescription,
                Getter = () => settings.LogEnabled,
                Setter = value => settings.LogEnabled = value,
                EnabledWhen = options?.LogEnabledWhen
            });
            if (settings.HasDiagnosticLog)
                page.AddGroup(new SettingsToggle
                {
                    Key = "log.diagnostic",
                    Title = options?.DiagnosticTitle,
                    Description = string.IsNullOrEmpty(settings.DiagnosticLogLocation) ? options?.DiagnosticDescription : options?.DiagnosticDescription + Environment.NewLine + settings.DiagnosticLogLocation,
                    Getter = () => settings.DiagnosticLogEnabled,
                    Setter = value => settings.DiagnosticLogEnabled = value,
                    EnabledWhen = options?.DiagnosticEnabledWhen
                });
            Pages.Add(page);
            return page;
        }
    }

    /// <summary>Language and view mode; tells afterwards whether either was changed.</summary>
    public class GeneralSettingsPage
    {
        public static IReadOnlyList<SettingsBase.AppViewModeEnum> AllViewModes { get; } = Enum.GetValues<SettingsBase.AppViewModeEnum>();

        private readonly IGeneralSettings _settings;
        private readonly string _originalLanguage;
        private readonly SettingsBase.AppViewModeEnum _originalViewMode;

        public GeneralSettingsPage(IGeneralSettings settings, IEnumerable<string> languages, GeneralSettingsPageOptions options)
        {
            _settings = settings;
            _originalLanguage = settings.Language;
            _originalViewMode = settings.AppViewMode;
            Page = new SettingsPage("general", options?.Header, null);

            var language = new SettingsChoice
            {
                Key = "general.language",
                Getter = () => _settings.Language,
                Setter = value => _settings.Language = value as string,
                Describe = options?.LanguageHint,
                EnabledWhen = options?.LanguageEnabledWhen,
                ControlMinWidth = 200
            };
            foreach (string code in languages ?? Enumerable.Empty<string>())
                language.Add(code, NativeName(code));
            language.FallbackValue = language.Options.FirstOrDefault()?.Value;

            var viewMode = new SettingsChoice
            {
                Key = "general.viewmode",
                Getter = () => _settings.AppViewMode,
                Setter = value =>
                {
                    if (value is SettingsBase.AppViewModeEnum mode)
                        _settings.AppViewMode = mode;
                },
                FallbackValue = SettingsBase.AppViewModeEnum.UseSystem,
                ControlMinWidth = 200
            };
            foreach (var mode in options?.ViewModes ?? AllViewModes)
                viewMode.Add(mode, mode.ToString());
            Page.AddGroup(language, viewMode);
        }

        public SettingsPage Page { get; }

        public bool LanguageChanged => !string.Equals(_settings.Language, _originalLanguage, StringComparison.OrdinalIgnoreCase);

        public bool ViewModeChanged => _settings.AppViewMode != _originalViewMode;

        private static string NativeName(string code)
        {
            try
            {
                return CultureInfo.GetCultureInfo(code).NativeName;
            }
            catch (CultureNotFoundException)
            {
                return code;
            }
        }
    }

    public static class SettingsDialog
    {
        /// <summary>Shows the model's pages; true when the user confirmed (Committing has then been raised).</summary>
        public static bool Show(SettingsModel model, Window owner)
        {
            var window = new SettingsWindow(model) { Owner = owner };
            return window.ShowDialog() == true;
        }

        private sealed class SettingsWindow : Window, ISettingsDialogHost
        {
            private readonly SettingsModel _model;
            private readonly List<Action> _refreshers = new List<Action>();
            private readonly ListBox _pageList = new ListBox { Width = 220 };
            private readonly Button _ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
            private readonly List<(SettingsPage Page, ListBoxItem Item, FrameworkElement Content)> _pages = new();
            private readonly ContentControl _pageHost = new ContentControl { Margin = new Thickness(16) };

            public SettingsWindow(SettingsModel model)
            {
                _model = model;
                model.Host = this;
                Title = model.Title;
                Width = model.Width;
                Height = model.Height;
                MinWidth = model.MinWidth;
                MinHeight = model.MinHeight;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ShowInTaskbar = false;
                if (model.HelpID >= 0)
                    HelpProvider.SetHelpID(this, model.HelpID);

                string section = null;
                foreach (var page in model.Pages)
                {
                    if (page.Section != section && !string.IsNullOrEmpty(page.Section))
                        _pageList.Items.Add(new ListBoxItem { Content = page.Section, IsEnabled = false, FontWeight = FontWeights.SemiBold });
                    section = page.Section;
                    var panel = new StackPanel();
                    foreach (var item in page.Items)
                        panel.Children.Add(item.Build(this, _refreshers));
                    var listItem = new ListBoxItem { Content = page.Header, Tag = page.Key };
                    _pageList.Items.Add(listItem);
                    _pages.Add((page, listItem, new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
                }
                _pageList.SelectionChanged += (s, e) => ShowPage();

                var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
                _ok.Click += (s, e) =>
                {
                    _model.RaiseCommitting();
                    DialogResult = true;
                };
                var footer = new DockPanel { Margin = new Thickness(16, 8, 16, 16) };
                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                buttons.Children.Add(_ok);
                buttons.Children.Add(cancel);
                DockPanel.SetDock(buttons, Dock.Right);
                footer.Children.Add(buttons);
                footer.Children.Add(new ContentPresenter { Content = model.FooterContent, VerticalAlignment = VerticalAlignment.Center });

                var root = new DockPanel();
                DockPanel.SetDock(footer, Dock.Bottom);
                DockPanel.SetDock(_pageList, Dock.Left);
                root.Children.Add(footer);
                root.Children.Add(_pageList);
                root.Children.Add(_pageHost);
                Content = root;

                Refresh();
                var initial = _pages.FirstOrDefault(p => p.Page.Key == model.InitialPageKey && p.Item.Visibility == Visibility.Visible);
                _pageList.SelectedItem = initial.Item ?? _pages.FirstOrDefault(p => p.Item.Visibility == Visibility.Visible).Item;
                ContentRendered += (s, e) => _model.RaiseOpened();
                Closed += (s, e) => _model.Host = null;
            }

            private void ShowPage()
            {
                var selected = _pages.FirstOrDefault(p => p.Item == _pageList.SelectedItem);
                _pageHost.Content = selected.Content;
                if (selected.Page?.HelpID >= 0)
                    HelpProvider.SetHelpID(this, selected.Page.HelpID);
            }

            public void Refresh()
            {
                foreach (var refresh in _refreshers)
                    refresh();
                foreach (var (page, item, _) in _pages)
                    item.Visibility = page.VisibleWhen?.Invoke() ?? true ? Visibility.Visible : Visibility.Collapsed;
                _ok.IsEnabled = _model.ConfirmEnabledWhen?.Invoke() ?? true;
            }
        }
    }
}
