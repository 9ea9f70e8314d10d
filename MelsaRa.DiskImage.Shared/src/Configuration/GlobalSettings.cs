using System;

namespace MelsaRa.DiskImage.Shared.Configuration
{
    using System.IO;
    using System.Linq;
    using DiskImage.Shared.Logic;
    using DiskImage.Shared.Logic.Backup;
    using DiskImage.Shared.Recovery;
    using DiskImage.Shared.Report;
    using License.SharedLib.Data;
    using Settings;
    using Log = MelsaRa.Shared.Lib.Base.Logging;
    using MelsaRa.Shared.Lib.Base.Settings;

    /// <summary>
    /// Global settings persisted as XML under the "Settings" root. Backup sets are kept out of this
    /// file and loaded and saved through their own collection.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("Settings")]
    public class GlobalSettings : Settings.CommonSettings
    {
        public string MainAppPath { get; set; }
        public bool LogEnabled { get; set; }

        /// <summary>
        /// Reads the config file fresh on every access rather than using a loaded instance. Yields
        /// false when the file cannot be loaded.
        /// </summary>
        public static bool CheckLogEnabledFromFile => ((GlobalSettings)(object)SettingsBase.Load(typeof(GlobalSettings), SharedConfig.GlobalSettings.GetConfigFilename()))?.LogEnabled ?? false;
        public static bool CheckLogEngineEnabledFromFile => ((GlobalSettings)(object)SettingsBase.Load(typeof(GlobalSettings), SharedConfig.GlobalSettings.GetConfigFilename()))?.LogEngineEnabled ?? false;

        /// <summary>
        /// Fixed value. Nothing in this file changes it, and as a get-only property it is not
        /// written by the XML serializer.
        /// </summary>
        public int LogLevel => 20;

        public bool LogEngineEnabled { get; set; }

        /// <summary>
        /// The XML serializer honours ShouldSerialize methods, so the element is only written when
        /// the engine log is on.
        /// </summary>
        public bool ShouldSerializeLogEngineEnabled()
        {
            return LogEngineEnabled;
        }

        public string License { get; set; }

        /// <summary>
        /// In fortress mode this is the only field merged into the live configuration by
        /// SaveFortressModeFieldsToLiveConfig.
        /// </summary>
        public string License2 { get; set; } // Used to store the current license in fortress mode

        /// <summary>
        /// Filled by PreserveLicenseState and used by Save to restore an empty License in fortress
        /// mode.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private string _preservedLicense; // Preserved license for fortress mode
        
        public bool ReloadBackupFiles { get; set; }

        /// <summary>
        /// Written only while the static SaveAdvancedSettings flag is on, so a normal save leaves
        /// this flag out of the file.
        /// </summary>
        public bool ShouldSerializeReloadBackupFiles()
        {
            return ReloadBackupFiles && SaveAdvancedSettings;
        }

        public bool ResetUserSettings { get; set; }

        public bool ShouldSerializeResetUserSettings()
        {
            return ResetUserSettings && SaveAdvancedSettings;
        }

        /// <summary>
        /// Static and ignored by XML, so it applies to every instance and is never persisted.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public static bool SaveAdvancedSettings { get; set; }

        public string ExclusiveModeIdentifier { get; set; }
        public string ExclusiveModeVersion { get; set; }

        public UpdateCheck UpdateCheck { get; set; } = new UpdateCheck();
        public RecoveryState RecoveryState { get; set; } = new RecoveryState();

        public ReportFileCollection OperationReports { get; set; } = new ReportFileCollection();

        /// <summary>
        /// Not part of the XML file. It is loaded by InitBackupSets and written by BackupSets.Save
        /// during Save.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public BackupSetCollection BackupSets { get; set; } = new BackupSetCollection();

        public GlobalSettings() : base(SettingsTypeEnum.Global) { }

        /// <summary>The operation the application was started for (0 when none); see <see cref="ExecuteBackupAfterStartup"/>.</summary>
        public static class AppMode
        {
            public static int RestoreOperation { get; set; }
            public static int CloneOperation { get; set; }
            public static int CreateWinRE { get; set; }
        }

