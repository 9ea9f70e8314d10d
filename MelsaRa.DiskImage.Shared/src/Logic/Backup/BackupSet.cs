using System.Security;
using System.Xml.Serialization;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Support;

namespace MelsaRa.DiskImage.Shared.Logic.Backup
{
    /// <summary>
    /// A backup plan (task): what is backed up, where to, how and when, together with the versions
    /// (backup files) and reports it produced. Each set is kept as backup.cfg in its own folder
    /// below <see cref="RootFolder"/>, named by its ID.
    /// </summary>
    [Serializable]
    public class BackupSet : SettingsBase
    {
        private const int MaxReportedServiceRuns = 100;

        public enum MoveResult
        {
            Success, Cancelled, NotEnoughSpace, FileNameAlreadyExists, SourceIsDestination, Failed, Aborted, ErrorLoadingJob,
            NoSpaceAvailable = NotEnoughSpace, FilenameAlreadyExist = FileNameAlreadyExists, FolderIsSameAsTargetFolder = SourceIsDestination, UnknownError = Failed
        }

        /// <summary>What a deletion of (parts of) a backup set covers.</summary>
        public class DeletionRequest
        {
            public bool DeleteBackups { get; set; }
            public bool DeleteReports { get; set; }
            public bool DeleteTask { get; set; }
            public bool HasScheduledTask { get; set; }

            /// <summary>Versions whose folder is gone are forgotten instead of asking first.</summary>
            public bool ForgetVersionsInMissingFolders { get; set; }

            public bool AnythingToDelete => DeleteBackups || DeleteReports || DeleteTask;
        }

        /// <summary>The file the startup job mode works on.</summary>
        public static string FastAccessBackupfilename { get; set; }

        private SecureString _securePassword;
        private SecureString _restoreSecurePassword;
        private DiskImageEAL.EncryptionTypes _encryption = DiskImageEAL.EncryptionTypes.AES_CFB_Encryption256Bit;
        private Tuple<int, int> _selectedObjectsCount;

        public BackupSet() : base(SettingsTypeEnum.Config)
        {
        }

        #region Persisted

        public Guid ID { get; set; } = Guid.NewGuid();

        public DateTime? CreatedUtc { get; set; }

        public string Description { get; set; }

        public string Comments { get; set; }

        /// <summary>The computer the plan was made on.</summary>
        public string MachineName { get; set; } = Environment.MachineName;

        public BackupScope BackupScope { get; set; } = BackupScope.Computer;

        public BackupSettings BackupSettings { get; set; } = SettingsEx.Clone(SharedConfig.UserSettings?.BackupSettings) ?? new BackupSettings();

        public Schedule Schedule { get; set; }

        public SecondCopy SecondCopy { get; set; } = new SecondCopy();

        public SelectedPartitionCollection SelectedDrivesAndPartitions { get; set; } = new SelectedPartitionCollection();

        public SelectedFileObjectCollection SelectedFoldersAndFiles { get; set; } = new SelectedFileObjectCollection();

        public BackupFileCollection BackupFiles { get; set; } = new BackupFileCollection();

        public string TargetFolder { get; set; }

        public bool RunImmediately { get; set; }

        /// <summary>The next run writes a full backup, once.</summary>
        public bool RunFullBackupOnce { get; set; }

        /// <summary>When the sources last changed; the next run after it starts a new chain.</summary>
        public DateTime? SourcesChangedUtc { get; set; }

        /// <summary>The plan (task) was removed; only its versions and reports are left.</summary>
        public bool TaskDeleted { get; set; }

        /// <summary>The set was made from existing backup files, not from a plan.</summary>
        public bool IsImported { get; set; }

        /// <summary>Backups of the template already lying in the target folder are taken in on the next refresh.</summary>
        public bool AdoptExistingBackupsPending { get; set; }

        /// <summary>The size of a full backup of the sources, as last planned.</summary>
        public ulong? PlanFullBackupSize { get; set; }

        /// <summary>The drive a hot-plug plan writes to.</summary>
        public DriveIdentifier HotplugDriveIdentifier { get; set; }

        public DiskImageEAL.EncryptionTypes Encryption
        {
            get => SecurePassword == null ? DiskImageEAL.EncryptionTypes.NonEncryption : _encryption;
            set
            {
                if (value != DiskImageEAL.EncryptionTypes.NonEncryption)
                    _encryption = value;
            }
        }

        /// <summary>The encrypted form of <see cref="SecurePassword"/> (bound to the user and this set).</summary>
        public string Password { get; set; }

        /// <summary>The report files of the set, as last saved.</summary>
        public List<string> ReportFiles { get; set; } = new List<string>();

        /// <summary>IDs of the service runs that got their report (the newest ones).</summary>
        public List<string> ReportedServiceRuns { get; set; } = new List<string>();

        public DateTime? LastServiceRunReportedUtc { get; set; }

        #endregion

        #region Runtime state

        [XmlIgnore]
        public SecureString SecurePassword
        {
            get => _securePassword;
            set
            {
                _securePassword = value;
                Password = value == null ? null : ProtectPassword(value) ?? Password;
            }
        }

        /// <summary>The password to open the versions for a restore; the plan's password unless one was entered.</summary>
        [XmlIgnore]
        public SecureString RestoreSecurePassword
        {
            get => _restoreSecurePassword ?? SecurePassword;
            set => _restoreSecurePassword = value;
        }

        [XmlIgnore]
        public ReportFileCollection Reports { get; private set; } = new ReportFileCollection();

        [XmlIgnore]
        public string LastDeletionFailure { get; set; }

        #endregion

        #region Derived facts

        [XmlIgnore] public bool IsBackupScopeFiles => BackupScope == BackupScope.Files;
        [XmlIgnore] public bool IsBackupScopeDrives => BackupScope == BackupScope.Drives;
        [XmlIgnore] public bool IsBackupScopeComputer => BackupScope == BackupScope.Computer;
        [XmlIgnore] public bool IsBackupScopeDrivesOrComputer => !IsBackupScopeFiles;

