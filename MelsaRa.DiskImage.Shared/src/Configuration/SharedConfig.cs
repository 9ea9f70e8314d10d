using MelsaRa.DiskImage.Shared.Configuration.Settings;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Settings;
using Microsoft.Win32;

namespace MelsaRa.DiskImage.Shared.Configuration
{
    /// <summary>
    /// The loaded settings of the running application and where it keeps them: installed, portable
    /// (settings next to the program), or in the recovery environment (Fortress Mode or a rescue environment), where
    /// the settings of the offline Windows system are used.
    /// </summary>
    public static class SharedConfig
    {
        private const string BootMediaLanguageFilename = "bootmedia_language.cfg";

        public static GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();
        public static UserSettings UserSettings { get; set; } = new UserSettings();

        /// <summary>Set by the licensing; without a licence the product runs as a trial.</summary>
        public static bool IsTrial { get; set; } = true;
        public static bool IsTrialExpired { get; set; }
        public static bool IsValnoLio { get; set; }

        /// <summary>Shows the dashboard as without any backup (support and screenshots).</summary>
        public static bool SimulateNoBackups { get; set; }

        /// <summary>Whether unallocated regions of the drives are shown and can be selected.</summary>
        public static bool AreEmptyRegionsAllowed { get; set; }

        public static int DiskEnumerationTimeoutSeconds => 120;
        public static int DiskEnumerationWarningThresholdSeconds => 30;
        public static int FortressModeUSBInitializationDelaySeconds => 5;

        private static readonly Lazy<bool> _isWinPE = new(() => RegistryKeyExists(@"SYSTEM\CurrentControlSet\Control\MiniNT"));
        private static readonly Lazy<string> _installPath = new(() => ReadRegistryValue(SharedGlobals.BaseRegKey, "InstallPath"));
        private static string _commonApplicationData;
        private static string _loggingPath;
        private static bool _loaded;

        public static string StartupPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>Runs in the recovery environment (Windows PE/RE).</summary>
        public static bool IsFortressMode => _isWinPE.Value;

        /// <summary>Runs in the recovery environment, but not from the Fortress Mode program folder.</summary>
        public static bool IsBlueCon => _isWinPE.Value
            && !string.Equals(Path.GetDirectoryName(SharedGlobals.WinREProductStartPath), StartupPath, StringComparison.OrdinalIgnoreCase);

        /// <summary>The program folder the setup registered, or null.</summary>
        public static string InstallPath => _installPath.Value;

        public static bool IsInstalled => !string.IsNullOrEmpty(InstallPath)
            && string.Equals(InstallPath.TrimEnd('\\', '/'), StartupPath, StringComparison.OrdinalIgnoreCase);

        public static bool IsPortable => !IsInstalled && !IsFortressMode;

        public static bool IsInstalledAndNotInWinRE => IsInstalled && !IsFortressMode;

        /// <summary>The folder of the global settings, the backup plans and the logs.</summary>
        public static string CommonApplicationData => _commonApplicationData ??= FindCommonApplicationData();

        public static string LocalApplicationData => IsInstalled
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SharedGlobals.ProductGlobalDataDirectory)
            : CommonApplicationData;

        public static string LoggingPath
        {
            get => _loggingPath ?? Path.Combine(CommonApplicationData, SharedGlobals.LogFolder);
            set => _loggingPath = value;
        }

        public static string WinAppLoggingFilename => Path.Combine(LoggingPath, SharedGlobals.AppLogFilename);
        public static string EngineLoggingFilename => Path.Combine(LoggingPath, SharedGlobals.EngineLogFilename);
        public static string TrayAppLoggingFilename => Path.Combine(LoggingPath, SharedGlobals.TrayAppLogFilename);
        public static string EngineLoggingRegKey => SharedGlobals.BaseRegKey;

