using MelsaRa.DiskImage.Resources.Properties;


namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Generic data type that can present any data type, such as selected drives and partitions to backup or backup strategy,
/// </summary>
public class BackupInfo
{
    public bool IsSeparator { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Info { get; set; } = string.Empty;
    public bool IsVisible { get; set; } = true;

    public BackupInfo(bool isVisible, string label, string info)
    {
        IsVisible = isVisible;
        Label = AddColon(label);
        this.Info = info;
    }

    /// <summary>
    /// Separator
    /// </summary>
    public BackupInfo()
    {
        IsSeparator = true;
    }

    private static string AddColon(string label)
    {
        // Compares against the trimmed colon so a label that already ends with it is not given a
        // second one. Empty labels stay empty.
        if (!string.IsNullOrEmpty(label) && !label.EndsWith(Properties.Report.Colon.Trim()))
        {
            label += Properties.Report.Colon;
        }

        return label;
    }
}
