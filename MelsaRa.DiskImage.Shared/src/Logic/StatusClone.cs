/*
 * Tracks disk-clone progress under SharedGlobals.CloneID by installing handlers on the engine's
 * static callbacks during construction. The used-sector handler records the phase, the engine
 * percentage, the translated drive and the part bytes, then reports drive, phase and progress with
 * the running BytesProcessed. The write-throughput handler only stores the rate.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.Shared.Logic;

public class StatusClone : StatusBase
{
    public ulong ThroughputWritingInBytesPerSecond
    {
        get => _ThroughputWritingInBytesPerSecond;
        set
        {
            // Raises PropertyChanged only when the rate actually changes, so repeated identical
            // engine reports cause no UI updates.
            if (value != _ThroughputWritingInBytesPerSecond)
            {
                _ThroughputWritingInBytesPerSecond = value;
                RaisePropertyChanged(nameof(ThroughputWritingInBytesPerSecond));
            }
        }
    }

    protected override bool DerivesOverallProgressFromBytes => true;

    private ulong _ThroughputWritingInBytesPerSecond;

    public StatusClone(ulong totalBytesToProcess) : base(new Operation(Operation.OperationEnum.CloneDisk), SharedGlobals.CloneID, totalBytesToProcess)
    {
        PrepareCloneCallbacks();
    }

    private void PrepareCloneCallbacks()
    {
        // Plain assignment replaces whatever handler an earlier status object installed, so the
        // most recently constructed one receives these callbacks.
        EAL.Lib.DiskImageEAL.OnProcessUsedSectors = diskImageEALStatus =>
                {
                    Phase = PhaseEnum.CloneProcessUsedSectors;
                    CurrentPhaseProgress = diskImageEALStatus.Status;
                    CurrentDrive = TranslateDrive(diskImageEALStatus.Variable);
                    ReportPartBytes(diskImageEALStatus.LargeValue);

                    Report.CurrentDrive(CurrentDrive);
                    Report.Info(Phase);
                    Report.Progress(CurrentPhaseProgress, BytesProcessed);

                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
        EAL.Lib.DiskImageEAL.OnDataThroughputWriting = diskImageEALStatus =>
                {
                    ThroughputWritingInBytesPerSecond = diskImageEALStatus.ThroughputBytesPerSecond;
                    return EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
                };
    }
}