        /// <summary>The folder for settings of the given kind; created when missing.</summary>
        public static string GetAppDataFolder(SettingsBase.SettingsTypeEnum settingsType)
        {
            string folder = settingsType == SettingsBase.SettingsTypeEnum.User ? LocalApplicationData : CommonApplicationData;
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning($"Settings folder {folder} could not be created: {ex.Message}");
            }
            return folder;
        }

        /// <summary>
        /// Loads the global settings with the backup plans and the user settings. Once loaded, only
        /// <paramref name="force"/> loads them again.
        /// </summary>
        public static bool Load(bool force)
        {
            if (_loaded && !force)
                return true;

            var globalSettings = GlobalSettings.Load(new GlobalSettings().GetConfigFilename());
            var userSettings = UserSettings.Load(new UserSettings().GetConfigFilename());
            if (globalSettings == null || userSettings == null)
                return false;

            globalSettings.PreserveLicenseState();
            GlobalSettings = globalSettings;
            UserSettings = userSettings;
            _loaded = true;
            return true;
        }

        /// <summary>Records where the main application lives, so the tray application can start it.</summary>
        public static void UpdatePaths()
        {
            if (!IsInstalled || string.Equals(GlobalSettings.MainAppPath, Product.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                return;
            GlobalSettings.MainAppPath = Product.ExecutablePath;
            GlobalSettings.Save(false);
        }

        /// <summary>Re-reads the backup files once the drives are known and saves what changed.</summary>
        public static void UpdateBackups()
        {
            if (!GlobalSettings.UpdateAllBackupSets())
                return;
            GlobalSettings.ForceUpdateAllBackupFiles();
            GlobalSettings.Save(false);
        }

        /// <summary>
        /// Searches the offline system's configuration folder anew (its drive letter may have changed);
        /// the new folder, or null when it is nowhere.
        /// </summary>
        public static string RelocateCommonApplicationData()
        {
            var found = FindOfflineDataFolder();
            if (found == null || string.Equals(found, _commonApplicationData, StringComparison.OrdinalIgnoreCase))
                return found;
            _commonApplicationData = found;
            return found;
        }

        public static string GetDefaultRestoreFolder() => RestoreFolderScheme.BuildDefaultFolder();

        public static bool IsRestoreFolderGeneric(string path) => RestoreFolderScheme.IsGeneratedFolder(path);

        public static string GetLanguageSettingsFilename() => UserSettings.GetConfigFilename();

        /// <summary>The language a boot medium was built with (see <see cref="StageBootMediaLanguage"/>), or null.</summary>
        public static string GetBootMediaLanguage()
        {
            var settings = new BasicUserSettings();
            settings.Init(Path.Combine(StartupPath, BootMediaLanguageFilename));
            return settings.LanguageCulture;
        }

        /// <summary>Writes the language of the application into the staging folder of a boot medium.</summary>
        public static void StageBootMediaLanguage(string stagingDir, string cultureName)
        {
            if (string.IsNullOrEmpty(stagingDir) || string.IsNullOrEmpty(cultureName))
                return;
            new System.Xml.Linq.XElement("Settings", new System.Xml.Linq.XElement("Language", cultureName))
                .Save(Path.Combine(stagingDir, BootMediaLanguageFilename));
        }

        /// <summary>A new temporary folder holding a copy of the global settings (with the licence) for a boot medium.</summary>
        public static string CreateSettingsStagingFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), SharedGlobals.ProductShort + "_Settings_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string globalConfig = GlobalSettings.GetConfigFilename();
            if (File.Exists(globalConfig))
                File.Copy(globalConfig, Path.Combine(folder, Path.GetFileName(globalConfig)), true);
            return folder;
        }

        /// <summary>The settings files a boot medium takes along: the staged copies when there are any, else the live files.</summary>
        public static string[] GetSettingsFiles(string stagingDir)
        {
            var files = new List<string>();
            string globalConfig = GlobalSettings.GetConfigFilename();
            string staged = string.IsNullOrEmpty(stagingDir) ? null : Path.Combine(stagingDir, Path.GetFileName(globalConfig));
            files.Add(staged != null && File.Exists(staged) ? staged : globalConfig);
            if (!string.IsNullOrEmpty(stagingDir))
                files.Add(Path.Combine(stagingDir, BootMediaLanguageFilename));
            return files.Where(File.Exists).ToArray();
        }

        public static void DeleteSettingsStagingFolder(string stagingDir)
        {
            try
            {
                if (!string.IsNullOrEmpty(stagingDir) && Directory.Exists(stagingDir))
                    Directory.Delete(stagingDir, true);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning($"Staging folder {stagingDir} could not be deleted: {ex.Message}");
            }
        }

        /// <summary>Removes the log files older versions wrote next to the program.</summary>
        public static void CleanupLegacyLogsInStartupPath()
        {
            if (string.Equals(LoggingPath, StartupPath, StringComparison.OrdinalIgnoreCase))
                return;
            DeleteInStartupPath(SharedGlobals.AppLogFilename, SharedGlobals.EngineLogFilename, SharedGlobals.TrayAppLogFilename,
                SharedGlobals.LegacyAppBaseName + ".log", SharedGlobals.LegacyTrayAppBaseName + ".log");
        }

        /// <summary>Removes a global settings file older versions wrote next to the installed program.</summary>
        public static void CleanupLegacyGlobalConfigInStartupPath()
        {
            if (IsInstalled)
                DeleteInStartupPath(SharedGlobals.GlobalConfigFilename, SharedGlobals.LegacyGlobalConfigFilename);
        }

        /// <summary>Removes a portable settings file left next to the installed program.</summary>
        public static void CleanupStrayPortableConfigInStartupPath()
        {
            if (IsInstalled)
                DeleteInStartupPath(SharedGlobals.AppConfigFilename);
        }

        private static void DeleteInStartupPath(params string[] names)
        {
            foreach (var name in names)
            {
                string file = Path.Combine(StartupPath, name);
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                        Logging.Internals.Log?.Info("Removed legacy file " + file);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Warning($"Legacy file {file} could not be removed: {ex.Message}");
                }
            }
        }

        private static string FindCommonApplicationData()
        {
            if (IsFortressMode)
                return FindOfflineDataFolder() ?? StartupPath;
            if (IsPortable)
                return Path.Combine(StartupPath, SharedGlobals.PortableDataFolder);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SharedGlobals.ProductGlobalDataDirectory);
        }

        /// <summary>The product's data folder in the ProgramData folder of an offline Windows system, or null.</summary>
        private static string FindOfflineDataFolder()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady
                        || string.Equals(drive.Name, Path.GetPathRoot(StartupPath), StringComparison.OrdinalIgnoreCase))
                        continue;
                    string folder = Path.Combine(drive.RootDirectory.FullName, "ProgramData", SharedGlobals.ProductGlobalDataDirectory);
                    if (Directory.Exists(folder))
                        return folder;
                }
                catch (IOException)
                {
                }
            }
            return null;
        }

        private static bool RegistryKeyExists(string key)
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(key);
                return k != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string ReadRegistryValue(string key, string name)
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(key);
                return k?.GetValue(name) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
