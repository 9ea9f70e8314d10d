namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Whether the drive of a local backup destination is disconnected, such as an external disk that
/// is unplugged. Network paths are never reported offline here; their wait is the run's own.
/// </summary>
public static class LocalDestinationProbe
{
    public static bool IsOffline(string? destinationPath)
    {
        if (string.IsNullOrWhiteSpace(destinationPath) || destinationPath.StartsWith(@"\\", StringComparison.Ordinal))
            return false;
        try
        {
            string? root = Path.GetPathRoot(destinationPath);
            return !string.IsNullOrEmpty(root) && !Directory.Exists(root);
        }
        catch
        {
            return false;
        }
    }
}
