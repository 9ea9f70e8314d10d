using MelsaRa.DiskImage.EngineAdapter;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// The physical disks that hold the running Windows: those under its Windows folder.
/// </summary>
public static class RunningOsDisks
{
    public static HostingDisks Current()
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return string.IsNullOrEmpty(windows)
            ? HostingDisks.Unknown("the Windows folder is not known")
            : PathHostingDisks.ForPath(windows);
    }
}
