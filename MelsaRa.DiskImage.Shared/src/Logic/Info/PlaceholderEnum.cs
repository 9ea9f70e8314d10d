namespace MelsaRa.DiskImage.Shared.Logic.Info
{
    /// <summary>The placeholders of file and folder name templates, written as {Name}.</summary>
    public enum PlaceholderEnum
    {
        DefaultPath, ComputerName, UserName, Year, Month, Day, Hours, Minutes, Seconds, Weekday, CalendarWeek, Extension,
        Week = CalendarWeek
    }
}
