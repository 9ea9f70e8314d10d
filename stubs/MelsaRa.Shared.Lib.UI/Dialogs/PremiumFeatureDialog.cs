// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): dialog that presents a premium upgrade.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;

namespace MelsaRa.Shared.Lib.UI.Dialogs
{
    public class PremiumFeatureItem
    {
        public PremiumFeatureItem(string title, string info)
        {
            Title = title;
            Info = info;
        }

        public string Title { get; }
        public string Info { get; }
    }

    public class PremiumFeatureContent
    {
        public string Headline { get; set; }
        public string Subtitle { get; set; }
        public string BuyNowText { get; set; }
        public ImageSource ProductImage { get; set; }
        public IReadOnlyList<PremiumFeatureItem> Features { get; set; } = Array.Empty<PremiumFeatureItem>();
    }

    public class PremiumFeatureDialog : Window
    {
        /// <summary>The buy button runs buyNow and closes the dialog.</summary>
        public PremiumFeatureDialog(Action buyNow, PremiumFeatureContent content)
        {
            Title = content.Headline;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            MaxWidth = 560;
            ShowInTaskbar = false;
            Owner = MessageBoxEx.ActiveWindow();
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(24) };
            if (content.ProductImage != null)
                panel.Children.Add(new Image { Source = content.ProductImage, Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left });
            panel.Children.Add(new TextBlock { Text = content.Headline, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 4) });
            panel.Children.Add(new TextBlock { Text = content.Subtitle, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            foreach (var feature in content.Features)
            {
                panel.Children.Add(new TextBlock { Text = "✓ " + feature.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(new TextBlock { Text = feature.Info, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18, 0, 0, 8) });
            }
            var buy = new Button { Content = content.BuyNowText, IsDefault = true, Padding = new Thickness(16, 6, 16, 6), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            buy.Click += (s, e) =>
            {
                buyNow?.Invoke();
                Close();
            };
            panel.Children.Add(buy);
            Content = panel;
        }
    }
}
