// Stand-in for the maker's MelsaRa.Shared.Lib (not available): starting programs and shutting Windows down.
using System;
using System.Diagnostics;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Support
{
    public static class ProcessManager
    {
        public class Parameters
        {
            public bool RunAsAdmin { get; set; }
            public string[] Args { get; set; }
            public string WorkingDirectory { get; set; }
        }

        /// <summary>Starts the program; null when it could not be started.</summary>
        public static Process StartProcess(string fileName, Parameters parameters)
        {
            parameters ??= new Parameters();
            var info = new ProcessStartInfo(fileName)
            {
                UseShellExecute = parameters.RunAsAdmin || OperatingSystem.IsWindows(),
                WorkingDirectory = parameters.WorkingDirectory ?? string.Empty,
                // The callers quote each argument as for one command line.
                Arguments = string.Join(" ", parameters.Args ?? Array.Empty<string>())
            };
            if (parameters.RunAsAdmin)
                info.Verb = "runas";
            try
            {
                Internals.Log?.Info($"Starting {fileName} {info.Arguments}");
                return Process.Start(info);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Process could not be started: " + fileName, ex);
                return null;
            }
        }

        public static void Restart(bool force) => RunShutdown("/r", force);

        public static void Shutdown(bool force) => RunShutdown("/s", force);

        /// <summary>In the recovery environment (WinPE/WinRE) wpeutil powers the machine off.</summary>
        public static void ShutdownWinRE(bool force)
        {
            if (StartProcess("wpeutil.exe", new Parameters { Args = new[] { "shutdown" } }) == null)
                Shutdown(force);
        }

        private static void RunShutdown(string mode, bool force)
        {
            StartProcess("shutdown.exe", new Parameters { Args = force ? new[] { mode, "/t", "0", "/f" } : new[] { mode, "/t", "0" } });
        }
    }
}
