/*
 * Tracks disk-image backup progress by installing engine callback handlers in the constructor.
 * Scanning and sector-reading handlers report phase and percentage only; used-sector and
 * forensic-sector handlers also translate the drive and pass part byte counts to ReportPartBytes.
 * Validation first switches into the verify phase and sets overall progress, and the partition and
 * system validation handlers then report overall progress with the bytes accumulated so far.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.Shared.Logic;

public class StatusImageBackup : StatusBase
{
    /// <summary>
    /// Plain auto-properties like this one and AverageWriteSpeedInBytesPerSecond raise no
    /// PropertyChanged, unlike TargetFilename and the throughput rate.
    /// </summary>
    public DiskImageEAL.ImageFormat ImageFormat { get; set; }

    public string TargetFilename
    {
        get => _TargetFilename;
        set
        {
            if (value != _TargetFilename)
            {
                _TargetFilename = value;
                RaisePropertyChanged(nameof(TargetFilename));
            }
        }
    }

    private string _TargetFilename = string.Empty;

    public ulong ThroughputWritingInBytesPerSecond
    {
        get => _ThroughputWritingInBytesPerSecond;
        set
        {
            if (value != _ThroughputWritingInBytesPerSecond)
            {
                _ThroughputWritingInBytesPerSecond = value;
                RaisePropertyChanged(nameof(ThroughputWritingInBytesPerSecond));
            }
        }
    }

    public ulong AverageWriteSpeedInBytesPerSecond { get; set; }

    protected override bool DerivesOverallProgressFromBytes => true;

    private ulong _ThroughputWritingInBytesPerSecond;

    public StatusImageBackup(Guid backupSetID, ulong totalBytesToProcess) : base(new Operation(Operation.OperationEnum.ImageBackup), backupSetID, totalBytesToProcess)
    {
        PrepareImageBackupCallbacks();
    }

    private void PrepareImageBackupCallbacks()
    {
        DiskImageEAL.OnScanForNamedFilesAndFolders = diskImageEALStatus =>
                {
                    // The engine's named-files scan is reported here as the excluded-files phase;
                    // file backup maps the same callback to ScanForNamedFilesAndFolders.
                    Phase = PhaseEnum.ScanForExcludedFilesAndFolders;
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.Progress(CurrentPhaseProgress, null);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnReadSectors = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ReadSectors;
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.Progress(CurrentPhaseProgress, null);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnProcessUsedSectors = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ProcessUsedSectors;
                    CurrentPhaseProgress = diskImageEALStatus.Status;
                    CurrentDrive = TranslateDrive(diskImageEALStatus.Variable);
                    // ReportPartBytes runs before Report.Progress reads BytesProcessed, so any
                    // update it makes to that total is included in this report.
                    ReportPartBytes(diskImageEALStatus.LargeValue);

                    Report.CurrentDrive(CurrentDrive);
                    Report.Info(Phase);
                    Report.Progress(CurrentPhaseProgress, BytesProcessed);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnProcessForensicSectors = diskImageEALStatus =>
                {
                    // Forensic sectors follow the same steps as used sectors, differing only in
                    // the phase recorded.
                    Phase = PhaseEnum.ProcessForensicSectors;
                    CurrentPhaseProgress = diskImageEALStatus.Status;
                    CurrentDrive = TranslateDrive(diskImageEALStatus.Variable);
                    ReportPartBytes(diskImageEALStatus.LargeValue);

                    Report.CurrentDrive(CurrentDrive);
                    Report.Info(Phase);
                    Report.Progress(CurrentPhaseProgress, BytesProcessed);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
        // Acknowledges write-throughput reports without storing them; assigning it still replaces
        // any handler that an earlier status object, such as the clone status, installed on this
        // callback.
        DiskImageEAL.OnDataThroughputWriting = diskImageEALStatus =>
                {
                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnValidateImagefile = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ValidateImagefile;
                    // Entering the verify phase precedes SetOverallProgressFromPhase, so the
                    // engine percentage is applied within that phase; only the phase is reported.
                    BeginVerifyPhase();

                    SetOverallProgressFromPhase(diskImageEALStatus.Status);

                    Report.Info(Phase);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnProcessValidatePartitionSectors = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ValidateImagefile;
                    // Unlike file backup's validation handlers, these pass no byte count to
                    // ReportPartBytes, and Report.Progress receives overall progress with the
                    // BytesProcessed already accumulated.
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.Progress(AllPhasesProgress, BytesProcessed);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
        DiskImageEAL.OnProcessValidateSystemSectors = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.ValidateImagefile;
                    CurrentPhaseProgress = diskImageEALStatus.Status;

                    Report.Info(Phase);
                    Report.Progress(AllPhasesProgress, BytesProcessed);

                    return DiskImageEALStatus.ResultEnum.Success;
                };
    }
}
