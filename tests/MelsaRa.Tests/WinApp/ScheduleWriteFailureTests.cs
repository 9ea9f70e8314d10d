/*
 * Checks that ScheduleWriteTaskHelper.BuildFailureMessage turns each ScheduleSyncFailure kind into
 * its own localized resource string.
 */
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;

namespace MelsaRa.Tests.WinApp;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

public class ScheduleWriteFailureTests
{
    [Fact]
    public void FailureTheRouterRecords_GetsItsOwnText()
    {
        Assert.Equal(Resources.Error_ScheduleServiceRefused, ScheduleWriteTaskHelper.BuildFailureMessage(ScheduleSyncFailure.ServiceRejected, null));
        // The detail passed here is only whitespace, yet the expected result is still the bare
        // resource text, so a blank detail adds nothing to the message.
        Assert.Equal(Resources.Error_ScheduleNotSent, ScheduleWriteTaskHelper.BuildFailureMessage(ScheduleSyncFailure.ServiceUnreachable, " "));
        Assert.Equal(Resources.Error_ScheduleSourcesNotFound, ScheduleWriteTaskHelper.BuildFailureMessage(ScheduleSyncFailure.NoLocalSource, null));
    }
}
