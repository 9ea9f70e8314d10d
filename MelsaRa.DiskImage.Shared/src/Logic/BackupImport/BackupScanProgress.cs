/*
 * Holds scan state for the import page: an immutable progress snapshot with folder and file counts
 * and the current folder, and a scan root whose only changeable field is whether it is selected.
 */
namespace MelsaRa.DiskImage.Shared.Logic.BackupImport;

/// <summary>Progress of a backup folder scan.</summary>
public sealed class BackupScanProgress
{
    public int FoldersVisited
    {
        get;
        init;
    }

    public int FilesFound
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to empty rather than null when not set.
    /// </summary>
    public string CurrentFolder
    {
        get;
        init;
    } = string.Empty;
}

/// <summary>A scan root shown with a checkbox.</summary>
public sealed class BackupScanRoot
{
    public BackupScanRoot(string path, string displayName, string detail = null, bool isSelectedByDefault = true)
    {
        Path = path;
        DisplayName = displayName;
        Detail = detail;
        IsSelected = isSelectedByDefault;
    }

    public string Path
    {
        get;
    }

    public string DisplayName
    {
        get;
    }

    public string Detail
    {
        get;
    }

    public bool IsSelected
    {
        get; set;
    }
}
