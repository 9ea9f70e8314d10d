using System;
using System.Globalization;
using System.Windows.Data;
using MelsaRa.DiskImage.Shared.ViewModel;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

/// <summary>
/// Multi-binding converter for a list footer line: {no-data message, total, visible (OverviewListFit
/// VisibleCount)}. Missing values fall back to an empty message, a total of 0 and int.MaxValue visible.
/// The text itself is built by OverviewRowFit.FooterText.
/// </summary>
public sealed class OverviewFooterCountConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Each value falls back to its default when it is missing or has the wrong type, for
        // example while a binding is still unset.
        string message = values.Length > 0 && values[0] is string s ? s : string.Empty;
        int total = values.Length > 1 && values[1] is int t ? t : 0;
        // int.MaxValue matches VisibleCount's default, meaning that nothing has been hidden yet.
        int visible = values.Length > 2 && values[2] is int v ? v : int.MaxValue;
        return OverviewRowFit.FooterText(message, total, visible);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
