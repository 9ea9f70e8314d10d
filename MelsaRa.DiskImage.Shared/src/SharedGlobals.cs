using System;
using System.Collections.Generic;
using System.Windows;

using MelsaRa.DiskImage.Resources;
using MelsaRa.DiskImage.Shared;
using MelsaRa.DiskImage.Shared.Configuration.Settings;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.UI.Dialogs.EULADialog;
using MelsaRa.Shared.Lib.UI.Windows.SplashWindow;

namespace MelsaRa.DiskImage.Shared.Configuration;

/// <summary>
/// Product names, file names, registry paths, help IDs, GUIDs and vendor links shared by the main
/// application, the tray application and the service.
/// </summary>
public static class SharedGlobals
{
    public const string RegWizardName = "ALRITRA RegWizard";
    public const string BlueConName = "ALRITRA BlueCon";

    public const string BaseApplicationName = "DiskImage";
    public const string BaseApplicationShortName = "OODI";
    public const string BaseApplicationEdition = "Premium";

    public const string BaseTrayAppName = "DiskImagePremiumTray";
    public const string BaseTrayAppShortName = "OODINY";
    public const string BaseTrayAppEdition = "Premium";

    public const string ApplicationName = "ALRITRA " + BaseApplicationName;
    public const string WinAppName = ApplicationName;
    public const string TrayAppName = "ALRITRA " + BaseApplicationName + " " + BaseTrayAppEdition + " Tray";
    /// <summary>
    /// Computed at type initialization from Product.MajorString, not a compile-time constant,
    /// unlike ApplicationName.
    /// </summary>
    public static string ApplicationNameFull = $"{ApplicationName} {Product.MajorString} {ProductEdition} Edition";
    public const string InstallDisplayName = "ALRITRA DiskImage Premium";

    public const string FolderApplicationName = "OO " + BaseApplicationName;
    public const string ReportFolder = "reports";

    public const string LogFolder = @"Logs";

    public const string AppBaseName = "OODiskImagePremium";
    public const string TrayAppBaseName = "OODiskImagePremiumTray";
    public const string ServiceBaseName = "OODiskImagePremiumService";

    /// <summary>
    /// Not referenced in the code shown; keep it in sync with whatever launches the maintenance
    /// switches with a token.
    /// </summary>
    public const string InstallerMaintenanceToken = "F871FE12-F6E3-1A8A-C7DF-ACBB44F6E27F";

    public const string LegacyAppBaseName = "OODiskImage";           // Legacy main exe base name
    public const string LegacyTrayAppBaseName = "OODiskImageNotify"; // Legacy tray exe base name
    public const string LegacyServiceBaseName = "OODiskImagePESvc"; // Legacy Windows service name
    public const string AppConfigBaseName = "OODiskImagePremium";        // base of the settings file; the .cfg extension is separate
    public const string LegacyAppConfigBaseName = "OODiskImage";         // legacy settings file (migration candidate)
    /// <summary>
    /// Example: "OODiskImagePremium" + ".cfg" gives "OODiskImagePremium.cfg"; LegacyStateMigration
    /// copies the legacy file to this name.
    /// </summary>
    public const string AppConfigFilename = AppConfigBaseName + ".cfg";
    public const string AppLogFilename = AppBaseName + ".log";
    public const string EngineLogFilename = AppBaseName + "Engine.log";
    public const string GlobalConfigFilename = AppConfigBaseName + "_global.cfg";
    public const string TrayAppConfigBaseName = "OODiskImagePremiumTray"; // base of the tray settings file
    public const string LegacyTrayAppConfigBaseName = "OODiskImageNotify"; // legacy tray settings-file base (migration candidate)
    public const string TrayAppConfigFilename = TrayAppConfigBaseName + ".cfg";
    public const string TrayAppLogFilename = TrayAppBaseName + ".log";

    /// <summary>
    /// The legacy settings file name, carried forward once on disk by <see cref="LegacyStateMigration"/>.
    /// </summary>
    public const string LegacyAppConfigFilename = LegacyAppConfigBaseName + ".cfg";

