using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using MelsaRa.Shared.Lib.Support;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls
{
    // The style resource keys for a history row's title and description. A null title style
    // falls back to the primary text brush.
    public sealed record HistoryRowStyles(string TitleStyle, string DescriptionStyle)
    {
        /// <summary>
        /// Card rows give no title style, so titles take the primary text brush.
        /// </summary>
        public static HistoryRowStyles Card { get; } =
            new HistoryRowStyles(null, "Win11RowSubtitleStyle");
        public static HistoryRowStyles Settings { get; } =
            new HistoryRowStyles("SettingsDlgRowTitleStyle", "SettingsDlgRowDescriptionStyle");
    }

    public static class HistoryOptionsView
    {
        // The destination folder's free space (null when unknown or not positive) and its display
        // name. The probe can stall, so callers run it off the UI thread.
        public static (ulong? AvailableBytes, string DestinationName) ProbeDestination(string folder)
        {
            // A blank folder gives no probe and two nulls.
            if (string.IsNullOrWhiteSpace(folder)) return (null, null);
            try
            {
                var info = new DriveInfoEx(folder);
                var freeBytes = info.FSProperties?.FreeBytes;
                var root = System.IO.Path.GetPathRoot(folder) ?? folder;
                // Example: "D:\" becomes "D:", and a UNC root keeps its leading "\\".
                var driveLetter = root.TrimEnd('\\');
                // A UNC root is shown on its own: appending it to a label would repeat the
                // machine name. A local root keeps its drive letter beside the label.
                var destination = root.StartsWith(@"\\", StringComparison.Ordinal)
                               || string.IsNullOrWhiteSpace(info.VolumeLabel)
                    ? driveLetter
                    : info.VolumeLabel + " (" + driveLetter + ")";
                // Zero or unreadable free space is reported as null, which means unknown.
                return (freeBytes > 0 ? (ulong?)freeBytes : null, destination);
            }
            catch
            {
                // Any failure while probing reads as unknown space and no name.
                return (null, null);
            }
        }

        // Builds the sizing inputs for the backup set, then probes the destination off the UI
        // thread and adds its free space and name.
        public static async Task<HistoryInputs> InputsForAsync(BackupSet backupSet, string folder)
        {
            // Sizing starts with zero available bytes; the probed free space is added after.
            var inputs = HistoryInputs.For(backupSet, 0UL, null);
            var (available, destination) = await Task.Run(() => ProbeDestination(folder));
            return inputs with
            {
                AvailableBytes = available is { } free ? inputs.AvailableBytes + free : null,
                DestinationName = destination,
            };
        }

        /// <summary>
        /// Builds one radio row per option into the panel. Checking a row invokes onChoose; the
        /// recommended option carries a small "Recommended" tag. Without styles the card pair is used.
        /// </summary>
        public static void Render(Panel panel, HistoryOptions options, string groupName,
            Action<HistoryChoice> onChoose, Action<int> onKeepMonths = null,
            Action onChooseDestination = null, HistoryRowStyles styles = null)
        {
            styles ??= HistoryRowStyles.Card;
            // Earlier rows are cleared first, so rendering again replaces the rows instead of
            // adding to them.
            panel.Children.Clear();
            foreach(var option in options.Options)
            {
                // Exactly one row is checked only if Selected matches one option's choice.
                panel.Children.Add(BuildRow(option, option.Choice == options.Selected, groupName,
                    styles, onChoose, onKeepMonths, onChooseDestination));
            }
        }

        static FrameworkElement BuildRow(HistoryOption option, bool selected, string groupName,
            HistoryRowStyles styles, Action<HistoryChoice> onChoose,
            Action<int> onKeepMonths, Action onChooseDestination)
        {
            var title = new TextBlock { Text = option.Title, VerticalAlignment = VerticalAlignment.Center };
            if(styles.TitleStyle != null)
                title.SetResourceReference(FrameworkElement.StyleProperty, styles.TitleStyle);
            else
                title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(title);
            if(option.IsRecommended)
                header.Children.Add(BuildTag(Resources.Properties.Resources.History_Recommended));

            // The radio button holds the row's selection and its header.
            var radio = new RadioButton {
                GroupName = groupName,
                IsChecked = selected,
                Content = header,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            radio.SetResourceReference(FrameworkElement.StyleProperty, "SettingsRadioButton");
            // The radio button answers for the whole row (its title and size too), so it also
            // carries what that row says.
            AutomationProperties.SetName(radio, option.Title);
            // Help text joins the description and size with a middle dot, or is the description
            // alone when there is no size.
            AutomationProperties.SetHelpText(radio, string.IsNullOrEmpty(option.SizeText)
                ? option.Description : option.Description + " · " + option.SizeText);
            // The choice is copied to a local so the handler keeps this row's value.
            var choice = option.Choice;
            // Fires when the row becomes checked, including by user selection; the initial
            // IsChecked set above happens before this is attached.
            radio.Checked += (_, _) => onChoose(choice);

            var description = new TextBlock {
                Text = option.Description,
                TextWrapping = TextWrapping.Wrap,
                // Aligned under the title, past the radio circle.
                Margin = new Thickness(26, 0, 0, 0),
            };
            description.SetResourceReference(FrameworkElement.StyleProperty, styles.DescriptionStyle);

            // The size sits in its own column, so the sizes line up down the card.
            var size = new TextBlock {
                Text = option.SizeText,
                Margin = new Thickness(12, 2, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                TextAlignment = TextAlignment.Right,
            };
            size.SetResourceReference(FrameworkElement.StyleProperty, styles.DescriptionStyle);
            // Sizes that will not fit, or take about half the space or more, are emphasised.
            if(option.Fit == HistoryFit.DoesNotFit || option.Fit == HistoryFit.Tight)
            {
                size.FontWeight = FontWeights.SemiBold;
                size.SetResourceReference(TextBlock.ForegroundProperty, option.Fit == HistoryFit.DoesNotFit
                    ? "StatusErrorBrush" : "StatusWarningBrush");
            }

            var layout = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            text.Children.Add(radio);
            text.Children.Add(description);
            Grid.SetColumn(text, 0);
            Grid.SetColumn(size, 1);
            layout.Children.Add(text);
            layout.Children.Add(size);

            // Only the selected row with detail text gets the detail block below it.
            if(!selected || string.IsNullOrEmpty(option.DetailText)) return layout;

            var stack = new StackPanel();
            stack.Children.Add(layout);
            stack.Children.Add(BuildDetail(option, styles, onKeepMonths, onChooseDestination));
            return stack;
        }

        // A small accent pill marking the recommended option.
        static FrameworkElement BuildTag(string text)
        {
            var content = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold };
            content.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

            var tag = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 0, 7, 1),
                Margin = new Thickness(8, 0, 0, 0),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = content,
            };
            tag.SetResourceReference(Border.BackgroundProperty, "AccentLightBackgroundBrush");
            tag.SetResourceReference(Border.BorderBrushProperty, "AccentBorderBrush");
            return tag;
        }

        // The selected row's explanation and, when the option will not fit, buttons to keep
        // fewer months or to choose another destination.
        static FrameworkElement BuildDetail(HistoryOption option, HistoryRowStyles styles,
            Action<int> onKeepMonths, Action onChooseDestination)
        {
            var stack = new StackPanel { Margin = new Thickness(26, 0, 0, 8) };
            var detail = new TextBlock { Text = option.DetailText, TextWrapping = TextWrapping.Wrap };
            detail.SetResourceReference(FrameworkElement.StyleProperty, styles.DescriptionStyle);
            // A problem is tinted by its severity.
            detail.SetResourceReference(TextBlock.ForegroundProperty,
                option.IsProblem ? (option.Fit == HistoryFit.DoesNotFit ? "StatusErrorBrush" : "StatusWarningBrush")
                                 : "TextSecondaryBrush");
            stack.Children.Add(detail);

            // Recovery buttons appear only when the option will not fit.
            if(option.Fit != HistoryFit.DoesNotFit) return stack;

            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Keeping fewer months is offered only when at least one month fits and a handler was
            // given.
            if(option.MonthsThatFit > 0 && onKeepMonths != null)
            {
                // Copied so the click passes the count the button shows.
                var months = option.MonthsThatFit;
                var button = new Button {
                    Content = string.Format(Resources.Properties.Resources.History_KeepMonths, months),
                    Margin = new Thickness(0, 0, 8, 0),
                };
                button.SetResourceReference(FrameworkElement.StyleProperty, "AppSecondaryButtonStyle");
                button.Click += (_, _) => onKeepMonths(months);
                actions.Children.Add(button);
            }
            if(onChooseDestination != null)
            {
                var button = new Button { Content = Resources.Properties.Resources.History_ChooseDestination };
                button.SetResourceReference(FrameworkElement.StyleProperty, "AppSecondaryButtonStyle");
                button.Click += (_, _) => onChooseDestination();
                actions.Children.Add(button);
            }
            // An empty button panel is left out so it adds no spacing.
            if(actions.Children.Count > 0) stack.Children.Add(actions);
            return stack;
        }
    }
}
