namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Where the service keeps its own state (jobs, schedules, logs, unfinished uploads).
/// </summary>
public static class ServiceIdentity
{
    /// <summary>Points the data directory elsewhere, e.g. for a console run outside Windows.</summary>
    public const string DataDirectoryVariable = "MELSARA_DISKIMAGE_DATA";

    /// <summary>
    /// ProgramData\MelsaRa\DiskImage\Service unless the environment variable or the host's
    /// <c>DataDirectory</c> setting names another folder.
    /// </summary>
    public static string DataDirectory { get; set; } =
        Environment.GetEnvironmentVariable(DataDirectoryVariable) is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MelsaRa", "DiskImage", "Service");
}