    /// <summary>
    /// LegacyStateMigration does not migrate the global config by this name; it copies
    /// LegacyAppConfigFilename within the global folder instead.
    /// </summary>
    public const string LegacyGlobalConfigFilename = LegacyAppConfigBaseName + "_global.cfg";
    public const string LegacyTrayAppConfigFilename = LegacyTrayAppConfigBaseName + ".cfg";
    public const string BackupSetFilename = "backup.cfg";
    public const string ReportFileExtension = ".txt"; // Backup reports
    public const string ReportFileSearchPattern = "*" + ReportFileExtension;
    public const string BackupSetStatusFilename = "status.xml"; // Backup set status file that makes things fast until we need the status
    public const string ProductShort = "OODI";
    public const string ProductEdition = "Premium";

    // File-association ProgIDs; the legacy ones are removed if still present.
    public const string FileAssociationID_DiskImages = "OODiskImagePremium_OMG";  // ProgID for image files (.OMG/.OML/.VHD/.VHDX/.AVHD/.AVHDX)
    public const string FileAssociationID_FileBackups = "OODiskImagePremium_OBK";  // ProgID for file backups (.OBK/.OBL)
    /// <summary>
    /// The legacy ProgIDs differ from the current ones only by the missing "Premium";
    /// RemoveLegacyFileAssociations deletes them from HKCU.
    /// </summary>
    public const string LegacyFileAssociationID_DiskImages = "OODiskImage_OMG";
    public const string LegacyFileAssociationID_FileBackups = "OODiskImage_OBK";

    // File extensions
    public const string FileExtension_DiskImage = ".omg";
    public const string FileExtension_FileBackup = ".obk";
    public const string FileExtension_VHDImage = ".vhd";
    public const string FileExtension_VHDXImage = ".vhdx";
    public const string FileExtension_AVHDImage = ".avhd";
    public const string FileExtension_AVHDXImage = ".avhdx";

    public const string BaseRegKey = @"SOFTWARE\ALRITRA\ALRITRA DiskImage Premium";

    public const string RegAppPath = @"HKLM\" + BaseRegKey;

    public const string WinREProductStartPath = @"x:\OODI\OODiskImagePremium.EXE";
    public const string ProductGlobalDataDirectory = @"MelsaRa\OO DiskImage";
    public const string PortableDataFolder = "Data";
    public const string BuildPEFileName = "oobuildpe.exe";
    public const string BuildPEProductShort = "OODIPE";

    public static DiskImageControl DiskImageControl = new();

    /// <summary>
    /// These GUIDs are identities; changing one breaks matching with anything that has stored or
    /// compared the old value.
    /// </summary>
    public static Guid CloneID = new("FF7654D9-2773-435C-936F-9889CEDFC527");

    public const int UpdateCheckIntervalInHours = 24;

    public static readonly List<string> Localizations = new(SupportedCultures.All);

    #region Help topics
    public const int HelpID_Help = 100;
    public const int HelpID_Help_About = 101;
    public const int HelpID_Settings_About = 102;
    public const int HelpID_LogViewerDialog = 103;
    public const int HelpID_Dashboard = 200;
    public const int HelpID_SelectDrivesForImagingControl = 202;
    public const int HelpID_SelectFilesForBackupControl = 203;
    public const int HelpID_SummaryBackupControl = 204;
    public const int HelpID_SelectDrivesForCloningControl = 205;
    public const int HelpID_SummaryCloneControl = 206;
    public const int HelpID_ManageBackupsControl = 207;
    public const int HelpID_ManageOneBackupControl = 208;
    public const int HelpID_SelectFilesToRestoreFromBackupControl = 210;
    public const int HelpID_SelectImagesToTargetsControl = 211;
    public const int HelpID_SummaryRestoreControl = 212;
    public const int HelpID_ToolsListControl = 213;
    public const int HelpID_SettingsDialog = 214;
    public const int HelpID_SchedulingDialog = 215;
    public const int HelpID_PasswordDialog = 216;
    public const int HelpID_RestoreInfoDialog = 217;
    public const int HelpID_CheckAndRepairControl = 219;
    public const int HelpID_FortressMode = 220;
    public const int HelpID_ConnectNetworkDriveDialog = 221;
    public const int HelpID_DefineTargetVolumeSizeDialog = 222;
    public const int HelpID_NetworkCredentialsDialog = 223;
    public const int HelpID_ReportsControl = 224;
    public const int HelpID_BackupDestinationsDialog = 225;
    public const int HelpID_BackupOptionsControl = 226;
    public const int HelpID_RecoveryOverview = 227;
    public const int HelpID_StartupMedia = 228;
    public const int HelpID_SecondCopy = 229;
    public const int HelpID_FileNamesAndExclusions = 230;

