using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.ViewModel;

namespace MelsaRa.Tests.Shared;

public class ScheduleViewModelTests
{
    [Fact]
    public void RunImmediatelyWithoutPlan_FillsTheTextsSlots()
    {
        string text = ScheduleViewModel.ReccurencePattern(null, true);
        Assert.StartsWith(Scheduling.RunImmediately, text);
        Assert.DoesNotContain("{", text);
    }
}
