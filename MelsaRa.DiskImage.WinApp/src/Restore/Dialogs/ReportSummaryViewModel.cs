/*
 * Builds the display data for the report summary dialog, either from a finished operation's log
 * file plus its view models or from a live backup file view model. Both constructors compute every
 * display string once through shared static helpers for status, title, duration, destination and
 * issues, so almost all properties are fixed after construction. The exception is ProtectedItems,
 * which LoadProtectedItemsAsync fills later on a worker thread using the fields captured at
 * construction. On the log path, whenever no BackupFile can be resolved, values fall back to text
 * parsed from the log by ReportSummaryReader. ToCopyText renders the current property values as
 * plain text, so protected items appear in it only once the background load has finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using static MelsaRa.DiskImage.Shared.Logic.Status.Operation;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Reports;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Dialogs
{
    using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

    /// <summary>
    /// Everything <see cref="ReportSummaryControl"/> draws about a log or an active operation.
    /// Two construction paths: from a log file (<see cref="ReportFileViewModel"/>) or from a live operation
    /// (<see cref="BackupFileViewModel"/>).
    /// </summary>
    internal sealed class ReportSummaryViewModel
    {
        /// <summary>
        /// Pack URI prefix for the 56-pixel operation tiles; ResolveOperationIconPath appends a
        /// file name to it.
        /// </summary>
        private const string ArtworkBase = "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/";

        /// <summary>
        /// These three fields exist only so that LoadProtectedItemsAsync can run after
        /// construction; no other member reads them.
        /// </summary>
        private readonly BackupFile _backupFile;
        private readonly BackupSet _backupSet;
        /// <summary>
        /// The backup file's Filename, or on the log path the log's destination text when no backup
        /// file was resolved. The live constructor never assigns it, so it stays null there.
        /// </summary>
        private readonly string _reportImagePath;

        /// <summary>Aggregate status driving the badge, icon colour and combination rules.</summary>
        public StatusEnum Status { get; }

        /// <summary>Operation glyph, resolved from the log's operation class or the backup scope.</summary>
        public string OperationIconPath { get; }

        /// <summary>True when the operation was cancelled — the issues section is suppressed.</summary>
        public bool Cancelled { get; }

        /// <summary>Big title. Log files: the result sentence of the log. Otherwise derived from operation + status.</summary>
        public string Title { get; }

        /// <summary>Secondary title — saved profile name or operation description. May be empty.</summary>
        public string Subtitle { get; }

        /// <summary>Start time composed as "&lt;date&gt;, &lt;time&gt;" in the current culture. Empty when unavailable.</summary>
        public string TimestampText { get; }

        /// <summary>Translated status badge word (Success / Completed with warnings / Failed / Cancelled).</summary>
        public string StatusBadgeText { get; }

        /// <summary>
        /// Result word from ComputeResultText: cancelled overrides status, and any status other
        /// than Warning or Error reads as successful.
        /// </summary>
        public string ResultText { get; }
        /// <summary>
        /// May be null. ToCopyText then omits the duration row. On the log path it may also be the
        /// raw, unparsed duration text from the log.
        /// </summary>
        public string DurationText { get; }
        /// <summary>True when <see cref="DurationText"/> was taken from the log and back-filled into the backup file, so it should be persisted.</summary>
        public bool DurationWasCached { get; }
        /// <summary>
        /// Every text below falls back to the ReportDialog_NotAvailable resource when neither the
        /// backup file nor the log supplies a value.
        /// </summary>
        public string CompressionText { get; }
        public string EncryptionText { get; }
        public string BackupSizeText { get; }
        public string ProcessedDataText { get; }
        public string BackupTypeText { get; }
        public string StartedByText { get; }
        public string DestinationText { get; }

        /// <summary>Protected drives / partitions of the backup image, loaded asynchronously via <see cref="LoadProtectedItemsAsync"/>.</summary>
        public IReadOnlyList<ProtectedItem> ProtectedItems { get; private set; } = Array.Empty<ProtectedItem>();

        /// <summary>True when a performance data row applies.</summary>
        public bool HasPerformanceData => AvgWriteSpeedText != null;
        /// <summary>
        /// Both constructors assign null, so HasPerformanceData is false and ToCopyText skips the
        /// performance row.
        /// </summary>
        public string AvgWriteSpeedText { get; }

        /// <summary>
        /// The issue texts come from BuildIssues. Description is null when specific error text
        /// exists, and ErrorInformation/ErrorCode are null unless an error or warning finding
        /// carries them.
        /// </summary>
        public string IssueHeadline { get; }
        public string IssueDescription { get; }
        public string ErrorInformation { get; }
        public string ErrorCode { get; }
        /// <summary>True when the issue block should be visible (failed / warnings), false for the "no issues" section.</summary>
        public bool ShowIssues { get; }

        /// <summary>Folder of the backup image.</summary>
        public string BackupLocationPath { get; }
        /// <summary>
        /// Unlike BackupLocationPath, CanOpenImage also checks File.Exists, and it does so on every
        /// read of the property.
        /// </summary>
        public string BackupFilePath { get; }
        public bool CanOpenBackupLocation => !string.IsNullOrEmpty(BackupLocationPath);
        public bool CanOpenImage => !string.IsNullOrEmpty(BackupFilePath) && File.Exists(BackupFilePath);

        /// <summary>Log-based: report file + view models of the done task.</summary>
        public ReportSummaryViewModel(ReportFile reportFile, BackupFileViewModel backupFileVM, ReportFileViewModel reportFileVM)
        {
            // The backup set comes from the report view model first, then from the backup file's
            // parent. The backup file comes from the backup file view model first, then from the
            // report view model's owner lookup.
            var backupSet = reportFileVM?.BackupSetViewModel?.BackupSet ?? backupFileVM?.BackupFile.ParentBackupSet;
            var backupFile = backupFileVM?.BackupFile ?? reportFileVM?.ResolveOwningBackupFile();
            // Fallback text source when no BackupFile was resolved: fields the view models do not carry
            // (compression, size, encryption...) are read from the log's field lines.
            var reportSummary = backupFile == null ? ReportSummaryReader.Read(reportFile) : ReportSummary.Empty;

            _backupFile = backupFile;
            _backupSet = backupSet;
            // Remembered for LoadProtectedItemsAsync. Without a BackupFile, the log's destination
            // text is used as the image path to open later.
            _reportImagePath = backupFile?.Filename ?? reportSummary.DestinationText;

            // Status is computed before Cancelled is read, and ComputeStatus maps a cancelled task
            // to Warning, so cancellation is conveyed separately through Cancelled.
            Status = ComputeStatus(backupFile, reportFileVM, reportFile);
            // Cancellation is known only from a resolved backup file's TaskResult; a log without a
            // backup file is never treated as cancelled.
            Cancelled = backupFile?.TaskResult?.Cancelled == true;

            OperationIconPath = ResolveOperationIconPath(reportFile, backupSet);

            // A failed, non-cancelled run always gets the generated title and ignores the log's
            // result sentence. In every other case the log's sentence wins when the summary
            // carries one.
            Title = Status == StatusEnum.Error && !Cancelled
                ? FallbackTitle(reportFile, Status, Cancelled)
                : (reportSummary.ResultText ?? FallbackTitle(reportFile, Status, Cancelled));
            // Cancelled overrides the status for the badge. Any status value not listed falls back
            // to the no-errors badge.
            StatusBadgeText = Cancelled
                ? Resources.ReportDialog_Result_Cancelled
                : Status switch
                {
                    StatusEnum.Success => Resources.ReportDialog_Status_Badge_NoErrors,
                    StatusEnum.Warning => Resources.ReportDialog_Status_Badge_Warnings,
                    StatusEnum.Error => Resources.ReportDialog_Status_Badge_Errors,
                    _ => Resources.ReportDialog_Status_Badge_NoErrors
                };
            Subtitle = ComposeSubtitle(backupFileVM, reportFileVM, backupSet);
            TimestampText = FormatTimestamp(reportFile.CreationTime);

            ResultText = ComputeResultText(backupFile, Status);
            // ResolveDuration may write the log's duration into backupFile.Duration as a side
            // effect. Item2 reports that this happened so the caller can persist it.
            var durationResolution = ResolveDuration(reportFile, backupFile);
            DurationText = durationResolution.Item1;
            DurationWasCached = durationResolution.Item2;
            CompressionText = backupFile != null
                ? BackupSetViewModel.GetCompressionTypeText(backupFile.Compression)
                : (reportSummary.CompressionText ?? Resources.ReportDialog_NotAvailable);
            // Without encryption info on the backup file, the log is consulted. When a backup file
            // exists, reportSummary is the empty summary, so the log is read again here just for
            // this field.
            EncryptionText = backupFile?.Encryption == null
                ? ((backupFile == null ? reportSummary : ReportSummaryReader.Read(reportFile)).EncryptionText ?? Resources.ReportDialog_NotAvailable)
                : (backupFile.IsEncrypted ? Resources.Yes : Resources.No);
            // A size of zero or less is treated as unknown. With a resolved backup file,
            // reportSummary is the empty summary, so its SizeText is used as the fallback.
            BackupSizeText = backupFile != null && backupFile.Size > 0
                ? (Converter.ConvertBytes(backupFile.Size, decimals: 2, addSpaceAndUnit: true) ?? Resources.ReportDialog_NotAvailable)
                : (reportSummary.SizeText ?? Resources.ReportDialog_NotAvailable);
            // Processed data is always taken from the log's field lines, even when a backup file
            // exists, because the backup file supplies no such value here.
            ProcessedDataText = (backupFile == null ? reportSummary : ReportSummaryReader.Read(reportFile)).ProcessedText ?? Resources.ReportDialog_NotAvailable;
            BackupTypeText = backupFile != null
                ? (backupFile.IsIncremental ? Resources.ReportDialog_BackupType_Incremental : Resources.ReportDialog_BackupType_Full)
                : (reportSummary.BackupTypeText ?? Resources.ReportDialog_NotAvailable);
            // The only field read directly from the log metadata regardless of whether a backup
            // file exists.
            StartedByText = ReportCreator.MapInitiationSource(reportFile.InitiationSource);
            DestinationText = ComposeDestinationText(backupFile, reportSummary);
            AvgWriteSpeedText = null;

            var issues = BuildIssues(backupFile, Status, Cancelled, reportSummary);
            IssueHeadline = issues.Headline;
            IssueDescription = issues.Description;
            ErrorInformation = issues.ErrorInformation;
            ErrorCode = issues.ErrorCode;
            ShowIssues = issues.ShowIssues;

            // The location is derived from the image file's own path.
            var imagePath = backupFile?.Filename;
            // Yields the containing folder; for example, a path of D:\Backups\image gives
            // D:\Backups. It is null when no backup file or an empty filename is present.
            BackupLocationPath = imagePath is { Length: > 0 } ? Path.GetDirectoryName(imagePath) : null;
            BackupFilePath = backupFile?.Filename;
        }

        /// <summary>Live-operation path (view model still held by the controller) — no log file involved at all.</summary>
        public ReportSummaryViewModel(BackupFileViewModel backupFileVM, BackupSet backupSet)
        {
            // backupFileVM is dereferenced without a null check, so it must be non-null; its
            // BackupFile may still be null, which the ?. accesses below handle.
            var backupFile = backupFileVM.BackupFile;

            _backupFile = backupFile;
            _backupSet = backupSet;

            // With no report data, the status rests on the task result and the backup file's own
            // findings. A file with no findings ends as Undefined and therefore Success.
            Status = ComputeStatus(backupFile, null, null);
            Cancelled = backupFile?.TaskResult?.Cancelled == true;

            // Without a log there is no operation class, so the icon depends only on the backup
            // set's scope.
            OperationIconPath = ResolveOperationIconPath(null, backupSet);

            Title = FallbackTitle(null, Status, Cancelled);
            StatusBadgeText = Cancelled
                ? Resources.ReportDialog_Result_Cancelled
                : Status switch
                {
                    StatusEnum.Success => Resources.ReportDialog_Status_Badge_NoErrors,
                    StatusEnum.Warning => Resources.ReportDialog_Status_Badge_Warnings,
                    StatusEnum.Error => Resources.ReportDialog_Status_Badge_Errors,
                    _ => Resources.ReportDialog_Status_Badge_NoErrors
                };
            Subtitle = backupSet == null ? backupFileVM.DisplayName : (new BackupSetViewModel(backupSet).DisplayBackupTitle ?? backupSet.Description ?? string.Empty);
            // The timestamp comes from the backup time shown in the view model rather than a log
            // creation time.
            TimestampText = FormatTimestamp(backupFileVM.BackupTime);

            ResultText = ComputeResultText(backupFile, Status);
            // The duration comes only from the backup file; nothing is back-filled here, hence
            // DurationWasCached is false.
            DurationText = backupFile?.Duration is { } dur ? FormatDuration(dur) : null;
            DurationWasCached = false;
            CompressionText = backupFile != null ? BackupSetViewModel.GetCompressionTypeText(backupFile.Compression) : Resources.ReportDialog_NotAvailable;
            EncryptionText = backupFile?.Encryption == null ? Resources.ReportDialog_NotAvailable : (backupFile.IsEncrypted ? Resources.Yes : Resources.No);
            BackupSizeText = backupFile != null && backupFile.Size > 0
                ? (Converter.ConvertBytes(backupFile.Size, decimals: 2, addSpaceAndUnit: true) ?? Resources.ReportDialog_NotAvailable)
                : Resources.ReportDialog_NotAvailable;
            ProcessedDataText = Resources.ReportDialog_NotAvailable;
            // A null backup file is reported as a full backup.
            BackupTypeText = backupFile?.IsIncremental == true ? Resources.ReportDialog_BackupType_Incremental : Resources.ReportDialog_BackupType_Full;
            // The initiation source is recorded only in logs, so it is unavailable on this path.
            StartedByText = Resources.ReportDialog_NotAvailable;
            DestinationText = ComposeDestinationText(backupFile, ReportSummary.Empty);
            AvgWriteSpeedText = null;

            var issues = BuildIssues(backupFile, Status, Cancelled, ReportSummary.Empty);
            IssueHeadline = issues.Headline;
            IssueDescription = issues.Description;
            ErrorInformation = issues.ErrorInformation;
            ErrorCode = issues.ErrorCode;
            ShowIssues = issues.ShowIssues;

            var imagePath = backupFile?.Filename;
            BackupLocationPath = imagePath is { Length: > 0 } ? Path.GetDirectoryName(imagePath) : null;
            BackupFilePath = backupFile?.Filename;
        }

        /// <summary>Plain-text snapshot of the report — title, subtitle, metrics, issues.</summary>
        public string ToCopyText()
        {
            // Subtitle and TimestampText are read through .Length, so both are expected to be
            // non-null. FormatTimestamp returns an empty string rather than null for that reason.
            var sb = new StringBuilder();
            sb.AppendLine(Title);
            if (Subtitle.Length > 0)
            {
                sb.AppendLine(Subtitle);
            }
            if (TimestampText.Length > 0)
            {
                sb.AppendLine(TimestampText);
            }
            sb.AppendLine();
            sb.Append(Resources.ReportDialog_Overview_Result).Append(": ").AppendLine(ResultText);
            if (DurationText != null)
            {
                sb.Append(Resources.ReportDialog_Overview_Duration).Append(": ").AppendLine(DurationText);
            }
            // This label is followed by a single space instead of the ": " separator used for the
            // other rows.
            sb.Append(Resources.ActiveOperation_ProcessedData).Append(' ').AppendLine(ProcessedDataText);
            sb.Append(Resources.ReportDialog_Overview_BackupSize).Append(": ").AppendLine(BackupSizeText);
            sb.Append(Resources.ReportDialog_Overview_BackupType).Append(": ").AppendLine(BackupTypeText);
            sb.Append(Resources.ManageOneBackupControl_Compression).Append(": ").AppendLine(CompressionText);
            sb.Append(Resources.ManageOneBackupControl_Encryption).Append(": ").AppendLine(EncryptionText);
            sb.Append(Resources.ReportDialog_Overview_StartedBy).Append(": ").AppendLine(StartedByText);
            sb.Append(Resources.ReportDialog_Overview_Destination).Append(": ").AppendLine(DestinationText);
            // ProtectedItems is empty until LoadProtectedItemsAsync completes. An item named C:
            // with subtitle Drive prints as "  • C: (Drive)".
            if (ProtectedItems.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(Resources.ReportDialog_ProtectedItems_Title);
                foreach (var item in ProtectedItems)
                {
                    sb.Append("  • ").Append(item.Name);
                    if (!string.IsNullOrEmpty(item.Subtitle))
                    {
                        sb.Append(" (").Append(item.Subtitle).Append(')');
                    }
                    sb.AppendLine();
                }
            }
            if (AvgWriteSpeedText != null)
            {
                sb.AppendLine();
                sb.Append(Resources.ReportDialog_Performance_AvgWriteSpeed).Append(": ").AppendLine(AvgWriteSpeedText);
            }
            // ShowIssues is false for cancelled and successful runs. Within the block, empty
            // description, error information and error code lines are skipped.
            if (ShowIssues)
            {
                sb.AppendLine();
                sb.AppendLine(Resources.ReportDialog_Issues_Title);
                sb.AppendLine("  " + IssueHeadline);
                if (!string.IsNullOrEmpty(IssueDescription))
                {
                    sb.AppendLine("  " + IssueDescription);
                }
                if (!string.IsNullOrEmpty(ErrorInformation))
                {
                    sb.AppendLine("  " + ErrorInformation);
                }
                if (!string.IsNullOrEmpty(ErrorCode))
                {
                    sb.AppendLine("  " + ErrorCode);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks run in a fixed order: the log's restore/clone class first, then a file backup
        /// (log kind or set scope), then computer scope, with the drive tile as the default. With
        /// no log and no set, the result is drive-56.png.
        /// </summary>
        private static string ResolveOperationIconPath(ReportFile reportFile, BackupSet backupSet)
        {
            // The operation class of the log selects restore / clone; everything else is classified as a backup.
            switch (reportFile?.OperationClass)
            {
                case ReportOperationClass.Restore:
                    return ArtworkBase + "restore-56.png";
                case ReportOperationClass.Clone:
                    return ArtworkBase + "clone-56.png";
            }

            if (reportFile?.OperationKind == OperationEnum.FileBackup || backupSet?.IsBackupScopeFiles == true)
            {
                return ArtworkBase + "files-56.png";
            }

            if (backupSet?.IsBackupScopeComputer == true)
            {
                return ArtworkBase + "pc-56.png";
            }

            return ArtworkBase + "drive-56.png";
        }

        /// <summary>
        /// Returns the report's recorded "Duration" line if present, otherwise the backup file's own duration.
        /// When the log's duration is back-filled into a backup file that had none, persisting is signalled via
        /// <see cref="DurationWasCached"/>.
        /// Formatted as d.hh:mm:ss when ≥ 24h so the day boundary is unambiguous.
        /// </summary>
        private static (string, bool) ResolveDuration(ReportFile reportFile, BackupFile backupFile)
        {
            // A parsable log duration wins over the backup file's stored value. It is back-filled
            // only when positive and the backup file has no duration; for example, "01:30:00" is
            // stored as 90 minutes and returns (01:30:00, true). Text that fails to parse is
            // returned raw with false, unless the backup file has its own duration.
            var reportDuration = ExtractDurationText(reportFile);
            if (reportDuration != null && TimeSpan.TryParse(reportDuration, CultureInfo.InvariantCulture, out var reportTs))
            {
                if (reportTs > TimeSpan.Zero && backupFile != null && backupFile.Duration == null)
                {
                    backupFile.Duration = reportTs;
                    return (FormatDuration(reportTs), true);
                }
                return (FormatDuration(reportTs), false);
            }
            if (backupFile?.Duration is TimeSpan legacyTs)
            {
                return (FormatDuration(legacyTs), false);
            }
            return (reportDuration, false);
        }

        private static string FormatDuration(TimeSpan duration)
        {
            // Under 24 hours the format is hh:mm:ss, so 90 minutes gives 01:30:00. At 24 hours or
            // more the day count is prefixed, so 26h 5m 3s gives 1.02:05:03. The hh part then
            // holds only the remainder hours.
            return duration.TotalHours >= 24
                ? duration.ToString(@"d\.hh\:mm\:ss")
                : duration.ToString(@"hh\:mm\:ss");
        }

        /// <summary>"&lt;date&gt;, &lt;time&gt;" in the current culture.</summary>
        private static string FormatTimestamp(DateTime? time)
        {
            if (time == null)
            {
                return string.Empty;
            }
            // Uses the long date pattern ("D") and long time pattern ("T") of the current UI
            // culture, joined by a comma.
            var culture = CultureInfo.CurrentCulture;
            return time.Value.ToString("D", culture) + ", " + time.Value.ToString("T", culture);
        }

        private static string ExtractDurationText(ReportFile reportFile)
        {
            // Scans the log for a line labelled with any language's ProgressControl_Duration text.
            try
            {
                // Collects the duration label in every available resource language, so a log
                // written under another UI language still matches.
                var durationTexts = ReportTextLabels.Variants(Resources.ResourceManager, "ProgressControl_Duration");
                if (durationTexts.Length == 0)
                {
                    return null;
                }
                var content = reportFile.Read(true);
                if (string.IsNullOrEmpty(content))
                {
                    return null;
                }
                // Splitting on '\n' and trimming also removes a trailing '\r' from CRLF logs. The
                // first line that carries a duration label wins.
                foreach (var rawLine in content.Split('\n'))
                {
                    var line = rawLine.Trim();
                    var remainder = ReportTextLabels.ValueOf(line, durationTexts);
                    if (remainder != null)
                    {
                        return remainder;
                    }
                }
            }
            catch
            {
            }
            // Missing labels, an empty log or any exception while reading or parsing all yield
            // null, which ResolveDuration treats as "no log duration".
            return null;
        }

        /// <summary>
        /// A missing log means a backup is assumed. Cancellation is checked before status. For
        /// Warning, restore and clone reuse their "completed" titles, and only a backup gets a
        /// dedicated warning title.
        /// </summary>
        private static string FallbackTitle(ReportFile reportFile, StatusEnum status, bool cancelled)
        {
            // The operation class of the log selects the title; backup when unknown.
            var operation = reportFile?.OperationClass ?? ReportOperationClass.Backup;
            if (cancelled)
            {
                return operation switch
                {
                    ReportOperationClass.Restore => Resources.ActiveOperation_RestoreCancelled,
                    ReportOperationClass.Clone => Resources.ActiveOperation_CloneCancelled,
                    _ => Resources.ActiveOperation_BackupCancelled
                };
            }
            return status switch
            {
                StatusEnum.Warning => operation switch
                {
                    ReportOperationClass.Restore => Resources.ActiveOperation_RestoreCompleted,
                    ReportOperationClass.Clone => Resources.ActiveOperation_CloneCompleted,
                    _ => Resources.ReportDialog_Status_Warning_Title
                },
                StatusEnum.Error => operation switch
                {
                    ReportOperationClass.Restore => Resources.ActiveOperation_RestoreFailed,
                    ReportOperationClass.Clone => Resources.ActiveOperation_CloneFailed,
                    _ => Resources.ReportDialog_Status_Error_Title
                },
                _ => operation switch
                {
                    ReportOperationClass.Restore => Resources.ActiveOperation_RestoreCompleted,
                    ReportOperationClass.Clone => Resources.ActiveOperation_CloneCompleted,
                    _ => Resources.ReportDialog_Status_Success_Title
                }
            };
        }

        /// <summary>
        /// Precedence: a cancelled task gives Warning and a failed task gives Error, before any log
        /// status is consulted. Then a logged Error, a problem with the second copy, and an
        /// incremental fallback reason follow in that order. Finally the logged status is used,
        /// with Undefined mapped to Success. For example, a successful task with a logged Warning
        /// and no other findings yields Warning.
        /// </summary>
        private static StatusEnum ComputeStatus(BackupFile backupFile, ReportFileViewModel reportFileVM, ReportFile reportFile)
        {
            var taskResult = backupFile?.TaskResult;
            if (taskResult != null)
            {
                if (taskResult.Cancelled)
                {
                    return StatusEnum.Warning;
                }
                if (!taskResult.Success)
                {
                    return StatusEnum.Error;
                }
            }
            // The view model's status is preferred over the status stored in the log file itself.
            var reportStatus = reportFileVM?.ReportStatus ?? reportFile?.LoggedStatus ?? StatusEnum.Undefined;
            if (reportStatus == StatusEnum.Error)
            {
                return StatusEnum.Error;
            }
            if (backupFile?.SecondCopyResult?.IsProblem == true)
            {
                return StatusEnum.Warning;
            }
            if (!string.IsNullOrEmpty(backupFile?.IncrementalFallbackReason))
            {
                return StatusEnum.Warning;
            }
            return reportStatus == StatusEnum.Undefined ? StatusEnum.Success : reportStatus;
        }

        /// <summary>
        /// Cancellation is checked directly on the task result, because ComputeStatus has already
        /// turned it into Warning.
        /// </summary>
        private static string ComputeResultText(BackupFile backupFile, StatusEnum status)
        {
            if (backupFile?.TaskResult?.Cancelled == true)
            {
                return Resources.ReportDialog_Result_Cancelled;
            }
            return status switch
            {
                StatusEnum.Success => Resources.ReportDialog_Result_Successful,
                StatusEnum.Warning => Resources.ReportDialog_Result_CompletedWithWarnings,
                StatusEnum.Error => Resources.ReportDialog_Result_Failed,
                _ => Resources.ReportDialog_Result_Successful
            };
        }

        /// <summary>
        /// Order: the report view model's title, then the backup set's display title or
        /// description, then the backup file's display name. The result is an empty string when
        /// none of these exist.
        /// </summary>
        private static string ComposeSubtitle(BackupFileViewModel backupFileVM, ReportFileViewModel reportFileVM, BackupSet backupSet)
        {
            if (!string.IsNullOrEmpty(reportFileVM?.DisplayBackupTitle))
            {
                return reportFileVM.DisplayBackupTitle;
            }
            if (backupSet != null)
            {
                return new BackupSetViewModel(backupSet).DisplayBackupTitle ?? backupSet.Description ?? string.Empty;
            }
            return backupFileVM != null ? backupFileVM.DisplayName : string.Empty;
        }

        /// <summary>
        /// The image path takes precedence. The log's destination text is used only when it is
        /// non-empty, otherwise the not-available text.
        /// </summary>
        private static string ComposeDestinationText(BackupFile backupFile, ReportSummary reportFallback)
        {
            // The image file path first, then the log's destination text.
            if (backupFile?.Filename is { Length: > 0 } imagePath)
            {
                return imagePath;
            }
            return reportFallback.DestinationText is { Length: > 0 } dest ? dest : Resources.ReportDialog_NotAvailable;
        }

        /// <summary>Computes the protected drives / partitions in the background; reads the image when no backup file is known.</summary>
        public Task<IReadOnlyList<ProtectedItem>> LoadProtectedItemsAsync()
        {
            // The fields are copied to locals before Task.Run so the worker does not read through
            // the instance. ProtectedItems is assigned on the worker thread, so callers should use
            // the returned list or read the property after awaiting.
            var backupFile = _backupFile;
            var backupSet = _backupSet;
            var imagePath = _reportImagePath;
            return Task.Run(() =>
            {
                // With no known backup file, a temporary one is built from the remembered image
                // path. If that also fails, the list is empty unless the set is a file backup.
                var items = ComputeProtectedItems(backupFile ?? TryBuildBackupFileFromImage(imagePath), backupSet);
                ProtectedItems = items;
                return items;
            });
        }

        /// <summary>Reads the image model from disc; null when the image is missing or unreadable.</summary>
        private static BackupFile TryBuildBackupFileFromImage(string imagePath)
        {
            // Returns null for an empty path or a file that does not exist. Any exception from
            // loading the image also yields null instead of failing the background load.
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return null;
            }
            try
            {
                // A throwaway model built only to list the volumes inside the image; creation time
                // is read but the configuration is not saved.
                var backupFile = new BackupFile { Filename = imagePath };
                backupFile.Update(forceUpdate: true, saveConfig: false);
                return backupFile;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Volumes from the image take precedence. A file-backup set without volume data yields one
        /// item, and in every other case the list is empty.
        /// </summary>
        private static IReadOnlyList<ProtectedItem> ComputeProtectedItems(BackupFile backupFile, BackupSet backupSet)
        {
            var items = new List<ProtectedItem>();
            var volumes = backupFile?.BackedUpVolumesInFile;
            if (volumes != null)
            {
                foreach (var item in volumes)
                {
                    // Empty, always-ignored and hidden regions are never listed.
                    if (item.IsEmptyRegion || item.IsRegionAlwaysToIgnore || item.IsRegionHidden)
                    {
                        continue;
                    }
                    // A partition without a name is skipped, while an unnamed drive is kept and
                    // labelled with the generic drive text.
                    if (!item.IsDrive && string.IsNullOrEmpty(item.Name))
                    {
                        continue;
                    }
                    var name = !string.IsNullOrEmpty(item.Name)
                        ? item.Name
                        : (item.IsDrive ? Resources.ReportDialog_ProtectedItems_Drive : Resources.ReportDialog_ProtectedItems_Partition);
                    // The subtitle always states the kind, so a named partition appears as its
                    // name followed by the partition text.
                    var subtitle = item.IsDrive ? Resources.ReportDialog_ProtectedItems_Drive : Resources.ReportDialog_ProtectedItems_Partition;
                    items.Add(new ProtectedItem(name, subtitle));
                }
            }
            else if (backupSet?.FileType == BackupFile.FileTypeEnum.FileBackup)
            {
                var description = !string.IsNullOrEmpty(backupSet.Description) ? backupSet.Description : Resources.ReportDialog_ProtectedItems_FileBackup;
                items.Add(new ProtectedItem(description, Resources.ReportDialog_ProtectedItems_FileBackup));
            }
            return items;
        }

        /// <summary>
        /// Returns the five issue values in one tuple so both constructors assign them in the same
        /// way. A cancelled run shows no issue section at all and gets an empty headline.
        /// </summary>
        private static (string Headline, string Description, string ErrorInformation, string ErrorCode, bool ShowIssues) BuildIssues(BackupFile backupFile, StatusEnum status, bool cancelled, ReportSummary reportFallback)
        {
            if (cancelled)
            {
                return (string.Empty, null, null, null, false);
            }
            switch (status)
            {
                case StatusEnum.Error:
                {
                    var text = backupFile?.TaskResult?.ErrorInformation ?? reportFallback.ErrorInformationText;
                    // The generic "unknown" description appears only when neither the task result
                    // nor the log provides error information. The error code likewise comes from
                    // the task first, then the log.
                    return (Resources.ReportDialog_Issues_Errors, text == null ? Resources.ReportDialog_Issues_Unknown : null, text, backupFile?.TaskResult?.ErrorCode ?? reportFallback.ErrorCodeText, true);
                }
                // Warning causes are checked in the same order as in ComputeStatus: second copy
                // first, then incremental fallback.
                case StatusEnum.Warning:
                {
                    var secondCopy = backupFile?.SecondCopyResult;
                    if (secondCopy != null && secondCopy.IsProblem)
                    {
                        // A cancelled second copy gets its own sub-text; every other problem state
                        // is reported as failed.
                        var sub = secondCopy.State == MelsaRa.DiskImage.Contracts.Enums.SecondCopyState.Cancelled
                            ? Resources.ReportDialog_Issues_SecondCopy_Cancelled
                            : Resources.ReportDialog_Issues_SecondCopy_Failed;
                        return (Resources.ReportDialog_Issues_SecondCopy, sub, secondCopy.Error, null, true);
                    }
                    if (!string.IsNullOrEmpty(backupFile?.IncrementalFallbackReason))
                    {
                        // The fallback reason is inserted into the localized reason template
                        // through string.Format.
                        return (Resources.ReportDialog_Issues_IncrementalFallback, null, string.Format(Resources.ReportDialog_Issues_IncrementalFallback_Reason, backupFile.IncrementalFallbackReason), null, true);
                    }
                    // Warning status without any structured finding — generic warning text.
                    return (Resources.ReportDialog_Issues_Warnings, Resources.ReportDialog_Issues_Unknown, null, null, true);
                }
                default:
                    // Success and any other status show the "no issues" texts with ShowIssues
                    // false, so ToCopyText omits the block.
                    return (Resources.ReportDialog_Issues_None, Resources.ReportDialog_Issues_None_Sub, null, null, false);
            }
        }

        /// <summary>
        /// An immutable name and kind pair for one protected drive, partition or file-backup entry.
        /// </summary>
        internal sealed class ProtectedItem
        {
            public string Name { get; }
            public string Subtitle { get; }

            public ProtectedItem(string name, string subtitle)
            {
                Name = name;
                Subtitle = subtitle;
            }
        }
    }
}