        [XmlIgnore] public bool HasBackupPlan => !TaskDeleted && !IsImported;

        [XmlIgnore] public bool IsHotplug => Schedule?.IsHotplug == true;

        [XmlIgnore] public bool IsEncrypted => Encryption != DiskImageEAL.EncryptionTypes.NonEncryption;

        [XmlIgnore] public bool HasRestorePassword => RestoreSecurePassword is { Length: > 0 };

        [XmlIgnore]
        public bool HasRetentionPolicy => BackupSettings.RetentionPolicy.EffectiveMode is RetentionMode.FixedNumber or RetentionMode.History;

        [XmlIgnore]
        public bool IsVirtualDiskImage => IsBackupScopeDrivesOrComputer
            && BackupSettings.ImageFormat is DiskImageEAL.ImageFormat.VHDImage or DiskImageEAL.ImageFormat.VHDXImage;

        [XmlIgnore]
        public BackupFile.FileTypeEnum FileType => IsBackupScopeFiles
            ? BackupFile.FileTypeEnum.FileBackup
            : BackupSettings.ImageFormat switch
            {
                DiskImageEAL.ImageFormat.VHDImage => BackupFile.FileTypeEnum.VHD,
                DiskImageEAL.ImageFormat.VHDXImage => BackupFile.FileTypeEnum.VHDX,
                _ => BackupFile.FileTypeEnum.Image
            };

        /// <summary>The compression the runs use: none for a virtual disk, which cannot be compressed.</summary>
        [XmlIgnore]
        public DiskImageEAL.CompressionTypes EffectiveCompression
            => IsVirtualDiskImage ? DiskImageEAL.CompressionTypes.NonCompression : BackupSettings.Compression;

        [XmlIgnore] public bool HasBackupFiles => BackupFiles?.CountOfBackups > 0;
        [XmlIgnore] public bool HasValidBackupFiles => BackupFiles?.HasValidBackupFiles ?? false;
        [XmlIgnore] public bool HasEncryptedBackupFile => BackupFiles?.Any(f => !f.FileDeleted && f.IsEncrypted) == true;

        /// <summary>A full backup an incremental run can be based on exists.</summary>
        [XmlIgnore] public bool HasValidBaseBackup => BackupFiles?.GetBaseFilename(BackupStrategy.Differential) != null;

        [XmlIgnore]
        public bool HasValidBaseBackupCached => BackupFiles?.Any(f => !f.FileDeleted && !f.IsIncremental && !f.IsFromFailedRun && f.IsPresumedAccessible) == true;

        [XmlIgnore] public DateTime? LastBackupDate => BackupFiles?.LastBackupDate;

        [XmlIgnore] public string LastBackupFolder => BackupFiles?.LastBackupFolder;

        /// <summary>The file of the newest run, whatever its outcome.</summary>
        [XmlIgnore]
        public string LastBackupFilename => BackupFiles?.OrderByDescending(f => f.BackupTime ?? DateTime.MinValue).FirstOrDefault()?.Filename;

        /// <summary>The last successful run of the schedule service.</summary>
        [XmlIgnore]
        public DateTime? LastServiceBackupDate => Schedule?.LastScheduledRunResult is ScheduleRunResult.Success or ScheduleRunResult.Warning
            ? Schedule.LastScheduledRunTime
            : null;

        /// <summary>The newest backup known: recorded here or reported by the schedule service.</summary>
        [XmlIgnore]
        public DateTime? NewestKnownBackupDate
            => LastServiceBackupDate is { } service && (LastBackupDate == null || service > LastBackupDate) ? service : LastBackupDate;

        [XmlIgnore] public ulong SizeOfAllBackups => BackupFiles?.SizeOfBackups ?? 0;

        [XmlIgnore] public bool NeedsPasswordReentry => SecurePassword == null && (HasEncryptedBackupFile || !string.IsNullOrEmpty(Password));

        /// <summary>Entering the password again also sets the image format back to the one that can be encrypted.</summary>
        [XmlIgnore]
        public bool PasswordReentryRestoresImageFormat
            => NeedsPasswordReentry && IsBackupScopeDrivesOrComputer && BackupSettings.ImageFormat != DiskImageEAL.ImageFormat.OODiskImage;

        /// <summary>The password can only go while no version needs it.</summary>
        [XmlIgnore] public bool CanRemovePassword => !HasEncryptedBackupFile;

        /// <summary>Encryption can change only before the first version or when every run writes a full backup.</summary>
        [XmlIgnore]
        public bool CanChangeEncryption => !HasBackupFiles || BackupSettings.BackupStrategy is BackupStrategy.Full or BackupStrategy.FullOnly;

        /// <summary>The version options are read-only for a set without a plan or while it runs.</summary>
        [XmlIgnore] public bool AreVersionOptionsLocked => !HasBackupPlan || RunningPlanState.IsRunning(ID);

        /// <summary>The sources changed after the last full backup, so the next run is a full one.</summary>
        [XmlIgnore]
        public bool NeedsFullAfterSourceChange
            => SourcesChangedUtc is { } changed && HasBackupFiles
               && (BackupFiles.LastFullBackupTime(false) is not { } full || full.ToUniversalTime() < changed);

        [XmlIgnore] public bool IsIncrementalByPolicy => GetBaseFileNameBySchedule(true, false) != null;

        [XmlIgnore]
        public bool ContainsWindowsVolume
        {
            get
            {
                if (IsBackupScopeFiles)
                    return false;
                var sources = SourcePartitions;
                if (sources != null && sources.Count > 0)
                    return sources.Any(p => p.IsWindowsVolume || p.Children?.Any(c => c.IsWindowsVolume) == true);
                return IsBackupScopeComputer || BackupFiles?.Any(f => !f.FileDeleted && f.HoldsWindowsVolume == true) == true;
            }
        }

        [XmlIgnore]
        public bool IsEmptySpaceSelected => SelectedDrivesAndPartitions?.Any(p => p.Kind == SelectedPartition.SourceKind.Region) == true
            || SourcePartitions?.Any(p => p.IsEmptySpace) == true;

