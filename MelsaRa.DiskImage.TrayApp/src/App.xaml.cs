/*
 * Runs the startup and exit of a WPF tray application. Startup registers exception handlers,
 * migrates settings, sets up logging, parses the command line, applies the UI language, then loads
 * configuration, checks the OS and the arguments, and enforces a single running instance. Only
 * then does it reconcile the autostart entry and start the main window. Every failed step logs,
 * shows a dialog unless the app was launched in the background, and ends through SafeShutdown. On
 * exit the log is closed and, in Fortress mode, log files are copied afterwards.
 */
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Support;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Windows;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using DImgResources = MelsaRa.DiskImage.Resources.Properties.Resources;
using TrayAppResources = MelsaRa.DiskImage.Resources.Properties.TrayApp;

namespace MelsaRa.DiskImage.TrayApp;

/// <summary>
/// Interaktionslogik für "App.xaml"
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Guards against a second running tray; it is checked late in startup and released in
    /// SafeShutdown.
    /// </summary>
    private readonly SingleInstance SingleInstance = new SingleInstance(SharedGlobals.TrayAppSingleInstanceGuid);

    /// <summary>
    /// Holds defaults until ParseParameters fills it; InitLanguage and every error path read it,
    /// the error paths to decide whether a dialog may be shown.
    /// </summary>
    private static AppParameters _params = new AppParameters();
    private AppResourceManager _appResourceManager = new AppResourceManager();
    private BasicUserSettings _basicUserSettings = new BasicUserSettings();
    /// <summary>
    /// Stays null unless every startup check has passed.
    /// </summary>
    private MainWindow? _mainWnd { get; set; }

    /// <summary>
    /// Creates a log only when file-based logging is enabled or Fortress mode is active; otherwise
    /// Internals.Log is left untouched, which is why every log call uses the null-conditional
    /// operator.
    /// </summary>
    private void InitLog()
    {
        //Reinitialize Log using new current log level
        if (GlobalSettings.CheckLogEnabledFromFile || SharedConfig.IsFortressMode)
        {
            // Initialize FortressMode-specific logging paths
            if (SharedConfig.IsFortressMode)
            {
                // The startup path is the fallback whenever the manager returns no validated path.
                var originalPath = SharedConfig.StartupPath;
                var loggingResult = FortressModeLoggingManager.InitializeForFortressMode(originalPath,
                    "JalbeVo.log", "JalbeVoEngine.log");

                SharedConfig.LoggingPath = loggingResult.ValidatedPath ?? originalPath;
                // Don't log here - logging system not initialized yet
            }

            // The log must exist before LogInitialization below so that the Fortress mode paths
            // can be written to it.
            Internals.Log = new Log();
            Internals.Log?.Initialize(SharedConfig.TrayAppLoggingFilename, "LORRANIA", SharedConfig.GlobalSettings.LogLevel, false, false, true);

            // Log file paths now that logging is initialized
            if (SharedConfig.IsFortressMode)
            {
                FortressModeLoggingManager.LogInitialization();
            }
        }

        // Clean up legacy logs from startup path
        SharedConfig.CleanupLegacyLogsInStartupPath();
    }

    /// <summary>
    /// Reads user settings straight from their config file, because shared configuration is loaded
    /// only later in startup.
    /// </summary>
    private void InitLanguage()
    {
        _basicUserSettings.Init(SharedConfig.UserSettings.GetConfigFilename());

        // Do not take the language from Config as Config is not initialized yet
        UICulture.SetCurrentCulture(!string.IsNullOrEmpty(_params.LangCode)
            ? SettingsBase.ConvertLangCodeToCulture(_params.LangCode)
            : _basicUserSettings.LanguageCulture, null);

        // Finish is called after all placeholders are added and before the set is handed to the
        // resource manager, which then substitutes them in resource texts.
        var replacements = new AppResourceManager.ReplacementTexts();
        replacements.AddReplacement("#APPNAME#", "O&O DiskImage");
        replacements.AddReplacement("#APPNAMEFULL#", SharedGlobals.ApplicationNameFull);
        replacements.AddReplacement("#REGWIZARD#", "O&O RegWizard");
        replacements.AddReplacement("#BLUECON#", "O&O BlueCon");
        replacements.AddReplacement("#HOMEURI#", SharedGlobals.HomePageURI);
        replacements.AddReplacement("#FORTRESSMODE#", DImgResources.FortressMode);
        replacements.AddReplacement("#COMPANY#", "O&O");
        replacements.Finish();
        _appResourceManager.SetReplacements(replacements);
    }

    /// <summary>
    /// The order matters: the log exists before anything reports, the parameters are parsed before
    /// InitLanguage reads LangCode, and the language is set before any error dialog is shown.
    /// </summary>
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Catches exceptions from later UI-thread work; exceptions thrown directly in this method
        // are caught by the try block below.
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;

        // Only logs; this handler does not stop the process from ending after a non-UI-thread
        // exception.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, args) => Internals.Log?.Error("Unhandled exception on a non-UI thread; the tray application will exit",
                args.ExceptionObject as Exception ?? new InvalidOperationException(args.ExceptionObject?.ToString() ?? "unknown"));
        // SetObserved keeps a faulted task that nobody awaited from being escalated after it has
        // been logged.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Internals.Log?.Error("Unobserved task exception", args.Exception);
            args.SetObserved();
        };

        // Any exception thrown in the steps below is logged, reported unless running in the
        // background, and ends the application.
        try
        {
            // Migrate legacy settings files.
            LegacyStateMigration.MigrateSettingsFiles();

            //Init Log
            InitLog();

            // Routes pipe-trust messages to the error log; set after InitLog so a log can already
            // exist.
            PipeServerTrust.Log = message => Internals.Log?.Error(message);

            // Written only if InitLog created a log.
            Internals.Log?.Info("{0} Version {1} started", "O&O DiskImage Premium Tray", Product.VersionString);

            // Parse command line parameters
            bool bCmdLineOk = _params.ParseParameters(e.Args);

            //Init Language
            InitLanguage();

            NativeWindowFrame.Enable();

            //Shared Configuration
            if (!SharedConfig.Load(force: true))
            {
                // In background mode the failure is only logged, without a dialog.
                Internals.Log?.Error("Application configuration failed to initialize: application will be shut down");

                if (!_params.RunApplicationInBackground)
                    MessageBoxEx.Show(DImgResources.Error_ConfigurationCouldNotBeLoaded_Msg, DImgResources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, false);

                // Shutdown does not end this method, so each failure path returns to skip the
                // remaining steps.
                SafeShutdown();
                return;
            }

            //Check OS version
            if (!OSVersionChecker.IsWindowsDesktop)
            {
                Internals.Log?.Error("Wrong operating system - only Windows Desktop allowed");

                if (!_params.RunApplicationInBackground)
                    MessageBoxEx.Show(DImgResources.Error_WrongOSVersion_Msg, DImgResources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, false);

                SafeShutdown();
                return;
            }

            // Check command line parameters
            if (!bCmdLineOk)
            {
                // Guards against a null argument array when building the logged text.
                Internals.Log?.Error("Wrong or invalid parameters: " + string.Join(" ", e.Args ?? []));

                // The dialog shows the full command line together with the usage text.
                if (!_params.RunApplicationInBackground)
                    MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, DImgResources.App_Msg_WrongParameter, Environment.CommandLine, DImgResources.App_CommandLine_Usage), DImgResources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, false);

                SafeShutdown();
                return;
            }

            // An autostart launch checks for a running instance without alerting the user and
            // exits quietly if one exists.
            if (_params.RunApplicationInBackground)
            {
                // Autostart launch: never take over an already-running tray (and never alert a user).
                if (!SingleInstance.IsFirstInstanceOfApplication(alertUser: false))
                {
                    Internals.Log?.Info("Another instance of the tray is already running; this autostart launch exits.");
                    SafeShutdown();
                    return;
                }
            }
            else if (!SingleInstance.IsFirstInstanceOfApplication())
            {
                // An interactive second launch uses the default alert behaviour of
                // IsFirstInstanceOfApplication before shutting down.
                Internals.Log?.Warning("Another instance of this application is running: this instance will be shut down");
                SafeShutdown();
                return;
            }

            // Runs only in the surviving instance, so a rejected duplicate never changes the
            // autostart entry.
            CheckAutoRun();

            //Initialize Main Window
            _mainWnd = new MainWindow();
            // Passes the background flag, the run-backup-in-background flag and the backup ID from
            // the command line.
            _mainWnd.Start(_params.RunApplicationInBackground, _params.RunBackupInBackground, _params.BackupID);
        }
        catch (Exception ex)
        {
            var errorMsg = "Startup failed with exception: " + ex.GetType().Name + " - " + ex.Message;
            Internals.Log?.Error(errorMsg, ex);

            if (!_params.RunApplicationInBackground)
            {
                var msg = string.Format(CultureInfo.CurrentCulture, TrayAppResources.Error_ApplicationStartupFailed, ex.Message);
                // The caption combines the application name with the full version string.
                var caption = string.Format("{0} {1}", "O&O DiskImage", Product.VersionStringComplete);
                MessageBoxEx.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Error, false);
            }
            SafeShutdown();
            return;
        }
    }

    // Reconciles the per-user autostart entry with the persisted setting.
    // When the machine-wide autostart is present, the per-user entry is removed.
    private void CheckAutoRun()
    {
        // A machine-wide entry takes precedence, so the per-user setting is ignored in this case.
        if (Autorun.IsMachineWide)
        {
            if (Autorun.IsEnabled)
            {
                Internals.Log?.Info("The tray starts for all users from the machine-wide autostart entry; removing the per-user entry.");
                Autorun.IsEnabled = false;
            }
            return;
        }

        // For example, an entry that is present while the setting is off gives "present" and "off"
        // in the log, and the entry is then removed.
        var autostart = SharedConfig.UserSettings.TrayAutostartEnabled;
        if (Autorun.IsEnabled != autostart)
        {
            Internals.Log?.Info($"Autostart entry is {(Autorun.IsEnabled ? "present" : "missing")} but the setting says {(autostart ? "on" : "off")}; adjusting.");
            Autorun.IsEnabled = autostart;
        }
    }

    /// <summary>
    /// The checks run from most specific to most general: desktop composition failure, then quota
    /// exhaustion, then every other exception.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Check for DWM AccessViolationException (0xC0000005) - offer software rendering fallback
        if (DesktopCompositionHelper.IsDesktopCompositionException(e.Exception.HResult))
        {
            // Switches to software rendering; the warning is shown even in background mode and the
            // exception is marked handled.
            DesktopCompositionHelper.EnableSoftwareRendering();
            MessageBox.Show(
                string.Format(CultureInfo.CurrentCulture, MelsaRa.Shared.Lib.UI.Properties.Resources.Application_DesktopCompositionDisabled, "O&O DiskImage"),
                SharedGlobals.ApplicationNameFull,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            e.Handled = true;
            return;
        }

        // Quota exhaustion: a host resource limit blocked execution mid-run.
        if (QuotaExhaustionDetector.IsQuotaExhaustion(e.Exception))
        {
            // HResult is written as eight hex digits.
            Internals.Log?.Error($"Quota exhaustion detected (0x{e.Exception.HResult:X8}): {e.Exception.Message}", e.Exception);

            // In background mode the quota error is only logged, and in both modes the exception
            // is marked handled.
            if (!_params.RunApplicationInBackground)
            {
                var quotaCaption = string.Format("{0} {1}", "O&O DiskImage", Product.VersionStringComplete);
                MessageBox.Show(DImgResources.App_QuotaExhaustion_Error_Msg, quotaCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            e.Handled = true;
            return;
        }

        var errorMessage = string.Format(DImgResources.Main_UnhandledException, e.Exception.Message,
            e.Exception.HResult);

        // Unlike the two cases above, this path leaves Handled false, so the exception stays
        // unhandled after the dialog is closed.
        Internals.Log?.Error(errorMessage, e.Exception);

        var caption = string.Format("{0} {1}", "O&O DiskImage", Product.VersionStringComplete);
        MessageBox.Show(errorMessage, caption, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Logging calls are wrapped in a catch-all because the log may be missing or unavailable at
    /// exit.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            Internals.Log?.Info("{0} Version {1} finished", "O&O DiskImage Premium Tray", Product.VersionString);

            // Special handling for FortressMode - ensure logs are copied from RAM disk
            if (SharedConfig.IsFortressMode)
            {
                Internals.Log?.Info("FortressMode detected - preparing to copy logs from RAM disk");
            }

            // The log is closed before the Fortress mode copy, so the copy does not run into open
            // log files.
            Internals.Log?.DeInitialize();

            // Execute log copying after log deinitialization to avoid file access conflicts
            if (SharedConfig.IsFortressMode)
            {
                FortressModeLoggingManager.CopyLogsOnExit();
            }
        }
        catch
        {
            // Ignore any exception because log may not be available or accessible
        }

        // Runs outside the try block, so base exit handling happens even if logging or copying
        // fails.
        base.OnExit(e);
    }

    /// <summary>
    /// Used on every startup failure path; it releases the single-instance handler before asking
    /// WPF to shut down.
    /// </summary>
    public void SafeShutdown()
    {
        //Shutdown Single App Instance handler
        SingleInstance.DeInitialize();
        Shutdown();
    }
}
