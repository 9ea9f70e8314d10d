namespace MelsaRa.DiskImage.Client;

/// <summary>
/// Assembly version of the client binaries.
/// </summary>
public static class ClientBuildInfo
{
    /// <summary>
    /// Falls back to an empty string when the assembly carries no version, so compatibility
    /// messages never see null.
    /// </summary>
    public static string Version { get; } =
        typeof(ClientBuildInfo).Assembly.GetName().Version?.ToString() ?? string.Empty;
}
