// Stand-in for the maker's MelsaRa.Shared.Lib (not available): one log file the log viewer shows.
namespace MelsaRa.Shared.Lib.Base.Config
{
    /// <param name="LinePattern">Regular expression with the groups time, thread, level and message.</param>
    public sealed record LogSourceConfig(string Id, string DisplayName, string FilePath, string LinePattern);
}
