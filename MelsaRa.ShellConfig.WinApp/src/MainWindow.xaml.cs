/*
 * Runs the configuration window: once the window has loaded, a worker thread runs up to three
 * scan-and-automate passes over the App's component objects, logs a summary, and then makes the
 * drive letters match the target Windows installation. Each scan carries a callback that moves its
 * verdict onto the UI thread, where it sets one of three status controls. The action links let the
 * user pick an .inf folder, load those drivers and rescan. The continue button, or automatic mode
 * triggered by a marker file, uses HandOver to decide whether to start a desktop, a shell, both or
 * neither. A started desktop is watched through its Exited event, and one shared exit policy
 * chooses between restarting it and rebooting the PC.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Controls;

using MelsaRa.ShellConfig.Lib;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.ShellConfig.WinApp.UI.Dialogs;
using MelsaRa.ShellConfig.WinApp.UI.Support;
using MelsaRa.ShellConfig.WinApp.Properties;
using MelsaRa.ShellConfig.Lib.TargetSystem;

using MessageBox = System.Windows.MessageBox;

namespace MelsaRa.ShellConfig.WinApp
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the most recently started desktop process; every restart from the Exited handler
        /// replaces it.
        /// </summary>
        public static Process DesktopProcess = null;

        /// <summary>
        /// A single static instance serves every desktop exit, so whatever history OnExit keeps
        /// covers all restarts for the life of the process.
        /// </summary>
        private static readonly DesktopExitPolicy desktopExitPolicy = new DesktopExitPolicy();

        /// <summary>
        /// Set by the constructor, so it always refers to the most recently constructed window.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        /// <summary>
        /// This thread is not marked as background, so the process stays alive while the
        /// configuration passes run.
        /// </summary>
        Thread evaluateThread;

        /// <summary>
        /// The widest title width seen so far; it starts at 0, so the first positive width is
        /// always applied.
        /// </summary>
        double CurrentActualWidth = 0;

        /// <summary>
        /// Kept in a static field because the static Exited handler needs the path again to restart
        /// the desktop.
        /// </summary>
        static string desktopPathStarted;

        [DllImport("WinInet.dll", CharSet = CharSet.Auto)]
        public static extern bool InternetGetConnectedStateEx([MarshalAs(UnmanagedType.U4)] out Int32 lpdwFlags, StringBuilder lpszConnectionName, [MarshalAs(UnmanagedType.U4)] Int32 dwNameLen, [MarshalAs(UnmanagedType.U4)] Int32 dwReserved);

        /// <summary>
        /// Asks WinInet for the connection state; the return value is the only output
        /// EvaluateNetwork uses.
        /// </summary>
        public static bool IsConnectedToInternet(out Int32 connectionType, out string connectionName)
        {
            StringBuilder connectionNameBuffer = new StringBuilder(1024);
            // The buffer's capacity of 1024 is passed as the name length, and the reserved
            // argument must be 0.
            bool connectionStatus = InternetGetConnectedStateEx(out connectionType, connectionNameBuffer, connectionNameBuffer.Capacity, 0);
            connectionName = connectionNameBuffer.ToString();
            return connectionStatus;
        }

        /// <summary>
        /// Sets the target OS status from the number of Windows installations found;
        /// ScanAndEvaluate passes it as the target system's callback.
        /// </summary>
        public void EvaluateTarget()
        {
            // BeginInvoke queues the work on the UI thread and returns at once, so the worker
            // thread never touches the controls directly.
            this.Dispatcher.BeginInvoke(() =>
            {
                // Kein Windows (System) gefunden
                if (App.targetSystem.WindowsList.Count == 0)
                {
                    TargetOSStatusControl.Text = Properties.Resources.NoWindowsFound;
                    TargetOSStatusControl.Status = StatusEnum.Error;
                    // The action link is offered only in this case, and TargetOS_Action handles it
                    // by loading storage drivers.
                    TargetOSStatusControl.ActionText = Properties.Resources.Driver_LoadStorage;

                    return;
                }

                // Windows (System) gefunden oder Anzahl größer 1
                TargetOSStatusControl.ActionText = null;
                // With two or more installations the status is a warning and no target root is
                // set.
                if (App.targetSystem.WindowsList.Count > 1)
                {
                    TargetOSStatusControl.Text = Properties.Resources.MoreThanOneWindowsFound;
                    TargetOSStatusControl.Status = StatusEnum.Warning;

                    return;
                }

                // Windows (System) gefunden
                TargetOSStatusControl.Text = $"{Properties.Resources.WindowsFound} {App.targetSystem.WindowsList.First().Title} ({App.targetSystem.WindowsList.First().Fullpath})";
                // Only with exactly one installation does the status become OK and SetTargetRoot
                // point at that installation's Fullpath; this runs later on the UI thread, after
                // the scan has returned.
                TargetOSStatusControl.Status = StatusEnum.OK;

                // Target setzen
                App.targetSystem.SetTargetRoot(App.targetSystem.WindowsList.First().Fullpath);
            }, []);
        }

        /// <summary>
        /// Checks are made in order: no devices, then internet reachable, then any IP assigned,
        /// then a plain no-network warning.
        /// </summary>
        public void EvaluateNetwork()
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                // No network devices
                if (App.network.NetworkDevices.Count == 0)
                {
                    NetworkStatusControl.Text = Properties.Resources.NoNetworkDevices;
                    NetworkStatusControl.Status = StatusEnum.Warning;
                    NetworkStatusControl.ActionText = Properties.Resources.Driver_LoadNetwork;

                    return;
                }

                // Network device(s)
                NetworkStatusControl.ActionText = null;
                // A connected state from WinInet is enough for OK, even if no device reports an IP
                // address.
                if (IsConnectedToInternet(out int type, out string name))
                {
                    NetworkStatusControl.Text = Properties.Resources.NetworkAndInternetOK;
                    NetworkStatusControl.Status = StatusEnum.OK;

                    return;
                }

                // Network device(s) with an IP address assigned
                var ipAssigned = App.network.NetworkDevices.Select(device =>
                {
                    var config = device.Configuration;
                    if (config is null)
                        return false;

                    // A device with a null Configuration counts as having no IP address.
                    return config.IPAddress.Any();
                });
                // The Select is lazy and Any stops at the first device that has an address.
                if (ipAssigned.Any(assigned => assigned))
                {
                    NetworkStatusControl.Text = Properties.Resources.NetworkAndNoInternet;
                    NetworkStatusControl.Status = StatusEnum.Warning;

                    return;
                }

                // This point is reached when devices exist but none has an address and there is no
                // connection.
                NetworkStatusControl.Text = Properties.Resources.NoNetwork;
                NetworkStatusControl.Status = StatusEnum.Warning;
            }, []);
        }

        /// <summary>
        /// Shows OK only when the screen object reports its optimal settings as applied; otherwise
        /// it shows a warning that better settings are available.
        /// </summary>
        private void EvaluateScreen()
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                // Target screen resolution found
                if (App.screen.OptimalSettings)
                {
                    ScreenStatusControl.Text = Properties.Resources.OptimalScreenConfig;
                    ScreenStatusControl.Status = StatusEnum.OK;

                    return;
                }

                // Target screen resolution not found
                ScreenStatusControl.Text = Properties.Resources.OptimalScreenConfigAvailable;
                ScreenStatusControl.Status = StatusEnum.Warning;
            }, []);
        }

        /// <summary>
        /// When false, the continue button only closes this window and hands over to nothing.
        /// </summary>
        bool firstCall = true;

        public MainWindow(bool _firstCall)
        {
            this.firstCall = _firstCall;

            InitializeComponent();

            // Instance is assigned after InitializeComponent, so code that reaches the window
            // through it finds the controls already built.
            MainWindow.Instance = this;
        }

        private void TargetOS_Click(object sender, RoutedEventArgs e)
        {
            TargetOSDialog dialog = new TargetOSDialog();
            // The dialogs are modal, so the main window stays blocked until they close.
            dialog.ShowDialog();
        }

        private void Network_Click(object sender, RoutedEventArgs e)
        {
            NetworkDialog dialog = new NetworkDialog();
            dialog.ShowDialog();
        }

        private void Screen_Click(object sender, RoutedEventArgs e)
        {
            ScreenDialog dialog = new ScreenDialog();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Partitions are rescanned before the target system, the same order RunConfiguration uses.
        /// </summary>
        private void TargetOS_Action(object sender, RoutedEventArgs e)
        {
            // Load drivers for hard drive detection
            // after this, the next automatic configuration run will find the target's Windows installation
            LoadDriversForPurpose(() =>
            {
                // Scan for the required partitions and evaluate the result
                ScanAndEvaluate(App.partition, null);

                // Scan the Windows (System) and evaluate the result
                ScanAndEvaluate(App.targetSystem, EvaluateTarget);
            });
        }

        /// <summary>
        /// Loads network drivers, then rescans only the network object, whose callback refreshes
        /// the network status.
        /// </summary>
        private void Network_Action(object sender, RoutedEventArgs e)
        {
            // Load drivers for network adapter detection
            // after this, the next automatic configuration run will find the target's Network device(s)
            LoadDriversForPurpose(() =>
            {
                // Scan the Network device(s) and evaluate the result
                ScanAndEvaluate(App.network, EvaluateNetwork);
            });
        }

        /// <summary>
        /// Asks for an .inf file, loads every driver in its folder on a background thread, runs the
        /// rescan there and then reports the counts.
        /// </summary>
        private void LoadDriversForPurpose(Action rescan)
        {
            OpenFileDialog dialog = new()
            {
                Title = Properties.Resources.Driver_ChooseInf,
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = ".inf",
                Filter = "INF (.inf)|*.inf",
                InitialDirectory = @"x:\"
            };

            // A cancelled dialog does nothing: no drivers are loaded and no rescan runs.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // Only the folder is used, so all drivers beside the chosen .inf are offered to
            // DriverLoader, not just that file.
            string folder = Path.GetDirectoryName(dialog.FileName);
            Internals.Log?.Info($"Loading the drivers in '{folder}' on request");

            // The thread is a background thread, so it does not keep the app alive; the rescan's
            // callbacks reach the UI through their own BeginInvoke.
            new Thread(() =>
            {
                var result = DriverLoader.LoadDriversFrom(folder, false, false);
                rescan.Invoke();

                // For example, Installed 3 of Found 5 selects the loaded message with 3, 5 and the
                // folder; Installed 0 selects the none-loaded text.
                string message = result.Installed > 0
                    ? string.Format(Properties.Resources.Driver_Loaded, result.Installed, result.Found, folder)
                    : string.Format(Properties.Resources.Driver_NoneLoaded, folder);

                // The message box opens on the UI thread, owned by this window, after the rescan
                // has finished.
                this.Dispatcher.BeginInvoke(() => MessageBox.Show(this, message, Properties.Resources.Driver_Title));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Keeps the three status titles aligned on the widest title seen; for example, calls with
        /// 80, 120 and 100 leave every title at 120.
        /// </summary>
        public void SetActualWithOfTitle(double actualWidth)
        {
            if (actualWidth > CurrentActualWidth)
            {
                CurrentActualWidth = actualWidth;

                TargetOSStatusControl.SetTitleWidth(actualWidth);
                NetworkStatusControl.SetTitleWidth(actualWidth);
                ScreenStatusControl.SetTitleWidth(actualWidth);
            }
        }

        /// <summary>
        /// Hands control to the desktop and/or shell, or ends the app, depending on which
        /// executables exist.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string desktopPath = @"x:\Program Files\OOBC\OODesktop.exe";
            string shellPath = @"x:\Program Files\OOBC\OOBlueConShell.exe";

            // On a later call this window only closes, and nothing is started or shut down.
            if (!this.firstCall)
            {
                this.Close();
                return;
            }

            // Only existence is checked here; the choice of what to start comes from
            // HandOver.Decide.
            var hasDesktop = File.Exists(desktopPath);
            var hasShell = File.Exists(shellPath);

            // Decide what we may hand over to - decisions are in HandOver so they can be tested
            var plan = HandOver.Decide(hasDesktop, hasShell);

            // If a desktop or shell is running, all settings have been applied - disarm the watchdog
            if (plan.KeepRunning)
            {
                // The watchdog is disarmed before any process starts and only when something will
                // keep running.
                App.DisarmWatchdog();
            }

            // Start the desktop process
            if (plan.StartDesktop)
            {
                StartDesktop(desktopPath);
            }

            // Start the shell process
            if (plan.StartShell)
            {
                Internals.Log?.Info("Starting shell: " + shellPath);
                // Unlike the desktop, the shell is started without an Exited handler, so it is not
                // restarted when it ends.
                System.Diagnostics.Process.Start(shellPath);
            }

            // When nothing keeps running, the whole application shuts down instead of only closing
            // this window.
            if (plan.KeepRunning)
            {
                this.Close();
            }
            else
            {
                Internals.Log?.Info("No desktop or shell to hand over to - configuration finished, exiting.");
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Reboots through WMI's Win32Shutdown on Win32_OperatingSystem.
        /// </summary>
        private static void Restart()
        {
            ManagementClass OpSys = new ManagementClass("Win32_OperatingSystem");
            OpSys.Get();
            // EnablePrivileges asks WMI to enable the calling token's privileges, which the
            // shutdown call needs.
            OpSys.Scope.Options.EnablePrivileges = true;
            ManagementBaseObject methodParams = OpSys.GetMethodParameters("Win32Shutdown");
            // The value 6 is Reboot (2) plus Force (4) from the legend, so open applications are
            // not waited for.
            methodParams["Flags"] = "6"; // (Logoff = 0, Shutdown = 1, Reboot = 2, Force = 4, Power-off = 8)
            methodParams["Reserved"] = "0";

            //Execute the Method
            foreach (ManagementObject Settings in OpSys.GetInstances())
            {
                // The method is invoked on each OS instance returned; normally there is one.
                Settings.InvokeMethod("Win32Shutdown", methodParams, null);
            }
        }

        /// <summary>
        /// Remembers the path and starts the desktop with exit monitoring; the Exited handler calls
        /// it again for restarts.
        /// </summary>
        private static void StartDesktop(string desktopPath)
        {
            Internals.Log?.Info("Starting desktop: " + desktopPath);

            desktopPathStarted = desktopPath;
            DesktopProcess = new System.Diagnostics.Process();
            DesktopProcess.StartInfo.FileName = desktopPath;
            // The handler is attached and EnableRaisingEvents is set before Start, so even an
            // immediate exit raises Exited.
            DesktopProcess.Exited += DesktopProcess_Exited;
            DesktopProcess.EnableRaisingEvents = true;
            DesktopProcess.Start();
        }

        /// <summary>
        /// Without a SynchronizingObject, Process raises Exited on a thread-pool thread, so this
        /// handler only logs and starts processes and touches no UI.
        /// </summary>
        private static void DesktopProcess_Exited(object sender, EventArgs e)
        {
            // If the sender is not a Process, -1 stands in for the exit code when the policy is
            // asked.
            int exitCode = sender is Process process ? process.ExitCode : -1;

            switch (desktopExitPolicy.OnExit(exitCode, DateTime.UtcNow))
            {
                case DesktopExitPolicy.Action.DesktopRequestedReboot:
                    Internals.Log?.Info("The desktop is shutting the PC down or restarting it.");
                    break;

                // StartDesktop creates a fresh Process with this same handler, so each restart is
                // watched again.
                case DesktopExitPolicy.Action.RestartDesktop:
                    Internals.Log?.Warning($"The desktop ended unexpectedly (exit code {exitCode}); starting it again.");
                    StartDesktop(desktopPathStarted);
                    break;

                // Every action other than the two above ends in a PC reboot.
                default:
                    // It keeps dying - reboot
                    Internals.Log?.Error($"The desktop ended {desktopExitPolicy.MaxRestarts} times within {desktopExitPolicy.Window.TotalSeconds:0} seconds (last exit code {exitCode}); restarting the PC.");
                    Restart();
                    break;
            }
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            // Reboots at once through the same WMI call the exit policy uses.
            MainWindow.Restart();
        }

        /// <summary>
        /// Makes the drive letters on this system match the mount points recorded for the target Windows installation.
        /// </summary>
        /// <returns>true when a drive letter had to be changed</returns>
        private bool FixupDriveLetters()
        {
            // Exactly one Windows installation is the target - anything else is ambiguous
            if (App.targetSystem.WindowsList.Count != 1)
            {
                // With zero or several installations, no letters are touched and false is
                // returned.
                Internals.Log?.Info($"FixupDriveLetters: skipped, {App.targetSystem.WindowsList.Count} Windows installations found (exactly one is required).");
                return false;
            }

            // Maps each partition identity on this system to its volume name, so a recorded mount
            // point can be matched to the volume now holding that partition.
            var volumesOnSystem = VolumeLocator.GetVolumesByPartitionIdentity(message => Internals.Log?.Debug("FixupDriveLetters: " + message));
            Internals.Log?.Info($"FixupDriveLetters: {volumesOnSystem.Count} partition volume(s) identified");

            // The drive letters the target assigns to its own devices
            var mountPointsOnTarget = App.targetSystem.WindowsList[0].MountedDevices
                .Where(device => device.Type != MountedDevice.DeviceType.Undefined && !string.IsNullOrEmpty(device.MountPoint))
                .Select(device => device.MountPoint + "\\")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Becomes true once any letter has been rebound; RunConfiguration then rescans the
            // target system.
            bool changed = false;

            // The drive this program runs from - never move that
            string osDriveLetter = null;
            // If the program's root cannot be found, osDriveLetter stays null and the OS-drive
            // checks below are skipped.
            try
            {
                osDriveLetter = Path.GetPathRoot(System.AppContext.BaseDirectory);
            }
            catch { }

            // For example, if the target records C: for partition P, and here C: is bound to
            // volume V1 while P is volume V2, C:\ is released, bound to V2, and V2's other letters
            // are released.
            foreach (var device in App.targetSystem.WindowsList[0].MountedDevices)
            {
                // X: is skipped along with undefined and empty entries; it is protected again
                // below as the RAM disk.
                if (device.Type == MountedDevice.DeviceType.Undefined || device.MountPoint is null || device.MountPoint == "" || device.MountPoint == "X:")
                    continue;

                string mountPoint = device.MountPoint + "\\";

                // Compared as roots in the same "C:\" form that GetPathRoot returns.
                if (osDriveLetter != null && string.Equals(mountPoint, osDriveLetter, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!volumesOnSystem.TryGetValue(device.PartitionIdentity, out string targetVolume))
                {
                    // The partition is not attached here (for example a recovery partition) - leave it alone
                    Internals.Log?.Info($"FixupDriveLetters: {mountPoint} belongs to a partition that is not present here ({device.PartitionIdentity}); skipped.");
                    continue;
                }

                // A null result means the letter is free now, so there is no binding to release.
                string currentVolume = NativeMethods.GetVolumeNameForVolumeMountPoint(mountPoint);

                // When the letter is already bound to the target's partition, nothing changes for
                // this device.
                if (string.Equals(currentVolume, targetVolume, StringComparison.OrdinalIgnoreCase))
                    continue; // Already the right partition

                // DeleteVolumeMountPointW removes only the binding, not the volume behind it, so the
                // volume can be mounted at the desired letter afterwards. There is no atomic swap.
                if (currentVolume is not null && !NativeMethods.DeleteVolumeMountPointW(mountPoint))
                {
                    // If releasing fails, the letter keeps its old volume and the device is
                    // skipped.
                    Internals.Log?.Warning($"FixupDriveLetters: releasing {mountPoint} failed (error {Marshal.GetLastWin32Error()}); leaving it as it is.");
                    continue;
                }

                if (!NativeMethods.SetVolumeMountPointW(mountPoint, targetVolume))
                {
                    // The error is read straight away, before logging or the restore attempt can
                    // replace the last Win32 error.
                    int error = Marshal.GetLastWin32Error();
                    Internals.Log?.Error($"FixupDriveLetters: assigning {mountPoint} to {targetVolume} failed (error {error}).");

                    // Restore the original binding so the drive letter is not left unassigned
                    if (currentVolume is not null && !NativeMethods.SetVolumeMountPointW(mountPoint, currentVolume))
                        Internals.Log?.Error($"FixupDriveLetters: restoring {mountPoint} to {currentVolume} failed as well (error {Marshal.GetLastWin32Error()}). The drive letter is now unassigned.");

                    // After a failed bind, changed is not set, even when the old binding was
                    // restored.
                    continue;
                }

                // From here the volume has the target letter, but it may still hold its earlier
                // letters.
                changed = true;
                Internals.Log?.Info($"FixupDriveLetters: {mountPoint} -> {targetVolume}");

                // Release the other letters the volume still holds. Only letters that are not in use
                // by the target, the RAM disk or the OS drive are removed.
                foreach (var letter in NativeMethods.GetDriveLettersOfVolume(targetVolume))
                {
                    // The letter that was just assigned is kept.
                    if (string.Equals(letter, mountPoint, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Letters the target records are kept, because their own device entries in the
                    // outer loop set them.
                    if (mountPointsOnTarget.Contains(letter))
                        continue; // A target letter - it gets fixed on its own in the list

                    if (string.Equals(letter, @"X:\", StringComparison.OrdinalIgnoreCase))
                        continue; // RAM disk

                    if (osDriveLetter != null && string.Equals(letter, osDriveLetter, StringComparison.OrdinalIgnoreCase))
                        continue; // OS drive

                    // Only the binding is removed; a failure is logged and the loop goes on.
                    if (NativeMethods.DeleteVolumeMountPointW(letter))
                        Internals.Log?.Info($"FixupDriveLetters: released {letter}, previously also assigned to {targetVolume}");
                    else
                        Internals.Log?.Warning($"FixupDriveLetters: releasing the extra letter {letter} of {targetVolume} failed (error {Marshal.GetLastWin32Error()}).");
                }
            }

            // True if at least one letter was rebound.
            return changed;
        }

        /// <summary>
        /// Logs the result of the hardware scans, one line per fact.
        /// </summary>
        private static void LogConfigurationSummary()
        {
            // Without a logger nothing is computed.
            if (Internals.Log is null)
                return;

            // Any exception here is logged at debug level only, so a failed summary never stops
            // the configuration.
            try
            {
                // Sums the device lists of every PnP class; for example, classes holding 3 and 4
                // devices give 7.
                int deviceCount = App.driverLoader.PnPClassNames_Device.Sum(entry => entry.Value.Count);
                // Devices whose Driver is null are counted as having no driver.
                int withoutDriver = App.driverLoader.PnPClassNames_Device.SelectMany(entry => entry.Value).Count(device => device.Driver is null);
                Internals.Log.Info($"Devices: {deviceCount} in {App.driverLoader.PnPClassNames_Device.Count} classes, {withoutDriver} without a driver");

                Internals.Log.Info($"Windows installations found: {App.targetSystem.WindowsList.Count}");
                foreach (var windows in App.targetSystem.WindowsList)
                    Internals.Log.Info($"  {windows.Title} build {windows.Build} {windows.Edition} at {windows.Fullpath}, {windows.MountedDevices.Count} mounted device(s)");

                Internals.Log.Info($"Network devices: {App.network.NetworkDevices.Count}");
                Internals.Log.Info($"Screen: optimal settings = {App.screen.OptimalSettings}");
            }
            catch (Exception ex)
            {
                Internals.Log.Debug("Configuration summary could not be assembled: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the configuration off the UI thread so the window stays responsive while it scans.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Start evaluation thread
            evaluateThread = new Thread(() =>
            {
                // Only a successful run can trigger the hand-over; when RunConfiguration returns
                // false, the window waits for the user.
                if (RunConfiguration())
                {
                    // Automatic mode
                    if (App.AutomaticMode)
                    {
                        // App.AutomaticMode is read after RunConfiguration, which may have just
                        // set it from the marker file; Invoke runs the button handler on the UI
                        // thread and waits for it.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            Button_Click(null, null);
                        }));
                    }
                }
            });

            evaluateThread.Start();
        }

        /// <summary>
        /// Runs the repeated scan passes, drive-letter fixup and automatic-mode check, and returns
        /// false if any of them throws outside ScanAndEvaluate.
        /// </summary>
        public bool RunConfiguration()
        {
            // The fallback title is set before any scan, so installations scanned in this run that
            // have no readable title get the localized text.
            Lib.TargetSystem.WindowsSystem.UnknownTitle = Properties.Resources.UnknownOS;

            try
            {
                // Run the scans again while they still change the configuration, at most three times
                bool changed = false;
                // changed collects results across passes and is never cleared, so a change in pass
                // 1 keeps the loop going for all 3 passes, while no change in pass 1 ends it after
                // one.
                int round = 3;
                int pass = 0;
                do
                {
                    Internals.Log?.Info($"Configuration pass {++pass} of at most 3 starting");
                    // The order matters for the pass: drivers first, then BitLocker, partitions,
                    // target system, network and screen.
                    changed |= ScanAndEvaluate(App.driverLoader, null);
                    changed |= ScanAndEvaluate(App.bitLocker, null);
                    changed |= ScanAndEvaluate(App.partition, null);
                    changed |= ScanAndEvaluate(App.targetSystem, EvaluateTarget);
                    changed |= ScanAndEvaluate(App.network, EvaluateNetwork);
                    changed |= ScanAndEvaluate(App.screen, EvaluateScreen);

                    // Counts down from 3, so the loop ends at zero whatever changed says.
                    round -= 1;
                } while (changed && round > 0);

                // Log what the scans found
                LogConfigurationSummary();

                // Make the drive letters match the partitions, then scan again what depends on them
                if (FixupDriveLetters())
                {
                    // The target system is rescanned only after letters moved, because its paths
                    // depend on them.
                    ScanAndEvaluate(App.targetSystem, EvaluateTarget);
                }
                // Partitions are rescanned every time, whether or not any letters moved.
                ScanAndEvaluate(App.partition, null);

                // Check for automatic mode
                if (App.IsBlueConImage)
                {
                    // The marker is looked for only when App.IsBlueConImage is set.
                    foreach (DriveInfo d in DriveInfo.GetDrives())
                    {
                        // The marker must be at the root of a drive; the first drive that has it
                        // turns on automatic mode.
                        string markerfilename = System.IO.Path.Combine(d.Name, "OOBTD_AUTOMATIC");
                        if (File.Exists(markerfilename))
                        {
                            App.AutomaticMode = true;
                            break;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // A failure here is logged, and the user sees a message box only outside automatic
                // mode.
                Internals.Log?.Error(ex);

                if (App.AutomaticMode == false)
                {
                    this.Dispatcher.Invoke(() => MessageBox.Show(ex.Message));
                }

                return false;
            }
        }

        /// <summary>
        /// Scans one component and lets it apply its settings, returning whether Automate reported
        /// a change; exceptions are caught, so a failure counts as no change.
        /// </summary>
        private bool ScanAndEvaluate(Lib.Base configBase, Lib.Base.OnFinished onFinished)
        {
            bool result = false;
            string name = configBase.GetType().Name;

            try
            {
                // The callback is stored on the object before Scan and Automate run; null leaves
                // the object without one.
                configBase._onFinished = onFinished;

                configBase.Scan();

                // Automate runs only after Scan completes without throwing.
                result = configBase.Automate();

                Internals.Log?.Info(name + ": scanned" + (result ? ", configuration changed" : string.Empty));
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"{name}: {ex.GetType().Name}: {ex.Message}");
                Internals.Log?.Error(ex);

                // Outside automatic mode the error is shown synchronously on the UI thread, with
                // the type name as the caption, and the worker waits until the box is closed.
                if (App.AutomaticMode == false)
                    this.Dispatcher.Invoke(() => MessageBox.Show(ex.Message, configBase.GetType().ToString()));
            }

            // Returns false after any exception, so a failing component never extends the pass
            // loop.
            return result;
        }
    }
}