    #endregion

    #region Single instance

    /// <summary>
    /// Distinct GUIDs give the main application and the tray application separate single-instance
    /// scopes, so both can run at once.
    /// </summary>
    public static Guid WinAppSingleInstanceGuid = new("674D2F5A-A129-4BB2-AEEB-D6130A9E3AFA");

    public static Guid TrayAppSingleInstanceGuid = new("A3CF285D-9776-4DF5-8795-67ED7B1804E3");

    public static Guid AbortMessageGuid = new("94114338-984A-4A95-A197-43E3DEA1A767");

    #endregion

    public static string ProductNameProfessionalEditionOld = ApplicationName;
    public static string ProductNameProfessionalEdition = "ALRITRA " + BaseApplicationName + " Professional";

    public static string ApplicationNameFullFor(Version version) =>
        $"{ApplicationName} {version.Major} {ProductEdition} Edition";

    // Services
    public const string ServiceName = "OODiskImagePremiumService"; // Used by master service
    public const string LegacyServiceName = "OODiskImagePESvc";    // Legacy service name
    public const string ServiceDisplayName = "ALRITRA DiskImage Premium Service";
    public const string ServiceDescription = "ALRITRA DiskImage Premium background service. Runs imaging tasks and executes scheduled backups unattended, including while no user is logged on.";

    public const string CompanyShortName = "ALRITRA";

    public const string FolderCompanyName = "MelsaRa";
    public const string FolderCompanyShortName = "OO";

    public static Guid ProductID = new Guid("dc7a8058-b3cc-49e0-aed0-52234e7b2da2");

    /// <summary>
    /// Registered with GoID in the static constructor before any page is opened.
    /// </summary>
    public static int BaseGoID => 91638;
    public static int DiskCommanderGoID => 91704;

    // Integration
    public const bool ShowDiskCommanderIntegration = true;
    public const string DiskCommanderConfigFileName = "OODiskCommander.cfg";  // DiskCommander startup.cfg file name
    public const string DiskCommanderFolderName = "OO DiskCommander"; // Folder name in ProgramData  where the DiskCommander startup.cfg file is located
    public const string DiskCommanderExecutableName = "OODiskCommander.exe"; // Executable name for OO DiskCommander
    public const string DiskCommanderDisplayName = "ALRITRA DiskCommander"; // Display name in menus and titles
    public const string DiskCommanderDisplayNameRegistry = "ALRITRA DiskCommander Premium"; // Same as above but with Premium in the name, it's stored in the registry as the display name for the product

