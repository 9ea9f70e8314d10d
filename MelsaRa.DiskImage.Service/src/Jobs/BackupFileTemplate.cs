using System.Globalization;
using MelsaRa.DiskImage.Contracts.Naming;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Renders the app's backup file-name template ({ComputerName}, {UserName}, {Year}, {Month},
/// {Day}, {Hours}, {Minutes}, {Seconds}, {Weekday}, {CalendarWeek}, {Extension}) for a run.
/// </summary>
public static class BackupFileTemplate
{
    /// <summary>
    /// The file name for a run at <paramref name="localTime"/>; the calendar week follows
    /// <paramref name="cultureName"/> (the app's culture). The image extension is appended when
    /// the template does not place it, and the result is a valid file name.
    /// </summary>
    public static string Render(string template, DateTime localTime, string extension, string? cultureName)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        try
        {
            if (!string.IsNullOrWhiteSpace(cultureName))
                culture = CultureInfo.GetCultureInfo(cultureName);
        }
        catch (CultureNotFoundException)
        {
        }

        int week = culture.Calendar.GetWeekOfYear(localTime, culture.DateTimeFormat.CalendarWeekRule,
            culture.DateTimeFormat.FirstDayOfWeek);
        bool placesExtension = template.Contains("{Extension}", StringComparison.OrdinalIgnoreCase);
        string name = template;
        foreach ((string placeholder, string value) in new[]
        {
            ("{DefaultPath}", string.Empty),
            ("{ComputerName}", Environment.MachineName),
            ("{UserName}", Environment.UserName),
            ("{Year}", localTime.Year.ToString("0000", CultureInfo.InvariantCulture)),
            ("{Month}", localTime.Month.ToString("00", CultureInfo.InvariantCulture)),
            ("{Day}", localTime.Day.ToString("00", CultureInfo.InvariantCulture)),
            ("{Hours}", localTime.Hour.ToString("00", CultureInfo.InvariantCulture)),
            ("{Minutes}", localTime.Minute.ToString("00", CultureInfo.InvariantCulture)),
            ("{Seconds}", localTime.Second.ToString("00", CultureInfo.InvariantCulture)),
            ("{Weekday}", localTime.DayOfWeek.ToString()),
            ("{CalendarWeek}", week.ToString("00", CultureInfo.InvariantCulture)),
            ("{Extension}", extension)
        })
        {
            name = name.Replace(placeholder, value, StringComparison.OrdinalIgnoreCase);
        }

        // A template may carry a folder part ({DefaultPath}\...); only the file name is used.
        name = name.Replace('/', '\\');
        name = name[(name.LastIndexOf('\\') + 1)..];
        string stem = placesExtension && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? name[..^extension.Length]
            : name;
        stem = BackupFileNaming.Sanitize(stem);
        return (stem.Length == 0 ? "Backup" : stem) + extension;
    }

    /// <summary>The name with <c>_&lt;counter&gt;</c> before its extension: <c>a.omg</c> → <c>a_2.omg</c>.</summary>
    public static string WithCounter(string fileName, int counter)
    {
        string extension = Path.GetExtension(fileName);
        return Path.GetFileNameWithoutExtension(fileName) + "_" + counter.ToString(CultureInfo.InvariantCulture) + extension;
    }
}