        /// <summary>The backup file a start for an operation works on.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public static string ExecuteBackupAfterStartup { get; set; }

        /// <summary>
        /// Override of Load method so that it also takes care of entities that are not part of 
        /// the saved file
        /// </summary>
        public static new GlobalSettings Load(string filename)
        {
            // The base loader can return null, for example when the file cannot be read. Backup
            // sets are only initialised on a real instance.
            var globalSettings = (GlobalSettings)(object)SettingsBase.Load(typeof(GlobalSettings), filename);
            globalSettings?.InitBackupSets();
            return globalSettings;
        }

        public void InitBackupSets()
        {
            // Takes the settings snapshot before the backup sets load, so that loading them is not
            // counted against it.
            SaveState();
            Log.Internals.Log?.Info("Loading backup sets");
            BackupSets.Load();
        }

        private readonly object SaveLock = new object();

        public void Save(bool force = false)
        {
            // Serialises concurrent saves so the license restore, the write and the flag reset run
            // as one unit.
            lock (SaveLock)
            {
                // Fortress Mode: protect License field from being accidentally cleared
                // Log if License is about to be cleared in fortress mode (investigation helper)
                if (SharedConfig.IsFortressMode && string.IsNullOrEmpty(License))
                {
                    Log.Internals.Log?.Warning("FortressMode: License is null/empty before save - attempting to preserve from previously loaded value");
                    // Try to recover from preserved license value
                    string preservedLicense = _preservedLicense;
                    // An empty preserved value is never used, so License stays empty if
                    // PreserveLicenseState never captured one.
                    if (!string.IsNullOrEmpty(preservedLicense))
                    {
                        License = preservedLicense;
                        Log.Internals.Log?.Info("FortressMode: License field restored from preserved value before save");
                    }
                }

                // The license restore above still happens when writing is blocked. The file and
                // the backup sets are simply left untouched.
                if (!OfflineConfigGuard.CanWrite())
                {
                    return;
                }

                Log.Internals.Log?.Info("Saving globals settings");
                if (SharedConfig.IsFortressMode)
                {
                    SaveFortressModeFieldsToLiveConfig(force);
                }
                else
                {
                    base.Save(force);
                }
                // The backup sets are saved in both modes, including when the fortress merge wrote
                // nothing.
                BackupSets.Save();

                // reset flags
                foreach (var set in BackupSets.ToList())
                {
                    // The relocation flags are cleared only after the sets are written, so
                    // UpdateAllBackupSets no longer reports them as pending. ToList iterates over
                    // copies, which protects against changes to the collections during the loop.
                    if (set.BackupFiles != null)
                        foreach (var f in set.BackupFiles.ToList())
                        {
                            f.HasUnsavedRelocation = false;
                        }
                }
            }
        }

        /// <summary>
        /// FortressMode runs from the config on the diagnostics source. Hand those settings over to
        /// the live configuration next to the executables instead of re-saving the whole source
        /// config, which would drag rooted paths, other backup sets and relative photorec/testdisk
        /// paths into the live config. Only the fields FortressMode legitimately changes (the
        /// license) travel; everything else is taken from the live config. Without a live
        /// configuration the settings are written as-is, which matches the behaviour before this
        /// merge existed.
        /// </summary>
        private void SaveFortressModeFieldsToLiveConfig(bool force)
        {
            try
            {
                // Any failure while loading or saving the live file falls through to writing this
                // instance in full.
                string configPath = GetConfigFilename();
                if (System.IO.File.Exists(configPath))
                {
                    var live = SettingsBase.Load(typeof(GlobalSettings), configPath) as GlobalSettings;
                    if (live != null)
                    {
                        // Only a license changes in FortressMode; if the live configuration already
                        // carries it, there is nothing to write and the config is left untouched.
                        if (live.License2 == License2)
                        {
                            Log.Internals.Log?.Debug("FortressMode: live configuration already up to date, nothing to save");
                            return;
                        }
                        live.License2 = License2;
                        ((SettingsBase)live).Save(true);
                        Log.Internals.Log?.Info("FortressMode: merged license into the live configuration: " + configPath);
                        return;
                    }
                }
                Log.Internals.Log?.Info("FortressMode: no live configuration at " + configPath + " to merge into; writing settings as-is");
            }
            catch (System.Exception ex)
            {
                Log.Internals.Log?.Warning("FortressMode: merging into the live configuration failed (" + ex.Message + "); writing settings as-is");
            }
            base.Save(force);
        }

