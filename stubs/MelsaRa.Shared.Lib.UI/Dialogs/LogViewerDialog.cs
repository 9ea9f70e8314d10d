// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): shows the application's log files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.Shared.Lib.UI.Controls
{
    public static class LogViewerControl
    {
        public class LogViewerConfig
        {
            public string AppBaseName { get; set; }
            public List<LogSourceConfig> LogSources { get; set; } = new List<LogSourceConfig>();
            public bool IsLoggingEnabled { get; set; }
        }

        /// <summary>The log file's text, read while the program may still write it.</summary>
        internal static string Read(LogSourceConfig source)
        {
            try
            {
                using var stream = new FileStream(source.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return ex.Message;
            }
        }
    }
}

namespace MelsaRa.Shared.Lib.UI.Dialogs
{
    using MelsaRa.Shared.Lib.UI.Controls;

    public class LogViewerDialog : Window
    {
        public LogViewerDialog(LogViewerControl.LogViewerConfig config)
        {
            Title = (config.AppBaseName ?? string.Empty) + " Log";
            Width = 900;
            Height = 600;
            Owner = MessageBoxEx.ActiveWindow();
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            var tabs = new TabControl();
            foreach (var source in config.LogSources ?? new List<LogSourceConfig>())
            {
                var text = new TextBox { IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Text = LogViewerControl.Read(source) };
                text.Loaded += (s, e) => text.ScrollToEnd();
                tabs.Items.Add(new TabItem { Header = source.DisplayName, Content = text });
            }
            var state = new TextBlock { Text = config.IsLoggingEnabled ? "Logging is on." : "Logging is off.", Margin = new Thickness(8) };
            var dock = new DockPanel();
            DockPanel.SetDock(state, Dock.Bottom);
            dock.Children.Add(state);
            dock.Children.Add(tabs);
            Content = dock;
        }

        /// <summary>Whether the user switched logging on or off here; the viewer only shows the state, so it stays false.</summary>
        public bool LoggingEnabledChanged { get; private set; }
    }
}
