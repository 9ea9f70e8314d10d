// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): short status text on a tone-coloured pill.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.UI.Controls
{
    public class StatusPill : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(StatusPill));
        public static readonly DependencyProperty ToneProperty = DependencyProperty.Register(nameof(Tone), typeof(PillTone), typeof(StatusPill),
            new PropertyMetadata(PillTone.Neutral, (d, e) => ((StatusPill)d)._border.Background = ToneBrushes.For((PillTone)e.NewValue)));

        private readonly Border _border;

        public StatusPill()
        {
            var text = new TextBlock { Foreground = System.Windows.Media.Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis };
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Text)) { Source = this });
            _border = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 2, 10, 2), Background = ToneBrushes.For(PillTone.Neutral), Child = text };
            Content = _border;
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public PillTone Tone
        {
            get => (PillTone)GetValue(ToneProperty);
            set => SetValue(ToneProperty, value);
        }
    }
}
