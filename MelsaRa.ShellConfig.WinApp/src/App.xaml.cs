using System;
using System.IO;
using System.Threading;
using System.Windows;

using MelsaRa.ShellConfig.Lib;
using MelsaRa.ShellConfig.Lib.TargetSystem;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShellConfig.WinApp
{
    /// <summary>
    /// Runs the configuration of the rescue system. The process stays after the window closes, so a
    /// desktop that ends can be started again; it ends through an explicit Shutdown.
    /// </summary>
    public partial class App : Application
    {
        public static readonly WindowsInstallations targetSystem = new WindowsInstallations();
        public static readonly Network network = new Network();
        public static readonly Screen screen = new Screen();
        public static readonly Partition partition = new Partition();
        public static readonly DriverLoader driverLoader = new DriverLoader();
        public static readonly BitLocker bitLocker = new BitLocker();

        public static bool AutomaticMode = false;

        /// <summary>True when running in the rescue image, which carries its programs under "Program Files\OOBC".</summary>
        public static bool IsBlueConImage { get; } = Directory.Exists(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty, "Program Files", "OOBC"));

        /// <summary>Ends an unattended run that has not handed over within ten minutes.</summary>
        private static Timer watchdog;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Internals.Log = new Log();
            Internals.Log.Initialize(Path.Combine(Path.GetTempPath(), "ShellConfig.log"), "ShellConfig", Log.LevelInfo, true, false, true);

            watchdog = new Timer(_ => { if (AutomaticMode) Dispatcher.BeginInvoke(() => Shutdown(1)); }, null, TimeSpan.FromMinutes(10), Timeout.InfiniteTimeSpan);

            new MainWindow(true).Show();
        }

        public static void DisarmWatchdog() => watchdog?.Dispose();
    }
}
