using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

/// <summary>
/// Converts a backup-set <see cref="BackupSetCardStatus"/> value to the
/// brush used for the card's semantic-status colours.
///
/// Each status resolves the theme's StatusSuccessBrush / StatusRunningBrush /
/// StatusWarningBrush / StatusErrorBrush / StatusNeutralBrush resource at
/// conversion time, falling back to a built-in colour when the theme does
/// not define it. The fallback brushes are frozen and shared rather than
/// allocated per call.
/// </summary>
public sealed class BackupSetCardStatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// Fallbacks are frozen once and shared by every conversion, so they are never allocated per
    /// call.
    /// </summary>
    private static readonly SolidColorBrush Success = Frozen(0x16, 0xA3, 0x4A);
    private static readonly SolidColorBrush Running = Frozen(0x25, 0x63, 0xEB);
    private static readonly SolidColorBrush Warning = Frozen(0xD9, 0x77, 0x06);
    private static readonly SolidColorBrush Error = Frozen(0xDC, 0x26, 0x26);
    private static readonly SolidColorBrush Neutral = Frozen(0x6B, 0x72, 0x80);

    /// <summary>
    /// Anything that is not a known status, null included, maps to the neutral key and colour.
    /// </summary>
    public object? Convert(
        object? value,
        Type? targetType,
        object? parameter,
        CultureInfo? culture)
    {
        (string Key, SolidColorBrush Fallback) resolved = value is BackupSetCardStatus status
            ? status switch
            {
                BackupSetCardStatus.Success => ("StatusSuccessBrush", Success),
                BackupSetCardStatus.Running => ("StatusRunningBrush", Running),
                BackupSetCardStatus.Warning => ("StatusWarningBrush", Warning),
                BackupSetCardStatus.Error => ("StatusErrorBrush", Error),
                _ => ("StatusNeutralBrush", Neutral)
            }
            : ("StatusNeutralBrush", Neutral);

        // The theme resource is looked up on each call, so a theme change is picked up next time.
        // The fallback is used when there is no application or the key does not resolve to a
        // Brush.
        return System.Windows.Application.Current?.TryFindResource(resolved.Key) as Brush
               ?? resolved.Fallback;
    }

    public object? ConvertBack(
        object? value,
        Type? targetType,
        object? parameter,
        CultureInfo? culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Frozen brushes cannot be changed afterwards, which makes the shared statics safe to reuse on
    /// every call.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
