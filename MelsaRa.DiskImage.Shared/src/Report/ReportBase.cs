/*
 * Records one operation run as an ordered list of report items, plus timing and result data that
 * derived report writers read through protected members. Start stamps the UTC start time and logs
 * the start phase. The progress, drive, file and second-copy methods append info or warning items
 * through Add, which drops an item identical to the last one and mirrors each kept item to the
 * shared log. Finish stores the progress status and task result, logs a cancelled, finished or
 * failed entry, and then sets duration and stop time. ResultPhase prefers a phase given to
 * SetResultPhase over the phase of the stored progress status.
 */
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskImage.Shared.Report {
    public class ReportBase {
        #region Properties

        /// <summary>
        /// Fixed by the constructor; derived classes use it to find the backup set and its folder.
        /// </summary>
        protected Guid BackupSetID;
        /// <summary>
        /// UTC moment set by Start; stays null if Start is never called.
        /// </summary>
        protected DateTime? StartTime;
        /// <summary>
        /// UTC moment set when the run is finished, after the closing log entry has been added.
        /// </summary>
        protected DateTime? StopTime;
        /// <summary>
        /// Taken from the progress status time log in Finish, or zero when that log is missing;
        /// derived finishers may set it directly.
        /// </summary>
        protected TimeSpan Duration;
        protected TaskResult TaskResult { get; set; }
        protected string TargetFolder;
        /// <summary>
        /// Null until Finish stores it, so ResultPhase and any reader of this field must handle
        /// null.
        /// </summary>
        protected StatusBase ProgressStatus;

        // Optionaler, explizit gesetzter Endzustand (siehe SetResultPhase). Wird bevorzugt vor dem Fortschritts-Phasenstatus ausgewertet.
        private PhaseEnum? _explicitResultPhase;

        /// <summary>
        /// Read-only view of the same collection that Add and ImportedEntry append to, in insertion
        /// order.
        /// </summary>
        internal IReadOnlyList<ReportItem> Items => ReportItems;
        protected ReportItemCollection ReportItems = new();

        public InitiationSource InitiationSource { get; set; }

        public FullBackupReason? FullBackupReason { get; set; }

        #endregion

        #region Defaults

        /// <summary>
        /// Holds the drive last logged by CurrentDrive, so repeated calls for the same drive add a
        /// single line; it starts null, so a first call with a non-null drive always logs.
        /// </summary>
        private string LastCurrentDrive;

        /// <summary>
        /// Der für die Bewertung von Erfolg, Abbruch und Fehler verfügbare Endzustand: der bei <see cref="SetResultPhase"/> explizit gesetzte Wert, ansonsten der Phasenstatus der laufenden Operation.
        /// </summary>
        protected PhaseEnum? ResultPhase {
            get {
                // An explicitly set phase wins even when a progress status with its own phase is
                // present.
                if (_explicitResultPhase is { } phase)
                    return phase;

                // Without an explicit phase and without a stored status the result is null.
                return ProgressStatus?.Phase;
            }
        }

        /// <summary>
        /// Setzt den Endzustand des Operationslaufs explizit.
        /// </summary>
        protected void SetResultPhase(PhaseEnum phase) => _explicitResultPhase = phase;

        /// <summary>
        /// Fügt einen importierten Eintrag mit vorgegebenem Zeitstempel hinzu.
        /// </summary>
        public void ImportedEntry(ReportItem.ReportItemType type, DateTime timeStampUtc, string text) {
            // Unlike Add, this keeps the caller's timestamp, sets no phase, skips the duplicate
            // check and does not write to the shared log.
            var reportItem = new ReportItem {
                Phase = null,
                Parameters = new object[] {text},
                Type = type,
                TimeStamp = timeStampUtc
            };
            ReportItems.Add(reportItem);
        }

        #endregion

        #region Constructors

        public ReportBase(Guid backupSetID) => BackupSetID = backupSetID;

        #endregion

        #region Added/Send support classes

        /// <summary>
        /// The fallback keeps a null ToString result from reaching the item as a null parameter.
        /// </summary>
        public void StartOperation(Operation operation) => Info(PhaseEnum.Start, operation.ToString() ?? string.Empty);

        public void ReportDeletionOfBackupFile(string backupFileName) => Info(PhaseEnum.DeletionOfBackupFile, backupFileName);
        
        /// <summary>Meldet den Beginn der Spiegelung einer Sekundärkopie.</summary>
        public void ReportSecondCopyUploading(string destination) => 
            Add(ReportItem.ReportItemType.Info, null, string.Format(Properties.Report.Report_SecondCopy_Uploading, destination));

        /// <summary>Meldet das Ergebnis der Spiegelung: Erfolg (<see cref="SecondCopyResult.State"/> Completed) als Info, Abbruch (Cancelled) oder Fehler (Failed) als Warnung.</summary>
        public void ReportSecondCopy(SecondCopyResult result, string destination) {
            // Any state other than the three handled here adds nothing to the report.
            switch (result.State) {
                case SecondCopyState.Completed:
                    Add(ReportItem.ReportItemType.Info, null,
                        string.Format(Properties.Report.Report_SecondCopy_Copied, destination, result.FilesCopied));
                    break;
                case SecondCopyState.Cancelled:
                    Add(ReportItem.ReportItemType.Warning, null,
                        string.Format(Properties.Report.Report_SecondCopy_Cancelled, destination));
                    break;
                case SecondCopyState.Failed:
                    // A missing error text is formatted as empty, so the destination is still
                    // reported.
                    Add(ReportItem.ReportItemType.Warning, null,
                        string.Format(Properties.Report.Report_SecondCopy_Failed, destination, result.Error ?? string.Empty));
                    break;
            }
        }

        /// <summary>Meldet unbearbeitete Einträge der Quelle: einen Sammelhinweis als Warnung sowie je Eintrag im Klartext eine eigene Zeile.</summary>
        public void ReportSourcesSkipped(IEnumerable<string> details) {
            // The summary warning is added even when details is empty; because Add drops a line
            // equal to the previous one, consecutive identical details appear once.
            Add(ReportItem.ReportItemType.Warning, null, Properties.Report.Warning_SourcesSkipped);

            foreach (string detail in details)
                Add(ReportItem.ReportItemType.Warning, null, detail);
        }

        /// <summary>
        /// StartTime is stamped before the start entry is logged.
        /// </summary>
        public void Start(Operation operation) {
            StartTime = DateTime.UtcNow;

            StartOperation(operation);
        }

        public void FinishOperation(OperationTaskResult operationTaskResult) {
            // Cancellation is checked first, so a result flagged both cancelled and successful is
            // logged as cancelled.
            if (operationTaskResult.TaskResult?.Cancelled == true) {
                Warning(PhaseEnum.Cancelled, operationTaskResult.Operation.ToString() ?? string.Empty); 
                  
                return;
            }
            // A null task result passes both checks and is logged as finished with errors, with no
            // cause text.
            if (operationTaskResult.TaskResult?.Success == true) {
                Info(PhaseEnum.Finished, operationTaskResult.Operation.ToString() ?? string.Empty);

                return;
            }
            
            // Die Fehlerursache (TaskResult.ErrorInformation mit eventuell hinzugefügtem tech. Fehlercode (ErrorCode) im Klartext direkt mit anhängen, damit das Protokoll die Ursache selbst enthält statt auf den "FinishedWithErrors"-Satz zu verweisen.
            string causeDescription = DescribeFailureCause(operationTaskResult.TaskResult);
            
            // The cause becomes an extra parameter of the error item only when
            // DescribeFailureCause found a message or a code.
            if (causeDescription != null)
                Error(PhaseEnum.FinishedWithErrors, operationTaskResult.Operation.ToString() ?? string.Empty, causeDescription);
            else
                Error(PhaseEnum.FinishedWithErrors, operationTaskResult.Operation.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Baut eine Beschreibung der Fehlerursache aus dem Klartext (TaskResult.ErrorInformation), falls vorhanden, und dem technischen Fehlercode (TaskResult.ErrorCode). Enthält der Klartext den Code bereits, wird er nicht doppelt angehängt. Stehen weder Code noch Klartext zur Verfügung, wird null zurückgegeben.
        /// </summary>
        private static string? DescribeFailureCause(TaskResult? taskResult) {
            if (taskResult == null)
                return null;

            string? message = taskResult.HasErrorInformation ? taskResult.ErrorInformation.Trim() : null;
            // The code is left out when the trimmed message already contains it, ignoring case;
            // for example, message "Write failed E42" with code "E42" yields only the message,
            // while message "Write failed" yields the message followed by the labelled code in
            // parentheses.
            string? codeWithLabel = taskResult.HasErrorCode && message?.Contains(taskResult.ErrorCode, StringComparison.OrdinalIgnoreCase) != true
                ? $"({Properties.Errors.TASKRESULT_ERROR_CODE_LABEL} {taskResult.ErrorCode})"
                : null;

            // With no usable message the labelled code alone is returned, or null when there is no
            // code either.
            if (string.IsNullOrEmpty(message))
                return codeWithLabel;

            return codeWithLabel != null ? message + " " + codeWithLabel : message;
        }

        /// <summary>
        /// Finish dereferences progressStatus, so it must not be null; the fields are stored before
        /// FinishOperation, so the closing entry and later readers see the same result.
        /// </summary>
        public void Finish(StatusBase progressStatus, TaskResult taskResult) {
            ProgressStatus = progressStatus;
            TaskResult = taskResult;
            TargetFolder = string.Empty;

            // The operation named in the closing entry comes from the progress status, not from
            // Start.
            FinishOperation(new OperationTaskResult(ProgressStatus.BaseOperation, taskResult));

            // A missing time log gives a duration of zero.
            Duration = progressStatus.TimeLog?.Elapsed ?? TimeSpan.Zero;
            StopTime = DateTime.UtcNow;
        }
        #endregion

        #region Added Protocol

        /// <summary>
        /// Each params value becomes a parameter of the item; Warning and Error differ only in the
        /// item type.
        /// </summary>
        public void Info(PhaseEnum? phase, params object[] values) => Add(ReportItem.ReportItemType.Info, phase, values);

        public void Warning(PhaseEnum? phase, params object[] values) => Add(ReportItem.ReportItemType.Warning, phase, values);

        public void Error(PhaseEnum? phase, params object[] values) => Add(ReportItem.ReportItemType.Error, phase, values);

        public void CurrentDrive(string currentDrive) {
            if (LastCurrentDrive != currentDrive) {
                LastCurrentDrive = currentDrive;

                AddInfo(string.Format(Properties.Report.Report_CurrentDrive, currentDrive));
            }
        }

        /// <summary>
        /// A null file name is logged as empty; the byte count appears in the dual form built by
        /// ConvertBytesDual.
        /// </summary>
        public void CurrentFile(string currentFile, ulong bytesProcessed) {
            AddInfo(string.Format(Properties.Report.Report_CurrentFile_WithBytes, currentFile ?? string.Empty, ConvertBytesDual(bytesProcessed)));
        }

        public void CurrentFileProgress(string currentFile, ulong currentPhaseProgress) {
            AddInfo(string.Format(Properties.Report.Report_CurrentFile_Progress, currentFile, currentPhaseProgress));
        }

        /// <summary>
        /// With both values null nothing is logged; otherwise the template is chosen by which of
        /// the two values is present.
        /// </summary>
        public void Progress(ulong? currentPhaseProgress, ulong? bytesProcessed = null) {
            if (currentPhaseProgress != null && bytesProcessed != null)
                AddInfo(string.Format(Properties.Report.Report_ProgressWithBytes, currentPhaseProgress, ConvertBytesDual(bytesProcessed)));
            else if (currentPhaseProgress != null && bytesProcessed == null)
                AddInfo(string.Format(Properties.Report.Report_Progress, currentPhaseProgress));
            else if (currentPhaseProgress == null && bytesProcessed != null)
                AddInfo(string.Format(Properties.Report.Report_ProgressBytesOnly, ConvertBytesDual(bytesProcessed)));
        }

        private void AddInfo(string content) => Add(ReportItem.ReportItemType.Info, null, content);

        /// <summary>
        /// No timestamp is set here, unlike in ImportedEntry; phase and parameters come from the
        /// caller.
        /// </summary>
        private void Add(ReportItem.ReportItemType type, PhaseEnum? phase, params object[] values) {
            var reportItem = new ReportItem {
                Phase = phase,
                Parameters = values,
                Type = type
            };

            // Filter out lines identical to the last one
            if (ReportItems.LastItemIdentical(reportItem) == false) {
                ReportItems.Add(reportItem);

                // The shared log receives only items that were kept, and only when a logger
                // instance exists.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Report: " + reportItem.ToString());
            }
        }

        /// <summary>
        /// A null byte count is scaled as zero, while the raw nullable value goes to
        /// ConvertBytesPlain; the plain form follows the scaled one in parentheses.
        /// </summary>
        protected static string ConvertBytesDual(ulong? bytes) => Converter.ConvertBytes(bytes ?? 0, 2) + " (" + Converter.ConvertBytesPlain(bytes) + ")";

        /// <summary>Formatiert eine Transferrate in Bytes pro Sekunde mit der Vorlage <see cref="Properties.Resources.ProgressControl_Speed_Template"/>.</summary>
        protected static string ConvertBytesPerSecond(ulong? bytesPerSecond) =>
            string.Format(Properties.Resources.ProgressControl_Speed_Template, Converter.ConvertBytes(bytesPerSecond ?? 0, 2));

        #endregion
    }
}
