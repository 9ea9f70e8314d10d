using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Generic;
using System.Linq;
using ReportResources = MelsaRa.DiskImage.Resources.Properties.Report;

namespace MelsaRa.DiskImage.Shared.Logic
{
    /// <summary>
    /// Holds the progress state of one imaging job and answers the engine's callbacks for it. The
    /// overall bar, the per-phase progress and the remaining-time estimate are kept on separate
    /// scales, and the job report is written as the callbacks arrive.
    /// </summary>
    public class StatusBase : ObservableObject
    {
        private ulong? _AllPhasesProgress;

        /// <summary>
        /// When true, an external producer (the VSS producer) supplies the remaining time directly
        /// and it is used verbatim. Otherwise the estimator in <see cref="EstimatedRemainingTime"/>
        /// derives the time from the phase progress instead.
        /// </summary>
        private bool UsesExternalRemainingTime;

        private TimeSpan? ExternalRemainingTime;

        /// <summary>
        /// Drives the remaining-time estimate from the active phase's own 0-100 progress.
        /// </summary>
        private readonly PhaseRemainingTimeEstimator PhaseRemainingTime = new PhaseRemainingTimeEstimator();

        public TimeLog? TimeLog { get; set; } = null;

        public PhaseEnum? Phase { get; set; }
        public Operation BaseOperation
        {
            // The constructor always adds the first operation, so Operations is never empty here.
            get { return Operations[0].Operation; }
        }

        public Operation CurrentOperation
        {
            // This is the most recent entry. FinishOperation can append one that was never
            // started, and it then becomes the current operation.
            get { return Operations[^1].Operation; }   // Index operator
        }

        /// <summary>
        /// The byte total the phase progress is measured against. It is supplied up front and never
        /// changes.
        /// </summary>
        public ulong TotalBytesToProcess { get; private set; }

        private ulong? _CurrentBytesProcessed;
        public ulong CurrentBytesProcessed
        { 
            // Reads as 0 until a value is set.
            get => _CurrentBytesProcessed ?? 0;
            protected set
            {
                _CurrentBytesProcessed = value;
                RaisePropertyChanged();
            }
        }

        private ulong? _BytesProcessed;

        /// <summary>
        /// Bytes read so far, summed over the parts.
        /// </summary>
        private readonly PartByteCounter PartBytes;

