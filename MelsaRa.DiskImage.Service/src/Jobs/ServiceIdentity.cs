namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Where the service keeps its own state (jobs, schedules, logs, unfinished uploads).
/// </summary>
public static class ServiceIdentity
{
    /// <summary>ProgramData\MelsaRa\DiskImage\Service unless the host's <c>DataDirectory</c> setting names another folder.</summary>
    public static string DataDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelsaRa", "DiskImage", "Service");
}
