/*
 * Tracks file-restore progress in two ways: engine callbacks installed at construction update
 * phase, current file and the per-file byte position, while UpdateStatus is called per restored
 * entry to count entries, add each finished file's size to BytesProcessed and derive percentages.
 * FilesRestored combines the entry count, the engine's total and, once any bytes are written, a
 * formatted byte figure into one display string. The engine's prompt to create a target drive
 * identical to the source is answered with an empty reply and logged.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Logic.Status;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskImage.Shared.Logic;

public class StatusFileRestore : StatusBase
{
    private ulong _ThroughputReadingInBytesPerSecond;
    /// <summary>
    /// Nullable backing for ProcessedNumberOfBackupEntries; the property reads null as 0.
    /// </summary>
    public ulong? _ProcessedNumberOfBackupEntries;

    /// <summary>
    /// Yields empty until the total entry count is valid; the written-bytes suffix is added only
    /// when RestoreBytesWritten is above zero, otherwise an empty string fills that format slot.
    /// </summary>
    public string FilesRestored =>
        DiskImageControl.IsTotalNumberOfBackupEntriesValid
            ? string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ProgressControl_NumberOfBackupEntries
                , ProcessedNumberOfBackupEntries
                , DiskImageControl.TotalNumberOfBackupEntries
                , RestoreBytesWritten > 0
                    ? string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ProgressControl_RestoreBytesWritten_Template
                                    , Converter.ConvertBytes(RestoreBytesWritten, 2, true)
                                    )
                    : ""
            )
            : string.Empty;

    public string BackupFilenameToRestoreFrom
    {
        get => _BackupFilenameToRestoreFrom;
        set
        {
            if (value != _BackupFilenameToRestoreFrom)
            {
                _BackupFilenameToRestoreFrom = value;
                RaisePropertyChanged(nameof(BackupFilenameToRestoreFrom));
            }
        }
    }

    public ulong ThroughputReadingInBytesPerSecond
    {
        get => _ThroughputReadingInBytesPerSecond;
        set
        {
            if (value != _ThroughputReadingInBytesPerSecond)
            {
                _ThroughputReadingInBytesPerSecond = value;
                RaisePropertyChanged(nameof(ThroughputReadingInBytesPerSecond));
            }
        }
    }

    protected override bool DerivesOverallProgressFromBytes => true;

    private string _BackupFilenameToRestoreFrom = string.Empty;

    public ulong CurrentObjectSizeInBytes { get; set; }
    public ulong RestoreBytesWritten { get; set; }

    public ulong ProcessedNumberOfBackupEntries
    {
        get => _ProcessedNumberOfBackupEntries.GetValueOrDefault();
        set
        {
            // Comparison against the nullable field means the first assignment of 0 still raises
            // PropertyChanged, since null differs from 0.
            if (_ProcessedNumberOfBackupEntries != value)
                {
                _ProcessedNumberOfBackupEntries = value;
                RaisePropertyChanged(nameof(ProcessedNumberOfBackupEntries));
            }
        }
    }

    public StatusFileRestore(Guid backupSetID, ulong totalBytesToProcess) : base(new Operation(Operation.OperationEnum.FileRestore), backupSetID, totalBytesToProcess)
    {
        PrepareCallbackForRestore();
    }

    private void PrepareCallbackForRestore()
    {
        DiskImageEAL.OnProcessInitializeBackupFile = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.InitializeBackupFile;
                    // In restore, the engine's Status goes into CurrentBytesProcessed, not
                    // CurrentPhaseProgress.
                    CurrentBytesProcessed = diskImageEALStatus.Status;
                    CurrentFile = diskImageEALStatus.Variable;

                    Report.Info(Phase);
                    Report.CurrentFile(CurrentFile, CurrentBytesProcessed);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnProcessCurrentFile = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.RestoreCurrentFile;
                    CurrentFile = diskImageEALStatus.Variable;

                    Report.Info(Phase);
                    // No Status is read here, so the byte position reported is whatever the
                    // previous initialize or read callback left.
                    Report.CurrentFile(CurrentFile, CurrentBytesProcessed);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnReadDataFromBackup = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ReadDataFromBackup;
                    CurrentFile = diskImageEALStatus.Variable;
                    CurrentBytesProcessed = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.CurrentFile(CurrentFile, CurrentBytesProcessed);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnDataThroughputReading = diskImageEALStatus =>
                {
                    ThroughputReadingInBytesPerSecond = diskImageEALStatus.ThroughputBytesPerSecond;
                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnCreateTargetDriveIdenticalWithSource = (string bufferToShow, ref string bufferToFill) =>
                {
                    // The reply buffer is cleared and the prompt text is only logged; when Log is
                    // null nothing is written.
                    bufferToFill = "";
                    Log?.Info($"StatusFileRestore: engine callback CREATE_TARGET_DRIVE_IDENTICAL_WITH_SOURCE answered file-based: {bufferToShow}");
                    return DiskImageEALStatus.ResultEnum.Success;
                };
    }

    public void UpdateStatus(string filename, ulong fileSize, ulong filesRestored, bool start)
    {
        CurrentFile = filename;
        CurrentObjectSizeInBytes = fileSize;

        // A start call only records file name and size; counts, bytes and percentages move when
        // the entry finishes.
        if (!start)
        {
            ProcessedNumberOfBackupEntries = filesRestored;

            // Each finishing call adds the whole file size, so BytesProcessed grows per entry
            // rather than with engine progress.
            BytesProcessed += CurrentObjectSizeInBytes;

            // Integer percentage of entries restored: 3 of 8 gives 300 / 8 = 37. Like
            // FilesRestored, it waits for a valid total, so a total of zero divides nothing.
            if (!DiskImageControl.IsTotalNumberOfBackupEntriesValid)
                return;
            var percent = filesRestored * 100 / DiskImageControl.TotalNumberOfBackupEntries;

            CurrentPhaseProgress = percent;
            // Both the phase and overall progress are set to the same entry-based percentage.
            AllPhasesProgress = percent;
        }
    }
}
