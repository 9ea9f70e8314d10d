using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.Shared.Logic.Backup
{
    // Factory for the action buttons shown in a toolbar's actions area.
    public static class AppToolbarActions
    {
        // Lead-glyph vocabulary for build-time buttons.
        // `\uE71C` filter · `\uE72C` refresh · `\uE74D` delete · `\uE710` add.
        public const string GlyphFilter = "\uE71C";
        public const string GlyphRefresh = "\uE72C";
        public const string GlyphDelete = "\uE74D";
        public const string GlyphAdd = "\uE710";

        // Shared geometry for a build-time action row: 34 px buttons with an
        // 8 px gap.
        private const double ActionGap = 8;
        /// <summary>
        /// Public so callers can line up other controls with the button height; the gap stays
        /// private because only CreateButton applies it.
        /// </summary>
        public const double ActionHeight = 34;

        // Builds an action button with an optional icon-font glyph before
        // the label, e.g.
        //   AppToolbarActions.CreateButton(AppToolbarActions.GlyphRefresh, "Refresh")
        public static Button CreateButton(string glyph, string label)
        {
            TextBlock? icon = null;
            // An empty or null glyph gives a button with the label alone and no icon spacing.
            if (!string.IsNullOrEmpty(glyph))
            {
                icon = new TextBlock
                {
                    Text = glyph,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // A resource reference, not a fixed value, so the font follows the theme
                // dictionary and updates if the resource changes.
                icon.SetResourceReference(
                    TextBlock.FontFamilyProperty, "AppIconFontFamily");
            }
            return CreateButton(icon, label);
        }

        // Builds an action button led by the icon template stored under a
        // resource key, e.g. "Backup.Refresh".
        public static Button CreateIconButton(string iconKey, string label)
        {
            var icon = new ContentControl
            {
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            icon.SetResourceReference(ContentControl.ContentTemplateProperty, iconKey);
            return CreateButton(icon, label);
        }

        // Builds the button around an optional leading element and the label.
        private static Button CreateButton(FrameworkElement? lead, string label)
        {
            var button = new Button
            {
                Height = AppToolbarActions.ActionHeight,
                MinWidth = 0,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(AppToolbarActions.ActionGap, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (lead != null)
                panel.Children.Add(lead);
            panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            button.Content = panel;

            return button;
        }

        // Wraps built action buttons in a plain horizontal StackPanel in
        // left-to-right order; placement is decided at the call site.
        public static FrameworkElement CreateRow(params FrameworkElement[] actions)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            foreach (var action in actions)
                row.Children.Add(action);
            return row;
        }
    }
}
