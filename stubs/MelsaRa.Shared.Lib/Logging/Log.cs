// Stand-in for the maker's MelsaRa.Shared.Lib (not available): the application log that writes to its file.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace MelsaRa.Shared.Lib.Base.Logging
{
    public static class Internals
    {
        public static Log Log { get; set; }
    }

    public class Log
    {
        public const int LevelDebug = 10, LevelInfo = 20, LevelWarning = 30, LevelError = 40;

        private readonly object _lock = new object();
        private StreamWriter _writer;

        public int Level { get; set; } = LevelDebug;
        public bool EchoToConsole { get; set; }

        /// <summary>Opens the log file; overwrite starts it anew, otherwise lines are appended.</summary>
        public bool Initialize(string filename, string source, int level, bool overwrite, bool echoToConsole, bool writeHeader)
        {
            lock (_lock)
            {
                DeInitialize();
                Level = level;
                EchoToConsole = echoToConsole;
                try
                {
                    string folder = Path.GetDirectoryName(filename);
                    if (!string.IsNullOrEmpty(folder))
                        Directory.CreateDirectory(folder);
                    var stream = new FileStream(filename, overwrite ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                }
                catch (Exception ex)
                {
                    _writer = null;
                    Console.Error.WriteLine("Log file " + filename + " could not be opened: " + ex.Message);
                    return false;
                }
                if (writeHeader)
                    Write("START", $"---- {source} log started, process {Environment.ProcessId}, {Environment.OSVersion} ----");
                return true;
            }
        }

        public void DeInitialize()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }

        public void Debug(string format, params object[] args) => Add(LevelDebug, "DEBUG", Format(format, args));
        public void Debug(Exception ex) => Add(LevelDebug, "DEBUG", Join(null, ex));
        public void Info(string format, params object[] args) => Add(LevelInfo, "INFO", Format(format, args));
        public void Info(string message, Exception ex) => Add(LevelInfo, "INFO", Join(message, ex));
        public void Warning(string format, params object[] args) => Add(LevelWarning, "WARNING", Format(format, args));
        public void Warning(string message, Exception ex) => Add(LevelWarning, "WARNING", Join(message, ex));
        public void Warning(Exception ex, string message) => Add(LevelWarning, "WARNING", Join(message, ex));
        public void Error(string format, params object[] args) => Add(LevelError, "ERROR", Format(format, args));
        public void Error(string message, Exception ex) => Add(LevelError, "ERROR", Join(message, ex));
        public void Error(Exception ex) => Add(LevelError, "ERROR", Join(null, ex));

        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
                return format;
            if (format == null || format.IndexOf('{') < 0)
                return format + ": " + string.Join(", ", args);
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " " + string.Join(" ", args);
            }
        }

        private static string Join(string message, Exception ex)
            => ex == null ? message : (string.IsNullOrEmpty(message) ? ex.ToString() : message + ": " + ex);

        private void Add(int level, string levelName, string message)
        {
            if (level < Level)
                return;
            Write(levelName, message);
        }

        private void Write(string levelName, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Thread.CurrentThread.ManagedThreadId,3}] {levelName,-7} {message}";
            lock (_lock)
            {
                try
                {
                    _writer?.WriteLine(line);
                }
                catch (IOException)
                {
                }
            }
            if (EchoToConsole)
                Console.WriteLine(line);
        }
    }
}
