// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): reads the lines the application log writes.
namespace MelsaRa.Shared.Lib.UI.Support.Log
{
    public static class LogFileParser
    {
        /// <summary>"2024-01-31 12:00:00.000 [  5] INFO    text": groups time, thread, level, message.</summary>
        public const string DefaultPattern = @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) \[\s*(?<thread>\d+)\] (?<level>\w+)\s+(?<message>.*)$";
    }
}
