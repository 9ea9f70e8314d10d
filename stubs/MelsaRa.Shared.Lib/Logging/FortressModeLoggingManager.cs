// Stand-in for the maker's MelsaRa.Shared.Lib (not available): logging of a program that runs in the recovery environment (FortressMode).
using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.Shared.Lib.Base.Logging
{
    /// <summary>Logs go to a writable temp folder and are copied back to the (maybe read-only) start folder on exit.</summary>
    public static class FortressModeLoggingManager
    {
        public sealed class InitializationResult
        {
            /// <summary>The folder the logs are written to; null when no writable folder was found.</summary>
            public string ValidatedPath { get; init; }
        }

        private static string _originalPath;
        private static string _loggingPath;
        private static readonly List<string> _logFiles = new List<string>();

        public static InitializationResult InitializeForFortressMode(string startupPath, params string[] logFileNames)
        {
            _originalPath = startupPath;
            _logFiles.Clear();
            _logFiles.AddRange(logFileNames ?? Array.Empty<string>());
            _loggingPath = null;
            foreach (string candidate in new[] { Path.Combine(Path.GetTempPath(), "FortressModeLogs"), startupPath })
            {
                if (!string.IsNullOrEmpty(candidate) && IsWritable(candidate))
                {
                    _loggingPath = candidate;
                    break;
                }
            }
            return new InitializationResult { ValidatedPath = _loggingPath };
        }

        public static void LogInitialization()
        {
            Internals.Log?.Info($"FortressMode logging: writing to '{_loggingPath ?? "(none)"}', copied to '{_originalPath}' on exit; files: {string.Join(", ", _logFiles)}");
        }

        /// <summary>Copies the log files to the start folder; returns how many were copied.</summary>
        public static int CopyLogsOnExit() => CopyLogsTo(_originalPath);

        /// <summary>Copies the log files next to the backup of a failed run; returns how many were copied.</summary>
        public static int CopyLogsAfterFailedRun(string backupFilename)
        {
            string folder = string.IsNullOrEmpty(backupFilename) ? null : Path.GetDirectoryName(backupFilename);
            return CopyLogsTo(folder);
        }

        private static int CopyLogsTo(string folder)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(_loggingPath)
                || string.Equals(Path.GetFullPath(folder), Path.GetFullPath(_loggingPath), StringComparison.OrdinalIgnoreCase))
                return 0;
            int copied = 0;
            foreach (string name in _logFiles)
            {
                string source = Path.Combine(_loggingPath, name);
                try
                {
                    if (!File.Exists(source))
                        continue;
                    Directory.CreateDirectory(folder);
                    using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var output = new FileStream(Path.Combine(folder, name), FileMode.Create, FileAccess.Write))
                        input.CopyTo(output);
                    copied++;
                }
                catch (Exception ex)
                {
                    Internals.Log?.Warning($"FortressMode logging: '{source}' could not be copied to '{folder}': {ex.Message}");
                }
            }
            return copied;
        }

        private static bool IsWritable(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string probe = Path.Combine(folder, ".write-probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