        /// <summary>
        /// An empty License never overwrites a value that was captured earlier.
        /// </summary>
        public void PreserveLicenseState()
        {
            if (!string.IsNullOrEmpty(License))
            {
                _preservedLicense = License;
            }
        }

        /// <summary>
        /// Returns true at the first file that exists and has a pending relocation or changed
        /// content. Files that are missing are ignored. Files are walked from last to first.
        /// </summary>
        public bool UpdateAllBackupSets()
        {
            Log.Internals.Log?.Info("Updating backup sets");
            foreach (var set in BackupSets.ToList())
            {
                var count = set.BackupFiles?.Count ?? 0;
                // Counting down keeps the indexes valid even if the underlying list shrinks while
                // the loop runs.
                while (count > 0)
                {
                    count--;
                    var bf = set.BackupFiles?[count];
                    if (bf?.FileExists==true)
                    { // Update exits already caches this.HasFileChanged
                        if (bf.HasUnsavedRelocation || bf.HasFileChanged)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public void ForceUpdateAllBackupFiles()
        {
            Log.Internals.Log?.Info("Forcing update of backup sets");
            foreach (var set in BackupSets.ToList())
            {
                var count = set.BackupFiles?.Count ?? 0;
                while (count > 0)
                {
                    count--;
                    var bf = set.BackupFiles?[count];
                    // Calls Update with both flags set on every file, in reverse order, whether or
                    // not the file exists.
                    bf?.Update(true, true);
                }
            }
        }

        public void AddBackupSet(BackupSet backupSet)
        {
            // A set whose ID is already present is not added again, but the settings are saved in
            // either case.
            if (BackupSets.FindByID(backupSet.ID) == null)
            {
                // Assign creation timestamp if not already set (for "Recent" sorting)
                if (backupSet.CreatedUtc == null)
                    backupSet.CreatedUtc = DateTime.UtcNow;

                BackupSets.Add(backupSet);
            }

            Save();
        }

        /// <summary>
        /// Last recorded successful full/virtualdisk backup across all backup sets.
        /// </summary>
        public BackupSet MostRecentBackupSet => BackupSets?.MostRecentBackupSet;

        /// <summary>
        /// Convenience: last successful backup as a nullable date.
        /// </summary>
        public DateTime? LastBackupDate => BackupSets?.LastBackupDate;

        /// <summary>
        /// Indicates whether at least one successful backup exists.
        /// </summary>
        public bool AtLeastOneBackup => BackupSets?.AtLeastOneBackup ?? false;

        /// <summary>
        /// Days since last successful backup. -1 if unknown.
        /// </summary>
        public double DaysSinceLastBackup
        {
            get
            {
                if (!LastBackupDate.HasValue)
                    return -1;
                // Uses local time. The result is fractional, e.g. 36 hours after the last backup
                // gives 1.5.
                return (DateTime.Now.Subtract(LastBackupDate.Value)).TotalDays;
            }
        }

        /// <summary>
        /// Indicates no backup has never been created.
        /// </summary>
        public bool BackupWasNeverCreated => !AtLeastOneBackup;

        /// <summary>
        /// Indicates that at least one backup set exists.
        /// </summary>
        public bool BackupSetExists => BackupSets != null && BackupSets.Count > 0;

        /// <summary>
        /// Indicates that no backup set exists.
        /// </summary>
        public bool NoBackupSetExists => !BackupSetExists;

        /// <summary>
        /// Total amount of backup files across all sets.
        /// </summary>
        public long CountOfBackupFiles
        {
            get
            {
                long count = 0;
                if (BackupSets != null)
                {
                    foreach (var set in BackupSets.ToList())
                    {
                        count += (set.BackupFiles?.Count ?? 0);
                    }
                }
                return count;
            }
        }
    }
}
