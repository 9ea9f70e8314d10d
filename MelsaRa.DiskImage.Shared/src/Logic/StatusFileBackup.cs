/*
 * Tracks file-based backup progress by binding handlers to the engine's static callbacks in the
 * constructor. Each handler sets Phase, copies the engine's Status into the phase or overall
 * progress, and forwards it to Report. Scanning and reading phases report no byte count, while the
 * validation handlers also pass part bytes to ReportPartBytes. Validation switches to the verify
 * phase before setting overall progress, and every handler answers Success.
 */
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.Shared.Logic;

public class StatusFileBackup : StatusBase
{
    public string TargetFilename
    {
        get => _TargetFilename;
        set
        {
            // Notifies only on a real change; the initial value is empty rather than null.
            if (value != _TargetFilename)
            {
                _TargetFilename = value;
                RaisePropertyChanged(nameof(TargetFilename));
            }
        }
    }

    private string _TargetFilename = string.Empty;

    /// <summary>
    /// File-based backup reports an accurate overall via the explicit
    /// updateOverallPercentage callback. Bytes-derived overall doesn't match
    /// file-level byte counts (per-file headers, skipped files) and overshot
    /// to 101%/102%.
    /// </summary>
    protected override bool DerivesOverallProgressFromBytes => false;

    public StatusFileBackup(Guid backupSetID, ulong totalBytesToProcess) : base(new Operation(Operation.OperationEnum.FileBackup), backupSetID, totalBytesToProcess)
    {
        PrepareCallbackForFileBackup();
    }

    /// <summary>
    /// Turns forward slashes into backslashes for display, so "a/b.txt" becomes "a\b.txt"; a null
    /// name yields an empty string.
    /// </summary>
    private string ReplaceSlashes(string? text) => text?.Replace("/", "\\") ?? string.Empty;

    private void PrepareCallbackForFileBackup()
    {
        // Assignment overwrites any handler installed by another status object, so the latest
        // constructed instance owns these callbacks.
        EAL.Lib.DiskImageEAL.OnCreateBackup = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.CreateBackup;
                    CurrentPhaseProgress = diskImageEALStatus.Status;
                    // Only this handler normalizes slashes; the initialize-backup-file handler
                    // below stores Variable as given and substitutes empty at reporting.
                    CurrentFile = ReplaceSlashes(diskImageEALStatus.Variable);

                    Report.Info(Phase);
                    // A missing Status reports as 0 through GetValueOrDefault.
                    Report.CurrentFileProgress(CurrentFile, CurrentPhaseProgress.GetValueOrDefault());

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
        EAL.Lib.DiskImageEAL.OnScanForNamedFilesAndFolders = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ScanForNamedFilesAndFolders;
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.Progress(CurrentPhaseProgress, null);

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
        EAL.Lib.DiskImageEAL.OnProcessInitializeBackupFile = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.InitializeBackupFile;
                    CurrentPhaseProgress = diskImageEALStatus.Status;
                    CurrentFile = diskImageEALStatus.Variable;

                    Report.Info(Phase);
                    // Unlike the create-backup handler, this passes CurrentFile unconverted and
                    // treats a null Status as 0.
                    Report.CurrentFileProgress(CurrentFile ?? string.Empty, CurrentPhaseProgress ?? 0);

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
        EAL.Lib.DiskImageEAL.OnProcessCurrentFile = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.BackupCurrentFile;
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.Progress(CurrentPhaseProgress, null);

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
        EAL.Lib.DiskImageEAL.OnScanForFileRecordEntries = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ScanForFileRecordEntries;
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.Progress(CurrentPhaseProgress, null);

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
        EAL.Lib.DiskImageEAL.OnReadSectors = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ReadSectors;
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.Progress(CurrentPhaseProgress, null);

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
        EAL.Lib.DiskImageEAL.OnValidateBackupFile = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ValidateBackupFile;
                    // BeginVerifyPhase is called first, so the percentage passed to
                    // SetOverallProgressFromPhase is applied once the verify phase has begun; the
                    // handler reports only the phase, not a progress value.
                    BeginVerifyPhase();

                    SetOverallProgressFromPhase(diskImageEALStatus.Status);

                    Report.Info(Phase);

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
        EAL.Lib.DiskImageEAL.OnProcessValidatePartitionSectors = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ValidateBackupFile;
                    // Partition and system validation both stay in the ValidateBackupFile phase
                    // and hand the part byte count to ReportPartBytes before reporting.
                    ReportPartBytes(diskImageEALStatus.LargeValue);
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    // Reports overall progress, not the per-phase value just stored, together with
                    // the accumulated BytesProcessed.
                    Report.Progress(AllPhasesProgress, BytesProcessed);

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
        EAL.Lib.DiskImageEAL.OnProcessValidateSystemSectors = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ValidateBackupFile;
                    ReportPartBytes(diskImageEALStatus.LargeValue);
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.Progress(AllPhasesProgress, BytesProcessed);

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
    }
}
