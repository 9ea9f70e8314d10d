// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): start-up splash with picture and status text.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using MelsaRa.Shared.Lib.UI.Windows.SplashWindow;

namespace MelsaRa.Shared.Lib.UI.Windows.SplashWindow
{
    public class SplashWindowSettings
    {
        public string SplashScreenPath { get; set; }
        public double Width { get; set; } = 400;
        public double Height { get; set; } = 300;
        public Brush Foreground { get; set; } = Brushes.White;
        public string Text { get; set; }
        /// <summary>Where the text sits on the picture.</summary>
        public Thickness Margin { get; set; }
    }
}

namespace MelsaRa.Shared.Lib.Base.Windows
{
    public class SplashWindow : Window
    {
        private readonly string _windowPosition;

        /// <summary>windowPosition is the main window's saved placement ("showCmd,left,top,right,bottom"); the splash is centred on it.</summary>
        public SplashWindow(SplashWindowSettings settings, string windowPosition)
        {
            _windowPosition = windowPosition;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Width = settings.Width;
            Height = settings.Height;
            var grid = new Grid();
            try
            {
                grid.Children.Add(new Image { Source = new BitmapImage(new Uri(settings.SplashScreenPath, UriKind.RelativeOrAbsolute)), Stretch = Stretch.Fill });
            }
            catch (Exception)
            {
                grid.Background = Brushes.DimGray;
            }
            grid.Children.Add(new TextBlock { Text = settings.Text, Foreground = settings.Foreground, Margin = settings.Margin, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top });
            Content = grid;
        }

        public void Show(bool topmost, bool showInTaskbar)
        {
            Topmost = topmost;
            ShowInTaskbar = showInTaskbar;
            string[] parts = _windowPosition?.Split(',');
            if (parts?.Length == 5 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int left)
                && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int top)
                && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int right)
                && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int bottom))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = (left + right) / 2.0 - Width / 2;
                Top = (top + bottom) / 2.0 - Height / 2;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            Show();
        }

        /// <summary>Fades the splash out over the given time, then closes it.</summary>
        public void Close(TimeSpan fadeOut)
        {
            var fade = new DoubleAnimation(0, fadeOut);
            fade.Completed += (s, e) => Close();
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
