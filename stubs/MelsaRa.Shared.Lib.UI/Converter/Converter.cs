// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): formatting of sizes, counts, times and dates.
using System;
using System.Globalization;

namespace MelsaRa.Shared.Lib.UI.Converter
{
    public static class Converter
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>Bytes in 1024 steps, e.g. "1.50 GB". unitsToUse fixes the unit (0 = B, 1 = KB, 2 = MB ...), else the largest unit below the value is taken.</summary>
        public static string ConvertBytes(double bytes, int decimals = 2, bool addSpaceAndUnit = true, bool useUiThread = false, int unitsToUse = -1)
        {
            if (double.IsNaN(bytes) || bytes < 0)
                return null;
            int unit = 0;
            double value = bytes;
            if (unitsToUse >= 0)
            {
                unit = Math.Min(unitsToUse, Units.Length - 1);
                value = bytes / Math.Pow(1024, unit);
            }
            else
            {
                while (value >= 1024 && unit < Units.Length - 1)
                {
                    value /= 1024;
                    unit++;
                }
            }
            string number = value.ToString(unit == 0 ? "N0" : "N" + Math.Max(0, decimals), CultureInfo.CurrentCulture);
            return addSpaceAndUnit ? number + " " + Units[unit] : number;
        }

        /// <summary>The exact byte count with group separators, e.g. "1,610,612,736 Bytes".</summary>
        public static string ConvertBytesPlain(double? bytes, bool addUnit = false)
        {
            if (bytes == null)
                return null;
            string number = bytes.Value.ToString("N0", CultureInfo.CurrentCulture);
            return addUnit ? number + " Bytes" : number;
        }

        public static string PrettyNumberConverter(long number) => number.ToString("N0", CultureInfo.CurrentCulture);
    }

    public static class DateTimeEx
    {
        /// <summary>Date and short time in the current culture; today's and yesterday's dates show the time only after the day name.</summary>
        public static string GetPrettyDateNew(DateTime time)
        {
            if (time == DateTime.MinValue)
                return null;
            DateTime local = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
            var culture = CultureInfo.CurrentCulture;
            if (local.Date == DateTime.Today)
                return local.ToString("t", culture);
            if (local.Date == DateTime.Today.AddDays(-1))
                return culture.DateTimeFormat.GetDayName(local.DayOfWeek) + ", " + local.ToString("t", culture);
            return local.ToString("g", culture);
        }
    }

    public static class TimeLogConverter
    {
        /// <summary>An estimate is shown for a positive time below 100 days.</summary>
        public static bool HasEstimation(long totalSeconds) => totalSeconds > 0 && totalSeconds < 100L * 24 * 3600;

        /// <summary>"h:mm:ss", or "m:ss" below an hour; empty without an estimation.</summary>
        public static string GetTimeString(long totalSeconds)
        {
            if (!HasEstimation(totalSeconds))
                return string.Empty;
            var span = TimeSpan.FromSeconds(totalSeconds);
            return span.TotalHours >= 1
                ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
                : $"{span.Minutes}:{span.Seconds:00}";
        }
    }
}
