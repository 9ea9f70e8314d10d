// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): the rows a settings page is built from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.Shared.Lib.UI.Settings
{
    /// <summary>A row of a settings page; Build makes its elements and registers how they follow the model on Refresh.</summary>
    public abstract class SettingsItem
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public Func<bool> EnabledWhen { get; set; }
        public Func<bool> VisibleWhen { get; set; }

        internal bool IsEnabled => EnabledWhen?.Invoke() ?? true;
        internal bool IsVisible => VisibleWhen?.Invoke() ?? true;

        internal abstract FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers);

        internal FrameworkElement Build(ISettingsDialogHost host, List<Action> refreshers)
        {
            FrameworkElement element = BuildControl(host, refreshers);
            refreshers.Add(() =>
            {
                element.Visibility = IsVisible ? Visibility.Visible : Visibility.Collapsed;
                element.IsEnabled = IsEnabled;
            });
            return element;
        }

        internal static TextBlock Text(string text, bool bold = false, double size = 13) => new TextBlock
        {
            Text = text ?? string.Empty,
            TextWrapping = TextWrapping.Wrap,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible
        };

        internal static void SetText(TextBlock block, string text)
        {
            block.Text = text ?? string.Empty;
            block.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Title and description on the left, the control on the right.</summary>
        internal FrameworkElement Row(FrameworkElement control, TextBlock description = null)
        {
            var texts = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            texts.Children.Add(Text(Title, true));
            texts.Children.Add(description ?? Text(Description));
            var dock = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            DockPanel.SetDock(control, Dock.Right);
            control.VerticalAlignment = VerticalAlignment.Center;
            dock.Children.Add(control);
            dock.Children.Add(texts);
            return dock;
        }
    }

    public class SettingsToggle : SettingsItem
    {
        public Func<bool> Getter { get; set; }
        public Action<bool> Setter { get; set; }

        internal override FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers)
        {
            var box = new CheckBox();
            box.Click += (s, e) =>
            {
                Setter?.Invoke(box.IsChecked == true);
                host.Refresh();
            };
            refreshers.Add(() => box.IsChecked = Getter?.Invoke() ?? false);
            return Row(box);
        }
    }

    public class SettingsChoiceOption
    {
        public SettingsChoiceOption(object value, string text)
        {
            Value = value;
            Text = text;
        }

        public object Value { get; }
        public string Text { get; }
        public Func<bool> EnabledWhen { get; set; }
    }

    public class SettingsChoice : SettingsItem
    {
        public Func<object> Getter { get; set; }
        public Action<object> Setter { get; set; }
        /// <summary>Selected when the getter's value is none of the options.</summary>
        public object FallbackValue { get; set; }
        public Func<string> Describe { get; set; }
        public Func<string> Explain { get; set; }
        public double ControlMinWidth { get; set; }
        public List<SettingsChoiceOption> Options { get; } = new List<SettingsChoiceOption>();

        public SettingsChoice Add(object value, string text)
        {
            Options.Add(new SettingsChoiceOption(value, text));
            return this;
        }

        internal override FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers)
        {
            var combo = new ComboBox { MinWidth = ControlMinWidth };
            var description = Text(null);
            var explain = Text(null);
            explain.FontStyle = FontStyles.Italic;
            bool updating = false;
            combo.SelectionChanged += (s, e) =>
            {
                if (updating || combo.SelectedItem is not ComboBoxItem item)
                    return;
                Setter?.Invoke(item.Tag);
                host.Refresh();
            };
            refreshers.Add(() =>
            {
                updating = true;
                combo.Items.Clear();
                object current = Getter?.Invoke();
                SettingsChoiceOption selected = Options.FirstOrDefault(o => Equals(o.Value, current)) ?? Options.FirstOrDefault(o => Equals(o.Value, FallbackValue));
                foreach (var option in Options)
                {
                    var item = new ComboBoxItem { Content = option.Text, Tag = option.Value, IsEnabled = option.EnabledWhen?.Invoke() ?? true };
                    combo.Items.Add(item);
                    if (option == selected)
                        combo.SelectedItem = item;
                }
                SetText(description, Describe?.Invoke() ?? Description);
                SetText(explain, Explain?.Invoke());
                updating = false;
            });
            var texts = new StackPanel();
            texts.Children.Add(description);
            texts.Children.Add(explain);
            var row = Row(combo, Text(null));
            var panel = new StackPanel();
            panel.Children.Add(row);
            panel.Children.Add(texts);
            return panel;
        }
    }

    public class SettingsTextBox : SettingsItem
    {
        private TextBox _box;
        private bool _quiet;

        public Func<string> Getter { get; set; }
        public Action<string> Setter { get; set; }
        public double ControlMinWidth { get; set; }

        /// <summary>Shows the value without passing it to the setter.</summary>
        public void SetValueQuietly(string value)
        {
            if (_box == null)
                return;
            _quiet = true;
            _box.Text = value ?? string.Empty;
            _quiet = false;
        }

        internal override FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers)
        {
            _box = new TextBox { MinWidth = ControlMinWidth };
            _box.TextChanged += (s, e) =>
            {
                if (!_quiet)
                    Setter?.Invoke(_box.Text);
            };
            SetValueQuietly(Getter?.Invoke());
            return Row(_box);
        }
    }

    /// <summary>A titled row around an element the caller made.</summary>
    public class SettingsContent : SettingsItem
    {
        private readonly FrameworkElement _content;

        public SettingsContent(FrameworkElement content)
        {
            _content = content;
        }

        public Func<string> Describe { get; set; }

        internal override FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers)
        {
            var description = Text(Description);
            refreshers.Add(() => SetText(description, Describe?.Invoke() ?? Description));
            return Row(_content, description);
        }
    }

    public class SettingsAction : SettingsItem
    {
        public string ButtonText { get; set; }
        public Action<ISettingsDialogHost> Invoke { get; set; }

        internal override FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers)
        {
            var button = new Button { Content = ButtonText, Padding = new Thickness(12, 4, 12, 4) };
            button.Click += (s, e) =>
            {
                Invoke?.Invoke(host);
                host.Refresh();
            };
            return Row(button);
        }
    }

    public class SettingsNoteState
    {
        public string Text { get; private set; }
        public bool IsWarning { get; private set; }

        public static SettingsNoteState Note(string text) => new SettingsNoteState { Text = text };

        public static SettingsNoteState Warn(string text) => new SettingsNoteState { Text = text, IsWarning = true };
    }

    /// <summary>An information or warning band whose text is taken anew on every refresh.</summary>
    public class SettingsNote : SettingsItem
    {
        private readonly Func<SettingsNoteState> _state;

        public SettingsNote(Func<SettingsNoteState> state)
        {
            _state = state;
        }

        internal override FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers)
        {
            var text = Text(null);
            var border = new Border { BorderThickness = new Thickness(4, 0, 0, 0), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 4, 0, 8), Child = text };
            refreshers.Add(() =>
            {
                SettingsNoteState state = _state?.Invoke();
                SetText(text, state?.Text);
                border.BorderBrush = state?.IsWarning == true ? Brushes.DarkOrange : Brushes.SteelBlue;
            });
            return border;
        }
    }

    /// <summary>An element the caller made, shown across the page; fills takes the remaining height.</summary>
    public class SettingsContentBlock : SettingsItem
    {
        private readonly FrameworkElement _content;

        public SettingsContentBlock(FrameworkElement content, bool fills = false)
        {
            _content = content;
            Fills = fills;
        }

        public bool Fills { get; }

        internal override FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers)
        {
            var holder = new ContentControl { Content = _content, Margin = new Thickness(0, 4, 0, 4) };
            if (Fills)
                holder.MinHeight = 240;
            return holder;
        }
    }

    public class SettingsParagraph : SettingsItem
    {
        internal override FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers)
        {
            var text = Text(Description);
            text.Margin = new Thickness(0, 0, 0, 8);
            return text;
        }
    }

    public class SettingsGroup : SettingsItem
    {
        public SettingsGroup(params SettingsItem[] items)
        {
            Items.AddRange(items);
        }

        public string Header { get; set; }
        public List<SettingsItem> Items { get; } = new List<SettingsItem>();

        public void Add(SettingsItem item) => Items.Add(item);

        internal override FrameworkElement BuildControl(ISettingsDialogHost host, List<Action> refreshers)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            panel.Children.Add(Text(Header, true, 15));
            foreach (var item in Items)
                panel.Children.Add(item.Build(host, refreshers));
            return new Border { BorderThickness = new Thickness(1), BorderBrush = Brushes.LightGray, CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 4, 0, 4), Child = panel };
        }
    }
}
