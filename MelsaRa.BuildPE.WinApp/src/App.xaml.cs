/*
 * Starts the WPF application. It sets up globals, allows only one running instance, reads
 * command-line switches into static configuration, applies the UI culture and text replacements,
 * then starts a background worker and shows the main window. The worker collects license entries
 * from .cfg files into PEHelper.CfgLicenses, then parses each .zip package. It keeps packages
 * whose dependencies pass and attaches matching licenses to them. The worker publishes its
 * progress through the lock-guarded InitPercent. The switch parsers run before InitLanguage, so
 * the product name set by /PRODUCT is already in Globals when it fills the #PRODUCTNAME#
 * replacement.
 */
using MelsaRa.BuildPE.Core;
using MelsaRa.BuildPE.WinApp.Configuration;
using MelsaRa.BuildPE.WinApp.Main;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.WinRE;
using MelsaRa.Shared.WinRE.Dism;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;

namespace MelsaRa.BuildPE.WinApp;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Guards against a second running instance. IsFirstInstanceOfApplication is checked at
    /// startup, and DeInitialize releases the guard in SafeShutdown.
    /// </summary>
    private readonly SingleInstance _singleInstance = new SingleInstance( new Guid("5C4636C7-3A2A-488A-AC02-5928F96C09F4") );
    /// <summary>
    /// Runs InitWorker_DoWork off the UI thread; an exception it throws is reported through
    /// RunWorkerCompleted rather than thrown on the UI thread.
    /// </summary>
    private BackgroundWorker _initWorker = new BackgroundWorker();
    private AppResourceManager _appResourceManager = new AppResourceManager();
    public BasicUserSettings? UserSettings { get; set; }
    public MainWindow? MainWnd { get; set; }
    /// <summary>
    /// Filled once by ParseParameters at startup; a non-empty LangCode here takes precedence over
    /// the culture stored in the user settings.
    /// </summary>
    public static BaseParameters Params { get; private set; } = new BaseParameters();
    
    // progress of application startup
    private static int _initPercent = 0;
    /// <summary>
    /// Guards _initPercent, because the worker thread writes the value while other threads may read
    /// it.
    /// </summary>
    private static object _initPercentLock = new object();
    public static int InitPercent {
        get {
            lock( _initPercentLock ) {
                return _initPercent;
            }
        }
        set {
            lock( _initPercentLock ) {
                _initPercent = value;
            }
        }
    }

    private static void ParseMediaOnlyParameter( string[] args ) {
        // True only if some argument, after trimming and ignoring case, is exactly /MEDIAONLY, so
        // " /mediaonly " matches. A null array or null entries count as absent.
        Constants.MediaOnly = args != null && args.Any( a => a != null && a.Trim().Equals( "/MEDIAONLY", StringComparison.InvariantCultureIgnoreCase ) );
        if ( Constants.MediaOnly ) {
            LogClass.WriteToLog( "/MEDIAONLY: Windows integration is left to the host product" );
        }
    }

    private static void ParseSettingsDirParameter( string[] args ) {
        try {
            // Only the first matching argument is used; later duplicates are ignored.
            string? arg = args?.FirstOrDefault( a => a != null && a.Trim().StartsWith( "/SETTINGSDIR:", StringComparison.InvariantCultureIgnoreCase ) );
            if ( arg == null ) {
                return;
            }
            // Strips the prefix and any surrounding quotes, so /SETTINGSDIR:"D:\cfg" yields
            // D:\cfg.
            string dir = arg.Trim().Substring( "/SETTINGSDIR:".Length ).Trim( '"' );
            // An empty or nonexistent directory leaves SettingsSourceDirectory unchanged.
            if ( !string.IsNullOrEmpty( dir ) && Directory.Exists( dir ) ) {
                Constants.SettingsSourceDirectory = dir;
                LogClass.WriteToLog( "Settings source directory: " + dir );
            } else {
                LogClass.WriteToLog( "Ignoring invalid settings source directory: " + dir );
            }
        } catch ( Exception ex ) {
            LogClass.LogException( ex );
        }
    }

    private static void ParsePreparedPartitionParameter( string[] args ) {
        try {
            string? arg = args?.FirstOrDefault( a => a != null && a.Trim().StartsWith( "/PREPAREDPARTITION:", StringComparison.InvariantCultureIgnoreCase ) );
            if ( arg == null ) {
                return;
            }
            // Accepts several spellings of a drive. For example, "/PREPAREDPARTITION:e:\" becomes
            // "e:\", then "e:", then "e" after the trailing backslashes and colons are trimmed.
            string letter = arg.Trim().Substring( "/PREPAREDPARTITION:".Length ).Trim( '"' ).TrimEnd( '\\' ).TrimEnd( ':' );
            // Anything but a single letter, such as "EF" or "1", is logged and ignored; a valid
            // letter is stored in upper case.
            if ( letter.Length == 1 && char.IsLetter(letter[0]) ) {
                Constants.PreparedPartitionLetter = char.ToUpperInvariant( letter[0] );
                LogClass.WriteToLog( $"Prepared partition: {Constants.PreparedPartitionLetter}:" );
            } else {
                LogClass.WriteToLog( "Ignoring invalid prepared partition: " + letter );
            }
        } catch ( Exception ex ) {
            LogClass.LogException( ex );
        }
    }

    private static void ParseProductVersionParameter( string[] args ) {
        try {
            string? arg = args?.FirstOrDefault( a => a != null && a.Trim().StartsWith( "/PRODUCTVERSION:", StringComparison.InvariantCultureIgnoreCase ) );
            if ( arg == null ) {
                return;
            }
            string version = arg.Trim().Substring( "/PRODUCTVERSION:".Length ).Trim( '"' );
            // A blank value keeps the version that Globals.Init set.
            if ( !string.IsNullOrWhiteSpace( version ) ) {
                Globals.ProductVersion = version;
                LogClass.WriteToLog( "Host product version: " + version );
            }
        } catch ( Exception ex ) {
            LogClass.LogException( ex );
        }
    }

    // Initialize language support
    private void InitLanguage() {
        UserSettings = new BasicUserSettings();
        // The settings read here supply LanguageCulture, which is used only when no language code
        // was passed on the command line.
        UserSettings.Init( ((SettingsBase)UserSettings).GetConfigFilename() );
        Shared.Lib.UI.Support.UICulture.SetCurrentCulture(!String.IsNullOrEmpty( Params.LangCode ) ? BasicUserSettings.ConvertLangCodeToCulture( Params.LangCode ) : UserSettings?.LanguageCulture, null );

        // Tokens in resource texts are replaced by these values; Finish is called before the set
        // is handed to the resource manager.
        AppResourceManager.ReplacementTexts replacements = new AppResourceManager.ReplacementTexts();
        replacements.AddReplacement( "#APPNAME#", Globals.ApplicationName );
        replacements.AddReplacement( "#COMPANY#", "O&O" );
        replacements.AddReplacement( "#SYSPECTRNAME#", Globals.SyspectrName );
        replacements.AddReplacement( "#BLUECON#", Globals.BlueConName );
        replacements.AddReplacement( "#HOMEURI#", "https://www.melsara.com/" );
        replacements.AddReplacement( "#PRODUCTNAME#", Globals.ProductName );
        replacements.Finish();
        _appResourceManager.SetReplacements( replacements );

    }

    private static void ParseProductParameter( string[] args ) {
        try {
            // A null key means no product switch was given, so the defaults from Globals.Init
            // stay.
            string? key = ProductIdentity.KeyFromArguments( args );
            if (key == null) {
                return;
            }
            ProductIdentity? product = ProductIdentity.FromKey( key );
            if ( product == null ) {
                // An unknown key is logged with the list of known keys and leaves the product
                // globals untouched.
                LogClass.WriteToLog( "Ignoring unknown product '" + key + "' - known: " + string.Join( ", ", ProductIdentity.Known.Select( p => p.Key ) ) + ". Staying " + Globals.ProductName + "." );
                return;
            }
            // The three product globals are overwritten together, so they always describe the same
            // product.
            Globals.ProductName        = "O&O " + product.Name;
            Globals.ProductShort       = product.ProductShort;
            Globals.MediaVolumeLabel   = product.MediaVolumeLabel;
            LogClass.WriteToLog( $"Product: {Globals.ProductName} ({product})" );
        } catch ( Exception ex ) {
            LogClass.LogException( ex );
        }
    }

    private void Application_Startup( object sender, StartupEventArgs e ) {
        // Init globals first (app product info, etc.)
        Globals.Init();

        // check if there is another instance of this application
        if ( !_singleInstance.IsFirstInstanceOfApplication( false ) ) {
            LogClass.WriteToLog( "Another instance of this application is running: this instance will be shut down" );
            // Shuts down before any argument parsing, so a second instance creates no window and
            // starts no worker.
            SafeShutdown();
            return;
        }
        // parse arguments
        Params.ParseParameters( e.Args );

        // parse /SETTINGSDIR (before language init)
        ParseSettingsDirParameter( e.Args );
        // parse /MEDIAONLY
        ParseMediaOnlyParameter( e.Args );
        // parse /PRODUCTVERSION
        ParseProductVersionParameter( e.Args );
        // parse /PREPAREDPARTITION
        ParsePreparedPartitionParameter( e.Args );
        // parse /PRODUCT
        ParseProductParameter( e.Args );

        // init language
        InitLanguage();

        // init 
        Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
        // Closing the main window ends the application.
        Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

        _initWorker.DoWork += InitWorker_DoWork;
        // Logs errors thrown by DoWork, because the worker reports them only through args.Error.
        _initWorker.RunWorkerCompleted += ( s, args ) => { if ( args.Error != null ) { LogClass.LogException( args.Error ); } };
        // The worker runs concurrently with the DISM setup and the window creation below, so the
        // window can appear before packages are loaded.
        _initWorker.RunWorkerAsync();

        // Starts the DISM host with error-level logging only; the finalizer below shuts it down.
        PEDismHost.Initialize( DismLogLevel.Errors );

        MainWnd = new MainWindow();
        MainWnd.Show();
    }

    ~App() {
        // Runs when the garbage collector finalizes the App object, at a point in time that is not
        // deterministic.
        PEDismHost.Shutdown();
    }

    private void InitWorker_DoWork( object? sender, DoWorkEventArgs e ) {
        try {

            // clean up PE project session data
            PEHelper.ClearAll();

            // init logging
            LogClass.InitLogging( "MelsaRa" );
            LogClass.WriteToLog( "Version: " + Globals.ProductVersion );

            // get zip sources
            string zipDir = Path.Combine( Constants.EntryAssemblyLocation, "zips" );
            // Falls back to a localization directory for the current UI culture that contains .zip
            // files, and finally to the executable's own directory.
            if ( !Directory.Exists( zipDir ) ) {
                zipDir = LocalizationDirectories.Find( Constants.EntryAssemblyLocation, System.Globalization.CultureInfo.CurrentUICulture, "*.zip" ) ?? Constants.EntryAssemblyLocation;
            }
            // This list is fixed before the loop, so its count is the denominator for the progress
            // value.
            List<string> zipFiles = Directory.GetFiles( zipDir, "*.zip" ).ToList();

            // get cfg sources
            string? cfgDir = LocalizationDirectories.Find( Constants.EntryAssemblyLocation, System.Globalization.CultureInfo.CurrentUICulture, "*.cfg" );
            // License entries are appended in this order: localization .cfg files, then .cfg files
            // in the zips directory, then ooregman.cfg. Duplicates are not removed.
            if (cfgDir != null) {
                foreach (string cfgFile in Directory.GetFiles( cfgDir, "*.cfg" ))
                {
                    PEHelper.CfgLicenses.AddRange( RegMan.ReadCFG( cfgFile )! );
                }
            }

            // get cfg files from the zips directory
            if ( Directory.Exists( Path.Combine( Constants.EntryAssemblyLocation, "zips" ) ) ) {
                foreach ( string cfgFile in Directory.GetFiles( Path.Combine( Constants.EntryAssemblyLocation, "zips" ), "*.cfg" ) ) {
                    PEHelper.CfgLicenses.AddRange( RegMan.ReadCFG( cfgFile )! );
                }
            }

            // Get official cfg file
            if ( File.Exists( Path.Combine( Constants.EntryAssemblyLocation, "ooregman.cfg" ) ) ) {
                PEHelper.CfgLicenses.AddRange( RegMan.ReadCFG( Path.Combine( Constants.EntryAssemblyLocation, "ooregman.cfg" ) )! );
            }

            int i = 0;
            foreach ( string zipFile in zipFiles ) {
                i++;
                // Progress is set before each package is parsed. With 3 zips it goes to 33, 67 and
                // 100, because Convert.ToInt32 rounds 66.67 to 67.
                InitPercent = Convert.ToInt32( (i / (double)zipFiles.Count) * 100.0 );
                // parse package
                OOProductXML? devEnvPackage = PEHelper.ParseZipFile( zipFile );
                // A zip that cannot be parsed is skipped and not added to OOPCKGS.
                if ( devEnvPackage == null ) {
                    continue;
                }

                // check the package dependencies
                if ( !PEHelper.CheckDependencies( devEnvPackage ) ) {
                    // A package whose dependencies fail is skipped entirely, so it gets no
                    // licenses.
                    continue;
                }

                // add package
                PEHelper.OOPCKGS.Add( devEnvPackage );

                // if license needed
                if ( devEnvPackage.NeedLicence ) {

                    // parse licenses and add them
                    foreach ( OOLicense licenseToCheck in PEHelper.CfgLicenses ) {

                        // only packages with an XML licence that are not PXE packages
                        if (devEnvPackage.XmlLicence != null && !devEnvPackage.Name.Contains( "PXE" ) ) {
                            // check for valid license
                            OOLicense licToCheckCopy = licenseToCheck;

                            // A foreach iteration variable cannot be passed by ref, which is why
                            // CheckLicense receives the local copy.
                            try {
                                if ( !PEHelper.CheckLicense( devEnvPackage, ref licToCheckCopy ) ) {
                                    continue;
                                }
                            } catch {
                                // An exception from CheckLicense is treated the same as a
                                // non-matching license.
                                continue;
                            }

                            // add license and license version
                            licToCheckCopy.Version = devEnvPackage.Licenses[0].Version;
                            licToCheckCopy.Product = devEnvPackage.Licenses[0].Product;
                            licToCheckCopy.SubKey = devEnvPackage.Licenses[0].SubKey;


                            devEnvPackage.Licenses.Add( licToCheckCopy );
                            // Each matching cfg license is appended, and one match is enough to
                            // mark the package valid.
                            devEnvPackage.LicenseValid = true;
                        }
                    }

                }
            }
        } finally {
            // Set in finally, so progress reaches 100 even when the zip list is empty or an
            // exception ends the work early.
            InitPercent = 100;
        }
    }
    private void Current_DispatcherUnhandledException( object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e )
    {
        // The user sees a generic error box first, then the exception and one level of inner
        // exception are logged.
        MessageBox.Show( WinApp.Properties.Resources.ErrorOccured, WinApp.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error );

        LogClass.LogException( e.Exception );

        if ( e.Exception.InnerException != null) {
            LogClass.LogException( e.Exception.InnerException );
        }
    }


    public void SafeShutdown() {
        // Releases the single-instance registration before Shutdown, so a later launch is treated
        // as the first instance.
        Shared.Lib.Base.Logging.Internals.Log?.Info( "Initiating safe app shutdown" );
        _singleInstance.DeInitialize();
        Shutdown();
    }
}
