using System;
using System.Globalization;
using System.Windows.Data;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

/// <summary>
/// Maps a bool to a <see cref="PillTone"/> for data-driven stage colors.
/// <see cref="TrueTone"/>/<see cref="FalseTone"/> are set declaratively in resources; TrueTone
/// defaults to Brand, and any non-bool value (such as null) falls through to FalseTone.
/// </summary>
public sealed class BoolToPillToneConverter : IValueConverter
{
    public PillTone TrueTone { get; set; } = PillTone.Brand;

    /// <summary>
    /// With no value set this is the enum's default (zero) member.
    /// </summary>
    public PillTone FalseTone { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, and any value that is not a bool, produces FalseTone.
        return value is bool b && b ? TrueTone : FalseTone;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
