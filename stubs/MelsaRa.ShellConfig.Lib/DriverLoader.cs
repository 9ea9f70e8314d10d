// Stand-in for the maker's MelsaRa.ShellConfig.Lib (not available): the devices of this system by class, and loading drivers with drvload.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShellConfig.Lib
{
    public class DriverLoader : Base
    {
        public class Device
        {
            /// <summary>The service that drives the device, null when none is installed.</summary>
            public string Driver { get; init; }
        }

        public sealed record Result(int Found, int Installed);

        /// <summary>The folder the build copies the host's drivers to (OODRV on the image root).</summary>
        public static string DriverStore => Path.Combine(Path.GetPathRoot(AppContext.BaseDirectory) ?? string.Empty, "OODRV");

        private static readonly HashSet<string> loadedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, List<Device>> PnPClassNames_Device { get; } = new Dictionary<string, List<Device>>();

        protected override void Read()
        {
            PnPClassNames_Device.Clear();
            foreach (var entity in Wmi(@"root\CIMV2", "SELECT PNPClass, Service FROM Win32_PnPEntity"))
            {
                string className = entity["PNPClass"] as string ?? string.Empty;
                if (!PnPClassNames_Device.TryGetValue(className, out var devices))
                    PnPClassNames_Device[className] = devices = new List<Device>();
                devices.Add(new Device { Driver = entity["Service"] as string });
            }
        }

        /// <summary>Loads the drivers of the image's driver store once, while devices are without a driver.</summary>
        public override bool Automate()
        {
            bool missing = PnPClassNames_Device.Values.Any(list => list.Any(device => device.Driver is null));
            if (!missing || !Directory.Exists(DriverStore) || !loadedFolders.Add(DriverStore))
                return false;
            return LoadDriversFrom(DriverStore, true, false).Installed > 0;
        }

        /// <summary>Loads every INF in the folder with drvload; no caller asks for pnputil.</summary>
        public static Result LoadDriversFrom(string folder, bool recursive, bool usePnpUtil)
        {
            var infs = Directory.GetFiles(folder, "*.inf", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            int installed = 0;
            foreach (string inf in infs)
            {
                int exitCode = Run("drvload.exe", $"\"{inf}\"");
                Internals.Log?.Info($"Driver {inf}: exit code {exitCode}");
                if (exitCode == 0)
                    installed++;
            }
            return new Result(infs.Length, installed);
        }

        private static int Run(string tool, string arguments)
        {
            var startInfo = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, CreateNoWindow = true };
            using var process = Process.Start(startInfo);
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
