/*
 * Holds the data for one action card as WPF dependency properties: an icon image, a title and
 * description, a list of checklist strings, a button caption, a primary flag, and a command with
 * its parameter. The class adds no behaviour of its own. Each wrapper property only reads or
 * writes its registered dependency property, so values can come from bindings, styles or direct
 * assignment. Any visible layout comes from the control template applied to it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input; // To use ICommand

namespace MelsaRa.DiskImage.Shared.Controls
{
    public class ActionCardControl : Control
    {
        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            nameof(IconSource), typeof(ImageSource), typeof(ActionCardControl));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(ActionCardControl));

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            nameof(Description), typeof(string), typeof(ActionCardControl));

        /// <summary>
        /// Registered as IEnumerable&lt;string&gt; with no default, so the list is null until set,
        /// and SetValue rejects a value of any other type with an exception.
        /// </summary>
        public static readonly DependencyProperty ChecklistItemsProperty = DependencyProperty.Register(
            nameof(ChecklistItems), typeof(IEnumerable<string>), typeof(ActionCardControl));

        public static readonly DependencyProperty ButtonTextProperty = DependencyProperty.Register(
            nameof(ButtonText), typeof(string), typeof(ActionCardControl));

        /// <summary>
        /// Defaults to false, so a card is a non-primary one unless this is set.
        /// </summary>
        public static readonly DependencyProperty IsPrimaryProperty = DependencyProperty.Register(
            nameof(IsPrimary), typeof(bool), typeof(ActionCardControl), new PropertyMetadata(false));

        public static readonly DependencyProperty ActionCommandProperty = DependencyProperty.Register(
            nameof(ActionCommand), typeof(ICommand), typeof(ActionCardControl));

        /// <summary>
        /// Kept apart from ActionCommand so a binding can supply any object to go with the command;
        /// both default to null.
        /// </summary>
        public static readonly DependencyProperty ActionCommandParameterProperty =
            DependencyProperty.Register(
                nameof(ActionCommandParameter), typeof(object), typeof(ActionCardControl));

        public ImageSource IconSource
        {
            get => (ImageSource)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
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

        public IEnumerable<string> ChecklistItems
        {
            get => (IEnumerable<string>)GetValue(ChecklistItemsProperty);
            set => SetValue(ChecklistItemsProperty, value);
        }

        public string ButtonText
        {
            get => (string)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public bool IsPrimary
        {
            get => (bool)GetValue(IsPrimaryProperty);
            set => SetValue(IsPrimaryProperty, value);
        }

        public ICommand? ActionCommand
        {
            // Cast to a nullable ICommand because the property has no default value and reads null
            // until assigned.
            get => (ICommand?)GetValue(ActionCommandProperty);
            set => SetValue(ActionCommandProperty, value);
        }

        public object? ActionCommandParameter
        {
            get => GetValue(ActionCommandParameterProperty);
            set => SetValue(ActionCommandParameterProperty, value);
        }
    }
}
