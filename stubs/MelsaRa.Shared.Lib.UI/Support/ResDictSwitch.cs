// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): swaps a window's colour dictionaries for light or dark view.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public class ResDictSwitch
    {
        private readonly FrameworkElement _owner;
        private readonly List<string> _baseUris;
        private readonly List<ResourceDictionary> _loaded = new List<ResourceDictionary>();

        public ResDictSwitch(FrameworkElement owner, string baseUri) : this(owner, new[] { baseUri })
        {
        }

        /// <summary>Each base URI is a folder holding Colors.Light.xaml and Colors.Dark.xaml.</summary>
        public ResDictSwitch(FrameworkElement owner, IEnumerable<string> baseUris)
        {
            _owner = owner;
            _baseUris = baseUris?.Where(u => !string.IsNullOrEmpty(u)).ToList() ?? new List<string>();
        }

        public void ToggleResourceSheme(SettingsBase.AppViewModeEnum viewMode)
        {
            bool dark = viewMode.ToString() switch
            {
                "UseSystem" => SystemUsesDarkTheme(),
                string name => name.Contains("Dark", StringComparison.OrdinalIgnoreCase)
            };
            foreach (var d in _loaded)
                _owner.Resources.MergedDictionaries.Remove(d);
            _loaded.Clear();
            foreach (string baseUri in _baseUris)
            {
                string uri = baseUri.TrimEnd('/') + (dark ? "/Colors.Dark.xaml" : "/Colors.Light.xaml");
                try
                {
                    var dict = new ResourceDictionary { Source = new Uri(uri, UriKind.RelativeOrAbsolute) };
                    _owner.Resources.MergedDictionaries.Add(dict);
                    _loaded.Add(dict);
                }
                catch (Exception ex)
                {
                    Internals.Log?.Debug($"ResDictSwitch: {uri} not loaded: {ex.Message}");
                }
            }
        }

        private static bool SystemUsesDarkTheme()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
