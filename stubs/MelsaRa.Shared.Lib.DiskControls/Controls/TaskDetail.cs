// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): header card and label/value rows of a task's details.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Controls;
using Image = System.Windows.Controls.Image;

namespace MelsaRa.Shared.Lib.DiskControls.TaskDetail
{
    public class TaskDetailHeaderCard : UserControl
    {
        public static readonly DependencyProperty PictureProperty = DependencyProperty.Register(nameof(Picture), typeof(ImageSource), typeof(TaskDetailHeaderCard));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(TaskDetailHeaderCard));
        public static readonly DependencyProperty DetailProperty = DependencyProperty.Register(nameof(Detail), typeof(string), typeof(TaskDetailHeaderCard));
        public static readonly DependencyProperty FootLabelProperty = DependencyProperty.Register(nameof(FootLabel), typeof(string), typeof(TaskDetailHeaderCard));
        public static readonly DependencyProperty FootValueProperty = DependencyProperty.Register(nameof(FootValue), typeof(string), typeof(TaskDetailHeaderCard));
        public static readonly DependencyProperty FootChipTextProperty = DependencyProperty.Register(nameof(FootChipText), typeof(string), typeof(TaskDetailHeaderCard),
            new PropertyMetadata(null, (d, e) => ((TaskDetailHeaderCard)d)._chip.Visibility = string.IsNullOrEmpty((string)e.NewValue) ? Visibility.Collapsed : Visibility.Visible));
        public static readonly DependencyProperty FootChipToneProperty = DependencyProperty.Register(nameof(FootChipTone), typeof(PillTone), typeof(TaskDetailHeaderCard));

        private readonly StatusPill _chip = new StatusPill { Visibility = Visibility.Collapsed, Margin = new Thickness(8, 0, 0, 0) };

        public TaskDetailHeaderCard()
        {
            var image = new Image { Width = 56, Height = 56, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
            image.SetBinding(Image.SourceProperty, new Binding(nameof(Picture)) { Source = this });
            _chip.SetBinding(StatusPill.TextProperty, new Binding(nameof(FootChipText)) { Source = this });
            _chip.SetBinding(StatusPill.ToneProperty, new Binding(nameof(FootChipTone)) { Source = this });
            var foot = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            foot.Children.Add(Bound(nameof(FootLabel), FontWeights.SemiBold, 12));
            foot.Children.Add(new TextBlock { Text = " " });
            foot.Children.Add(Bound(nameof(FootValue), FontWeights.Normal, 12));
            foot.Children.Add(_chip);
            var texts = new StackPanel();
            texts.Children.Add(Bound(nameof(Title), FontWeights.SemiBold, 18));
            texts.Children.Add(Bound(nameof(Detail), FontWeights.Normal, 13));
            texts.Children.Add(foot);
            var dock = new DockPanel();
            dock.Children.Add(image);
            dock.Children.Add(texts);
            Content = dock;
        }

        private TextBlock Bound(string path, FontWeight weight, double size)
        {
            var t = new TextBlock { FontWeight = weight, FontSize = size, TextWrapping = TextWrapping.Wrap };
            t.SetBinding(TextBlock.TextProperty, new Binding(path) { Source = this });
            return t;
        }

        public ImageSource Picture { get => (ImageSource)GetValue(PictureProperty); set => SetValue(PictureProperty, value); }
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
        public string FootLabel { get => (string)GetValue(FootLabelProperty); set => SetValue(FootLabelProperty, value); }
        public string FootValue { get => (string)GetValue(FootValueProperty); set => SetValue(FootValueProperty, value); }
        public string FootChipText { get => (string)GetValue(FootChipTextProperty); set => SetValue(FootChipTextProperty, value); }
        public PillTone FootChipTone { get => (PillTone)GetValue(FootChipToneProperty); set => SetValue(FootChipToneProperty, value); }
    }

    /// <summary>Icon, label, value (editable when IsValueEditable; Enter or leaving the box commits), trailing value and an action on the right.</summary>
    public class TaskDetailRow : UserControl
    {
        public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register(nameof(IconTemplate), typeof(DataTemplate), typeof(TaskDetailRow));
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(TaskDetailRow));
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(string), typeof(TaskDetailRow),
            new PropertyMetadata(null, (d, e) => ((TaskDetailRow)d)._valueBox.Text = (string)e.NewValue ?? string.Empty));
        public static readonly DependencyProperty ValueToolTipProperty = DependencyProperty.Register(nameof(ValueToolTip), typeof(object), typeof(TaskDetailRow));
        public static readonly DependencyProperty TrailingValueProperty = DependencyProperty.Register(nameof(TrailingValue), typeof(string), typeof(TaskDetailRow));
        public static readonly DependencyProperty ActionContentProperty = DependencyProperty.Register(nameof(ActionContent), typeof(object), typeof(TaskDetailRow));
        public static readonly DependencyProperty IsValueEditableProperty = DependencyProperty.Register(nameof(IsValueEditable), typeof(bool), typeof(TaskDetailRow),
            new PropertyMetadata(false, (d, e) => ((TaskDetailRow)d).ShowEditor((bool)e.NewValue)));

        private readonly TextBlock _valueText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBox _valueBox = new TextBox { Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };

        public TaskDetailRow()
        {
            var icon = new ContentPresenter { Width = 24, Margin = new Thickness(0, 0, 8, 0) };
            icon.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding(nameof(IconTemplate)) { Source = this });
            var label = new TextBlock { Width = 160, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            label.SetBinding(TextBlock.TextProperty, new Binding(nameof(Label)) { Source = this });
            _valueText.SetBinding(TextBlock.TextProperty, new Binding(nameof(Value)) { Source = this });
            _valueText.SetBinding(ToolTipProperty, new Binding(nameof(ValueToolTip)) { Source = this });
            _valueBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                    Commit();
            };
            _valueBox.LostKeyboardFocus += (s, e) => Commit();
            var trailing = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            trailing.SetBinding(TextBlock.TextProperty, new Binding(nameof(TrailingValue)) { Source = this });
            var action = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
            action.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(ActionContent)) { Source = this });
            var dock = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(action, Dock.Right);
            DockPanel.SetDock(trailing, Dock.Right);
            dock.Children.Add(icon);
            dock.Children.Add(label);
            dock.Children.Add(action);
            dock.Children.Add(trailing);
            var value = new Grid();
            value.Children.Add(_valueText);
            value.Children.Add(_valueBox);
            dock.Children.Add(value);
            Content = dock;
        }

        public DataTemplate IconTemplate { get => (DataTemplate)GetValue(IconTemplateProperty); set => SetValue(IconTemplateProperty, value); }
        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public object ValueToolTip { get => GetValue(ValueToolTipProperty); set => SetValue(ValueToolTipProperty, value); }
        public string TrailingValue { get => (string)GetValue(TrailingValueProperty); set => SetValue(TrailingValueProperty, value); }
        public object ActionContent { get => GetValue(ActionContentProperty); set => SetValue(ActionContentProperty, value); }
        public bool IsValueEditable { get => (bool)GetValue(IsValueEditableProperty); set => SetValue(IsValueEditableProperty, value); }

        /// <summary>Raised when the user changed an editable value; Value then holds the new text.</summary>
        public event EventHandler ValueCommitted;

        private void ShowEditor(bool editable)
        {
            _valueBox.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            _valueText.Visibility = editable ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Commit()
        {
            if (!IsValueEditable || _valueBox.Text == (Value ?? string.Empty))
                return;
            Value = _valueBox.Text;
            ValueCommitted?.Invoke(this, EventArgs.Empty);
        }
    }
}
