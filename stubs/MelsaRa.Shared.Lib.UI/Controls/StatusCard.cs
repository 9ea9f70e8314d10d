// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): status card (headline, facts, rows, actions) and its view models.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.Shared.Lib.UI.Controls
{
    public class StatusCardFactViewModel
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    public class StatusCardRowViewModel
    {
        public string Label { get; set; } = string.Empty;
        public string PillText { get; set; } = string.Empty;
        public PillTone Tone { get; set; }
        public string DetailText { get; set; } = string.Empty;
        public string HintText { get; set; } = string.Empty;
    }

    public class StatusCardActionViewModel
    {
        public string Text { get; set; } = string.Empty;
        public ICommand Command { get; set; }
    }

    public class StatusCardMenuItemViewModel
    {
        public string Text { get; set; } = string.Empty;
        public string ToolTip { get; set; }
        public ICommand Command { get; set; }
    }

    public class StatusCardViewModel : ObservableObject
    {
        private StatusCardSymbol _symbol;
        private bool _isPrimaryActionQuiet;
        private string _symbolToolTip, _headline, _bodyText, _leadText, _leadDetail, _primaryActionText, _metaText, _metaActionText, _moreActionsToolTip;
        private ICommand _primaryCommand, _metaCommand;
        private IReadOnlyList<StatusCardFactViewModel> _facts = new List<StatusCardFactViewModel>();
        private IReadOnlyList<StatusCardRowViewModel> _rows = new List<StatusCardRowViewModel>();
        private IReadOnlyList<StatusCardActionViewModel> _alternatives = new List<StatusCardActionViewModel>();
        private IReadOnlyList<StatusCardMenuItemViewModel> _moreActions = new List<StatusCardMenuItemViewModel>();

        public StatusCardSymbol Symbol { get => _symbol; set => SetProperty(ref _symbol, value); }
        public string SymbolToolTip { get => _symbolToolTip; set => SetProperty(ref _symbolToolTip, value); }
        /// <summary>Shows the primary action as a plain button instead of the accented one.</summary>
        public bool IsPrimaryActionQuiet { get => _isPrimaryActionQuiet; set => SetProperty(ref _isPrimaryActionQuiet, value); }
        public string Headline { get => _headline; set => SetProperty(ref _headline, value); }

        public string BodyText
        {
            get => _bodyText;
            set
            {
                if (SetProperty(ref _bodyText, value))
                    RaisePropertyChanged(nameof(HasBodyText));
            }
        }

        public bool HasBodyText => !string.IsNullOrEmpty(_bodyText);
        public string LeadText { get => _leadText; set => SetProperty(ref _leadText, value); }
        public string LeadDetail { get => _leadDetail; set => SetProperty(ref _leadDetail, value); }
        public IReadOnlyList<StatusCardFactViewModel> Facts { get => _facts; set => SetProperty(ref _facts, value); }
        public IReadOnlyList<StatusCardRowViewModel> Rows { get => _rows; set => SetProperty(ref _rows, value); }
        public IReadOnlyList<StatusCardActionViewModel> Alternatives { get => _alternatives; set => SetProperty(ref _alternatives, value); }
        public string PrimaryActionText { get => _primaryActionText; set => SetProperty(ref _primaryActionText, value); }
        public ICommand PrimaryCommand { get => _primaryCommand; set => SetProperty(ref _primaryCommand, value); }
        public string MetaText { get => _metaText; set => SetProperty(ref _metaText, value); }
        public string MetaActionText { get => _metaActionText; set => SetProperty(ref _metaActionText, value); }
        public ICommand MetaCommand { get => _metaCommand; set => SetProperty(ref _metaCommand, value); }
        public IReadOnlyList<StatusCardMenuItemViewModel> MoreActions { get => _moreActions; set => SetProperty(ref _moreActions, value); }
        public string MoreActionsToolTip { get => _moreActionsToolTip; set => SetProperty(ref _moreActionsToolTip, value); }
    }

    /// <summary>Shows the StatusCardViewModel set as DataContext.</summary>
    public class StatusCardControl : UserControl
    {
        public StatusCardControl()
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            var headline = Text(nameof(StatusCardViewModel.Headline), 18, FontWeights.SemiBold);
            headline.SetBinding(ToolTipProperty, nameof(StatusCardViewModel.SymbolToolTip));
            panel.Children.Add(headline);
            panel.Children.Add(Text(nameof(StatusCardViewModel.BodyText), 13, FontWeights.Normal));
            panel.Children.Add(Text(nameof(StatusCardViewModel.LeadText), 13, FontWeights.SemiBold));
            panel.Children.Add(Text(nameof(StatusCardViewModel.LeadDetail), 12, FontWeights.Normal));
            panel.Children.Add(List(nameof(StatusCardViewModel.Facts), "{0}: {1}", nameof(StatusCardFactViewModel.Label), nameof(StatusCardFactViewModel.Value)));
            panel.Children.Add(List(nameof(StatusCardViewModel.Rows), "{0} – {1} {2}", nameof(StatusCardRowViewModel.Label), nameof(StatusCardRowViewModel.PillText), nameof(StatusCardRowViewModel.DetailText)));
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            var primary = CommandButton(nameof(StatusCardViewModel.PrimaryActionText), nameof(StatusCardViewModel.PrimaryCommand));
            primary.SetBinding(FontWeightProperty, new Binding(nameof(StatusCardViewModel.IsPrimaryActionQuiet)) { Converter = new QuietToWeight() });
            actions.Children.Add(primary);
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetBinding(ContentProperty, new Binding(nameof(StatusCardActionViewModel.Text)));
            button.SetBinding(Button.CommandProperty, new Binding(nameof(StatusCardActionViewModel.Command)));
            button.SetBinding(ToolTipProperty, new Binding(nameof(StatusCardMenuItemViewModel.ToolTip)));
            button.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
            var template = new DataTemplate { VisualTree = button };
            foreach (string list in new[] { nameof(StatusCardViewModel.Alternatives), nameof(StatusCardViewModel.MoreActions) })
            {
                var items = new ItemsControl { ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))), ItemTemplate = template };
                items.SetBinding(ItemsControl.ItemsSourceProperty, list);
                actions.Children.Add(items);
            }
            panel.Children.Add(actions);
            var meta = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            meta.Children.Add(Text(nameof(StatusCardViewModel.MetaText), 12, FontWeights.Normal));
            meta.Children.Add(CommandButton(nameof(StatusCardViewModel.MetaActionText), nameof(StatusCardViewModel.MetaCommand)));
            panel.Children.Add(meta);
            Content = new Border { BorderThickness = new Thickness(1), BorderBrush = ToneBrushes.Gray, CornerRadius = new CornerRadius(6), Child = panel };
        }

        private sealed class QuietToWeight : IValueConverter
        {
            public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) => value is true ? FontWeights.Normal : FontWeights.SemiBold;
            public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
        }

        private static TextBlock Text(string path, double size, FontWeight weight)
        {
            var t = new TextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            t.SetBinding(TextBlock.TextProperty, path);
            return t;
        }

        private static Button CommandButton(string textPath, string commandPath)
        {
            var b = new Button { Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
            b.SetBinding(ContentProperty, textPath);
            b.SetBinding(Button.CommandProperty, commandPath);
            return b;
        }

        private static ItemsControl List(string path, string format, params string[] itemPaths)
        {
            var list = new ItemsControl();
            list.SetBinding(ItemsControl.ItemsSourceProperty, path);
            var text = new FrameworkElementFactory(typeof(TextBlock));
            var multi = new MultiBinding { StringFormat = format };
            foreach (string p in itemPaths)
                multi.Bindings.Add(new Binding(p));
            text.SetBinding(TextBlock.TextProperty, multi);
            list.ItemTemplate = new DataTemplate { VisualTree = text };
            return list;
        }
    }
}