    public const string PK = "<RSAKeyValue><Modulus>w/gpf/d0u0sEJJGUK2mMMBIf8s64VUF5f7U+5uQaUUdnRQ/8bURmuaK+yeIqlWYhgoAqDkRuCXpp+FbnK4CzAODzxBvdE5d1JNDon7FDYGwc/Uu/9P/CBbzMdOcygYVh00KD8US/ccRPoQ8BlXcG0fObN1GfehYF1EjCMsdY8huJ+wsP7z7nB2gZpH8bBL5hz4p2f90OH2kHrbyjYzF82qeFvNoq0teZGY8qG1m5EnAGIQuSsnTuEvu90dHZqBoVcUZ45m2rrKuqgbMdDZoRM6DESebjuH/9FcM/XqllXMtatZQt5SI86WR72tnBeknoHV32CKS+BP8AM2qLSKhjdFTxDbtXnLNHE8mLW61+nuaOHG/nae5UiS7IrHMVl2jG2F8p9oNDdyB8akpcs9OiQeoS2KbpfjkeqiLlSQXykviRp0mTThIgYPLMA94Z80pGNp7SzSvkiWJ3AV2AT13P4iI8EZ9fD45NyIUlK1cLi2ON5KhEQDqgvtZW1o1lGAckNF5N/P6Julspk4shFQfxA6AsPHaqRGq+u33oaLkDTbSiRgNjda5SG/SNeVAKi/a3D/O0eZ72WYlWrP6QgU6D6dmUS74arx4HOlK+sjcalLKxAhtHPyXtmDaYbZ1eCZSP8z1pyUCnXIvQkkIufs7dywyAJYG84or4GeIDUTBuOUk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>Rebuild and copy to Executables folder</summary>
    public const string SplashScreenTemplate = @"pack://application:,,,/;component/Resources/artwork/splash/splash.png";

    public const int SplashVersionPositionX = 30;
    public const int SplashVersionPositionY = 50;

    public static string ApplicationIcon = @"pack://application:,,,/;component/Resources/appicon.ico";
    public static string CompanyLogoPath = "MelsaRaLogoPath";

    public static SplashWindowSettings SplashWindowSettings
    {
        // A new instance is built on each get, so callers may change the result without affecting
        // others.
        get => new()
        {
            SplashScreenPath = SplashScreenTemplate,
            Width = 448,                                    // Rebuild and copy to Executables folder whe changing these values
            Height = 482,

            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)),
            Text = MelsaRa.DiskImage.Resources.Properties.Resources.SplashScreen_Initializing,
            Margin = new Thickness(54, 436, 0, 0)
        }; 
        
    }

    public static bool ShowToolbarLogo = true;
    public const string TrayAppIcon = @"pack://application:,,,/Resources/appicon.ico";

    /// <summary>
    /// Captures ApplicationNameFull at type initialization; a later assignment to
    /// ApplicationNameFull does not update it.
    /// </summary>
    public static EULADialog.EULAOptions DefaultEULAOptions = new() { AppName = ApplicationNameFull };

    /// <summary>
    /// Runs before first use of any static member, so GoID's base ID is set before any of the Open
    /// helpers below can run.
    /// </summary>
    static SharedGlobals()
    {
        GoID.SetBaseID(BaseGoID);
    }

    /// <summary>
    /// Initialize
    /// </summary>
    public static void Init()
    {
    }

    #region Helper methods

    /// <summary>
    /// Open buy now in browser for Professional edition
    /// </summary>
    public static void OpenBuyNow()
    {
        GoID.Open(GoID.Page.BuyNow);
    }

    /// <summary>
    /// Open the MelsaRa home page
    /// </summary>
    public static void OpenHomePage()
    {
        GoID.Open(GoID.Page.HomePage);
    }

    /// <summary>
    /// Open the vendor page that introduces the newer version of the product.
    /// </summary>
    public static void OpenLiveUpdateMoreInfo(Version newVersion)
    {
        GoID.OpenLiveUpdateMoreInfoID(newVersion);
    }

    /// <summary>
    /// The public Alritra software home page.
    /// </summary>
    public static string HomePageURI
    {
        get => "https://www.melsara.com/";      // Can add parameters for say Premium edition.
    }

    /// <summary>
    /// Returns a translated report file name based on the current time. Can be passed DateTime if for instance 
    /// path to folder has <date> replaced.
    /// NOTE: Same algorithm in BaseSharedGlobals.GetReportFileName. SPR 13147
    /// </summary>
    /// <returns></returns>
    public static string GetReportFileName(DateTime? runTimeLocal = null)
    {
        // Example: 5 March 2024 at 14:07:09 gives "2024-03-05_140709.txt"; this uses local time
        // unless a time is passed in.
        string file = "{0}" + ReportFileExtension;
        file = string.Format(file, (runTimeLocal ?? DateTime.Now).ToString(@"yyyy-MM-dd_HHmmss"));

        return file;
    }

    #endregion
}
