/*
 * Pairs an interval in seconds with its display text. ToString returns that text, so a list
 * control that shows items by ToString displays the label.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls.SchedulingControl;

public class ContinuousIntervalItem
{
    public int Seconds { get; set; }

    public string DisplayText { get; set; }

    public ContinuousIntervalItem(int seconds, string displayText)
    {
        Seconds = seconds;
        DisplayText = displayText;
    }

    public override string ToString()
    {
        return DisplayText;
    }
}
