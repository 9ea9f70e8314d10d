/*
 * Shows an element only when the bound card mode's enum name appears in the comma-separated
 * converter parameter, compared case-insensitively; in every other case it collapses the element.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

/// <summary>
/// Converts a backup-set <see cref="BackupSetCardMode"/> value to a
/// <see cref="Visibility"/> value.
/// </summary>
public sealed class BackupSetCardModeToVisibilityConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type? targetType,
        object? parameter,
        CultureInfo? culture)
    {
        // A value that is not a card mode, or a missing or non-string parameter, collapses the
        // element.
        if (value is not BackupSetCardMode mode || parameter is not string visibleModes) return Visibility.Collapsed;

        var modeName = mode.ToString();
        // Example: mode Restore with parameter "BackupSets, restore" matches the second entry
        // after trimming and returns Visible.
        foreach (var visibleMode in visibleModes.Split(','))
        {
            if (string.Equals(visibleMode.Trim(), modeName, StringComparison.OrdinalIgnoreCase)) return Visibility.Visible;
        }

        return Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        => throw new NotSupportedException();
}
