// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): shows the licence agreement the application carries.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Dialogs.EULADialog
{
    public class EULADialog : Window
    {
        public class EULAOptions
        {
            public string AppName { get; set; }
            /// <summary>The assembly whose embedded EULA text (a resource ending in "EULA.txt") is shown.</summary>
            public Assembly CallingAssembly { get; set; }
            /// <summary>Only a Close button; otherwise Accept and Decline.</summary>
            public bool ShowEULAOnly { get; set; }
        }

        public EULADialog(EULAOptions options)
        {
            Title = options.AppName;
            Width = 640;
            Height = 560;
            Owner = MessageBoxEx.ActiveWindow();
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            var text = new TextBox { Text = ReadEula(options.CallingAssembly), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            if (options.ShowEULAOnly)
            {
                buttons.Children.Add(Button("OK", true));
            }
            else
            {
                buttons.Children.Add(Button("Accept", true));
                buttons.Children.Add(Button("Decline", false));
            }
            var dock = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            dock.Children.Add(buttons);
            dock.Children.Add(text);
            Content = dock;
        }

        private Button Button(string text, bool result)
        {
            var b = new Button { Content = text, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0), IsDefault = result, IsCancel = !result };
            b.Click += (s, e) => DialogResult = result;
            return b;
        }

        private static string ReadEula(Assembly assembly)
        {
            string name = assembly?.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("EULA.txt", StringComparison.OrdinalIgnoreCase));
            if (name == null)
                return string.Empty;
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name));
            return reader.ReadToEnd();
        }
    }
}
