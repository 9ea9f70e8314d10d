/*
 * Records a second-copy result on a set whose second copy is enabled. The warning must show for
 * Failed and Cancelled results but not for Completed.
 */
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.Tests.Shared;

public class SecondCopyResultTests
{
    [Theory]
    [InlineData(SecondCopyState.Completed, false)]
    [InlineData(SecondCopyState.Failed, true)]
    [InlineData(SecondCopyState.Cancelled, true)]
    public void Warning_OnlyForACopyThatFailedOrWasCancelled(SecondCopyState state, bool warning)
    {
        var set = new BackupSet { SecondCopy = new SecondCopy { Enabled = true, TargetFolder = @"E:\Copies" } };
        set.RecordSecondCopyResult(new SecondCopyResult { State = state, FilesCopied = 1, FinishedUtc = DateTime.UtcNow });
        Assert.Equal(warning, set.ShowsSecondCopyWarning);
    }
}
