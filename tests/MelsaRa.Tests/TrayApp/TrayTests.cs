using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Protocol;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Service.Jobs;
using MelsaRa.DiskImage.TrayApp.Logic;
using MelsaRa.Tests.Service;
using Microsoft.Extensions.DependencyInjection;

// Not MelsaRa.Tests.TrayApp: that name would hide the TrayApp resource class from the other tests.
namespace MelsaRa.Tests.Tray;

public class TrayStatusModelTests
{
    [Fact]
    public void ALiveRunShowsFirstThenTheServiceThenTheLastOutcomeThenThePlans()
    {
        Assert.Equal(TrayStatus.Running, TrayStatusModel.Resolve(false, TrayActivity.Running, TrayOutcome.Error, true, true));
        Assert.Equal(TrayStatus.Waiting, TrayStatusModel.Resolve(true, TrayActivity.Waiting, TrayOutcome.None, true, false));
        Assert.Equal(TrayStatus.ServiceUnavailable, TrayStatusModel.Resolve(false, TrayActivity.None, TrayOutcome.Error, true, false));
        Assert.Equal(TrayStatus.Error, TrayStatusModel.Resolve(true, TrayActivity.None, TrayOutcome.Error, true, false));
        Assert.Equal(TrayStatus.Scheduled, TrayStatusModel.Resolve(true, TrayActivity.None, TrayOutcome.None, true, true));
        Assert.Equal(TrayStatus.Watching, TrayStatusModel.Resolve(true, TrayActivity.None, TrayOutcome.None, false, true));
        Assert.Equal(TrayStatus.Idle, TrayStatusModel.Resolve(true, TrayActivity.None, TrayOutcome.None, false, false));
    }

    [Fact]
    public void AJobsStateGivesItsActivityAndItsEndTheOutcome()
    {
        Assert.Equal(TrayActivity.Starting, TrayStatusModel.ActivityOf(EngineJobState.Queued, true));
        Assert.Equal(TrayActivity.Running, TrayStatusModel.ActivityOf(EngineJobState.Cancelling, true));
        Assert.Equal(TrayActivity.Waiting, TrayStatusModel.ActivityOf(EngineJobState.Waiting, true));
        Assert.Equal(TrayActivity.None, TrayStatusModel.ActivityOf(EngineJobState.Completed, false));

        Assert.Equal(TrayOutcome.Success, TrayStatusModel.OutcomeOf(EngineJobState.Completed, false, true));
        Assert.Equal(TrayOutcome.Warning, TrayStatusModel.OutcomeOf(EngineJobState.Completed, true, true));
        Assert.Equal(TrayOutcome.Error, TrayStatusModel.OutcomeOf(EngineJobState.Failed, false, true));
        Assert.Equal(TrayOutcome.Warning, TrayStatusModel.OutcomeOf(EngineJobState.Cancelled, false, true));
        // An end the session could not read is no failure it can report.
        Assert.Equal(TrayOutcome.Warning, TrayStatusModel.OutcomeOf(EngineJobState.Failed, false, false));
    }

    [Fact]
    public void EachRunShowsOnceFromWhatFollowsIt()
    {
        // The main app's first progress or text begins its run; Initializing, like Ready, begins none and ends its run.
        Assert.True(TrayStatusModel.TakesReport(null, false, false));
        Assert.False(TrayStatusModel.TakesReport(ProgressEnum.Initializing, false, false));
        Assert.True(TrayStatusModel.TakesReport(ProgressEnum.Initializing, true, false));
        // A run the monitor follows shows from its session only.
        Assert.False(TrayStatusModel.TakesReport(null, true, true));
        // A backup whose second copy still runs keeps running.
        Assert.Equal(TrayActivity.Running, TrayStatusModel.ActivityOf(EngineJobState.Completed, true));
        // Losing the service ends its run, not one the main app reports.
        Assert.True(TrayStatusModel.EndsWithService(TrayActivity.Running, false));
        Assert.False(TrayStatusModel.EndsWithService(TrayActivity.Running, true));
    }
}

/// <summary>
/// The tray's "back up now" against the service host of the service tests. The trigger dials the service's
/// own pipe name, so that name is linked to the host's pipe (a Unix socket here) while these tests run.
/// </summary>
[Collection("stores")]
public sealed class BackupTriggerTests : IClassFixture<ServiceHostFixture>, IDisposable
{
    private static readonly string DefaultPipe = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ProtocolInfo.PipeName);
    private readonly ServiceHostFixture _service;

    public BackupTriggerTests(ServiceHostFixture service)
    {
        _service = service;
        File.Delete(DefaultPipe);
        File.CreateSymbolicLink(DefaultPipe, Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + service.PipeName));
    }

    public void Dispose() => File.Delete(DefaultPipe);

    private async Task<Guid> CreatePlanAsync(bool slotFree)
    {
        _service.Services.GetRequiredService<JobOrchestrator>().IsInterlockAvailable = () => slotFree;
        await using var client = _service.NewClient();
        var created = await client.CreateScheduleAsync(new CreateScheduleRequestDto
        {
            Id = Guid.NewGuid().ToString(),
            Name = "Tray",
            DestinationPath = @"D:\Backups",
            SourceVolumes = ["disk:;size:1000"],
            Schedule = new ScheduleDto { Type = ScheduleType.DailyRecurring, Hour = 2 }
        });
        return Guid.Parse(created.Id);
    }

    [Fact]
    public async Task APlanRunsNowThroughTheService()
    {
        Guid plan = await CreatePlanAsync(slotFree: true);

        var (result, jobId) = await BackupTrigger.RunAsync(plan);

        Assert.Equal(BackupTriggerResult.Started, result);
        await using var client = _service.NewClient();
        Assert.Equal(plan.ToString(), (await client.GetJobAsync(jobId!)).DefinitionId);
    }

    [Fact]
    public async Task ARunIsRefusedWhileTheImagingSlotIsTakenAndAnUnknownPlanIsNotScheduled()
    {
        Guid plan = await CreatePlanAsync(slotFree: false);

        Assert.Equal((BackupTriggerResult.Busy, null), await BackupTrigger.RunAsync(plan));
        Assert.Equal(BackupTriggerResult.NotScheduled, (await BackupTrigger.RunAsync(Guid.NewGuid())).Result);
    }
}
