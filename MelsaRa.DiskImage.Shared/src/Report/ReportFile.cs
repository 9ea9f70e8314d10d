using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.FileEx;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace MelsaRa.DiskImage.Shared.Report
{
    /// <summary>
    /// Class for a report files related to the backup media
    /// </summary>
    public class ReportFile
    {
        /// <summary>
        /// Filename
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// Source: <see cref="InitiationSource"/>
        /// </summary>
        public InitiationSource InitiationSource { get; set; }

        /// <summary>
        /// Operation the report was written for, e.g. backup, clone or restore
        /// </summary>
        public Operation.OperationEnum? OperationKind { get; set; }

        /// <summary>
        /// Report originates from a backup operation
        /// </summary>
        [XmlIgnore]
        public bool IsBackupReport => OperationClass == ReportOperationClass.Backup;

        /// <summary>
        /// Operation class the report belongs to. Prefers the recorded <see cref="OperationKind"/>;
        /// reports without it fall back to their structure (see
        /// <see cref="BackupImagePath"/> and <see cref="SourceImagePath"/>)
        /// </summary>
        [XmlIgnore]
        public ReportOperationClass OperationClass
        {
            get
            {
                // The recorded operation wins over whatever the text holds, so a report with an
                // OperationKind is never opened to be classified.
                if (OperationKind != null)
                {
                    return OperationKind.Value switch
                    {
                        Operation.OperationEnum.ImageBackup or Operation.OperationEnum.FileBackup => ReportOperationClass.Backup,
                        Operation.OperationEnum.ImageRestore or Operation.OperationEnum.FileRestore => ReportOperationClass.Restore,
                        Operation.OperationEnum.CloneDisk => ReportOperationClass.Clone,
                        _ => ReportOperationClass.Unknown,
                    };
                }

                // A report without a recorded operation is read once here; later calls reuse the
                // cached header values.
                ProbeStructure();
                if (_backupImagePath != null)
                    return ReportOperationClass.Backup;
                // A target path is checked first, so a report holding both a target path and a
                // source is classed as a backup.
                if (_sourceImagePath != null)
                    return ReportOperationClass.Restore;

                // Neither section: a readable report is taken for a clone, an unreadable or empty one
                // is kept as a backup.
                return _textReadable == true ? ReportOperationClass.Clone : ReportOperationClass.Backup;
            }
        }

        /// <summary>
        /// Operation name for display: the recorded operation, else a generic name for the class the
        /// report is classified as
        /// </summary>
        [XmlIgnore]
        public string OperationDisplayName
        {
            get
            {
                if (OperationKind != null)
                    return new Operation(OperationKind.Value).ToString();

                return OperationClass switch
                {
                    ReportOperationClass.Restore => MelsaRa.DiskImage.Resources.Properties.Report.Phase_Restore,
                    ReportOperationClass.Clone => MelsaRa.DiskImage.Resources.Properties.Report.Phase_Clone,
                    _ => null
                };
            }
        }

        /// <summary>
        /// Most severe status carried by the severity tags in the report's text, read lazily.
        /// Null when the report doesn't exist, can't be read or carries neither a warning nor an error.
        /// </summary>
        [XmlIgnore]
        public StatusEnum? LoggedStatus
        {
            get
            {
                // The flag is set before reading, so a failed or null read is not retried on each
                // access.
                if (!_loggedStatusRead)
                {
                    _loggedStatusRead = true;
                    _loggedStatus = ReadLoggedStatus();
                }
                return _loggedStatus;
            }
        }

        private bool _loggedStatusRead;
        private StatusEnum? _loggedStatus;

        /// <summary>
        /// Returns Error at the first error tag without reading further, since nothing outranks it;
        /// a warning is kept and the scan goes on in case an error follows. Any read failure yields
        /// null rather than throwing.
        /// </summary>
        private StatusEnum? ReadLoggedStatus()
        {
            try
            {
                if (string.IsNullOrEmpty(Filename) || !File.Exists(Filename))
                    return null;

                var manager = MelsaRa.DiskImage.Resources.Properties.Report.ResourceManager;
                var errorTags = BracketedTags(manager, "ReportType_Error");
                var warningTags = BracketedTags(manager, "ReportType_Warning");
                StatusEnum? severest = null;
                foreach (var line in File.ReadLines(Filename))
                {
                    var trimmed = line.TrimEnd();
                    // Only log entries start with '[', so header lines that happen to contain a
                    // tag word are not counted.
                    if (trimmed.Length == 0 || trimmed[0] != '[')
                        continue;
                    if (ContainsAny(trimmed, errorTags))
                        return StatusEnum.Error; // The most severe possible.
                    if (severest == null && ContainsAny(trimmed, warningTags))
                        severest = StatusEnum.Warning;
                }
                return severest;
            }
            catch
            {
                return null;
            }
        }

        // Every shipped language may have written the log - its tags are recorded as written there.
        private static string[] BracketedTags(System.Resources.ResourceManager manager, string key)
        {
            var variants = ReportTextLabels.Variants(manager, key);
            var tags = new string[variants.Length];
            for (var i = 0; i < variants.Length; i++)
                tags[i] = '[' + variants[i] + ']';
            return tags;
        }

        private static bool ContainsAny(string line, string[] tags)
        {
            foreach (var tag in tags)
            {
                // The match is culture-aware and case-insensitive, so tags differing only in
                // letter case across languages still match.
                if (line.Contains(tag, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Backup image file an image report is about, read after the target path label in any
        /// shipped language. Null when the report has no such header
        /// </summary>
        [XmlIgnore]
        public string BackupImagePath
        {
            get
            {
                ProbeStructure();
                return _backupImagePath;
            }
        }

        /// <summary>
        /// Image file a restore report was about, read after the localized "Source:" label in any
        /// shipped language. Null when the report has no such field
        /// </summary>
        [XmlIgnore]
        public string SourceImagePath
        {
            get
            {
                ProbeStructure();
                return _sourceImagePath;
            }
        }

        private bool _structureProbed;
        private string _backupImagePath;
        private string _sourceImagePath;

        // Whether the report could be read and holds at least one line.
        private bool? _textReadable;

        /// <summary>
        /// Reads the header sections the two accessors above stand for, once per file.
        /// </summary>
        private void ProbeStructure()
        {
            if (_structureProbed)
                return;

            // Set before the try, so a file that throws is not probed again on the next access.
            _structureProbed = true;
            _textReadable = false;
            try
            {
                if (string.IsNullOrEmpty(Filename) || !System.IO.File.Exists(Filename))
                    return;

                // The target label comes from the Report resources and the source label from the
                // general Resources, matching where each text is written from.
                var backupLabels = ReportTextLabels.Variants(MelsaRa.DiskImage.Resources.Properties.Report.ResourceManager, "Report_TargetPath");
                var restoreLabels = ReportTextLabels.Variants(MelsaRa.DiskImage.Resources.Properties.Resources.ResourceManager, "BackupAndRestoreProgressControl_Source");
                foreach (var rawLine in System.IO.File.ReadLines(Filename))
                {
                    _textReadable = true;
                    var line = rawLine.TrimEnd();
                    if (line.Length > 0 && line[0] == '[')
                        break; // Past the header: only log entries follow.
                    // The first matching line wins; later lines with the same label do not
                    // overwrite it.
                    if (_backupImagePath == null)
                        _backupImagePath = ReportTextLabels.ValueOf(line, backupLabels);
                    if (_sourceImagePath == null)
                        _sourceImagePath = ReportTextLabels.ValueOf(line, restoreLabels);
                    if (_backupImagePath != null && _sourceImagePath != null)
                        break;
                }
            }
            catch
            {
                _textReadable = false;
            }
        }

        /// <summary>
        /// Creation time of the report file (null when it doesn't exist)
        /// </summary>
        public DateTime? CreationTime
            => Filename != null && File.Exists(Filename) ? File.GetCreationTime(Filename) : null;

        /// <summary>
        /// Status of the report for the control panel. Defaults to <see cref="StatusEnum.OK"/>.
        /// </summary>
        [XmlIgnore]
        public StatusEnum Status { get; set; } = StatusEnum.OK;

        /// <summary>
        /// CTor
        /// </summary>
        public ReportFile()
        {
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="filename">filename</param>
        public ReportFile(string filename)
        {
            Filename = filename;
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="filename">filename</param>
        /// <param name="initiationSource">Initiation source</param>
        public ReportFile(string filename, InitiationSource initiationSource)
        {
            Filename = filename;
            InitiationSource = initiationSource;
        }

        /// <summary>
        /// Reads the contents of the report file
        /// </summary>
        /// <param name="translateToDashes">Translate over/under headers written as # to --- if the text is not HTML formatted.</param>
        /// <returns>The contents, or null when the file can't be read</returns>
        public string Read(bool translateToDashes = true)
        {
            try
            {
                string result = null;

                if (Filename != null)
                {
                    // Both Windows and Unix line endings are split, and every line is rejoined
                    // with Environment.NewLine; a trailing newline in the file therefore gives one
                    // extra empty line.
                    var contents = File.ReadAllText(Filename).Split(["\r\n", "\n"], StringSplitOptions.None).ToList();

                    result = string.Empty;
                    foreach (var c in contents)
                    {
                        // A "# Title" line becomes "Title" underlined with as many dashes as it
                        // has characters, e.g. "# Log" gives "Log" and "---"; with
                        // translateToDashes false it is wrapped in bold tags instead.
                        if (c.StartsWith("# "))
                        {
                            if (translateToDashes)
                            {
                                result = result + c[2..] + Environment.NewLine;
                                result = result + new string('-', c[2..].Length) + Environment.NewLine;
                            }
                            else
                            {
                                result = result + "<b>" + c[2..] + "</b>" + Environment.NewLine;
                            }
                        }
                        else
                        {
                            result = result + c + Environment.NewLine;
                        }
                    }
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the filename
        /// </summary>
        /// <returns>True when the file is gone</returns>
        public bool Delete()
        {
            if (Filename == null)
            {
                Log?.Error("Error deleting report file: Filename is null");
                return false;
            }

            // A file already gone counts as success, so deleting twice is not an error.
            if (!File.Exists(Filename))
            {
                Log?.Info("Report file doesn't exist (already deleted): " + Filename);
                return true;
            }

            if (!FileOps.Delete(Filename))
            {
                Log?.Error("Error deleting report file: " + Filename);
                return false;
            }

            Log?.Info("Report file deleted: " + Filename);
            return true;
        }

        /// <summary>
        /// Returns true if this ReportFile is valid. A report isn't valid when it doesn't point to any file to delete.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return Filename != null && File.Exists(Filename);
            }
        }

        /// <summary>
        /// Setup everything for deleting a report file
        /// </summary>
        /// <returns>a deletion request</returns>
        public BackupSet.DeletionRequest CreateDeletionRequest()
        {
            // Only the reports are marked for deletion; backups and any scheduled task are left
            // alone.
            var deletionRequest = new BackupSet.DeletionRequest();

            deletionRequest.DeleteBackups = false;
            deletionRequest.DeleteReports = true;
            deletionRequest.DeleteTask = false;
            deletionRequest.HasScheduledTask = false;

            return deletionRequest;
        }
    }
}