        [XmlIgnore] public DiskImagePartitionCollection SourcePartitions => GetSourcePartitions(TargetFolder);

        [XmlIgnore] public ulong? MinimumSpaceRequired => GetMinimumSpaceRequired(TargetFolder);

        [XmlIgnore] public bool IsTargetDisconnectable => IsFolderOnDisconnectableDrive(TargetFolder ?? LastBackupFolder);

        [XmlIgnore] public bool IsScheduleValid => ScheduleInvalidReason == null;
        [XmlIgnore] public bool IsScheduleValidCached => ScheduleInvalidReasonCached == null;
        [XmlIgnore] public string ScheduleInvalidReason => GetScheduleInvalidReason(true);
        [XmlIgnore] public string ScheduleInvalidReasonCached => GetScheduleInvalidReason(false);

        [XmlIgnore]
        public SecondCopyResult LatestSecondCopyResult
        {
            get
            {
                var own = SecondCopy?.LastResult;
                var service = Schedule?.LastScheduledSecondCopy;
                return service != null && (own == null || service.FinishedUtc > own.FinishedUtc) ? service : own;
            }
        }

        [XmlIgnore] public bool IsSecondCopyFailing => SecondCopy?.IsConfigured == true && LatestSecondCopyResult?.IsProblem == true;
        [XmlIgnore] public bool ShowsSecondCopyWarning => IsSecondCopyFailing;

        /// <summary>The second copy the service is uploading right now, or null.</summary>
        [XmlIgnore] public SecondCopyUpload SecondCopyUpload => Schedule.StatusProvider?.GetSecondCopyUpload(ID);

        /// <summary>The name the schedule service knows the plan by; its run files start with it.</summary>
        [XmlIgnore]
        public string ServiceScheduleName
        {
            get
            {
                string name = string.Concat((Description ?? string.Empty).Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '\\' or '/' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : c));
                return string.IsNullOrWhiteSpace(name) ? ID.ToString("N") : name;
            }
        }

        [XmlIgnore] public IEnumerable<string> ServiceRunFilePrefixes => new[] { ServiceScheduleName + "_" };

        [XmlIgnore]
        public IEnumerable<string> ServiceOwnRunFileNames
            => Schedule.StatusProvider?.GetStatus(ID)?.OwnRunFiles?.Select(Path.GetFileName) ?? Array.Empty<string>();

        /// <summary>The file name template the service renders for the plan's runs.</summary>
        [XmlIgnore] public string ServiceFileNameTemplate => BackupSettings.TemplateFileName;

        [XmlIgnore] public string BackupSetFolder => GetBackupSetFolder(ID);

        #endregion

        #region Folders and persistence

        /// <summary>The folder holding the folders of all backup sets.</summary>
        public static string RootFolder => SharedConfig.GetAppDataFolder(SettingsTypeEnum.Config);

        public static string GetBackupSetFolder(Guid id) => Path.Combine(RootFolder, id.ToString());

        public override string GetConfigFilename() => Path.Combine(BackupSetFolder, SharedGlobals.BackupSetFilename);

        /// <summary>Reads a set from its configuration file; null when the file cannot be read.</summary>
        public static BackupSet Load(string filename)
        {
            var backupSet = SettingsBase.Load(typeof(BackupSet), filename) as BackupSet;
            if (backupSet == null)
                return null;

            backupSet._securePassword = UnprotectPassword(backupSet.Password, backupSet.ID);
            if (backupSet.Schedule != null)
                backupSet.Schedule.ID = backupSet.ID;
            backupSet.Reports.LoadReports(Path.GetDirectoryName(filename));
            return backupSet;
        }

        public new void Save(bool force = false)
        {
            if (!OfflineConfigGuard.CanWrite())
                return;

            ReportFiles = Reports.Select(r => r.Filename).Where(f => !string.IsNullOrEmpty(f)).ToList();
            Directory.CreateDirectory(BackupSetFolder);
            base.Save(force);
        }

