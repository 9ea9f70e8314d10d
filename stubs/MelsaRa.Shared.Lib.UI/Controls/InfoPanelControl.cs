// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): coloured notice band with label, text and trailing content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.UI.Controls
{
    public class InfoPanelControl : UserControl
    {
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(InfoPanelStatus), typeof(InfoPanelControl),
            new PropertyMetadata(InfoPanelStatus.Blue, (d, e) => ((InfoPanelControl)d)._border.BorderBrush = ToneBrushes.For((InfoPanelStatus)e.NewValue)));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(InfoPanelControl));
        public static readonly DependencyProperty LabelContentProperty = DependencyProperty.Register(nameof(LabelContent), typeof(object), typeof(InfoPanelControl));
        public static readonly DependencyProperty LabelToolTipProperty = DependencyProperty.Register(nameof(LabelToolTip), typeof(object), typeof(InfoPanelControl));
        public static readonly DependencyProperty TrailingContentProperty = DependencyProperty.Register(nameof(TrailingContent), typeof(object), typeof(InfoPanelControl));

        private readonly Border _border;

        public InfoPanelControl()
        {
            var label = new ContentPresenter { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            label.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(LabelContent)) { Source = this });
            label.SetBinding(ToolTipProperty, new Binding(nameof(LabelToolTip)) { Source = this });
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Text)) { Source = this });
            var trailing = new ContentPresenter { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            trailing.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(TrailingContent)) { Source = this });
            var dock = new DockPanel();
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(trailing, Dock.Right);
            dock.Children.Add(label);
            dock.Children.Add(trailing);
            dock.Children.Add(text);
            _border = new Border { BorderThickness = new Thickness(4, 0, 0, 0), BorderBrush = ToneBrushes.For(InfoPanelStatus.Blue), Padding = new Thickness(10, 6, 10, 6), Child = dock };
            Content = _border;
        }

        public InfoPanelStatus Status
        {
            get => (InfoPanelStatus)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public object LabelContent
        {
            get => GetValue(LabelContentProperty);
            set => SetValue(LabelContentProperty, value);
        }

        public object LabelToolTip
        {
            get => GetValue(LabelToolTipProperty);
            set => SetValue(LabelToolTipProperty, value);
        }

        public object TrailingContent
        {
            get => GetValue(TrailingContentProperty);
            set => SetValue(TrailingContentProperty, value);
        }
    }
}
