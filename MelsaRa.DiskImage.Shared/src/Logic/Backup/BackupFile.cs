using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Engine;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.Shared.Logic.Backup
{

    /// <summary>
    /// One backup file (image or file backup) plus the metadata read from its header.
    /// Serialized by its owning <see cref="BackupSet"/> into the configuration.
    /// </summary>
    [Serializable]
    public class BackupFile
    {

        public bool IsImageGuid { get; set; }

        /// <summary>
        /// The persisted name for the configuration: while a relocation is kept in memory only, the
        /// pre-relocation name is what must be written to the configuration; the setter is the setter of
        /// <see cref="Filename" />.
        /// </summary>
        [XmlElement("Filename")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string StoredFilename
        {
            // While a relocation lives only in memory, the pre-relocation path is written out, so
            // the configuration keeps pointing at the path that is valid outside this process. The
            // setter writes Filename directly and leaves the relocation fields as they are.
            get { return IsRelocationKeptInMemory ? _pathBeforeInMemoryRelocation : Filename; }
            set { Filename = value; }
        }

        private string _pathBeforeInMemoryRelocation;
        private string _inMemoryRelocatedPath;
        private bool _wasRelocatedAsStored;

        /// <summary>
        /// True only while Filename still equals the in-memory relocated path. Assigning any other
        /// Filename ends the in-memory relocation without clearing the fields, and StoredFilename
        /// then returns the current Filename again.
        /// </summary>
        [XmlIgnore]
        public bool IsRelocationKeptInMemory => _pathBeforeInMemoryRelocation != null &&
                                                string.Equals(Filename, _inMemoryRelocatedPath, StringComparison.Ordinal);

        public string CreationComputer { get; set; }

        public string CreationUser { get; set; }

        public string Comments { get; set; }

        public string Description { get; set; }

        public string BaseFilename { get; set; }

        public bool IsIncremental { get; set; }

        public DiskImageEAL.EncryptionTypes? Encryption { get; set; }

        /// <summary>
        /// A VHD/VHDX is a single disk file the format can't compress, so a virtual disk file
        /// reports no compression. An image maps the legacy value a record may still carry
        /// to its current equivalent.
        /// </summary>
        public DiskImageEAL.CompressionTypes Compression
        {
            get
            {
                if (!IsVirtualDisk)
                {
                    // Only images get the mapping: a recorded CompressVHDX comes back as
                    // CompressVHD. File backups return the stored value unchanged.
                    return IsImage && _Compression == DiskImageEAL.CompressionTypes.CompressVHDX ? DiskImageEAL.CompressionTypes.CompressVHD : _Compression;
                }

                return DiskImageEAL.CompressionTypes.NonCompression;
            }
            set => _Compression = value;
        }

        /// <summary>
        /// Without a recorded value, the default reads back as CompressVHD for images and file
        /// backups.
        /// </summary>
        private DiskImageEAL.CompressionTypes _Compression = DiskImageEAL.CompressionTypes.CompressVHD;

        public long DurationTicks { get; set; }

        [XmlIgnore]
        public TimeSpan? Duration
        {
            // Zero or negative ticks mean "no duration", so a record without the element
            // deserializes to null instead of a zero span.
            get => DurationTicks <= 0 ? null : TimeSpan.FromTicks(DurationTicks);
            // A null or non-positive span is stored as 0, which keeps the getter's null mapping
            // consistent both ways.
            set => DurationTicks = value.HasValue && value.Value.Ticks > 0 ? value.Value.Ticks : 0;
        }

        public DeletionReasonType DeletionReason { get; set; }

        public bool IsPinned { get; set; }

        public FileAccessibilityStatusEnum FileAccessibilityStatus { get; set; }

        /// <summary>
        /// XmlSerializer convention: Unknown is left out of the configuration, and a missing
        /// element loads back as the enum default.
        /// </summary>
        public bool ShouldSerializeFileAccessibilityStatus()
        {
            return FileAccessibilityStatus != FileAccessibilityStatusEnum.Unknown;
        }

        public DateTime? LastKnownAccessible { get; set; }

        public bool ShouldSerializeLastKnownAccessible()
        {
            return LastKnownAccessible.HasValue;
        }

        [XmlIgnore]
        public DateTime? LastAccessibilityCheck { get; set; }

        public ulong Size { get; set; }

        public DateTime? BackupCreationTime { get; set; }

        /// <summary>
        /// Local, to-the-second start time of the backup: the header timestamp,
        /// refined with the full date and time encoded into the backup file name,
        /// because the header timestamp keeps only the date and hour and minute.
        /// Virtual disk files carry no such timestamp--their file name starts with
        /// the source disk letter--so those fall back to the file creation time.
        /// </summary>
        [XmlIgnore]
        public DateTime? BackupTime
        {
            get
            {
                if (!IsVirtualDisk && BackupCreationTime.HasValue)
                {
                    // Example: header 2024-03-05 14:07:00 and file name stem "..._20240305_140742"
                    // give 14:07:42. The seconds are only used when the date, hour and minute
                    // agree.
                    return RefineWithFileNameSeconds(BackupCreationTime.Value, Filename);
                }

                // This branch covers virtual disks and records without a header time. A file name
                // without a stamp falls back to FileCreatedTime, which may itself be null.
                return TryParseFileNameTimestamp(Filename ?? string.Empty, out var timestamp) ? timestamp : FileCreatedTime;
            }
        }

        /// <summary>
        /// A timestamp recorded without seconds--a minute-wide backup--gains the seconds encoded
        /// into the file name, so backups made within one minute sort in the order they were made;
        /// other precision is left untouched.
        /// </summary>
        internal static DateTime RefineWithFileNameSeconds(DateTime recorded, string filename)
        {
            // Any non-zero second is taken as full precision and left alone. A recorded time at
            // exactly :00 is refined when the file name agrees on the date, hour and minute.
            if (recorded.Second == 0 && !string.IsNullOrEmpty(filename) &&
                TryParseFileNameTimestamp(filename, out var timestamp) &&
                timestamp.Year == recorded.Year && timestamp.Month == recorded.Month &&
                timestamp.Day == recorded.Day && timestamp.Hour == recorded.Hour &&
                timestamp.Minute == recorded.Minute)
            {
                return recorded.AddSeconds(timestamp.Second);
            }

            return recorded;
        }

        private static bool TryParseFileNameTimestamp(string filename, out DateTime timestamp)
        {
            timestamp = default;
            string stem = Path.GetFileNameWithoutExtension(filename);
            if (string.IsNullOrEmpty(stem))
            {
                return false;
            }

            // The scan runs from the end of the stem backwards, so the last 15-character
            // "yyyyMMdd_HHmmss" match wins. A stem shorter than 15 characters skips the loop and
            // returns false.
            for (int start = stem.Length - 15; start >= 0; start--)
            {
                if (DateTime.TryParseExact(stem.Substring(start, 15), "yyyyMMdd_HHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                {
                    return true;
                }
            }

            return false;
        }

        public DateTime? LastValidatedUtc { get; set; }

        public DateTime? FileCreatedTime
        {
            get
            {
                // The value is computed once and then cached. It prefers the header time and then
                // the report's time, and stays null until one of them is available.
                if (!_FileCreatedTime.HasValue)
                {
                    if (BackupCreationTime.HasValue)
                    {
                        _FileCreatedTime = BackupCreationTime;
                    }
                    else
                    {
                        if (Report != null)
                        {
                            // Once set here, the report time sticks even if BackupCreationTime is
                            // learned later, unless the setter overwrites it.
                            _FileCreatedTime = Report.CreationTime;
                        }
                    }
                }

                return _FileCreatedTime;
            }
            set => _FileCreatedTime = value;
        }

        private DateTime? _FileCreatedTime;

        public string ReportFile
        {
            get => _ReportFile;
            set
            {
                // The "?? null" is a no-op: a null value is stored as null.
                _ReportFile = value ?? null;
                // A report object is created only on the first assignment. Later assignments
                // change the path string but never replace an existing Report.
                if (Report == null)
                {
                    Report = new ReportFile(_ReportFile);
                }
            }
        }

        public bool ShouldSerializeReportFile()
        {
            return _ReportFile != null;
        }

        private string _ReportFile;

        public ReportFile Report { get; set; }

        public List<string> ParentList { get; set; }

        public List<Guid> ParentIDList { get; set; }

        public List<string> ExclusionList { get; set; }

        public ulong? FileAndFolderCount { get; set; }

        public SecondCopyResult SecondCopyResult { get; set; }

        /// <summary>
        /// null = not yet determined. Set when checking the second copy target.
        /// </summary>
        [XmlIgnore]
        public bool? IsInSecondCopy { get; internal set; }

        /// <summary>
        /// Whether this backup can be restored from its second copy.
        /// </summary>
        [XmlIgnore]
        public bool CanRestoreFromSecondCopy => !FileDeleted && (IsInSecondCopy ?? false);

        /// <summary>
        /// Whether this backup can be restored -- either the primary file exists
        /// or a second copy is available.
        /// </summary>
        [XmlIgnore]
        public bool IsRestorable => IsPresumedAccessible || CanRestoreFromSecondCopy;

        /// <summary>
        /// The BackupFile this is a second copy of. Set dynamically, not serialized.
        /// </summary>
        [XmlIgnore]
        public BackupFile SecondCopyOf { get; internal set; }

        [XmlIgnore]
        public bool IsFromSecondCopy => SecondCopyOf != null;

        /// <summary>
        /// If this backup was automatically converted from Incremental to Full mode,
        /// the reason is stored here (e.g. "Parent file unreachable: X:\Backup...").
        /// Null = no fallback occurred.
        /// </summary>
        public string IncrementalFallbackReason { get; set; }

        public Guid ID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Whether a Windows volume is captured in the backup--from the config when recorded, else determined from
        /// the image header on the fly. Null when it cannot be determined.
        /// </summary>
        public bool? HoldsWindowsVolume { get; set; }

        /// <summary>
        /// True once the image header of the file could not be read for <see cref="HoldsWindowsVolume" />--a transient
        /// read failure must not record the backup as holding no Windows volume in the configuration.
        /// </summary>
        [XmlIgnore]
        internal bool HoldsWindowsVolumeUnreadable { get; set; }

        public TaskResult TaskResult
        {
            get => _TaskResult;
            set
            {
                _TaskResult = value;
                // A failed or cancelled run whose file is missing is marked deleted with that
                // cause. An existing deletion reason is never overwritten. Reading FileExists here
                // may probe the disk and even trigger a relocation search.
                if (_TaskResult != null && DeletionReason == DeletionReasonType.None && !FileExists)
                {
                    if (_TaskResult.Cancelled)
                    {
                        DeletionReason = DeletionReasonType.UserCancellation;
                    }
                    else if (!_TaskResult.Success)
                    {
                        DeletionReason = DeletionReasonType.ErrorDuringBackup;
                    }
                }
            }
        }

        private TaskResult _TaskResult;

        /// <summary>
        /// Set when this backup's destination file was relocated automatically because the
        /// drive letter assigned at scheduled time was busy.
        /// </summary>
        public bool WasAutomaticallyRelocated { get; set; }

        public bool ShouldSerializeWasAutomaticallyRelocated()
        {
            // While the relocation is kept in memory, the flag value from before the relocation
            // decides whether the element is written, so the in-memory relocation leaves no trace
            // in the configuration.
            return IsRelocationKeptInMemory ? _wasRelocatedAsStored : WasAutomaticallyRelocated;
        }

        /// <summary>
        /// Whether a relocation found should be written to the configuration file. Neither in fortress mode
        /// nor in the blue-con environment is it persisted.
        /// </summary>
        public static bool PersistsRelocations(bool isFortressMode, bool isBlueCon)
        {
            return !isFortressMode && !isBlueCon;
        }

        /// <summary>
        /// Relocates this backup file. A persisted relocation is saved with the configuration by the caller; otherwise
        /// the relocation is kept in memory only and the pre-relocation path stays the persisted one.
        /// </summary>
        public bool ApplyRelocation(string relocatedPath, bool persist)
        {
            // Persisting drops any in-memory bookkeeping, so StoredFilename returns the new
            // Filename from then on.
            if (persist)
            {
                // A later migration to the machine's configuration must rename by the path that is now valid.
                _pathBeforeInMemoryRelocation = null;
                _inMemoryRelocatedPath = null;
            }
            else if (!IsRelocationKeptInMemory)
            {
                _pathBeforeInMemoryRelocation = Filename;
                _wasRelocatedAsStored = WasAutomaticallyRelocated;
            }

            // OriginalPathBeforeRelocation holds the path just before this call, which after
            // repeated relocations can differ from the persisted path.
            OriginalPathBeforeRelocation = Filename;
            WasAutomaticallyRelocated = true;
            Filename = relocatedPath;
            // This must be set after Filename changes, because IsRelocationKeptInMemory compares
            // the two with an ordinal comparison.
            if (!persist)
            {
                _inMemoryRelocatedPath = relocatedPath;
            }

            return persist;
        }

        [XmlIgnore]
        public string OriginalPathBeforeRelocation { get; set; }

        [XmlIgnore]
        public string Filename { get; set; } = string.Empty;

        [XmlIgnore]
        public List<string> SourceDisksLeftOut { get; set; } = new List<string>();

        public BackupFile()
        {
        }

        private FileTypeEnum? _FileType;

        public FileTypeEnum FileType
        {
            get
            {
                if (!_FileType.HasValue)
                {
                    _FileType = CheckFileType();
                }

                // An empty Filename caches null, which reads as Unknown (the enum default), and it
                // stays cached until Reset or SetType.
                return _FileType.GetValueOrDefault();
            }
        }

        public bool IsFileBackup => FileType == FileTypeEnum.FileBackup;

        public bool IsImage => FileType == FileTypeEnum.Image;

        public bool IsVHD => FileType == FileTypeEnum.VHD;

        public bool IsVHDX => FileType == FileTypeEnum.VHDX;

        public bool IsVirtualDisk => IsVHD || IsVHDX;

        public bool IsMountable => IsMountableFileType(FileType);

        public static bool IsMountableFileType(FileTypeEnum fileType)
        {
            return fileType == FileTypeEnum.Image || fileType == FileTypeEnum.VHD || fileType == FileTypeEnum.VHDX;
        }

        public DiskImageEAL.ImageFormat ImageFormat
        {
            get
            {
                switch (FileType)
                {
                    case FileTypeEnum.Image:
                    case FileTypeEnum.FileBackup:
                        // File backups share the OMG format value with images. Unknown types yield
                        // FormatNone.
                        return DiskImageEAL.ImageFormat.OODiskImage;

                    case FileTypeEnum.VHDX:
                        return DiskImageEAL.ImageFormat.VHDXImage;

                    case FileTypeEnum.VHD:
                        return DiskImageEAL.ImageFormat.VHDImage;
                }

                return DiskImageEAL.ImageFormat.UndefinedImage;
            }
        }

        private ImageInformation ImageInformation
        {
            get
            {
                // After one failed load, later reads return null without retrying until Reset
                // clears the flag. An engine that is not ready does not set the flag, so that case
                // is retried on the next access.
                if (_ImageInformation == null && !_imageInformationLoadFailed)
                {
                    // FileExists may relocate the file and change Filename before Create opens it.
                    if ((IsImage || IsVirtualDisk) && FileExists)
                    {
                        // EAL calls against a busy or draining engine can stall for tens of seconds and raise from the
                        // stalled native call. Reading is best effort: the caller's fallbacks (file access times, image
                        // previews) take over--the file is retried on a later run.
                        if (!EngineReadiness.WaitUntilReady(EngineReadiness.BackgroundWait))
                        {
                            Logging.Internals.Log?.Warning($"Image information for '{Filename}' not read: the engine is not ready");
                            return null;
                        }

                        try
                        {
                            _ImageInformation = ImageInformation.Create(Filename);
                        }
                        catch (Exception ex)
                        {
                            // The type is built lazily, so its initializer failure surfaces at this first call; its message names none of the missing native dependencies, the inner exception does.
                            _imageInformationLoadFailed = true;
                            var detail = ex is TypeInitializationException te
                                ? $"EAL type initialization failed: {te.InnerException?.Message ?? te.Message}"
                                : ex.Message;
                            Logging.Internals.Log?.Error($"Failed to load image information for '{Filename}': {detail}");
                        }
                    }
                }

                return _ImageInformation;
            }
        }

        private BackupInformation BackupInformation
        {
            get
            {
                // Unlike ImageInformation, there is no failure flag and no catch here. An
                // exception from Create propagates to the caller, and a null result is retried on
                // every access.
                if (_BackupInformation == null && IsFileBackup && FileExists)
                {
                    if (!EngineReadiness.WaitUntilReady(EngineReadiness.BackgroundWait))
                    {
                        Logging.Internals.Log?.Warning($"Backup information for '{Filename}' not read: the engine is not ready");
                        return null;
                    }

                    _BackupInformation = BackupInformation.Create(Filename);
                }

                return _BackupInformation;
            }
        }

        /// <summary>
        /// The computer a backup file was created on, read from its header, or null when the file cannot be read.
        /// </summary>
        internal static string ReadCreationComputer(string filename)
        {
            // EAL calls against a busy or draining engine hang; also a failure must not be mistaken for a backup file
            // created elsewhere (emergency restore) by an unrelated caller.
            if (!EngineReadiness.WaitUntilReady(EngineReadiness.BackgroundWait))
            {
                return null;
            }

            try
            {
                // Only images and file backups carry a creator in their header. Virtual disks and
                // unknown types yield null.
                string computer = GetFileType(filename) switch
                {
                    FileTypeEnum.Image => ReadImageCreationComputer(filename),
                    FileTypeEnum.FileBackup => ReadFileBackupCreationComputer(filename),
                    _ => null
                };
                // A blank creator string is treated like an unreadable header.
                return string.IsNullOrWhiteSpace(computer) ? null : computer;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning($"ReadCreationComputer: cannot read the header of {filename}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        private static string ReadImageCreationComputer(string filename)
        {
            using var info = ImageInformation.Create(filename);
            return info?.GetCreationComputer();
        }

        /// <summary>
        /// Whether an image captures a Windows volume, read from its header, or null when the file cannot be read.
        /// </summary>
        internal static bool? ReadHoldsWindowsVolume(string filename)
        {
            // The type is checked before waiting, so a non-image never waits for the engine.
            if (GetFileType(filename) != FileTypeEnum.Image || !EngineReadiness.WaitUntilReady(EngineReadiness.BackgroundWait))
            {
                return null;
            }

            try
            {
                using var info = ImageInformation.Create(filename);
                if (info == null)
                {
                    return null;
                }

                var volumes = new DiskImagePartitionCollection();
                volumes.InitFromImage(info);
                // A Windows volume actually contained in the image gives a definite true.
                if (volumes.Any(p => p.IsWindowsVolume && p.IsInImageContained))
                {
                    return true;
                }

                // False only when at least one lettered, non-drive volume was read, so the volume
                // list is known to be meaningful. Otherwise the answer stays undetermined (null).
                return volumes.Any(p => !p.IsDrive && p.Name is { Length: >= 2 } n && char.IsLetter(n[0]) && n[1] == ':') ? false : null;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning($"ReadHoldsWindowsVolume: cannot read the header of {filename}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        private static string ReadFileBackupCreationComputer(string filename)
        {
            using var info = BackupInformation.Create(filename);
            return info?.GetBackupCreationComputer();
        }

        /// <summary>
        /// The encryption scheme of a backup file, read from its header, or null when the file cannot be read.
        /// Virtual disk files carry no encryption. A failure is not "unencrypted" either--a backup restorable
        /// without a password would be recorded as such; callers make their own decision on null.
        /// </summary>
        internal static DiskImageEAL.EncryptionTypes? ReadEncryption(string filename)
        {
            // EAL calls against a busy or draining engine hang; also a failure must not record an
            // unencrypted backup--callers make their own decision on null.
            if (!EngineReadiness.WaitUntilReady(EngineReadiness.BackgroundWait))
            {
                return null;
            }

            try
            {
                switch (GetFileType(filename))
                {
                    case FileTypeEnum.Image:
                        using (var info = ImageInformation.Create(filename))
                        {
                            return info?.GetEncryptionType();
                        }
                    case FileTypeEnum.FileBackup:
                        using (var info = BackupInformation.Create(filename))
                        {
                            return info?.GetEncryptionType();
                        }
                    case FileTypeEnum.VHD:
                    case FileTypeEnum.VHDX:
                        // Virtual disks report no encryption without opening the file, so the
                        // engine wait above is the only cost.
                        return DiskImageEAL.EncryptionTypes.NonEncryption;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning($"ReadEncryption: cannot read the header of {filename}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// True once a reading attempt failed to get the definite encryption value from the file--a persisted
        /// backup file is not re-read on every access.
        /// </summary>
        [XmlIgnore]
        public bool EncryptionUnreadable { get; internal set; }

        /// <summary>
        /// Fills the encryption value from the header of this backup file once--later the cached (null) value is
        /// used. Returns whether the value became known now.
        /// </summary>
        /// <param name="readEncryption">Reading the header file, null = reads <see cref="Filename"/>; injected in unit tests.</param>
        public bool TryLearnEncryption(Func<string, DiskImageEAL.EncryptionTypes?> readEncryption = null)
        {
            // Each file is attempted at most once: a known value, an earlier failure, a deleted
            // record or a missing path all end here with false.
            if (Encryption.HasValue || EncryptionUnreadable || FileDeleted || string.IsNullOrEmpty(Filename))
            {
                return false;
            }

            // An injected reader or an already opened header skips the existence probe. The probe
            // itself can trigger a relocation search.
            if (readEncryption == null && _ImageInformation == null && _BackupInformation == null && !FileExists)
            {
                return false;
            }

            if (readEncryption == null && !EngineReadiness.WaitUntilReady(EngineReadiness.BackgroundWait))
            {
                return false;
            }

            DiskImageEAL.EncryptionTypes? encryption;
            try
            {
                // The order is injected reader, then the open image header, then the open backup
                // header, then a fresh header read. ReadEncryption waits for the engine again, but
                // it is ready by now.
                encryption = readEncryption != null ? readEncryption(Filename)
                           : _ImageInformation != null ? _ImageInformation.GetEncryptionType()
                           : _BackupInformation != null ? _BackupInformation.GetEncryptionType()
                           : ReadEncryption(Filename);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning($"TryLearnEncryption: {Filename}: {ex.GetType().Name}: {ex.Message}");
                encryption = null;
            }

            // A null result sets EncryptionUnreadable, which blocks every further attempt until
            // the flag is reset. Because it is not serialized, that happens on the next load at
            // the latest.
            if (encryption == null)
            {
                EncryptionUnreadable = true;
                return false;
            }

            Encryption = encryption;
            Logging.Internals.Log?.Info($"Encryption of {Filename} read from its header: {encryption}");
            return true;
        }

        /// <summary>
        /// True while the encryption of the backup or of any of its parents is not known yet and was not found
        /// unreadable--a restorable backup must not sit with an unknown encryption on the configuration.
        /// </summary>
        [XmlIgnore]
        public bool IsChainEncryptionUnknown => IsEncryptionUnknown(this) ||
                                                GetListOfParentBackupFiles()?.Any(IsEncryptionUnknown) == true;

        /// <summary>
        /// Fills the encryption value of this backup file and of its parents from the headers of the files.
        /// Returns whether the value of any file became known now, what makes the configuration a candidate
        /// for saving. EAL calls against a busy or draining engine hang, so reading is attempted only when
        /// the engine is ready, and an unsaved parent list is never invented.
        /// </summary>
        public bool TryLearnChainEncryption()
        {
            if (!IsChainEncryptionUnknown)
            {
                return false;
            }

            // The file's own attempt runs before the parent loop and is not covered by its try
            // block.
            bool learned = TryLearnEncryption();

            // A failure reading the parents leaves them for a later attempt.
            try
            {
                foreach (var parent in GetListOfParentBackupFiles() ?? new BackupFileCollection())
                {
                    if (parent.TryLearnEncryption())
                    {
                        learned = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning($"TryLearnChainEncryption: parents of {Filename}: {ex.GetType().Name}: {ex.Message}");
            }

            // The configuration is saved only for a file already registered in a loaded backup
            // set. During loading, the values travel with the configuration that is still being
            // loaded.
            if (learned && ParentBackupSet != null)
            {
                try
                {
                    SharedConfig.GlobalSettings.Save(false);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Error($"TryLearnChainEncryption: saving the configuration failed: {ex.Message}");
                }
            }

            return learned;
        }

        internal static bool IsEncryptionUnknown(BackupFile file)
        {
            // Deleted records are never counted as unknown, so the chain check ignores parents
            // that are already gone.
            return !file.Encryption.HasValue && !file.EncryptionUnreadable && !file.FileDeleted;
        }

        private FileTypeEnum? CheckFileType()
        {
            if (string.IsNullOrEmpty(Filename))
            {
                return null;
            }

            return GetFileType(Filename);
        }

        public enum DeletionReasonType
        {
            None = 0,
            RetentionPolicy = 1,
            UserRequest = 2,
            UserCancellation = 3,
            ErrorDuringBackup = 4,
            Error = 5,
            EmptyBackupFile = 6,
            BaseSuperseded = 7,
            NotDeleted = None,
            DeleteMeNot = None,
            Retention = RetentionPolicy,
            Policy = RetentionPolicy,
            DeletedByEndUser = UserRequest,
            Cancelled = UserCancellation,
            CancelledRun = UserCancellation,
            FailedRun = ErrorDuringBackup
        }

        public enum FileTypeEnum
        {
            Unknown,
            Image,
            FileBackup,
            VHD,
            VHDX
        }

        /// <summary>
        /// Returns the file type of the backup file by file extension
        /// </summary>
        /// <param name="filename">Name of the backup file</param>
        public static FileTypeEnum GetFileType(string filename)
        {
            // ".vhd" is tested before ".vhdx", but EndsWith(".vhd") never matches a name ending in
            // ".vhdx", so the order is harmless. The comparison ignores case, and a null filename
            // throws.
            if (filename.EndsWith(".vhd", StringComparison.InvariantCultureIgnoreCase) ||
                filename.EndsWith(".avhd", StringComparison.InvariantCultureIgnoreCase))
            {
                return FileTypeEnum.VHD;
            }

            if (filename.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase) ||
                filename.EndsWith(".avhdx", StringComparison.InvariantCultureIgnoreCase))
            {
                return FileTypeEnum.VHDX;
            }

            if (filename.EndsWith(".omg", StringComparison.InvariantCultureIgnoreCase))
            {
                return FileTypeEnum.Image;
            }

            if (filename.EndsWith(".obk", StringComparison.InvariantCultureIgnoreCase))
            {
                return FileTypeEnum.FileBackup;
            }

            return FileTypeEnum.Unknown;
        }

        /// <summary>
        /// Reads VHD/VHDX backup file metadata via the Win32 virtual disk API rather than via EAL.
        /// </summary>
        /// <param name="fileInfo">File info for the backup file (caller already constructed it).</param>
        /// <returns>
        /// <c>true</c> when this is a VHD/VHDX file (the provider handled it, even on failure);
        /// <c>false</c> when this is not a VHD/VHDX file and the caller should fall back to its own path.
        /// </returns>
        /// <remarks>
        /// Sets <see cref="ID"/> to the disk's unique identifier and applies defaults for everything VHD/VHDX
        /// does not carry: no creation time, no encryption (OMG header parsing must not be applied to VHD/VHDX files).
        /// Failures are logged but swallowed--a bad metadata read leaves the defaults intact and
        /// never breaks the caller.
        /// </remarks>
        internal bool HandleVirtualDiskInfoLoadViaWin32Provider(FileInfo fileInfo)
        {
            if (!IsVirtualDisk)
            {
                return false;
            }

            // A prior provider failure is not retried until the cached state is reset.
            if (_imageInformationLoadFailed)
            {
                return true;
            }

            // A missing file is still reported as handled, so the caller never falls through to
            // EAL parsing for a virtual disk.
            if (string.IsNullOrEmpty(Filename) || !FileExists)
            {
                return true;
            }

            try
            {
                var vhdInfo = _virtualDiskProvider.GetInfo(Filename);
                Logging.Internals.Log?.Info(
                    $"VHD/VHDX info via Win32 provider: file='{Filename}', " +
                    $"format={vhdInfo.Format}, virtualSize={vhdInfo.VirtualSize}, " +
                    $"sectorSize={vhdInfo.LogicalSectorSize}, id={vhdInfo.Identifier}");

                // The disk's unique identifier is the backup ID and must not be faked from the file size.
                ID = vhdInfo.Identifier;
                IsImageGuid = true;

                // VHD/VHDX are never encrypted, and OMG header parsing must not be applied to them.
                Encryption = DiskImageEAL.EncryptionTypes.NonEncryption;

                // VHD/VHDX are not timestamped; FileCreatedTime falls back to the file creation time.
                BackupCreationTime = null;
            }
            catch (Exception ex)
            {
                _imageInformationLoadFailed = true;
                // Virtual disk errors are logged with their symbolic name and native code when one
                // is known, otherwise with the plain message.
                var detail = ex is VirtDiskException vde && vde.SymbolicName is not null
                    ? $"{vde.SymbolicName} (0x{vde.NativeErrorCode:X8})"
                    : ex.Message;
                Logging.Internals.Log?.Error($"Failed to load VHD/VHDX info via Win32 provider for '{Filename}': {detail}");
            }

            return true;
        }

        private static readonly Win32VirtualDiskProvider _virtualDiskProvider = new Win32VirtualDiskProvider();

        private bool _imageInformationLoadFailed;

        private ImageInformation _ImageInformation;

        private BackupInformation _BackupInformation;

        // Time tolerance bridging platform-specific file creation time differences
        // across file systems (NTFS, FAT32, network shares).
        private const double FileCreationTimeToleranceSeconds = 5.0;

        private BackupSet _ParentBackupSet;

        private DiskImagePartitionCollection _BackedUpVolumesInFile;

        [XmlIgnore]
        public BackupSet ParentBackupSet
        {
            get
            {
                if (_ParentBackupSet == null)
                {
                    // A null result is not cached, so every read scans all sets again until this
                    // file belongs to one.
                    _ParentBackupSet = FindParent();
                }

                return _ParentBackupSet;
            }
        }

        private BackupSet FindParent()
        {
            if (SharedConfig.GlobalSettings.BackupSets != null)
            {
                // The set list is iterated over a snapshot copy, so a set added or removed
                // concurrently does not break the enumeration.
                foreach (var set in SharedConfig.GlobalSettings.BackupSets.ToList())
                {
                    if (set.BackupFiles != null)
                    {
                        foreach (var backupFile in set.BackupFiles)
                        {
                            if (backupFile.ID == ID)
                            {
                                return set;
                            }
                        }
                    }
                }
            }

            return null;
        }

        [XmlIgnore]
        private bool? _cachedFileExists;

        [XmlIgnore]
        private string _lastCheckedFilename;

        /// <summary>
        /// True once a relocation was found that is to be persisted in the configuration.
        /// </summary>
        [XmlIgnore]
        public bool HasUnsavedRelocation { get; internal set; }

        /// <summary>
        /// Persists a relocation found while the configuration is loaded: without a parent backup set the
        /// configuration is still being loaded and the relocation is saved with it.
        /// </summary>
        private void SaveRelocationIfConfigLoaded()
        {
            // A null parent set means the file is not yet registered in the loaded configuration.
            // The caller leaves HasUnsavedRelocation set in that case.
            if (ParentBackupSet == null)
            {
                Logging.Internals.Log?.Debug($"Relocation of {Filename} is saved with the configuration being loaded");
                return;
            }

            try
            {
                SharedConfig.GlobalSettings.Save(false);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Saving the relocated path {Filename} failed: {ex.Message}");
            }
        }

        [XmlIgnore]
        public bool FileExists
        {
            get
            {
                // Return cached value if the filename hasn't changed
                if (_cachedFileExists.HasValue && _lastCheckedFilename == Filename)
                {
                    return _cachedFileExists.Value;
                }

                _lastCheckedFilename = Filename;
                _cachedFileExists = null; // Clear intermediate value from relocation attempt

                if (NetworkAwareFile.Exists(Filename))
                {
                    _cachedFileExists = true;
                    return true;
                }

                // File not found at original location—attempt to find it on available drives
                var relocatedFile = TryFindRelocatedBackupFile();
                if (relocatedFile != null)
                {
                    Logging.Internals.Log?.Info($"Backup file found at new location: {relocatedFile} (original: {Filename})");
                    // Reset clears both the cache and the filename key, so they are restored just
                    // below. Without that, the next read would probe and search again.
                    Reset(); // Clear cached image information from original location
                    // In fortress mode or the blue-con environment the relocation is kept in
                    // memory only.
                    var persist = ApplyRelocation(relocatedFile, PersistsRelocations(SharedConfig.IsFortressMode, SharedConfig.IsBlueCon));
                    _lastCheckedFilename = Filename;
                    _cachedFileExists = true; // Cache result at relocated location
                    FileAccessibilityStatus = FileAccessibilityStatusEnum.Accessible;
                    // Finding the file at a new place counts as an accessibility check and stamps
                    // the status as well.
                    LastKnownAccessible = DateTime.Now;

                    if (persist)
                    {
                        HasUnsavedRelocation = true;
                        SaveRelocationIfConfigLoaded();
                    }
                    else
                    {
                        // Logged at Info: a non-persistent environment does not carry the relocation to the machine's configuration.
                        Logging.Internals.Log?.Info($"Relocation of {OriginalPathBeforeRelocation} to {Filename} is kept in memory only (recovery environment)");
                    }

                    return true;
                }

                // A failed relocation search is cached too, so a missing file costs the drive scan
                // only once per filename until the cache is cleared.
                _cachedFileExists = false;
                return false;
            }
        }

        /// <summary>
        /// The reason the last deletion of the backup file failed.
        /// </summary>
        [XmlIgnore]
        public string LastDeletionError { get; private set; }

        /// <summary>
        /// Last-resort removal for a backup file that could not be deleted. Clears read-only before
        /// removing and returns the concrete exception message on failure so the caller can log it.
        /// </summary>
        private static bool TryDeleteFile(string filename, out string reason)
        {
            try
            {
                // The long-path prefix keeps paths over the classic path length limit deletable.
                // Clearing read-only first lets File.Delete remove protected files.
                string prefixed = FileOps.PrependMaxPathPrefix(filename);
                File.SetAttributes(prefixed, FileAttributes.Normal);
                File.Delete(prefixed);
                reason = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        public bool Delete(DeletionReasonType deletionReason, BackupSet.DeletionRequest deletionRequest = null)
        {
            // Without a request, both the backup file and its report are deleted.
            deletionRequest ??= new BackupSet.DeletionRequest
            {
                DeleteBackups = true,
                DeleteReports = true
            };

            if (deletionRequest.DeleteBackups)
            {
                // A file already gone still gets the deletion reason, so the record is marked
                // deleted and the call succeeds.
                if (!FileExists)
                {
                    Logging.Internals.Log?.Info("Backup file doesn't exist (already deleted): " + Filename);

                    DeletionReason = deletionReason;
                }
                else
                {
                    // Cached header handles held by this instance would lock the file, so they are
                    // closed before deleting.
                    ReleaseImageHandles();

                    if (!FileOps.Delete(Filename))
                    {
                        // A lingering handle (e.g. a restore still holding a parent image) blocks deletion--release
                        // every pending COM/unmanaged handle in this process and retry once.
                        Logging.Internals.Log?.Debug($"Backup file still locked, releasing pending handles: {Filename}");
                        // The first collection queues finalizers, the wait runs them and releases
                        // their handles, and the second collection reclaims the objects those
                        // finalizers freed.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();

                        if (!TryDeleteFile(Filename, out var reason))
                        {
                            var lockOwners = FileLockOwners.Of(Filename);
                            var ownerMessage = lockOwners.Count > 0
                                ? string.Format(Resources.Properties.Resources.BackupSetManageControl_DeleteBackup_InUseBy,
                                    string.Join(", ", lockOwners))
                                : string.Empty;
                            // When lock owners are known, they are shown to the user instead of
                            // the raw exception message.
                            LastDeletionError = lockOwners.Count > 0 ? ownerMessage : reason;
                            Logging.Internals.Log?.Error(lockOwners.Count > 0
                                ? $"Error deleting backup file: {Filename}: {reason} In use by: {string.Join(", ", lockOwners)}"
                                : "Error deleting backup file: " + Filename + ": " + reason);
                            return false;
                        }
                    }

                    Logging.Internals.Log?.Info($"{(BaseFilename != null ? $"Backup file deleted: {Filename} (base: {BaseFilename})" : $"Backup file deleted: {Filename}")}");
                    // The reason is set only after the file is actually gone, so a failed delete
                    // leaves the record undeleted.
                    DeletionReason = deletionReason;
                }
            }

            // A report that cannot be deleted fails the call even though the backup file may
            // already be removed and marked deleted.
            if (deletionRequest.DeleteReports && Report != null && !Report.Delete())
            {
                return false;
            }

            return true;
        }

        [XmlIgnore]
        public bool IsWindowsVolumeContained => BackedUpVolumesInFile?.IsWindowsVolumeContained ?? false;

        [XmlIgnore]
        public bool FileDeleted => DeletionReason != DeletionReasonType.None;

        [XmlIgnore]
        public bool IsFromFailedRun => TaskResult is { Success: false };

        /// <summary>
        /// True when the backup file is intentionally absent (deleted backup record) or gone
        /// while its folder is still reachable, meaning its list entry is no longer needed;
        /// false when the folder is absent, signaling recoverable data loss instead of cleanup-worthy garbage.
        /// </summary>
        [XmlIgnore]
        public bool IsEntryStale
        {
            get
            {
                if (FileDeleted)
                {
                    return true;
                }

                if (FileExists)
                {
                    return false;
                }

                // A missing file whose folder still exists is treated as cleanup. A missing folder
                // points to an unreachable target, and the entry is kept.
                return IsFolderReachable();
            }
        }

        /// <summary>
        /// True when the backup file cannot be found and neither its own folder nor its destination root is
        /// reachable--a missing network share or detached drive, not an empty folder.
        /// </summary>
        [XmlIgnore]
        public bool IsUnreachable =>
            !FileDeleted && !string.IsNullOrEmpty(Filename) && !FileExists && !IsFolderReachable() && !IsDestinationRootReachable();

        /// <summary>
        /// True when the backup file and its folder cannot be found while its destination root is reachable.
        /// </summary>
        [XmlIgnore]
        public bool IsFolderMissing =>
            !FileDeleted && !string.IsNullOrEmpty(Filename) && !FileExists && !IsFolderReachable() && IsDestinationRootReachable();

        /// <summary>
        /// True when the recorded accessibility status says the backup file itself is missing.
        /// </summary>
        [XmlIgnore]
        public bool IsFileMissing => !FileDeleted && FileAccessibilityStatus == FileAccessibilityStatusEnum.Missing;

        private bool IsFolderReachable()
        {
            try
            {
                var folder = Path.GetDirectoryName(Filename);
                return !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
            }
            catch (Exception ex)
            {
                // A failure here must not be stepped over silently--this decides whether a backup is pruned from the list.
                Logging.Internals.Log?.Debug($"IsFolderReachable: cannot probe folder of {Filename}: {ex.Message}");
                // An error counts as unreachable, which keeps the entry from being pruned
                // (IsEntryStale returns false).
                return false;
            }
        }

        /// <summary>
        /// Whether the destination's mount point or server share is visible. A mapped drive is probed over
        /// its network root as well.
        /// </summary>
        private bool IsDestinationRootReachable()
        {
            try
            {
                // A mapped drive letter is replaced by its UNC path, so the share root itself is
                // probed.
                var path = NetworkDrivePathResolver.ResolveMappedDriveToUnc(Filename) ?? Filename;
                var root = Path.GetPathRoot(path);
                return !string.IsNullOrEmpty(root) && Directory.Exists(root);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"IsDestinationRootReachable: cannot probe the root of {Filename}: " + ex.Message);
                return false;
            }
        }

        [XmlIgnore]
        public bool IsPresumedAccessible
        {
            // An unchecked (Unknown) status is given the benefit of the doubt and treated as
            // accessible.
            get => !FileDeleted && (FileAccessibilityStatus == FileAccessibilityStatusEnum.Accessible || FileAccessibilityStatus == FileAccessibilityStatusEnum.Unknown);
        }

        /// <summary>
        /// Per-file status derived from <see cref="FileAccessibilityStatus"/> and
        /// <see cref="Size"/>.
        /// </summary>
        [XmlIgnore]
        public StatusEnum FileStatus
        {
            get
            {
                if (FileDeleted)
                {
                    return StatusEnum.None;
                }

                switch (FileAccessibilityStatus)
                {
                    case FileAccessibilityStatusEnum.Accessible:
                        // Accessible but empty -> treat as a failed/unusable backup
                        return Size != 0 ? StatusEnum.OK : StatusEnum.Error;

                    case FileAccessibilityStatusEnum.Inaccessible:
                        return StatusEnum.Warning;

                    case FileAccessibilityStatusEnum.Missing:
                        return StatusEnum.Warning;

                    case FileAccessibilityStatusEnum.Deleted:
                        return StatusEnum.None;

                    case FileAccessibilityStatusEnum.Unknown:
                    default:
                        // Before any probe, a recorded size is optimistic (OK). A zero size only
                        // warns, because it may simply not have been read yet.
                        return Size != 0 ? StatusEnum.OK : StatusEnum.Warning;
                }
            }
        }

        /// <summary>
        /// Re-probes and stores the accessibility of the backup file. A probe through a network share
        /// can take seconds, so callers should not hold a lock while calling it. Stamps
        /// <see cref="LastAccessibilityCheck"/>.
        /// </summary>
        /// <param name="runUpdate">
        /// true = run <see cref="Update"/> (metadata) when the file is accessible. false = refresh the status only.
        /// </param>
        /// <returns>true if the status changed.</returns>
        public bool RefreshAccessibility(bool runUpdate = true)
        {
            var previousStatus = FileAccessibilityStatus;
            LastAccessibilityCheck = DateTime.Now;

            // No validation of a backup that is already removed: the status must not be overwritten with a vivid probe.
            if (FileDeleted)
            {
                FileAccessibilityStatus = FileAccessibilityStatusEnum.Deleted;
                return FileAccessibilityStatus != previousStatus;
            }

            // The existence cache is cleared so the status comes from a fresh probe. That probe
            // can also trigger a relocation search.
            ClearFileExistsCache();

            if (FileExists)
            {
                FileAccessibilityStatus = FileAccessibilityStatusEnum.Accessible;
                LastKnownAccessible = DateTime.Now;

                if (runUpdate)
                {
                    Update(forceUpdate: false, saveConfig: false);
                }
            }
            else
            {
                // A reachable folder without the file means Missing. An unreachable folder means
                // Inaccessible.
                FileAccessibilityStatus = IsFolderReachable()
                    ? FileAccessibilityStatusEnum.Missing
                    : FileAccessibilityStatusEnum.Inaccessible;
            }

            return FileAccessibilityStatus != previousStatus;
        }

        /// <summary>
        /// Whether this backup file is encrypted. Used to build a human-readable
        /// description for password-prompt dialogs.
        /// </summary>
        [XmlIgnore]
        public bool IsEncrypted => Encryption is { } encryption && encryption != DiskImageEAL.EncryptionTypes.NonEncryption;

        /// <summary>
        /// Whether this backup file or any of its parent backups is encrypted.
        /// A parent's data blocks are restored through this backup file,
        /// so a password prompt must be shown whenever any of them is encrypted.
        /// </summary>
        [XmlIgnore]
        public bool IsAnyParentBackupEncrypted
        {
            get
            {
                if (IsEncrypted)
                {
                    return true;
                }

                var parents = GetListOfParentBackupFiles();
                // Null means no parent list was recorded. Parents not found in the set are
                // silently skipped by the parent lookup.
                if (parents is null || parents.Count == 0)
                {
                    return false;
                }

                foreach (var parent in parents)
                {
                    if (parent.IsEncrypted)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        [XmlIgnore]
        public TargetPath TargetPath => new(Path.GetDirectoryName(Filename));

        /// <summary>
        /// Updates this backup file's path to a new folder, keeping the filename.
        /// </summary>
        /// <param name="newFolder">The new folder path</param>
        /// <param name="saveConfig">Whether to save configuration to disk (false for batch updates)</param>
        /// <returns>True if the update was successful</returns>
        public bool UpdatePath(string newFolder, bool saveConfig = true)
        {
            try
            {
                var newFilename = Path.Combine(newFolder, Path.GetFileName(Filename));

                // Plain ordinal string compare: a path that differs only in case still counts as a
                // change and requires the target file to exist.
                if (newFilename != Filename)
                {
                    // A new folder without the file leaves Filename untouched and reports failure.
                    if (!File.Exists(newFilename))
                    {
                        return false;
                    }

                    Filename = newFilename;
                    Update(forceUpdate: true, saveConfig: saveConfig);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Error updating backup file path to {newFolder}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Points a deleted backup record at its known new backup folder, keeping the filename.
        /// </summary>
        public void RelocateDeletedRecord(string newFolder)
        {
            // No existence check is made here, because the record is already deleted and no file
            // is expected.
            Filename = System.IO.Path.Combine(newFolder, System.IO.Path.GetFileName(Filename));
        }

        /// <summary>
        /// Searches available drives for a file matching this backup's original name, size,
        /// and creation time. This enables automatic detection when users relocate backup
        /// files externally (e.g., via File Explorer).
        /// </summary>
        /// <returns>Full path to the relocated file, or null if not found</returns>
        private string TryFindRelocatedBackupFile()
        {
            try
            {
                if (string.IsNullOrEmpty(Filename))
                {
                    return null;
                }

                // Only paths with a root can be rebased. A relative path has no root and is not
                // searched.
                var originalDriveRoot = Path.GetPathRoot(Filename);
                if (string.IsNullOrEmpty(originalDriveRoot))
                {
                    return null;
                }

                // Relative path within the drive (e.g., "BackupFolder\image.omg" from "J:\BackupFolder\image.omg")
                var relativePath = Filename.Substring(originalDriveRoot.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                var filename = Path.GetFileName(Filename);

                Logging.Internals.Log?.Debug($"Searching for relocated backup file: {filename}");
                Logging.Internals.Log?.Debug($"Original path: {Filename}");
                Logging.Internals.Log?.Debug($"Relative path: {relativePath}");

                // Search all ready drives (excluding the original drive)
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // DriveInfo names look like "D:\", matching what GetPathRoot returns for a
                    // drive path. A UNC root never matches a drive, so every ready drive is
                    // searched for it.
                    if (!drive.IsReady || string.Equals(drive.Name, originalDriveRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        // Construct the potential relocated path: NewDrive:\RelativePath
                        var potentialPath = Path.Combine(drive.Name, relativePath);

                        // Check if file exists at the potential new location.
                        // On network drives File.Exists() can throw when the connection drops.
                        // Treat any failure as "not at this location" and continue the loop.
                        bool fileExists;
                        try
                        {
                            fileExists = File.Exists(potentialPath);
                        }
                        catch (Exception checkEx)
                        {
                            Logging.Internals.Log?.Debug($"Error checking existence of {potentialPath}: {checkEx.Message}");
                            continue;
                        }

                        if (fileExists)
                        {
                            var foundFileInfo = new FileInfo(potentialPath);

                            // Verify this is likely the same backup file by checking metadata
                            var sizeMatches = Size == 0 || Size == (ulong)foundFileInfo.Length;
                            var creationTimeMatches = true;

                            if (FileCreatedTime.HasValue)
                            {
                                // Both times are compared as local times. The file time is
                                // converted from UTC to avoid daylight-saving gaps in the local
                                // creation time.
                                var timeDifference = Math.Abs((foundFileInfo.CreationTimeUtc.ToLocalTime() - FileCreatedTime.Value).TotalSeconds);
                                creationTimeMatches = timeDifference < FileCreationTimeToleranceSeconds;
                            }

                            if (sizeMatches && creationTimeMatches)
                            {
                                Logging.Internals.Log?.Info($"Found relocated backup file on drive {drive.Name}: {potentialPath}");
                                // The first matching drive in enumeration order wins.
                                return potentialPath;
                            }
                            else
                            {
                                Logging.Internals.Log?.Debug($"File found at {potentialPath} but metadata doesn't match (size: {sizeMatches}, time: {creationTimeMatches})");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Internals.Log?.Debug($"Error checking drive {drive.Name}: {ex.Message}");
                        continue;
                    }
                }

                Logging.Internals.Log?.Debug("Backup file not found on any available drive");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Error searching for relocated backup file: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Clears the cached file existence check.
        /// </summary>
        public void ClearFileExistsCache()
        {
            _cachedFileExists = null;
            _lastCheckedFilename = null;
        }

        private void Reset()
        {
            _FileType = null;
            // Volumes are read through ImageInformation, so their cache is dropped along with it.
            _BackedUpVolumesInFile = null;
            _ImageInformation?.Dispose();
            _ImageInformation = null;
            // Clearing the failure flag allows one fresh load attempt against the possibly new
            // path.
            _imageInformationLoadFailed = false;
            _BackupInformation?.Dispose();
            _BackupInformation = null;

            // Invalidate cached file existence so that a fresh filesystem check is
            // performed on the next access, reflecting any externally moved/renamed file.
            _cachedFileExists = null;
            _lastCheckedFilename = null;
        }

        /// <summary>
        /// Disposes and clears the cached EAL image/backup info along with the file existence
        /// cache. Use this before another subsystem needs exclusive access to the backup file
        /// (e.g. async mount), so that handles the EAL holds are not released by finalizers
        /// on an arbitrary thread later.
        /// </summary>
        public void ReleaseImageHandles()
        {
            Reset();
        }

        /// <summary>
        /// Re-reads all metadata from the backup file itself into this instance.
        /// </summary>
        /// <param name="forceUpdate">Always update, even if the backup file has not changed</param>
        /// <param name="saveConfig">Whether to save configuration after update (true) or defer to caller (false)</param>
        /// <remarks>
        /// <para><b>Scope:</b> updates <b>this instance only</b>. Siblings in the owning <see cref="BackupSet.BackupFiles"/>
        /// that reference the same backup file (by filename) are NOT refreshed. Callers that need every sibling to
        /// reflect new metadata must trigger their own update pass.</para>
        ///
        /// <para><b>What it reads from file:</b> OMG header metadata for disk images <see cref="ImageInformation"/>
        /// (encryption, creation time, creator, incremental flag, parent list, excluded entries); file-backup
        /// metadata for file backups <see cref="BackupInformation"/>.</para>
        ///
        /// <para><b>When nothing is refreshed:</b> returns silently when not forced and the backup file doesn't
        /// exist or hasn't changed.</para>
        ///
        /// <para><b>Exceptions:</b> swallowed and logged (<see cref="FileNotFoundException"/> at Debug,
        /// any other exception at Error). Callers never need to wrap in try/catch.</para>
        ///
        /// <para><b>Cache reset:</b> resets the <see cref="ImageInformation"/> and <see cref="BackupInformation"/>
        /// caches up-front so subsequent reads re-open the file.</para>
        /// </remarks>
        public void Update(bool forceUpdate = false, bool saveConfig = true)
        {
            try
            {
                Logging.Internals.Log?.Debug($"Updating backup file information: {Filename}");

                // Skip update if backup file doesn't exist
                // (normal for lazy-loaded deleted backups - information is already
                // loaded from configuration)
                if (!forceUpdate)
                {
                    // An unforced update is skipped for missing files and for files whose size and
                    // creation time match the record.
                    if (!FileExists || !HasFileChanged)
                    {
                        Logging.Internals.Log?.Debug($"Backup file information were not updated: forceUpdate: {forceUpdate}, FileExists: {FileExists}, HasFileChanged {HasFileChanged}");
                        return;
                    }
                }

                // Reset also clears the existence cache. The FileInfo below therefore reads the
                // path as it is now, after any relocation the check above made.
                Reset();
                Logging.Internals.Log?.Debug("Collecting backup file information");

                var fileInfo = new FileInfo(Filename);
                Size = (ulong)fileInfo.Length;
                // This overwrites any header or report derived creation time with the file system
                // time, which HasFileChanged later compares against.
                FileCreatedTime = fileInfo.CreationTimeUtc.ToLocalTime();
                FileAccessibilityStatus = FileAccessibilityStatusEnum.Accessible;
                LastKnownAccessible = DateTime.Now;

                Logging.Internals.Log?.Debug($"Size: {Size}, FileCreatedTime: {FileCreatedTime}");

                if (IsImage || IsVirtualDisk)
                {
                    // VHD/VHDX metadata is read via the Win32 virtual disk API rather than EAL.
                    if (HandleVirtualDiskInfoLoadViaWin32Provider(fileInfo))
                    {
                        // Handled by VHD/VHDX provider.
                    }
                    else if (ImageInformation != null)
                    {
                        Logging.Internals.Log?.Debug($"{Filename} is image backup");

                        try
                        {
                            // A header ID that does not parse as a Guid keeps the existing ID.
                            // Exceptions from this read are ignored.
                            if (Guid.TryParse(ImageInformation.GetID(), out var imageId))
                            {
                                ID = imageId;
                                IsImageGuid = true;
                            }
                        }
                        catch
                        {
                        }

                        Logging.Internals.Log?.Debug("Checking encryption");
                        Encryption = ImageInformation.GetEncryptionType();

                        Logging.Internals.Log?.Debug("Checking creation date");

                        // The header date is parsed with the current culture. An unparsable date
                        // keeps the previous BackupCreationTime.
                        if (DateTime.TryParse(ImageInformation.GetCreationDate(), out var backupCreationTime))
                        {
                            BackupCreationTime = backupCreationTime;
                        }

                        Logging.Internals.Log?.Debug("Checking more image information");

                        CreationComputer = ImageInformation.GetCreationComputer();
                        CreationUser = ImageInformation.GetCreationUser();
                        Comments = ImageInformation.GetComments();

                        // Reading the image type also writes into the owning set's settings.
                        if (ParentBackupSet != null)
                        {
                            ParentBackupSet.BackupSettings.ImageType = ImageInformation.GetImageType();
                        }

                        Logging.Internals.Log?.Debug("Checking, if incremental image");
                        try
                        {
                            // An unreadable exclusion list is recorded as null, not as empty.
                            ExclusionList = ImageInformation.GetExcludedEntries().ToList();
                        }
                        catch
                        {
                            ExclusionList = null;
                        }

                        // IsIncremental is only ever set to true here, never cleared. A parent
                        // list read that fails keeps the previous list.
                        if (ImageInformation.IsIncrementalImage())
                        {
                            Logging.Internals.Log?.Debug("Incremental image --> checking parent files");

                            try
                            {
                                ParentList = ImageInformation.GetParentList().ToList();
                                SetParentIDList(ImageInformation.GetParentListIDs().Select(id => id.ToString()).ToList());
                            }
                            catch (Exception ex)
                            {
                                Logging.Internals.Log?.Error($"Error reading parent list: {ex.Message}");
                            }

                            IsIncremental = true;
                        }

                        Logging.Internals.Log?.Debug("Reading contained volumes");
                    }
                }
                else if (IsFileBackup)
                {
                    if (BackupInformation != null)
                    {
                        Logging.Internals.Log?.Debug($"{Filename} is file backup");

                        Logging.Internals.Log?.Debug("Checking file backup information");

                        if (DateTime.TryParse(BackupInformation.GetBackupCreationDate(), out var backupCreationTime))
                        {
                            BackupCreationTime = backupCreationTime;
                        }

                        Logging.Internals.Log?.Debug("Checking encryption");
                        Encryption = BackupInformation.GetEncryptionType();

                        Logging.Internals.Log?.Debug("Checking even more file backup information");

                        CreationComputer = BackupInformation.GetBackupCreationComputer();
                        CreationUser = BackupInformation.GetBackupCreationUser();
                        Comments = BackupInformation.GetBackupComments();

                        Logging.Internals.Log?.Debug("Checking, if incremental backup");
                        if (BackupInformation.IsIncrementalBackup())
                        {
                            Logging.Internals.Log?.Debug("Incremental backup --> checking parent files");

                            try
                            {
                                ParentList = BackupInformation.GetBackupParentList().ToList();
                            }
                            catch (Exception ex)
                            {
                                Logging.Internals.Log?.Error($"Error reading parent list: {ex.Message}");
                            }

                            IsIncremental = true;
                        }

                        Logging.Internals.Log?.Debug("Checking files and folder count");
                        FileAndFolderCount = BackupInformation.GetFileAndFolderCount();
                    }
                }

                Logging.Internals.Log?.Debug("Saving updated information to file");
                // The save is skipped when the caller batches several updates and saves once.
                if (saveConfig)
                {
                    SharedConfig.GlobalSettings.Save(false);
                }

                Logging.Internals.Log?.Debug("Backup file information were updated successfully");
            }
            catch (Exception ex)
            {
                // A file that vanished mid-update is expected and logged quietly. Fields read
                // before the failure stay updated.
                if (ex is System.IO.FileNotFoundException)
                {
                    Logging.Internals.Log?.Debug(ex);
                }
                else
                {
                    Logging.Internals.Log?.Error(ex);
                }
            }
        }

        [XmlIgnore]
        public DiskImagePartitionCollection BackedUpVolumesInFile
        {
            get
            {
                if (_BackedUpVolumesInFile == null)
                {
                    // ImageInformation already requires the file to exist. The extra check below
                    // can still differ after a relocation or a cache reset.
                    if (ImageInformation != null)
                    {
                        if (FileExists)
                        {
                            try
                            {
                                _BackedUpVolumesInFile = new DiskImagePartitionCollection();
                                _BackedUpVolumesInFile.InitFromImage(ImageInformation);
                            }
                            catch (Exception ex)
                            {
                                // The type is built lazily, so a missing native dependency surfaces at its first member
                                // call just as a corrupt image does; the inner exception names the missing module.
                                var detail = ex is TypeInitializationException te
                                    ? $"EAL type initialization failed: {te.InnerException?.Message ?? te.Message}"
                                    : ex.Message;
                                Logging.Internals.Log?.Error($"Failed to read backed up volumes from '{Filename}': {detail}");
                                // A failed read is not cached, so the next access tries again.
                                _BackedUpVolumesInFile = null;
                            }
                        }
                    }
                }

                return _BackedUpVolumesInFile;
            }
        }

        public void SetParentIDList(List<string> parentListIDs)
        {
            // This replaces the list on every call. Entries that are not Guids are dropped, so it
            // can be shorter than the name list.
            this.ParentIDList = [];

            foreach (string guidString in parentListIDs)
            {
                if (Guid.TryParse(guidString, out Guid guid))
                {
                    this.ParentIDList.Add(guid);
                }
            }
        }

        [XmlIgnore]
        public bool HasFileChanged
        {
            get
            {
                try
                {
                    if (FileExists)
                    {
                        var fileInfo = new FileInfo(Filename);

                        // The size must match exactly, and the recorded local creation time must
                        // round-trip to the file's UTC creation time. Anything else counts as
                        // changed.
                        if ((long)Size == fileInfo.Length)
                        {
                            if (FileCreatedTime?.ToUniversalTime() == fileInfo.CreationTimeUtc)
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                }
                catch
                {
                }

                // A missing file or a probe error reports "unchanged", which makes Update skip the
                // file.
                return false;
            }
        }

        [XmlIgnore]
        public bool IsControlActive
        {
            get
            {
                return true;
            }
        }

        [XmlIgnore]
        public BackupFile FindMostRecentParentBackupFile
        {
            get
            {
                if (IsIncremental && ParentList != null && ParentList.Count > 0)
                {
                    // The parent list is taken to be ordered oldest first, so its last entry is
                    // the most recent parent. It is matched by file name only.
                    string mostRecentParentFilename = ParentList.Last();
                    return ParentBackupSet?.FindFileNameOnly(mostRecentParentFilename);
                }

                return null;
            }
        }

        [XmlIgnore]
        public bool HasDependingBackups
        {
            get
            {
                var set = ParentBackupSet;
                if (set is null)
                {
                    return false;
                }

                // Dependents are matched by bare file name, ignoring case, so they are found even
                // after either file was moved to another folder.
                return set.BackupFiles?.Any(backupFile =>
                    backupFile.ParentList is { } parentList &&
                    parentList.Any(filename =>
                        string.Equals(filename, Path.GetFileName(Filename), StringComparison.InvariantCultureIgnoreCase))) ?? false;
            }
        }

        [XmlIgnore]
        public bool HasDependingAndNotDeletedBackups
        {
            get
            {
                var set = ParentBackupSet;
                if (set is null)
                {
                    return false;
                }

                // This is the same as HasDependingBackups, but dependents already marked deleted
                // do not count.
                return set.BackupFiles?.Any(backupFile =>
                    backupFile.DeletionReason == DeletionReasonType.None &&
                    backupFile.ParentList is { } parentList &&
                    parentList.Any(filename =>
                        string.Equals(filename, Path.GetFileName(Filename), StringComparison.InvariantCultureIgnoreCase))) ?? false;
            }
        }

        /// <summary>
        /// Returns the parent backup files found in the parent backup set, or <see langword="null"/> when no parent list is recorded.
        /// </summary>
        public BackupFileCollection GetListOfParentBackupFiles()
        {
            if (ParentList == null)
            {
                return null;
            }

            BackupFileCollection bfc = new BackupFileCollection();

            foreach (string filename in ParentList)
            {
                // A file without a parent set yields an empty collection, not null.
                var parentBackupFile = ParentBackupSet?.FindFileNameOnly(filename);

                if (parentBackupFile != null)
                {
                    bfc.Add(parentBackupFile);
                }
            }

            return bfc;
        }

        /// <summary>Points the record at an existing backup file and reads its metadata.</summary>
        public void SetFromExistingFile(string filename)
        {
            Filename = filename;
            if (!string.IsNullOrEmpty(filename))
            {
                Update(true, false);
            }
        }

        public void SetBaseFilename(BackupSet backupSet, bool isScheduled)
        {
            BaseFilename = backupSet.GetBaseFileNameBySchedule(IsIncremental, isScheduled);
            // A set that returns no base file name turns this into a full backup, whatever
            // IsIncremental was before.
            IsIncremental = BaseFilename != null;
        }

        public void SetType(BackupSet backupSet)
        {
            switch (backupSet.BackupSettings.ImageFormat)
            {
                case DiskImageEAL.ImageFormat.OODiskImage: _FileType = FileTypeEnum.Image; break;
                case DiskImageEAL.ImageFormat.VHDImage: _FileType = FileTypeEnum.VHD; break;
                case DiskImageEAL.ImageFormat.VHDXImage: _FileType = FileTypeEnum.VHDX; break;
                // Every format other than OMG, VHD and VHDX, including none, is treated as a file
                // backup.
                default: _FileType = FileTypeEnum.FileBackup; break;
            }
        }

        /// <summary>
        /// Re-matches a virtual disk file's extension to the (current) format of its backup set, so a target recorded,
        /// restored or relocated under an earlier format does not keep that format's extension.
        /// </summary>
        public void MatchVirtualDiskExtension(BackupSet backupSet)
        {
            var format = backupSet.BackupSettings.ImageFormat;
            if (string.IsNullOrEmpty(Filename) || !backupSet.IsBackupScopeDrivesOrComputer ||
                (format != DiskImageEAL.ImageFormat.VHDImage && format != DiskImageEAL.ImageFormat.VHDXImage))
            {
                return;
            }

            var extension = BackupSet.GetImageFormatExtension(format);
            // Compared ignoring case, so ".VHDX" already counts as matching.
            if (Filename.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var matched = backupSet.UpdateFilenameExtension(Filename);
            if (!matched.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                // Example: if matching "C_20240101.vhd" for VHDX returns the name unchanged,
                // ".vhdx" is appended here. The result must end in the format's extension.
                matched += extension; // the base filename carries no extension of the format
            }

            if (!string.Equals(matched, Filename, StringComparison.Ordinal))
            {
                Logging.Internals.Log?.Warning($"VHD/VHDX target did not carry the format's extension: '{Filename}' -> '{matched}'");
                Filename = matched;
            }
        }
    }
}
