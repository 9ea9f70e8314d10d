using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskImage.Shared.UI.Support
{
    // Converters the shared dictionaries offer to the views by key.

    /// <summary>Collapsed for true, visible otherwise.</summary>
    public class CollapsedIfTrueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility visibility && visibility != Visibility.Visible;
    }

    /// <summary>
    /// Visible when the value equals the parameter (single binding) or all bound values are equal
    /// (multi binding), compared as text, ignoring case.
    /// </summary>
    public class VisibleIfEqualConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => Visible(value, parameter);

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            => values == null || values.Length < 2 ? Visibility.Collapsed : values.Skip(1).All(v => Visible(values[0], v) == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;

        private static Visibility Visible(object a, object b)
            => string.Equals(a?.ToString(), b?.ToString(), StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>A byte count as readable size ("12.5 GB"); empty for no value.</summary>
    public class ByteToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value == null ? string.Empty : Converter.ConvertBytes(System.Convert.ToDouble(value, CultureInfo.InvariantCulture), 2, true) ?? string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>A percentage (0-100) of the length given as parameter, e.g. a bar width.</summary>
    public class PercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double percent = value == null ? 0 : System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            double full = System.Convert.ToDouble(parameter ?? 100, CultureInfo.InvariantCulture);
            return Math.Max(0, Math.Min(full, full * percent / 100));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