        /// <summary>Drops report files that no longer exist, and repeats, from <see cref="ReportFiles"/>.</summary>
        public void SanititizeReportFiles()
        {
            ReportFiles = (ReportFiles ?? new List<string>())
                .Where(f => !string.IsNullOrEmpty(f) && File.Exists(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Removes the schedule from the service and the set's configuration file.</summary>
        public bool Delete()
        {
            try
            {
                Schedule?.DeleteTask(true);
                string configFile = GetConfigFilename();
                if (File.Exists(configFile))
                    File.Delete(configFile);
                Logging.Internals.Log?.Info($"Backup set {ID} deleted");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Backup set {ID} could not be deleted: {ex.Message}");
                LastDeletionFailure = ex.Message;
                return false;
            }
        }

        /// <summary>Removes the set's folder once nothing is left in it.</summary>
        public void DeleteBackupSetFolder()
        {
            try
            {
                if (Directory.Exists(BackupSetFolder) && !Directory.EnumerateFileSystemEntries(BackupSetFolder).Any())
                    Directory.Delete(BackupSetFolder);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"Folder of backup set {ID} kept: {ex.Message}");
            }
        }

        public void Rename(string description)
        {
            Description = description?.Trim();
        }

        public DeletionRequest CreateDeletionRequest()
        {
            return new DeletionRequest
            {
                DeleteBackups = HasBackupFiles,
                DeleteReports = Reports.Count > 0,
                DeleteTask = true,
                HasScheduledTask = Schedule?.TaskEnabled == true
            };
        }

        /// <summary>Makes the set an imported one for an existing backup file and its chain in the same folder.</summary>
        public bool Import(string filename)
        {
            var backupFile = CreateNewBackupFileFromFile(filename);
            if (backupFile == null)
                return false;

            IsImported = true;
            BackupScope = backupFile.IsFileBackup ? BackupScope.Files : BackupScope.Drives;
            if (!backupFile.IsFileBackup)
                BackupSettings.ImageFormat = backupFile.ImageFormat;
            TargetFolder = Path.GetDirectoryName(filename);
            Description ??= Path.GetFileNameWithoutExtension(filename);
            if (backupFile.Encryption is { } encryption)
                Encryption = encryption;

            AddBackupFile(backupFile);
            foreach (var parent in backupFile.ParentList ?? new List<string>())
            {
                string parentFile = Path.Combine(TargetFolder ?? string.Empty, Path.GetFileName(parent));
                if (BackupFiles.FindFile(parentFile) == null && CreateNewBackupFileFromFile(parentFile, false) is { } parentBackup)
                    AddBackupFile(parentBackup);
            }
            return true;
        }

        #endregion

        #region Backup files

        /// <summary>A backup file read from an existing file; null when it is missing and must exist, or cannot be read.</summary>
        public static BackupFile CreateNewBackupFileFromFile(string filename, bool mustExist = true)
        {
            if (string.IsNullOrEmpty(filename) || (mustExist && !File.Exists(filename)))
                return null;

            var backupFile = new BackupFile { Filename = filename };
            backupFile.Update(true, false);
            return backupFile.FileExists ? backupFile : null;
        }

        /// <summary>The backup file of the next run: name, type, options and base of this plan.</summary>
        public BackupFile CreateNewBackupFile()
        {
            var backupFile = new BackupFile
            {
                Filename = CreateNewFilename(),
                Compression = EffectiveCompression,
                Encryption = Encryption,
                Description = Description,
                Comments = Comments
            };
            backupFile.SetType(this);
            backupFile.IsIncremental = !RunFullBackupOnce;
            backupFile.SetBaseFilename(this, false);
            return backupFile;
        }

        public void AddBackupFile(BackupFile backupFile)
        {
            if (backupFile == null)
                return;
            BackupFiles ??= new BackupFileCollection();
            if (!BackupFiles.Contains(backupFile))
                BackupFiles.Add(backupFile);
        }

        /// <summary>Removes the list entry of a version; the file itself stays.</summary>
        public bool RemoveBackupFileEntry(BackupFile backupFile)
        {
            return BackupFiles?.Remove(backupFile) == true;
        }

        /// <summary>Keeps one entry per file name: the one not marked deleted, else the last one.</summary>
        public void RemoveDuplicateBackupFiles()
        {
            if (BackupFiles == null)
                return;
            foreach (var group in BackupFiles.Where(f => !string.IsNullOrEmpty(f.Filename)).GroupBy(f => f.Filename, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList())
            {
                var keep = group.LastOrDefault(f => !f.FileDeleted) ?? group.Last();
                foreach (var duplicate in group.Where(f => !ReferenceEquals(f, keep)))
                {
                    Logging.Internals.Log?.Info($"Duplicate entry of {duplicate.Filename} removed from set {ID}");
                    BackupFiles.Remove(duplicate);
                }
            }
        }

        /// <summary>Reads the metadata of the existing versions again.</summary>
        public void RefreshBackupFileContents()
        {
            foreach (var backupFile in BackupFiles?.ToList() ?? new List<BackupFile>())
            {
                if (!backupFile.FileDeleted && backupFile.FileExists)
                    backupFile.Update(true, false);
            }
        }

        public BackupFile FindFileNameOnly(string filename) => BackupFiles?.FindFileNameOnly(filename);

        /// <summary>The existing encrypted versions a password can be tested against.</summary>
        public List<BackupFile> GetPasswordVerificationCandidates()
        {
            return BackupFiles?.Where(f => !f.FileDeleted && f.IsEncrypted && f.IsPresumedAccessible).ToList() ?? new List<BackupFile>();
        }

        /// <summary>
        /// The versions that can be restored: not deleted, from a good run, and with their whole chain at hand,
        /// parents looked up in this set and in <paramref name="allSets"/>. With <paramref name="requireWindowsVolume"/>,
        /// versions known not to hold the Windows volume are left out.
        /// </summary>
        public List<BackupFile> GetRestorableVersions(IEnumerable<BackupSet> allSets = null, bool requireWindowsVolume = false)
        {
            var files = BackupFiles?.ToList() ?? new List<BackupFile>();
            var others = allSets?.Where(s => s != null && s != this).SelectMany(s => s.BackupFiles?.ToList() ?? new List<BackupFile>()).ToList()
                         ?? new List<BackupFile>();
            bool Usable(BackupFile f) => f != null && !f.FileDeleted && !f.IsFromFailedRun && f.IsPresumedAccessible;
            BackupFile Find(string name) => files.Concat(others).FirstOrDefault(f => Usable(f)
                && string.Equals(Path.GetFileName(f.Filename), Path.GetFileName(name), StringComparison.OrdinalIgnoreCase));

            return files.Where(f => Usable(f)
                                    && (!requireWindowsVolume || f.HoldsWindowsVolume != false)
                                    && (f.ParentList == null || f.ParentList.All(p => Find(p) != null)))
                        .ToList();
        }

        public static ulong SizeOfVersions(IEnumerable<BackupFile> versions)
        {
            return versions?.Aggregate(0ul, (sum, f) => sum + f.Size) ?? 0;
        }

        /// <summary>The names of this set's versions that another plan lists as well.</summary>
        public HashSet<string> GetVersionsSharedWithOtherPlans()
        {
            var others = SharedConfig.GlobalSettings?.BackupSets?.ToList().Where(s => s != this && s.ID != ID)
                             .SelectMany(s => s.BackupFiles?.ToList() ?? new List<BackupFile>())
                             .Select(f => f.Filename)
                             .Where(f => !string.IsNullOrEmpty(f))
                         ?? Enumerable.Empty<string>();
            var otherNames = new HashSet<string>(others, StringComparer.OrdinalIgnoreCase);
            return new HashSet<string>(BackupFiles?.Where(f => otherNames.Contains(f.Filename)).Select(f => f.Filename) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
        }

        #endregion

        #region File names

        /// <summary>The service's compression method for an engine compression.</summary>
        public static CompressionMethod ToCompressionMethod(DiskImageEAL.CompressionTypes compression) => compression switch
        {
            DiskImageEAL.CompressionTypes.NonCompression => CompressionMethod.None,
            DiskImageEAL.CompressionTypes.LZNT1Maximum => CompressionMethod.LZ4HC,
            DiskImageEAL.CompressionTypes.BZIP2BlockSize1K or DiskImageEAL.CompressionTypes.BZIP2BlockSize4K or DiskImageEAL.CompressionTypes.BZIP2BlockSize9K => CompressionMethod.Best,
            DiskImageEAL.CompressionTypes.ZIPDeflateCompression => CompressionMethod.CompressionOnly,
            _ => CompressionMethod.Fast
        };

        public static string GetImageFormatExtension(DiskImageEAL.ImageFormat format) => format switch
        {
            DiskImageEAL.ImageFormat.VHDImage => SharedGlobals.FileExtension_VHDImage,
            DiskImageEAL.ImageFormat.VHDXImage => SharedGlobals.FileExtension_VHDXImage,
            _ => SharedGlobals.FileExtension_DiskImage
        };

        private string FileExtension => IsBackupScopeFiles ? SharedGlobals.FileExtension_FileBackup : GetImageFormatExtension(BackupSettings.ImageFormat);

        /// <summary>The file name for a new version in the target folder (or the first configured one).</summary>
        public string CreateNewFilename()
        {
            string folder = !string.IsNullOrEmpty(TargetFolder) ? TargetFolder : BackupSettings.GetTargetFoldersSave.FirstOrDefault()?.Path;
            return CreateNewFilenameInFolder(folder);
        }

        /// <summary>The file name for a new version in <paramref name="folder"/>, from the plan's templates.</summary>
        public string CreateNewFilenameInFolder(string folder) => ComposeFilename(folder, BackupSettings.TemplatePath, BackupSettings.TemplateFileName, FileExtension);

        /// <summary>The file name the templates give in the first of <paramref name="targetFolders"/> (settings preview).</summary>
        public static string CreateNewFilename(TargetPathCollection targetFolders, string templatePath, string templateFileName, string extension)
            => ComposeFilename(targetFolders?.FirstOrDefault()?.Path, templatePath, templateFileName, extension);

        private static string ComposeFilename(string folder, string templatePath, string templateFileName, string extension)
        {
            string path = TargetPath.ReplacePlaceholders(templatePath, folder, extension);
            string name = TargetPath.ReplacePlaceholders(templateFileName, folder, extension);
            if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                name += extension;
            return Path.Combine(string.IsNullOrEmpty(path) ? folder ?? string.Empty : path, name);
        }

        /// <summary>Gives a backup file name the extension of the current format.</summary>
        public string UpdateFilenameExtension(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return filename;
            string current = Path.GetExtension(filename);
            string[] known = { SharedGlobals.FileExtension_DiskImage, SharedGlobals.FileExtension_FileBackup, SharedGlobals.FileExtension_VHDImage, SharedGlobals.FileExtension_VHDXImage };
            return known.Contains(current, StringComparer.OrdinalIgnoreCase) ? Path.ChangeExtension(filename, FileExtension) : filename;
        }

        /// <summary>
        /// The base file an incremental or differential run builds on, or null when the run has to be a full one:
        /// by strategy (for a scheduled run, the strategy of the day), forced full, source change and full cadence.
        /// </summary>
        public string GetBaseFileNameBySchedule(bool isIncremental, bool isScheduled)
        {
            if (!isIncremental || RunFullBackupOnce || NeedsFullAfterSourceChange || BackupFiles == null || IsVirtualDiskImage)
                return null;

            BackupStrategy strategy = BackupSettings.BackupStrategy;
            if (isScheduled)
            {
                strategy = Schedule?.GetBackupStrategyForToday() switch
                {
                    ScheduledBackupStrategy.Full => BackupStrategy.Full,
                    ScheduledBackupStrategy.Differential or ScheduledBackupStrategy.ForcedDifferential => BackupStrategy.Differential,
                    ScheduledBackupStrategy.Incremental => BackupStrategy.Incremental,
                    _ => strategy
                };
            }

            var execution = BackupSettings.ExecutionPolicy;
            var cadence = execution.GetEffectiveCadence(BackupSettings.RetentionPolicy);
            if (RetentionCalendar.RequiresFullBackup(cadence, DateTime.Now, BackupFiles.LastFullBackupTime(), BackupFiles.CountIncrementalSinceLastFull(), execution.FullEveryNIncrementalCount))
                return null;

            return BackupFiles.GetBaseFilename(strategy);
        }

        /// <summary>The names of the plan's versions at the service's destination and at the configured folder.</summary>
        public List<string> GetChainFileNamesForService(string destinationPath, string targetFolder)
        {
            var folders = new[] { destinationPath, targetFolder }.Where(f => !string.IsNullOrEmpty(f)).Select(f => f.TrimEnd('\\', '/')).ToList();
            var names = BackupFiles?.Where(f => !f.FileDeleted && !string.IsNullOrEmpty(f.Filename)
                                               && folders.Any(folder => string.Equals(Path.GetDirectoryName(f.Filename)?.TrimEnd('\\', '/'), folder, StringComparison.OrdinalIgnoreCase)))
                                    .Select(f => Path.GetFileName(f.Filename))
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToList();
            return names is { Count: > 0 } ? names : null;
        }

        /// <summary>Backup files of the plan's template in its target folder that no version lists; null while the folder cannot be read.</summary>
        public IEnumerable<string> FindUncataloguedTemplateBackups()
        {
            string folder = TargetFolder;
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return null;
                var patterns = TargetPath.TemplateFileNamePatterns(BackupSettings.TemplateFileName);
                return Directory.EnumerateFiles(folder, "*" + FileExtension)
                    .Where(file => BackupFiles?.FindFile(file) == null && patterns.Any(p => p.IsMatch(Path.GetFileName(file))))
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logging.Internals.Log?.Debug($"FindUncataloguedTemplateBackups: {folder}: {ex.Message}");
                return null;
            }
        }

        public bool AdoptBackupFile(string file)
        {
            var backupFile = CreateNewBackupFileFromFile(file);
            if (backupFile == null)
                return false;
            AddBackupFile(backupFile);
            return true;
        }

        #endregion

        #region Sources and sizes

        /// <summary>
        /// The partitions an image run backs up: the selected drives and partitions; for the whole computer the internal
        /// drives (as selected, else all), without a drive dedicated to the destination of <paramref name="destinationPath"/>.
        /// </summary>
        public DiskImagePartitionCollection GetSourcePartitionsForRun(string destinationPath, out List<string> leftOutSourceDisks)
        {
            leftOutSourceDisks = new List<string>();
            if (IsBackupScopeFiles)
                return null;

            var partitionList = SharedGlobals.DiskImageControl.DiskImagePartitionList;
            if (IsBackupScopeDrives)
                return partitionList.GetSelectedPartitions(SelectedDrivesAndPartitions);

            IEnumerable<DiskImagePartition> drives = SelectedDrivesAndPartitions?.Count > 0
                ? (IEnumerable<DiskImagePartition>)partitionList.GetSelectedPartitions(SelectedDrivesAndPartitions) ?? Array.Empty<DiskImagePartition>()
                : partitionList.InternalDrivesNotIn(new SelectedPartitionCollection());
            var kept = ComputerBackupSourcePolicy.WithoutDestinationDisk(drives, destinationPath, BackupOnlyVolumeProbe.Probe, out var leftOut);
            leftOutSourceDisks = leftOut.Select(ComputerBackupSourcePolicy.DescribeLeftOut).ToList();
            return kept;
        }

        public DiskImagePartitionCollection GetSourcePartitions(string targetFolder) => GetSourcePartitionsForRun(targetFolder, out _);

        /// <summary>Takes internal drives the whole-computer plan does not list yet into its selection.</summary>
        public List<DiskImagePartition> AdoptMissingInternalDrives(DiskImagePartitionCollection driveList)
        {
            if (!IsBackupScopeComputer || !HasBackupPlan || driveList == null || SelectedDrivesAndPartitions == null || SelectedDrivesAndPartitions.Count == 0)
                return new List<DiskImagePartition>();

            var missing = driveList.InternalDrivesNotIn(SelectedDrivesAndPartitions);
            foreach (var drive in missing)
            {
                SelectedDrivesAndPartitions.Add(DiskImagePartitionCollection.ToSelectedPartition(drive));
                Logging.Internals.Log?.Info($"Backup set {ID}: internal drive {drive.Name} taken into the whole-computer plan");
            }
            if (missing.Count > 0)
                MarkSourcesChanged();
            return missing;
        }

        public void MarkSourcesChanged()
        {
            SourcesChangedUtc = DateTime.UtcNow;
        }

        /// <summary>Counts of the sources: folders and files of a file backup, drives and partitions of an image.</summary>
        public Tuple<int, int> GetSelectedObjectsCount(string targetPath)
        {
            if (!IsBackupScopeFiles)
                return GetSourcePartitionsForRun(targetPath, out _)?.DrivesAndPartitionsCount;
            if (_selectedObjectsCount == null)
                GetMinimumSpaceRequired(targetPath);
            return _selectedObjectsCount;
        }

        /// <summary>
        /// The space the next version needs at <paramref name="targetPath"/>: the size of the selected files, or the used
        /// space of the source partitions (for an incremental run the estimate of the recent increments); null when unknown.
        /// </summary>
        public ulong? GetMinimumSpaceRequired(string targetPath)
        {
            if (IsBackupScopeFiles)
                return SizeOfSelectedFiles();

            var partitions = GetSourcePartitionsForRun(targetPath, out _);
            if (partitions == null || partitions.Count == 0)
                return null;

            ulong full = partitions.UsedSpaceSize(false);
            PlanFullBackupSize = full;
            if (GetBaseFileNameBySchedule(true, false) != null)
                return IncrementalSizeEstimator.Estimate(BackupFiles, full) ?? full;
            return full;
        }

        private ulong SizeOfSelectedFiles()
        {
            int folders = 0, files = 0;
            ulong size = 0;
            foreach (var source in SourceFileSelectionResolver.BuildSourcePaths(this))
            {
                try
                {
                    if (File.Exists(source))
                    {
                        files++;
                        size += (ulong)new FileInfo(source).Length;
                    }
                    else if (Directory.Exists(source))
                    {
                        folders++;
                        foreach (var file in new DirectoryInfo(source).EnumerateFiles("*", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                        {
                            files++;
                            size += (ulong)file.Length;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Logging.Internals.Log?.Debug($"Size of {source} not read: {ex.Message}");
                }
            }
            _selectedObjectsCount = Tuple.Create(folders, files);
            return size;
        }

        public ulong GetSpaceRequiredToMove(string folder)
        {
            return MovableFiles(folder).Aggregate(0ul, (sum, f) => sum + f.Size);
        }

        private List<BackupFile> MovableFiles(string folder)
        {
            return BackupFiles?.Where(f => !f.FileDeleted && f.FileExists
                                           && !string.Equals(Path.GetDirectoryName(f.Filename)?.TrimEnd('\\', '/'), folder?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                               .ToList() ?? new List<BackupFile>();
        }

        /// <summary>Moves every existing version of the set into <paramref name="folder"/> and makes it the target folder.</summary>
        public MoveResult MoveAllBackupFiles(string folder, IProgress<BackupMaintenanceProgress> progress = null, CancellationToken token = default)
        {
            if (BackupFiles == null)
                return MoveResult.ErrorLoadingJob;
            if (string.IsNullOrEmpty(folder) || TargetPath.IsSameFolder(folder, TargetFolder ?? LastBackupFolder))
                return MoveResult.SourceIsDestination;
            if (RunningPlanState.IsRunning(ID) || RunningPlanState.IsInUseByService(this))
                return MoveResult.Aborted;

            var files = MovableFiles(folder);
            try
            {
                Directory.CreateDirectory(folder);
                ulong required = files.Aggregate(0ul, (sum, f) => sum + f.Size);
                long free = (long)new DriveInfoEx(folder).AvailableFreeSpace;
                if (free >= 0 && (ulong)free < required)
                    return MoveResult.NotEnoughSpace;
                if (files.Any(f => File.Exists(Path.Combine(folder, Path.GetFileName(f.Filename)))))
                    return MoveResult.FileNameAlreadyExists;

                int step = 0;
                foreach (var file in files)
                {
                    if (token.IsCancellationRequested)
                        return MoveResult.Cancelled;
                    progress?.Report(new BackupMaintenanceProgress { CurrentStep = ++step, TotalSteps = files.Count, CurrentItem = Path.GetFileName(file.Filename) });
                    string destination = Path.Combine(folder, Path.GetFileName(file.Filename));
                    file.ReleaseImageHandles();
                    File.Move(file.Filename, destination);
                    file.Filename = destination;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logging.Internals.Log?.Error($"Moving the backups of set {ID} to {folder} failed: {ex.Message}");
                return MoveResult.Failed;
            }

            TargetFolder = folder;
            return MoveResult.Success;
        }

        #endregion

        #region Password

        public void TryRemovePassword()
        {
            if (!CanRemovePassword)
                return;
            SecurePassword = null;
        }

        /// <summary>Takes the re-entered password; true when the image format was set back to the encryptable one.</summary>
        public bool ApplyReenteredPassword(SecureString password)
        {
            bool restoreFormat = PasswordReentryRestoresImageFormat;
            SecurePassword = password;
            if (restoreFormat)
                BackupSettings.ImageFormat = DiskImageEAL.ImageFormat.OODiskImage;
            return restoreFormat;
        }

        private static string ProtectPassword(SecureString password, Guid id)
        {
            try
            {
                return PasswordManager.SerializeByteArrayToBase64(PasswordManager.EncryptPassword(password, SecureStringEx.ConvertFromString(id.ToString())));
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or System.Security.Cryptography.CryptographicException)
            {
                Logging.Internals.Log?.Warning("The password of the backup set could not be protected: " + ex.Message);
                return null;
            }
        }

        private string ProtectPassword(SecureString password) => ProtectPassword(password, ID);

        private static SecureString UnprotectPassword(string password, Guid id)
        {
            if (string.IsNullOrEmpty(password))
                return null;
            try
            {
                return PasswordManager.DecryptPassword(PasswordManager.DeserializeBase64ToByteArray(password), SecureStringEx.ConvertFromString(id.ToString()));
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or System.Security.Cryptography.CryptographicException or FormatException)
            {
                Logging.Internals.Log?.Warning("The password of the backup set could not be read: " + ex.Message);
                return null;
            }
        }

        #endregion

        #region Schedule and hot-plug

        public void CreateOrUpdateSchedule()
        {
            Schedule ??= new Schedule();
            Schedule.ID = ID;
        }

        private string GetScheduleInvalidReason(bool useLiveCheck)
        {
            if (Schedule == null || !HasBackupPlan)
                return null;
            if (string.IsNullOrEmpty(TargetFolder))
                return Properties.Scheduling.ScheduledTask_Invalid_NoTargetFolder;

            var strategy = BackupSettings.BackupStrategy;
            bool chained = strategy is BackupStrategy.Incremental or BackupStrategy.Differential;
            bool hasVersions = useLiveCheck ? BackupFiles?.HasAccessibleBackupFiles(true) == true : BackupFiles?.HasAccessibleBackupFiles(false) == true;
            bool hasBase = useLiveCheck ? HasValidBaseBackup : HasValidBaseBackupCached;
            if (chained && hasVersions && !hasBase)
            {
                string baseFile = BackupFiles.Where(f => !f.FileDeleted && !f.IsIncremental).OrderByDescending(f => f.BackupTime).FirstOrDefault()?.Filename;
                return string.Format(Properties.Scheduling.ScheduledTask_Invalid_MissingBackupFiles, strategy, Path.GetFileName(baseFile) ?? string.Empty, TargetFolder);
            }
            return null;
        }

        /// <summary>Whether a hot-plug run of the plan is due for the connected <paramref name="drive"/>.</summary>
        public bool ShallHotplugRun(DriveIdentifier drive)
        {
            if (drive == null || !IsHotplug || !this.IsRunnable() || this.IsPaused())
                return false;

            bool sameDrive = HotplugDriveIdentifier != null
                ? HotplugDriveIdentifier.IsSameDrive(drive)
                : string.Equals(Path.GetPathRoot(TargetFolder ?? string.Empty)?.TrimEnd('\\', '/'), drive.DriveLetter, StringComparison.OrdinalIgnoreCase);
            if (!sameDrive)
                return false;

            return LastBackupDate is not { } last || DateTime.Now - last >= TimeSpan.FromSeconds(Schedule.HotplugNextRunDelay);
        }

        /// <summary>Records the identity of the drive the target folder is on; true when it changed.</summary>
        public bool CaptureHotplugDriveIdentifier()
        {
            string root = Path.GetPathRoot(TargetFolder ?? string.Empty);
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                return false;
            var identifier = DriveIdentifier.FromDriveLetter(root);
            if (identifier == null || identifier.IsSameDrive(HotplugDriveIdentifier))
                return false;
            HotplugDriveIdentifier = identifier;
            return true;
        }

        /// <summary>The folder is on a drive that stays connected (network or an internal disk), so hot-plug does not apply.</summary>
        public bool IsFolderKnownNonHotplugTarget(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                return false;
            var target = new TargetPath(folder);
            if (target.IsNetwork)
                return true;
            var partition = SharedGlobals.DiskImageControl.DiskImagePartitionList.FindByName(Path.GetPathRoot(folder)?.TrimEnd('\\', '/'));
            return partition != null && !partition.IsExternal && partition.ParentDisk?.IsExternal != true;
        }

        /// <summary>The folder is on a removable or external drive.</summary>
        public static bool IsFolderOnDisconnectableDrive(string folder)
        {
            return !string.IsNullOrEmpty(folder) && new TargetPath(folder).IsRemovable;
        }

        #endregion

        #region Service runs

        public bool HasReportedServiceRun(string jobId, DateTime completedUtc)
        {
            return ReportedServiceRuns.Contains(jobId) || (LastServiceRunReportedUtc is { } reported && completedUtc < reported);
        }

        /// <summary>Remembers a service run as handled; true when that is news.</summary>
        public bool MarkServiceRunReported(string jobId, DateTime completedUtc)
        {
            if (string.IsNullOrEmpty(jobId) || ReportedServiceRuns.Contains(jobId))
                return false;
            ReportedServiceRuns.Add(jobId);
            if (ReportedServiceRuns.Count > MaxReportedServiceRuns)
                ReportedServiceRuns.RemoveRange(0, ReportedServiceRuns.Count - MaxReportedServiceRuns);
            if (LastServiceRunReportedUtc is not { } reported || completedUtc > reported)
                LastServiceRunReportedUtc = completedUtc;
            return true;
        }

        /// <summary>Takes versions the schedule service wrote into the target folder into the set; the number taken in.</summary>
        public int DiscoverServiceCreatedBackups(Func<string, bool> stillBeingWritten = null)
        {
            string folder = NetworkDrivePathResolver.ResolveMappedDriveToUnc(TargetFolder) ?? TargetFolder;
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return 0;

                var ownNames = new HashSet<string>(ServiceOwnRunFileNames, StringComparer.OrdinalIgnoreCase);
                var candidates = Directory.EnumerateFiles(folder, "*" + FileExtension)
                    .Where(file => ownNames.Contains(Path.GetFileName(file))
                                   || ServiceRunFilePrefixes.Any(p => Path.GetFileName(file).StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    .Where(file => BackupFiles?.FindFile(file) == null && BackupFiles?.FindFileNameOnly(Path.GetFileName(file)) == null)
                    .Where(file => !(stillBeingWritten ?? ServiceRunFiles.IsBeingWritten)(file))
                    .ToList();

                int added = 0;
                foreach (var file in candidates)
                {
                    if (AdoptBackupFile(file))
                    {
                        Logging.Internals.Log?.Info($"Backup set {ID}: service-made version {file} taken in");
                        added++;
                    }
                }
                return added;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logging.Internals.Log?.Debug($"DiscoverServiceCreatedBackups: {folder}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>Records the file of a failed service run as a version that is not usable; true when recorded.</summary>
        public bool RecordFailedRunFile(string destinationPath, TaskResult taskResult, Func<string, bool> stillBeingWritten = null)
        {
            if (string.IsNullOrEmpty(destinationPath) || BackupFiles?.FindFile(destinationPath) != null
                || (stillBeingWritten ?? ServiceRunFiles.IsBeingWritten)(destinationPath))
                return false;

            var backupFile = new BackupFile
            {
                Filename = destinationPath,
                TaskResult = taskResult,
                DeletionReason = taskResult?.Cancelled == true ? BackupFile.DeletionReasonType.UserCancellation : BackupFile.DeletionReasonType.ErrorDuringBackup
            };
            AddBackupFile(backupFile);
            return true;
        }

        /// <summary>Marks versions the schedule service removed for retention; the number marked.</summary>
        public int ApplyServiceRetentionRemovals(IEnumerable<string> removedFiles)
        {
            int marked = 0;
            foreach (var name in removedFiles ?? Enumerable.Empty<string>())
            {
                var backupFile = BackupFiles?.FindFile(name) ?? BackupFiles?.FindFileNameOnly(Path.GetFileName(name));
                if (backupFile != null && !backupFile.FileDeleted && !File.Exists(backupFile.Filename))
                {
                    backupFile.DeletionReason = BackupFile.DeletionReasonType.RetentionPolicy;
                    marked++;
                }
            }
            return marked;
        }

        /// <summary>
        /// Marks versions of a scheduled plan with retention as removed by retention when their file is gone while its folder is
        /// still there; the number marked.
        /// </summary>
        public int ApplyInferredRetentionRemovals()
        {
            if (Schedule == null || !HasRetentionPolicy || BackupFiles == null)
                return 0;
            int marked = 0;
            foreach (var backupFile in BackupFiles.Where(f => !f.FileDeleted && !string.IsNullOrEmpty(f.Filename)).ToList())
            {
                if (!backupFile.IsUnreachable && !backupFile.IsFolderMissing && backupFile.IsEntryStale)
                {
                    backupFile.DeletionReason = BackupFile.DeletionReasonType.RetentionPolicy;
                    marked++;
                }
            }
            return marked;
        }

        /// <summary>Records the outcome of a second copy; true when it is news.</summary>
        public bool RecordSecondCopyResult(SecondCopyResult result)
        {
            if (result == null || SecondCopy == null)
                return false;
            var last = SecondCopy.LastResult;
            if (last != null && last.FinishedUtc >= result.FinishedUtc && last.State == result.State && last.BackupFilename == result.BackupFilename)
                return false;
            SecondCopy.LastResult = result;
            return true;
        }

        /// <summary>Removes the versions retention removed here from the second copy too.</summary>
        public void MirrorRetentionRemovalsToSecondCopy()
        {
            if (SecondCopy?.IsConfigured != true || BackupFiles == null)
                return;
            var removed = BackupFiles.Where(f => f.DeletionReason == BackupFile.DeletionReasonType.RetentionPolicy).ToList();
            if (removed.Count == 0)
                return;

            if (SecondCopy.IsCloud)
            {
                _ = SecondCopyCloudRemovals.Request(this, SecondCopy.Remote, removed);
                return;
            }

            string folder = SecondCopyLocator.ResolveFolder(this);
            if (folder != null)
                CloudCopyDownload.Remove(folder, removed.Select(f => Path.GetFileName(f.Filename)));
        }

        #endregion
    }
}
