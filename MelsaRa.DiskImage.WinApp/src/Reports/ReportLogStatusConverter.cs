/*
 * Turns a report status into one of three outputs for the report history list, chosen by the
 * binding's converter parameter: a background brush, a foreground brush, or a localized text tag.
 * The brushes are built once as frozen statics and shared by every binding that uses the
 * converter. Any input that is not a status, and any status other than Ok, Warn or Error, gets the
 * neutral brushes and a dash. The conversion only works in one direction.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.WinApp.UI.Reports;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

/// <summary>
///     Maps a <see cref="StatusEnum" /> to a foreground/background brush or a display tag
///     for the report history list.
/// </summary>
public sealed class ReportLogStatusConverter : IValueConverter
{
    /// <summary>
    /// Each status has a background and foreground pair, and the neutral pair covers every other
    /// case.
    /// </summary>
    private static readonly SolidColorBrush OkBackgroundBrush = MakeBrush("#E6F4EA");
    private static readonly SolidColorBrush OkForegroundBrush = MakeBrush("#1E7E34");
    private static readonly SolidColorBrush WarnBackgroundBrush = MakeBrush("#FFF4CE");
    private static readonly SolidColorBrush WarnForegroundBrush = MakeBrush("#8A6D00");
    private static readonly SolidColorBrush ErrorBackgroundBrush = MakeBrush("#FDE7E9");
    private static readonly SolidColorBrush ErrorForegroundBrush = MakeBrush("#A4262C");
    private static readonly SolidColorBrush NeutralBackgroundBrush = MakeBrush("#EEE");
    private static readonly SolidColorBrush NeutralForegroundBrush = MakeBrush("#555");

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null and non-status values, such as an unset binding source, become Unknown, so they
        // reach the neutral arms below.
        var status = value is StatusEnum s ? s : StatusEnum.Unknown;
        // The parameter is lowercased, so "Background" and "background" both match. A null or
        // non-string parameter falls to "tag", and an unrecognized string also lands in the
        // default text branch.
        var what = (parameter as string)?.ToLowerInvariant() ?? "tag";
        switch (what)
        {
            case "background":
                return status switch
                {
                    StatusEnum.Ok => OkBackgroundBrush,
                    StatusEnum.Warn => WarnBackgroundBrush,
                    StatusEnum.Error => ErrorBackgroundBrush,
                    _ => NeutralBackgroundBrush
                };
            case "foreground":
                return status switch
                {
                    StatusEnum.Ok => OkForegroundBrush,
                    StatusEnum.Warn => WarnForegroundBrush,
                    StatusEnum.Error => ErrorForegroundBrush,
                    _ => NeutralForegroundBrush
                };
            // The text comes from localized resources. An unmatched status shows a dash instead of
            // an empty cell.
            default:
                return status switch
                {
                    StatusEnum.Ok => Resources.ReportHistory_Status_OK,
                    StatusEnum.Warn => Resources.ReportHistory_Status_Warning,
                    StatusEnum.Error => Resources.ReportHistory_Status_Error,
                    _ => "—"
                };
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The status cannot be recovered from a brush or tag, so writing back through this
        // converter always throws.
        throw new NotSupportedException();
    }

    private static SolidColorBrush MakeBrush(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // Freezing makes the brush immutable, which lets one static instance be shared across
        // elements and threads without copying.
        brush.Freeze();
        return brush;
    }
}
