using System.Globalization;
using ResourceStrings = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.Shared.ViewModel.Grouping;

// Buckets a timestamp by how recent it is, for grouping a flat list into
// date-relative sections — today, yesterday, this/last week and month.
// Boundaries follow calendar days (a timestamp just after midnight is
// "yesterday", however few hours ago) and weeks start per the current
// culture's first day of week.
public static class RecencyGrouping
{
    // Bucket for a timestamp. A null date falls into the "Older" bucket.
    public static RecencyBucket Classify(DateTime? date, DateTime now)
    {
        // Entries with no timestamp go to the oldest section instead of throwing.
        if (date == null)
            return RecencyBucket.Older;

        // Only calendar dates are compared, so the time of day of both values is dropped.
        var today = now.Date;
        var d = date.Value.Date;

        // Future timestamps (clock skew) read as today rather than land
        // in a bucket of their own.
        if (d >= today)
            return RecencyBucket.Today;

        if (d == today.AddDays(-1))
            return RecencyBucket.Yesterday;

        // This week starts at this week's first day; the week before
        // starts seven days earlier.
        var firstDay = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // Days elapsed since the culture's first day of week, kept in 0..6 by adding 7 before the
        // modulo. With Monday first and today a Sunday: (0 - 1 + 7) % 7 = 6, so the week began six
        // days ago.
        var offset = ((int)today.DayOfWeek - (int)firstDay + 7) % 7;
        var startOfWeek = today.AddDays(-offset);
        var startOfLastWeek = startOfWeek.AddDays(-7);
        var startOfMonth = new DateTime(today.Year, today.Month, 1);
        var startOfLastMonth = startOfMonth.AddMonths(-1);

        // Checks run from newest to oldest and the first match wins, so a date that is both in
        // this week and this month reads as this week. Early in a month the week can start in the
        // previous month, so "this week" may hold dates older than the month start.
        if (d >= startOfWeek)       return RecencyBucket.ThisWeek;
        if (d >= startOfLastWeek)   return RecencyBucket.LastWeek;
        if (d >= startOfMonth)      return RecencyBucket.ThisMonth;
        // AddMonths(-1) on the first of a month always lands on the first of the previous month,
        // also across a year boundary.
        if (d >= startOfLastMonth)  return RecencyBucket.LastMonth;
        return RecencyBucket.Older;
    }

    // Localised caption for a bucket.
    public static string Label(RecencyBucket bucket) => bucket switch
    {
        RecencyBucket.Today      => ResourceStrings.Grouping_Today,
        RecencyBucket.Yesterday  => ResourceStrings.Grouping_Yesterday,
        RecencyBucket.ThisWeek   => ResourceStrings.Grouping_ThisWeek,
        RecencyBucket.LastWeek   => ResourceStrings.Grouping_LastWeek,
        RecencyBucket.ThisMonth  => ResourceStrings.Grouping_ThisMonth,
        RecencyBucket.LastMonth  => ResourceStrings.Grouping_LastMonth,
        _                        => ResourceStrings.Grouping_Older
    };

    // Localised caption for the section holding pinned entries.
    public static string PinnedLabel => ResourceStrings.Grouping_Pinned;
}
