// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): check box, card, tile and tile grid controls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;

namespace MelsaRa.Shared.Lib.UI.Controls
{
    /// <summary>On/off switch that raises CheckBoxChanged when the user flips it.</summary>
    public class CheckBoxControl : UserControl
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(CheckBoxControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly RoutedEvent CheckBoxChangedEvent = EventManager.RegisterRoutedEvent(nameof(CheckBoxChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckBoxControl));

        public CheckBoxControl()
        {
            var box = new CheckBox();
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IsChecked)) { Source = this, Mode = BindingMode.TwoWay });
            box.Click += (s, e) => RaiseEvent(new RoutedEventArgs(CheckBoxChangedEvent, this));
            Content = box;
        }

        public bool? IsChecked
        {
            get => (bool?)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public event RoutedEventHandler CheckBoxChanged
        {
            add => AddHandler(CheckBoxChangedEvent, value);
            remove => RemoveHandler(CheckBoxChangedEvent, value);
        }
    }

    /// <summary>Bordered card with a header line above its content.</summary>
    public class CardControl : HeaderedContentControl
    {
        public CardControl()
        {
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(MarginProperty, new Thickness(0, 0, 0, 8));
            header.SetValue(TextElement.FontWeightProperty, FontWeights.SemiBold);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.AppendChild(header);
            panel.AppendChild(content);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BorderBrushProperty, ToneBrushes.Gray);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.PaddingProperty, new Thickness(16));
            border.AppendChild(panel);
            Template = new ControlTemplate(typeof(CardControl)) { VisualTree = border };
        }
    }

    /// <summary>Clickable tile with icon, title and description that runs its command.</summary>
    public class ToolTile : Button
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(ImageSource), typeof(ToolTile));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(ToolTile));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(nameof(Description), typeof(string), typeof(ToolTile));

        public ToolTile()
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Padding = new Thickness(12);
            Margin = new Thickness(4);
            var image = new Image { Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
            image.SetBinding(Image.SourceProperty, new Binding(nameof(Icon)) { Source = this });
            var title = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Title)) { Source = this });
            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            description.SetBinding(TextBlock.TextProperty, new Binding(nameof(Description)) { Source = this });
            var texts = new StackPanel();
            texts.Children.Add(title);
            texts.Children.Add(description);
            var dock = new DockPanel();
            dock.Children.Add(image);
            dock.Children.Add(texts);
            Content = dock;
        }

        public ImageSource Icon
        {
            get => (ImageSource)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }
    }

    /// <summary>Items laid out as equal tiles that wrap to the available width.</summary>
    public class AdaptiveTileGrid : ItemsControl
    {
        public AdaptiveTileGrid()
        {
            var wrap = new FrameworkElementFactory(typeof(WrapPanel));
            wrap.SetValue(WrapPanel.ItemWidthProperty, 260.0);
            ItemsPanel = new ItemsPanelTemplate(wrap);
        }
    }

    /// <summary>Collapsed for a null or empty string, visible otherwise.</summary>
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
