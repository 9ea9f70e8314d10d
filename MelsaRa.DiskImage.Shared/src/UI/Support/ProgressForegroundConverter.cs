/*
 * Maps a progress fill level to the foreground brush of a small progress bar by comparing it with
 * the critical and warning thresholds in the user settings, looking each brush up as a resource of
 * the main window. Binding is one-way only, since ConvertBack always throws.
 */
using System;
using System.Windows.Media;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using MelsaRa.DiskImage.Shared.Configuration;

namespace MelsaRa.DiskImage.Shared.UI.Support
{
    public class ProgressForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value must be a boxed double; any other type, or null, throws on this cast.
            double fillLevel = (double)value;
            SolidColorBrush lForeground = (SolidColorBrush)Application.Current.MainWindow.FindResource("SmallProgressBarOKForegroundBrush");
            // Critical is tested first so it wins once both thresholds are reached: with
            // thresholds of 80 and 90, a fill of 95 is critical, 85 is warning and 50 keeps the OK
            // brush.
            if (fillLevel >= SharedConfig.UserSettings.FillLevelForCriticalInPercent)
            {
                lForeground = (SolidColorBrush)Application.Current.MainWindow.FindResource("SmallProgressBarCriticalForegroundBrush");
            }
            else if (fillLevel >= SharedConfig.UserSettings.FillLevelForWarningInPercent)
            {
                lForeground = (SolidColorBrush)Application.Current.MainWindow.FindResource("SmallProgressBarWarningForegroundBrush");
            }
            return lForeground;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
