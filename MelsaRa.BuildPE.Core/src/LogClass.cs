using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.BuildPE.Core
{
    public enum LogEventType
    {
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// The builder's log: one file in <see cref="ProgramDataFolder"/>, the folder that also holds the
    /// build trees, the driver cache and the ISO.
    /// </summary>
    public static class LogClass
    {
        private const string LogFileName = "BuildPE.log";

        private static string company = "MelsaRa";

        /// <summary>
        /// %ProgramData%\&lt;company&gt;\BUILDPE\Data. BuildWorkspace sweeps it only because its parent is
        /// named BUILDPE.
        /// </summary>
        public static string ProgramDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company, "BUILDPE", "Data");

        /// <summary>Opens the log file for the company's data folder and hands it to the shared log.</summary>
        public static void InitLogging(string companyName)
        {
            if (!string.IsNullOrWhiteSpace(companyName))
            {
                company = companyName;
            }
            var log = new Log();
            log.Initialize(Path.Combine(ProgramDataFolder, LogFileName), "BuildPE", Log.LevelDebug, false, false, true);
            Internals.Log = log;
        }

        public static void WriteToLog(string message, LogEventType type = LogEventType.Info)
        {
            Log log = Internals.Log;
            if (log == null)
            {
                System.Diagnostics.Trace.WriteLine(message);
                return;
            }
            switch (type)
            {
                case LogEventType.Warn:
                    log.Warning(message, (Exception)null);
                    break;
                case LogEventType.Error:
                    log.Error(message, (Exception)null);
                    break;
                default:
                    log.Info(message, (Exception)null);
                    break;
            }
        }

        public static void LogException(Exception exception) => WriteToLog(exception?.ToString(), LogEventType.Error);
    }
}