        public ulong BytesProcessed
        {
            get => _BytesProcessed ?? 0;
            protected set
            {
                // Only forward jumps are checked. A smaller value, or the first reading, is always
                // accepted.
                if (IsImplausibleByteJump(_BytesProcessed, value, TotalBytesToProcess))
                    return;   // a wild reading would corrupt the remaining-time estimate

                _BytesProcessed = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The engine reports byte counts per part, so a split backup with an underestimated total can total
        /// above what was planned. The display caps at the estimate whenever one is known.
        /// </summary>
        public ulong BytesProcessedForDisplay =>
            TotalBytesToProcess > 0 && BytesProcessed > TotalBytesToProcess ? TotalBytesToProcess : BytesProcessed;

        /// <summary>
        /// Adds one part's reading to the total and publishes the summed progress.
        /// </summary>
        protected void ReportPartBytes(ulong reading)
        {
            // The counter sums per-part readings, so the total can pass TotalBytesToProcess on a
            // split backup.
            PartBytes.Add(reading);
            BytesProcessed = PartBytes.Total;
        }

        /// <summary>
        /// Whether a new total-bytes reading is a glitched value to drop instead of adopt.
        /// </summary>
        public static bool IsImplausibleByteJump(ulong? previous, ulong value, ulong estimatedTotal)
        {
            // A reading equal to or below the previous one is never treated as a glitch.
            if (!previous.HasValue || value <= previous.Value)
                return false;   // the first reading, or no jump at all

            return PartByteCounter.IsImplausibleStep(value - previous.Value, estimatedTotal);
        }

        private string _CurrentFile;
        public string CurrentFile
        {
            // Null reads as an empty string, so bindings never see null.
            get { return _CurrentFile ?? string.Empty; }
            set
            {
                if (_CurrentFile != value)
                {
                    _CurrentFile = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// The volume, disk, image or part currently being processed.
        /// </summary>
        private string _CurrentDrive;
        public string CurrentDrive
        {
            get { return _CurrentDrive ?? string.Empty; }
            set
            {
                if (_CurrentDrive != value)
                {
                    _CurrentDrive = value;
                    RaisePropertyChanged();
                }
            }
        }

        internal ReportCreator RunReport
        {
            get { return Report; }
        }

        public ulong? AllPhasesProgress
        {
            // Reads as 0 while unset. The OnStartEALGlobalProcessing callback sets it to null at
            // each run start.
            get => _AllPhasesProgress ?? 0;
            set
            {
                // Equal values neither feed the estimator nor raise a notification.
                if (_AllPhasesProgress != value)
                {
                    _AllPhasesProgress = value;
                    if (value.HasValue) {
                        // Null while the phase has no extent. The estimator is then left
                        // untouched.
                        double? phasePercent = ToPhasePercent(value.Value);
                        if (phasePercent.HasValue)
                        {
                            PhaseRemainingTime.Report(phasePercent.Value);
                        }
                    }
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// The remaining time: the external producer's figure when one supplies it, otherwise the
        /// estimate derived from the phase progress.
        /// </summary>
        public TimeSpan? EstimatedRemainingTime
        {
            get
            {
                if (!UsesExternalRemainingTime)
                    return PhaseRemainingTime.Remaining;

                return ExternalRemainingTime;
            }
        }

        /// <summary>
        /// Maps an overall-bar value back onto the active phase's 0-100 scale, so the remaining-time
        /// estimate keeps measuring that phase's progress rather than the whole job's.
        /// Null while the phase has no extent.
        /// </summary>
        private double? ToPhasePercent(ulong overall)
        {
            // Guards the division below. A ceiling at or below the floor gives no phase scale.
            if (PhaseCeiling <= PhaseFloor)
                return null;

            // Values below the floor, from before the phase started, count as the phase's 0.
            if (overall <= PhaseFloor)
                return 0;

            // Example: with floor 60 and ceiling 100, an overall value of 80 gives (80-60)*100/40
            // = 50.
            return (overall - PhaseFloor) * 100.0 / (PhaseCeiling - PhaseFloor);
        }

        /// <summary>
        /// The active phase's own progress on its 0-100 scale, exactly as its callback reported it.
        /// <see cref="AllPhasesProgress"/> carries the overall bar - the imaging pass is 0-60 and
        /// verify 60-100 of it when verification is expected - so the status line that reads progress
        /// as a phase percentage needs this one.
        /// </summary>
        private ulong? _CurrentPhaseProgress;
        public ulong? CurrentPhaseProgress
        {
            get => _CurrentPhaseProgress ?? 0;
            set
            {
                if (_CurrentPhaseProgress != value)
                {
                    _CurrentPhaseProgress = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Whether verification is part of the running backup.
        /// </summary>
        public bool VerifyExpected { get; set; } = false;

        /// <summary>
        /// The imaging pass's share of the overall bar when a verify pass follows it.
        /// </summary>
        private const ulong ImagingShareWithVerify = 60;

        private ulong PhaseFloor;
        private ulong PhaseCeiling = 100;

        private bool VerifyPhaseStarted;

        /// <summary>
        /// Resets the per-phase scale for a run. Starting a phase never moves the displayed value on its
        /// own.
        /// </summary>
        private void BeginImagingPhase()
        {
            // Called at each run start, so a run that ends with verify does not leave the next run
            // on the verify scale.
            VerifyPhaseStarted = false;
            PhaseFloor = 0;
            // Example: with verify expected, the imaging pass fills 0-60 of the bar. Without
            // verify, it fills 0-100.
            PhaseCeiling = VerifyExpected ? ImagingShareWithVerify : 100;
            PhaseRemainingTime.BeginPhase();
        }

        protected void BeginVerifyPhase()
        {
            // Only the first call in a run moves the scale. Later calls would otherwise restart
            // the estimator mid-phase.
            if (VerifyPhaseStarted) return;
            VerifyPhaseStarted = true;

            // The verify phase starts where the bar already stands, but never below the imaging share
            // and never above 100.
            PhaseFloor = AllPhasesProgress > ImagingShareWithVerify ? (ulong)AllPhasesProgress : ImagingShareWithVerify;
            PhaseCeiling = 100;
            if (PhaseFloor > 100)
                PhaseFloor = 100;

            PhaseRemainingTime.BeginPhase();
        }

        protected void SetOverallProgressFromPhase(ulong phasePercent)
        {
            // Phase readings above 100 are clamped, so overall never passes the ceiling.
            ulong phase = phasePercent > 100 ? 100 : phasePercent;
            // Example: with floor 0, ceiling 60 and phase 50, overall is 0 + 50*60/100 = 30. With
            // floor 72, ceiling 100 and phase 50, overall is 72 + 50*28/100 = 86.
            ulong overall = PhaseFloor + phase * (PhaseCeiling - PhaseFloor) / 100;

            // The phase reading sits on its own 0-100 scale, so it feeds the estimator as it stands
            // rather than through the bar's floor and ceiling.
            PhaseRemainingTime.Report(phase);

            ulong alreadyShown = AllPhasesProgress ?? 0;
            // The bar only moves forward. A lower computed value is dropped, but the estimator
            // above has already seen the phase reading.
            if (overall > alreadyShown)
                AllPhasesProgress = overall;
        }

        /// <summary>
        /// True for the plain byte producer only: its engine callback carries no
        /// percentage, so its overall bar is derived from the moving byte count
        /// against the scan estimate. Every other producer reports its own
        /// overall percentage.
        /// </summary>
        protected virtual bool DerivesOverallProgressFromBytes => false;

        private ulong ResolveOverallProgress(ulong reportedPercent)
        {
            return ResolveOverallProgress(reportedPercent, BytesProcessed, TotalBytesToProcess,
                AllPhasesProgress ?? 0, DerivesOverallProgressFromBytes);
        }

        /// <summary>
        /// Drives the overall bar for StatusBase and its descendants.
        /// </summary>
        public static ulong ResolveOverallProgress(ulong reportedPercent, ulong bytesProcessed,
            ulong estimatedTotal, ulong alreadyShown, bool deriveFromBytes)
        {
            // The engine's percentage is capped at 99, so the bar never shows 100 from a running
            // job's callback.
            ulong reported = reportedPercent > 99 ? 99 : reportedPercent;

            // With no byte estimate there is nothing to derive from, so the engine's figure is
            // used.
            if (!deriveFromBytes || estimatedTotal == 0)
                return reported;

            if (bytesProcessed < estimatedTotal)
            {
                // Example: 3 GB of an estimated 4 GB gives 75. The result is also capped at 99.
                ulong fromBytes = bytesProcessed * 100 / estimatedTotal;
                return fromBytes <= 99 ? fromBytes : 99;
            }

            // The estimate was passed but the job is not done; hold the bar until an
            // engine percentage catches up, or show it if that has already moved on.
            return reported > alreadyShown ? reported : alreadyShown;
        }

        public InitiationSource InitiationSource
        {
            get { return Report.InitiationSource; }
            set { Report.InitiationSource = value; }
        }

        public StatusBase(Operation operation, Guid backupSetID, ulong totalBytesToProcess)
        {
            // The part counter gets the same total. It uses it to judge implausible steps.
            TotalBytesToProcess = totalBytesToProcess;
            PartBytes = new PartByteCounter(totalBytesToProcess);

            // Callbacks from a previous job are cleared before this job's handlers are installed.
            // The handlers read Report only when the engine calls them, which is after it is
            // assigned below.
            DiskImageEAL.ResetAllCallbacks();
            PrepareCommonCallbacks();
            Report = new ReportCreator(backupSetID);
            Start(operation);
        }

        private void StartTimer()
        {
            // The first call starts the log. Later calls resume it, for example after the UI
            // thread paused it.
            if (TimeLog == null)
            {
                TimeLog = new TimeLog
                {
                    GetByteCopiedCallback = GetCurrentBytesProcessed,
                    GetTotalBytesToBeCopiedCallback = GetTotalBytesToBeProcessed
                };
                TimeLog.Start();
            }
            else
                TimeLog?.Continue();
        }

        public void StopTimer()
        {
            TimeLog?.Stop();
        }

        /// <summary>
        /// Progress of a job the engine does not drive through its own callbacks - a VSS shadow copy. The
        /// figures are those the producer read from the service, applied the same way the callback path
        /// applies the engine's.
        /// </summary>
        public void ApplyExternalProgress(double percentComplete, PhaseEnum phase, long? bytesProcessed,
            string currentItem, long? estimatedRemainingSeconds = null)
        {
            StartTimer();

            UsesExternalRemainingTime = true;
            // A null or negative figure leaves the remaining time unknown. The lifted comparison
            // is false for null.
            ExternalRemainingTime = estimatedRemainingSeconds >= 0
                ? TimeSpan.FromSeconds(estimatedRemainingSeconds.Value)
                : null;

            // Out-of-range percentages are clamped to 0-100 before the cast, so a negative double
            // cannot wrap.
            ulong overallPercent = (ulong)Math.Clamp(percentComplete, 0, 100);

            // In an incremental phase the transferred payload is only the changed fraction, so it is
            // only taken when no byte count has been recorded yet.
            bool incremental =
                phase == PhaseEnum.ShadowCopyVolumeIncremental ||
                phase == PhaseEnum.ShadowCopyPartitionIncremental;

            // Zero or missing byte counts are ignored. In an incremental phase, only the first
            // nonzero count is taken.
            if (bytesProcessed is > 0 && (!incremental || BytesProcessed == 0))
                ReportPartBytes((ulong)bytesProcessed.Value);

            // Only move the progress forward.
            if (overallPercent > (AllPhasesProgress ?? 0))
                AllPhasesProgress = overallPercent;

            // Unlike the overall bar, the phase progress follows the reported value even when it
            // goes down.
            CurrentPhaseProgress = overallPercent;

            Phase = phase;

            // An empty item keeps the last drive and file shown.
            if (!string.IsNullOrEmpty(currentItem))
            {
                string translated = TranslateDrive(currentItem);
                CurrentDrive = translated;
                CurrentFile = translated;
            }
        }

        #region Report started

        private void Start(Operation operation)
        {
            Operations.Add(new OperationTaskResult(operation));
            Report.Start(operation);
        }

        /// <summary>
        /// Marks the job finished in the report.
        /// </summary>
        public void Finish(TaskResult taskResult)
        {
            Report.Finish(this, taskResult);
        }

        #endregion Report started

        #region Operation

        public void StartOperation(Operation operation)
        {
            Report.StartOperation(operation);
        }

        /// <summary>
        /// Records that the backup file at the given path was deleted by the auto-cleanup,
        /// keeping the deletion traceable in the job report.
        /// </summary>
        /// <param name="deletedBackupFile">Path of the deleted backup file.</param>
        public void ReportDeletionOfBackupFile(string deletedBackupFile)
        {
            Report.ReportDeletionOfBackupFile(deletedBackupFile);
        }

        /// <summary>
        /// Records the outcome of a second copy (<see cref="MelsaRa.DiskImage.Shared.Logic.Backup.SecondCopyResult"/>)
        /// in the job report. <paramref name="destination"/> is the second copy's target path/URI.
        /// </summary>
        public void ReportSecondCopy(MelsaRa.DiskImage.Shared.Logic.Backup.SecondCopyResult result, string destination)
        {
            Report.ReportSecondCopy(result, destination);
        }

        /// <summary>
        /// Records the sources a backup left out.
        /// </summary>
        public void ReportSourcesSkipped(IEnumerable<string> details)
        {
            Report.ReportSourcesSkipped(details);
        }

        /// <summary>
        /// Records that a second copy is beginning its upload.
        /// </summary>
        public void ReportSecondCopyUploading(string destination)
        {
            Report.ReportSecondCopyUploading(destination);
        }

        /// <summary>
        /// Records that an incremental backup failed and a full backup is being run instead, so a
        /// successful full backup is not misread as the incremental having succeeded.
        /// </summary>
        public void ReportIncrementalFallbackToFull(TaskResult failedIncremental)
        {
            // Recorded as a warning in the current phase, alongside the failure description of the
            // incremental run.
            Report.Warning(Phase, string.Format(ReportResources.Warning_IncrementalFailedCreatingFull, failedIncremental.DescribeFailure()));
        }

        /// <summary>
        /// Appends one line per source left out of a disk-image backup.
        /// </summary>
        public void ReportSourceDisksLeftOut(IEnumerable<string> lines)
        {
            // A null sequence is treated as empty.
            foreach (string line in lines ?? Enumerable.Empty<string>())
                Report.Info(Phase, line);
        }

        public void FinishOperation(OperationTaskResult operationTaskResult)
        {
            // Operations are matched by their Operation value. A result for an operation not yet
            // listed is appended.
            var operation = Operations.Find(p => p.Operation == operationTaskResult.Operation);
            if (operation != null)
            {
                operation.TaskResult = operationTaskResult.TaskResult;
                Report.FinishOperation(operation);
            }
            else
            {
                Operations.Add(operationTaskResult);
                Report.FinishOperation(operationTaskResult);
            }
            
        }

        #endregion Operation

        #region Report

        public bool SaveReport(Operation operation, string backupFilename)
        {
            return Report.SaveReport(operation, backupFilename);
        }

        public string ReportFile => Report?.Filename;

        #endregion Report

        List<OperationTaskResult> Operations = new();
        protected ReportCreator Report;

        /// <summary>
        /// Called when the background worker resumes after the UI thread has done work that
        /// should not count against the backup (for example waiting for a destination disk).
        /// </summary>
        public void ContinueTimer()
        {
            TimeLog?.Continue();
        }

        private long GetCurrentBytesProcessed()
        {
            // The time log is fed the overall bar, not bytes. Its "total" is fixed at 100 below,
            // so its rate is measured in percent.
            return (long)(AllPhasesProgress ?? 0);
        }

        private long GetTotalBytesToBeProcessed()
        {
            return 100;
        }

        /// <summary>
        /// Installs the callbacks the engine raises when a job needs a decision (missing image part,
        /// changed data, unreadable source) or reports a condition, so every job type, including
        /// verify, has a non-blocking answer instead of a modal dialog.
        /// </summary>
        private void PrepareImagingConfirmationCallbacks()
        {
            // An existing part and a part that is not found are answered by the same handler.
            DiskImageEAL.OnImagePartExists = DiskImageEAL.OnImageFileNotFound = MissingImagePart;
            DiskImageEAL.OnDataInImageChanged = DataInImageChanges;
            DiskImageEAL.OnCannotBeReadImageOrPart = UnreadableDevices;
            DiskImageEAL.OnSnapshotCacheOverflow = SnapshotCacheOverflow;
            DiskImageEAL.OnDataProtectionChangedDuringProcessing = DataProtectionChanged;

            // A device that was refused once is refused again without asking.
            refusedUnreadableDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DiskImageEAL.OnIgnoreReadErrorsFromDevice = SkipOrStopUnreadableDevice;

            // Answered with the default; the request is only logged.
            DiskImageEAL.OnCannotBeReadImagePartLastSplit = (bufferToShow, ref bufferToFill) =>
            {
                Internals.Log?.Info("Engine callback CANNOT_BE_READ_IMAGE_PART_LAST_SPLIT answered with the default: " + bufferToShow);
                return DiskImageEALStatus.ResultEnum.Yes;
            };

            // The job continues; the report records that the free space of the target is unknown.
            DiskImageEAL.OnInvalidTargetFreeSize = (bufferToShow, ref bufferToFill) =>
            {
                Report.Warning(Phase, ReportResources.Warning_TargetFreeSpaceUnknown);
                return DiskImageEALStatus.ResultEnum.Yes;
            };

            // Recorded so the report shows which target data was overwritten.
            DiskImageEAL.OnOverwriteTargetData = (bufferToShow, ref bufferToFill) =>
            {
                Report.Info(Phase, string.Format(ReportResources.Info_OverwriteTargetData, bufferToShow));
                return DiskImageEALStatus.ResultEnum.Yes;
            };

            DiskImageEAL.OnClearTargetDriveOnRecoveryPartition = DiskImageEAL.OnClearTargetDrive = (bufferToShow, ref bufferToFill) =>
            {
                Report.Info(Phase, string.Format(ReportResources.Info_TargetDiskContainsPartitions, bufferToShow));
                return DiskImageEALStatus.ResultEnum.Yes;
            };

            // Answered with the default; the request is only logged.
            DiskImageEAL.OnIgnoreSystemReservedBootmgrPartition = (bufferToShow, ref bufferToFill) =>
            {
                Internals.Log?.Info("Engine callback IGNORE_SYSTEM_RESERVED_BOOTMGR_PARTITION answered with the default: " + bufferToShow);
                return DiskImageEALStatus.ResultEnum.Yes;
            };
        }

        private DiskImageEALStatus.ResultEnum MissingImagePart(string bufferToShow, ref string? bufferToFill)
        {
            // A path from the provider is handed back to the engine through bufferToFill. With no
            // provider or no path, the part is reported missing.
            string? found = EngineConfirmationPrompts.MissingImagePartPathProvider?.Invoke(bufferToShow);
            if (!string.IsNullOrEmpty(found))
            {
                bufferToFill = found;
                Report.Info(Phase, string.Format(ReportResources.Info_ImagePartLocated, found));
                return DiskImageEALStatus.ResultEnum.Yes;
            }

            Report.Error(Phase, string.Format(ReportResources.Error_ImagePartMissing, bufferToShow));
            return DiskImageEALStatus.ResultEnum.No;   // return Yes would stall the job on a modal dialog
        }

        private DiskImageEALStatus.ResultEnum DataInImageChanges(string bufferToShow, ref string? bufferToFill)
        {
            // Only the text before the first '@' is reported as the image. A buffer without '@' is
            // used whole.
            var image = bufferToShow.Split('@')[0];

            // A missing handler, or a null answer, counts as a refusal and stops with an error
            // entry.
            if (EngineConfirmationPrompts.ConfirmationHandler?.Invoke(EngineConfirmationKind.DataInImageChanged, image) == true)
            {
                Report.Warning(Phase, string.Format(ReportResources.Warning_DataInImageChangedContinued, image));
                return DiskImageEALStatus.ResultEnum.Yes;
            }

            Report.Error(Phase, string.Format(ReportResources.Error_DataInImageChanged, image));
            return DiskImageEALStatus.ResultEnum.No;
        }

        private DiskImageEALStatus.ResultEnum UnreadableDevices(string bufferToShow, ref string? bufferToFill)
        {
            if (EngineConfirmationPrompts.ConfirmationHandler?.Invoke(EngineConfirmationKind.UnreadableImagePart, bufferToShow) == true)
            {
                Report.Warning(Phase, string.Format(ReportResources.Warning_ImagePartUnreadableIgnored, bufferToShow));
                return DiskImageEALStatus.ResultEnum.Yes;
            }

            Report.Error(Phase, string.Format(ReportResources.Error_ImagePartUnreadable, bufferToShow));
            return DiskImageEALStatus.ResultEnum.No;
        }

        private DiskImageEALStatus.ResultEnum SnapshotCacheOverflow(string bufferToShow, ref string? bufferToFill)
        {
            if (EngineConfirmationPrompts.ConfirmationHandler?.Invoke(EngineConfirmationKind.SnapshotCacheOverflow, bufferToShow) == true)
            {
                Report.Warning(Phase, string.Format(ReportResources.Warning_SnapshotCacheOverflowContinued, bufferToShow));
                return DiskImageEALStatus.ResultEnum.Yes;
            }

            Report.Error(Phase, string.Format(ReportResources.Error_SnapshotCacheOverflow, bufferToShow));
            return DiskImageEALStatus.ResultEnum.No;
        }

        private DiskImageEALStatus.ResultEnum DataProtectionChanged(string bufferToShow, ref string? bufferToFill)
        {
            // The full name is already shown at the start of the message
            var lastAt = bufferToShow.LastIndexOf('@');
            // Cuts at the last '@'. If there is no '@', or it is at index 0, the whole buffer is
            // kept.
            var changedImage = lastAt > 0 ? bufferToShow.Substring(0, lastAt) : bufferToShow;

            if (EngineConfirmationPrompts.ConfirmationHandler?.Invoke(EngineConfirmationKind.DataProtectionChanged, changedImage) == true)
            {
                Report.Warning(Phase, string.Format(ReportResources.Warning_DataProtectionChangedContinued, changedImage));
                return DiskImageEALStatus.ResultEnum.Yes;
            }

            Report.Error(Phase, string.Format(ReportResources.Error_DataProtectionChanged, changedImage));
            return DiskImageEALStatus.ResultEnum.No;
        }

        private DiskImageEALStatus.ResultEnum TargetDeviceFullNonRemovable(string bufferToShow, ref string? bufferToFill)
        {
            Report.Warning(Phase, string.Format(ReportResources.Warning_TargetDeviceFullContinued, bufferToShow));
            return DiskImageEALStatus.ResultEnum.Yes;
        }

        /// <summary>
        /// Answers the engine's callback for a source it cannot read. A device that was refused once
        /// is refused again without asking, so it is reported only once.
        /// </summary>
        private HashSet<string>? refusedUnreadableDevices;
        private DiskImageEALStatus.ResultEnum SkipOrStopUnreadableDevice(string bufferToShow, ref string? bufferToFill)
        {
            // The set is created in PrepareImagingConfirmationCallbacks before this handler is
            // installed, so it is non-null here. The lock serializes calls and the handler's
            // prompt.
            lock (refusedUnreadableDevices!)
            {
                // The match is case-insensitive, per the set's comparer. A repeat refusal adds no
                // second error entry.
                if (refusedUnreadableDevices.Contains(bufferToShow))
                    return DiskImageEALStatus.ResultEnum.No;

                if (EngineConfirmationPrompts.ConfirmationHandler?.Invoke(EngineConfirmationKind.UnreadableSourceDevice, bufferToShow) == true)
                {
                    Report.Warning(Phase, string.Format(ReportResources.Warning_UnreadableSourceDeviceSkipped, bufferToShow));
                    return DiskImageEALStatus.ResultEnum.Yes;
                }

                // Only refusals are remembered. A device that was accepted is asked about again
                // next time.
                refusedUnreadableDevices.Add(bufferToShow);
                Report.Error(Phase, string.Format(ReportResources.Error_UnreadableSourceDevice, bufferToShow));
                return DiskImageEALStatus.ResultEnum.No;
            }
        }

        private void PrepareCommonCallbacks()
        {
            PrepareImagingConfirmationCallbacks();

            DiskImageEAL.OnTargetDeviceFullNonRemovable = TargetDeviceFullNonRemovable;

            DiskImageEAL.OnStartEALGlobalProcessing = (diskImageEALStatus) =>
            {
                // Clears both values at the start of each run, then resets the phase scale and the
                // part byte sum before timing resumes.
                CurrentPhaseProgress = AllPhasesProgress = null;
                BeginImagingPhase();
                PartBytes.Reset();
                StartTimer();
                return DiskImageEALStatus.ResultEnum.Yes;
            };
            DiskImageEAL.OnAllProgress = (diskImageEALStatus) =>
            {
                // Once verify has begun, the engine's overall callback no longer drives the bar,
                // so the imaging scale cannot overwrite verify progress.
                if (diskImageEALStatus.CarriesOverallProgress && !VerifyPhaseStarted)
                {
                    // Once verify has started, its own progress drives the bar.
                    SetOverallProgressFromPhase(ResolveOverallProgress(diskImageEALStatus.Status));
                }
                return DiskImageEALStatus.ResultEnum.Yes;
            };
            
            DiskImageEAL.OnInitializeStorageDisks = (diskImageEALStatus) =>
            {
                Phase = PhaseEnum.InitializeStorageDisks;
                // These initialization phases report their own percentage. They update only the
                // phase progress, not the overall bar.
                CurrentPhaseProgress = diskImageEALStatus.Status;
                Report.Info(Phase);
                return DiskImageEALStatus.ResultEnum.Yes;
            };
            DiskImageEAL.OnInitializeOpticalDisks = (diskImageEALStatus) =>
            {
                Phase = PhaseEnum.InitializeOpticalDisks;
                CurrentPhaseProgress = diskImageEALStatus.Status;
                Report.Info(Phase);
                return DiskImageEALStatus.ResultEnum.Yes;
            };
            DiskImageEAL.OnInitializeFloppyDisks = (diskImageEALStatus) =>
            {
                Phase = PhaseEnum.InitializeFloppyDisks;
                CurrentPhaseProgress = diskImageEALStatus.Status;
                Report.Info(Phase);
                return DiskImageEALStatus.ResultEnum.Yes;
            };
            DiskImageEAL.OnInitializeStorageVolumes = (diskImageEALStatus) =>
            {
                Phase = PhaseEnum.InitializeStorageVolumes;
                CurrentPhaseProgress = diskImageEALStatus.Status;
                Report.Info(Phase);
                return DiskImageEALStatus.ResultEnum.Yes;
            };

            DiskImageEAL.OnEndEALGlobalProcessing = (diskImageEALStatus) =>
            {
                // Stops timing at the engine's end of processing. A following run resumes the same
                // log through StartTimer.
                StopTimer();
                return DiskImageEALStatus.ResultEnum.Yes;
            };

        }



        /// <summary>
        /// Translates a single drive identifier into a friendlier name
        /// </summary>
        private DiskImagePartitionViewModel LastDiskImagePartition;
        private string LastDrive;
        protected string TranslateDrive(string drive)
        {
            // A null identifier shows as empty.
            if (drive == null)
                return string.Empty;

            // A repeat of the last identifier, compared case-insensitively, reuses the cached view
            // model instead of searching the partition list.
            if (LastDiskImagePartition != null && LastDrive != null && LastDrive.Equals(drive, StringComparison.InvariantCultureIgnoreCase))
                return LastDiskImagePartition.DisplayName;

            // Partitions with an empty Path are skipped, because every string ends with an empty
            // string. The first partition whose path is a suffix of the identifier wins.
            DiskImagePartition disk = SharedGlobals.DiskImageControl.DiskImagePartitionList.FirstOrDefault(p => p.Path.Length > 0 && drive.EndsWith(p.Path, StringComparison.InvariantCultureIgnoreCase));
            if (disk is not null)
            {
                LastDiskImagePartition = new DiskImagePartitionViewModel(disk, null, false);
                LastDrive = drive;
                return LastDiskImagePartition.DisplayName;
            }

            // An identifier that matches no partition is shown as it is, and the cache is left
            // unchanged.
            return drive;
        }
    }
}
