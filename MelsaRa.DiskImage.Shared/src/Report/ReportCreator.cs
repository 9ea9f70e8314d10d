/*
 * Writes the collected run report to a file in the backup set folder: a summary heading, a label
 * and value summary, a log heading, every report item in order, and a closing notice with local
 * time and version. CreateReport looks up the backup set and backup file, decides for each summary
 * row whether it applies to the operation and has data, and hands the rows to CreateText, which
 * aligns the values and merges runs of separators. FinishRecordedRun closes a run from given
 * values instead of from a progress status and pins the result phase, which the summary then shows
 * as its result.
 */
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskImage.Shared.Report {
    public class ReportCreator : ReportBase {
        #region Properties

        /// <summary>
        /// Set on every SaveReport call before the file is opened, and kept even when writing then
        /// fails.
        /// </summary>
        public string Filename { get; private set; }

        #endregion

        #region Constructors

        public ReportCreator(Guid backupSetID) : base(backupSetID) { }

        #endregion

        #region API

        /// <summary>
        /// Returns false when the offline guard blocks writing or when any exception occurs while
        /// building or writing; FileMode.Create replaces a file of the same name, and runTimeLocal
        /// is handed to the report file name builder.
        /// </summary>
        public bool SaveReport(Operation operation, string backupFilename, DateTime? runTimeLocal = null) {
            if (!OfflineConfigGuard.CanWrite())
                return false; // im Offlinemodus wird kein Bericht geschrieben

            bool returnValue;
            try {
                string dir = BackupSet.GetBackupSetFolder(BackupSetID);
                // The folder is created first, so opening the file does not fail on a missing
                // backup set folder.
                FileOps.CreateDirectory(dir);
                Filename = Path.Combine(dir, SharedGlobals.GetReportFileName(runTimeLocal));
                using (var stream = new FileStream(Filename, FileMode.Create)) {
                    // The inner writer is disposed before the stream, which flushes buffered text
                    // into the file.
                    using var writer = new StreamWriter(stream);

                    writer.WriteLine(CreateHeading(Properties.Report.Report_Heading_Summary));

                    string summaryReport = CreateReport(operation, BackupSetID, backupFilename);
                    // A missing backup set gives no summary; both headings and the log are still
                    // written.
                    if (summaryReport != null)
                        writer.WriteLine(summaryReport);

                    writer.WriteLine(CreateHeading(Properties.Report.Report_Heading_Log));

                    // Items appear in the order they were added, already without consecutive
                    // duplicates.
                    foreach (ReportItem reportItem in ReportItems)
                        writer.WriteLine(reportItem.ToString());

                    writer.WriteLine(CopyrightNotice);
                }

                returnValue = true;
            } catch {
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Schließt einen aufgezeichneten Lauf ab: setzt Endzustand und Dauer auf die übergebenen Werte, die Endzeit auf den aktuellen Zeitpunkt, und ergänzt den abschließenden Log-Eintrag (Warnung / Info / Fehler).
        /// </summary>
        public void FinishRecordedRun(Operation operation, TaskResult taskResult, TimeSpan duration, PhaseEnum resultPhase) {
            TaskResult = taskResult;
            TargetFolder = string.Empty;
            Duration = duration;
            StopTime = DateTime.UtcNow;
            SetResultPhase(resultPhase);

            // The closing log entry names the operation passed here, not one taken from a progress
            // status.
            FinishOperation(new OperationTaskResult(operation, taskResult));
        }

        #endregion

        #region Internals

        /// <summary>
        /// Together with WriteLine this leaves one empty line after each heading.
        /// </summary>
        private string CreateHeading(string heading) => $"# {heading}\n";

        /// <summary>
        /// Erzeugt die Zusammenfassung als flachen Text mit Bezeichnung und Wert je Zeile (leere Spalten werden nicht ausgegeben).
        /// </summary>
        private string CreateReport(Operation operation, Guid backupSetID, string filename) {
            // Returns null when the settings hold no backup set with this ID, which SaveReport
            // treats as having no summary.
            var backupSet = SharedConfig.GlobalSettings.BackupSets?.FindByID(backupSetID);
            if (backupSet == null)
                return null;

            // An empty name skips the lookup; a name not found in the catalog falls back to the
            // most recent backup file.
            var backupFile = string.IsNullOrEmpty(filename)
                ? null
                : backupSet.BackupFiles?.FindFile(filename);

            if (backupFile == null) // Fallback
                backupFile = backupSet.BackupFiles?.MostRecentBackupFile;

            ulong? backupSizeInByte = null;
            try {
                // The size is read from the path passed as filename; if that file is absent or
                // unreadable, the size row stays hidden.
                if (File.Exists(filename)) {
                    var fileinfo = new FileInfo(filename);
                    backupSizeInByte = (ulong) fileinfo.Length;
                }
            } catch {
                // ignore any errors
            }

            // For backups, the catalog entry of the backup file receives this run's duration.
            if (operation.IsBackup && backupFile != null)
                backupFile.Duration = Duration;

            // Uses the phase pinned by FinishRecordedRun when set, otherwise the phase of the
            // stored progress status.
            string? resultText = Phase.MapStatus(ResultPhase, operation);

            // A backup counts as full only with a reason other than None, and incremental then
            // also requires the file entry to be flagged incremental; for example, reason
            // NoPreviousBackup gives the full strategy text and a reason row without a base file
            // row, while reason None with an incremental file shows the base filename instead.
            bool isFullBackup = operation.IsBackup && FullBackupReason != null && FullBackupReason != Contracts.Enums.FullBackupReason.None;
            bool incremental = !isFullBackup && (backupFile?.IsIncremental == true);

            string fullBackupReasonText = isFullBackup ? MapFullBackupReason(FullBackupReason) : null;

            // Row order is output order; the first argument decides visibility, empty constructors
            // are separators, and rows whose value renders empty are dropped by CreateText, so
            // hidden groups leave at most one blank line.
            var reportColumns = new List<ReportColumn>() {
                new(true, Properties.Resources.SummaryBackupControl_Description, backupSet.Description),
                new(true, Properties.Report.Report_InitiationSource, MapInitiationSource(InitiationSource)),
                new(!operation.IsCloneDisk, Properties.Report.Report_TargetPath, operation.IsBackup ? filename : TargetFolder),
                new((operation.IsBackup | operation.IsRestore) && incremental && backupFile?.BaseFilename != null, Properties.Report.Report_BaseFilename, backupFile?.BaseFilename),
                new(operation.IsRestore, Properties.Resources.BackupAndRestoreProgressControl_Source, backupFile?.Filename),
                new(),
                new(operation.IsBackup, Properties.Resources.BackupAndRestoreProgressControl_BackupStrategy, BackupSetViewModel.GetBackupStrategyDisplayText(backupSet.BackupSettings.BackupStrategy, incremental)),
                new(fullBackupReasonText != null, Properties.Report.Report_FullBackupReason, fullBackupReasonText),
                new(operation.IsBackup && backupSet?.HasRetentionPolicy == true, Properties.Report.Report_RetentionPolicy, BackupSetViewModel.GetRetentionPolicyText(backupSet?.BackupSettings)),
                new(operation.IsImageBackup, Properties.Resources.ImageType_Label, BackupSetViewModel.GetImageTypeText(backupSet)),
                new(operation.IsBackup && backupFile?.IsVirtualDisk != true, Properties.Resources.ManageOneBackupControl_Compression, BackupSetViewModel.GetCompressionTypeText(backupFile?.Compression)),
                new(operation.IsImageBackup, Properties.Resources.ImageFormat_Label, BackupSetViewModel.GetImageFormatText(backupSet?.BackupSettings?.ImageFormat)),
                new((operation.IsBackup || operation.IsCloneDisk), Properties.Resources.Validation_Label, backupSet?.BackupSettings?.ValidateBackups == true ? Properties.Resources.Yes : Properties.Resources.No),
                new(operation.IsBackup && backupFile?.IsVirtualDisk != true, Properties.Resources.ManageOneBackupControl_Encryption, backupFile?.IsEncrypted == true ? Properties.Resources.Yes : Properties.Resources.No),
                new(),
                new(operation.IsBackup, BackupSetViewModel.MapBackupSourceLabel(backupSet), BackupSetViewModel.MapBackupSourceText(backupSet)),
                new(),
                new(true, Properties.Report.Report_Result, resultText),
                new(true, Properties.Resources.ProgressControl_Duration, FormatDuration(Duration)),
                new(),
                new(operation.IsBackup, Properties.Report.Report_ExcludedElements, string.Join(Environment.NewLine, backupSet?.BackupSettings?.ExcludedFileObjects.AsStringList ?? new List<string>())),
                new(),
                new(operation.IsFileRestore && (ProgressStatus as StatusFileRestore)?.FilesRestored != null, Properties.Resources.ProgressControl_FilesRestored, (ProgressStatus as StatusFileRestore)?.FilesRestored),
                new(operation.IsImageRestore && ((ProgressStatus as StatusImageRestore)?.ThroughputReadingInBytesPerSecond ?? 0ul) != 0ul, Properties.Resources.ProgressControl_ThroughputReadingInBytesPerSecond, ConvertBytesPerSecond((ProgressStatus as StatusImageRestore)?.ThroughputReadingInBytesPerSecond)),
                new(operation.IsImageBackup && ((ProgressStatus as StatusImageBackup)?.AverageWriteSpeedInBytesPerSecond ?? 0ul) != 0ul, Properties.Report.Report_AverageWriteSpeed, ConvertBytesPerSecond((ProgressStatus as StatusImageBackup)?.AverageWriteSpeedInBytesPerSecond)),
                new((ProgressStatus?.BytesProcessedForDisplay ?? 0) != 0, Properties.Resources.ProgressControl_BytesRead, ConvertBytesDual(ProgressStatus?.BytesProcessedForDisplay)),
                new(backupSizeInByte != null, Properties.Resources.ProgressControl_SizeOfBackup, ConvertBytesDual(backupSizeInByte)),
                new(),
                new((TaskResult?.HasErrorInformation ?? false), Properties.Resources.ProgressControl_ErrorInformation, TaskResult?.ErrorInformation),
                new((TaskResult?.HasErrorCode ?? false), Properties.Resources.ProgressControl_ErrorCode, TaskResult?.ErrorCode),
                new((TaskResult?.HasErrorInformation ?? false) || TaskResult?.HasErrorCode == true),
            };

            return CreateText(reportColumns);
        }

        /// <summary>
        /// Formatiert die Dauer für den Bericht: unter 24 Stunden als hh:mm:ss, ab 24 Stunden mit vorangestellten Tagen als d.hh:mm:ss.
        /// </summary>
        internal static string FormatDuration(TimeSpan duration) =>
            duration.TotalHours >= 24d ? duration.ToString(@"d\.hh\:mm\:ss") : duration.ToString(@"hh\:mm\:ss");

        /// <summary>
        /// The first pass finds the widest visible label so that values start in one column; for
        /// example, labels of 6 and 8 characters get 2 and 0 padding spaces before the single space
        /// that precedes the value.
        /// </summary>
        private string CreateText(List<ReportColumn> reportColumns) {
            int maxLabelLength = 0;
            foreach (var p in reportColumns.Where(p => p.IsVisible)) {
                if (p.IsSeparator == false && p.Label.Length > maxLabelLength)
                    maxLabelLength = p.Label.Length;
            }

            string clipboardText = string.Empty;
            bool separatorBlocked = false;

            foreach (var reportColumn in reportColumns.Where(p => p.IsVisible)) {
                // A separator before any text falls through, renders empty and is skipped, so the
                // summary never starts with a blank line.
                if (reportColumn.IsSeparator && clipboardText.Length > 0) {
                    // separatorBlocked collapses consecutive separators into one blank line until
                    // the next row with text.
                    if (!separatorBlocked) {
                        clipboardText += Environment.NewLine;
                        separatorBlocked = true;
                    }
                    continue; // skip to next report column
                }

                string reportText = reportColumn.GetClipboardText(maxLabelLength - reportColumn.Label.Length);

                // Rows that render empty neither add text nor reset separatorBlocked, so
                // separators around them still merge.
                if (!string.IsNullOrEmpty(reportText)) {
                    if (clipboardText.Length > 0)
                        clipboardText += Environment.NewLine;

                    clipboardText += reportText;
                    separatorBlocked = false;
                }
            }
            return clipboardText;
        }

        /// <summary>
        /// Two line breaks set the notice apart from the log; the time is local, unlike the UTC
        /// stamps kept in ReportBase.
        /// </summary>
        private static string CopyrightNotice => Environment.NewLine + Environment.NewLine + string.Format(Properties.Report.Clipboard_Notice, DateTime.Now.ToString(), Product.VersionString);

        #endregion

        #region Utili

        /// <summary>
        /// Mappt die Auslöserart der Sicherung (eigener Ressourcenschlüssel).
        /// </summary>
        public static string MapInitiationSource(InitiationSource source) => source switch {
            InitiationSource.Manual => Properties.Report.InitiationSource_Manual,
            InitiationSource.ScheduledTask => Properties.Report.InitiationSource_ScheduledTask,
            InitiationSource.HotplugEvent => Properties.Report.InitiationSource_HotplugEvent,
            _ => Properties.Report.InitiationSource_Manual
        };

        /// <summary>
        /// Mappt den Grund der erzwungenen Vollsicherung (eigener Ressourcenschlüssel). Rückgabe null bei "nicht erzwungen" (None) oder ungesetztem Grund — die Zeile entfällt dann ganz.
        /// </summary>
        public static string? MapFullBackupReason(FullBackupReason? reason) => reason switch {
            Contracts.Enums.FullBackupReason.ForcedByUser => Properties.Report.FullBackupReason_ForcedByUser,
            Contracts.Enums.FullBackupReason.VirtualDiskNonIncremental => Properties.Report.FullBackupReason_VirtualDisk,
            Contracts.Enums.FullBackupReason.DestinationUnreachable => Properties.Report.FullBackupReason_DestinationUnreachable,
            Contracts.Enums.FullBackupReason.NoPreviousBackup => Properties.Report.FullBackupReason_NoEarlierVersion,
            Contracts.Enums.FullBackupReason.EarlierVersionsUnreadable => Properties.Report.FullBackupReason_EarlierVersionsUnreadable,
            Contracts.Enums.FullBackupReason.BaseMissingFromCatalog => Properties.Report.FullBackupReason_SourcesChanged,
            Contracts.Enums.FullBackupReason.NoBaseAvailableFallbackToFull => Properties.Report.FullBackupReason_NoFullBackupFound,
            Contracts.Enums.FullBackupReason.FullEveryWeekDue => Properties.Report.FullBackupReason_NewWeek,
            Contracts.Enums.FullBackupReason.FullEveryMonthDue => Properties.Report.FullBackupReason_NewMonth,
            Contracts.Enums.FullBackupReason.IncrementalCountReached => Properties.Report.FullBackupReason_ChainLimitReached,
            Contracts.Enums.FullBackupReason.BaseMissingSources => Properties.Report.FullBackupReason_BaseMissesSources,
            Contracts.Enums.FullBackupReason.BaseNotMatchingThisComputer => Properties.Report.FullBackupReason_BaseNotMatchingThisComputer,
            _ => null
        };

        #endregion
    }
}
