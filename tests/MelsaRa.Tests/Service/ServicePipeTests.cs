/*
 * Starts the disk image service host as its own Program builds it, with a private pipe name and
 * data folder, and drives it through the client library over the named pipe. Tests cover health
 * and capability replies, the life of a schedule, a backup that runs to a failed end state, and a
 * backup still running when the host stops. Jobs run asynchronously, so each test polls the job or
 * schedule every 50 to 100 ms up to a deadline before asserting.
 */
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Protocol;
using MelsaRa.DiskImage.Service.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MelsaRa.Tests.Service;

/// <summary>The service host started as Program starts it, driven by the client library over its pipe.</summary>
public sealed class ServiceHostFixture : IAsyncLifetime
{
    /// <summary>
    /// A fresh GUID per fixture instance keeps the pipe names and data folders of separate hosts in
    /// one run apart.
    /// </summary>
    public string PipeName { get; } = "melsara-service-test-" + Guid.NewGuid().ToString("N");
    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "melsara-service-" + Guid.NewGuid().ToString("N"));
    private IHost? _host;
    /// <summary>
    /// Valid only after InitializeAsync has built the host.
    /// </summary>
    public IServiceProvider Services => _host!.Services;
    /// <summary>
    /// Runs after the program's own registrations. A singleton added here therefore wins when that
    /// single service is resolved.
    /// </summary>
    public Action<IServiceCollection>? Configure { get; init; }

    /// <summary>
    /// Passes 5 and 20 second timeouts to the transport. Each call makes a new client that the
    /// caller disposes.
    /// </summary>
    public DiskImageServiceClient NewClient() =>
        new(new NamedPipeTransport(PipeName, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20)));

    public async Task InitializeAsync()
    {
        // The settings go in as command-line arguments, so they reach configuration the way
        // Program reads them, with logging cut to warnings.
        _host = DiskImage.Service.Program.CreateHostBuilder(
        [
            "--DataDirectory=" + DataDirectory, "--PipeName=" + PipeName, "--Logging:LogLevel:Default=Warning"
        ]).ConfigureServices(services => Configure?.Invoke(services)).Build();
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_host is not null)
        {
            await _host.StopAsync();
            _host.Dispose();
        }
        // An IOException while removing the data folder is ignored, so teardown does not fail on
        // it.
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}

// One collection with the other service hosts: ServiceIdentity.DataDirectory is static.
[Collection("stores")]
public class ServicePipeTests : IClassFixture<ServiceHostFixture>
{
    private readonly ServiceHostFixture _service;

    public ServicePipeTests(ServiceHostFixture service) => _service = service;

    [Fact]
    public async Task HealthAndCapabilitiesAnswerAndUnknownCommandsAreRefused()
    {
        await using var client = _service.NewClient();
        var health = await client.GetServiceHealthAsync();
        Assert.False(string.IsNullOrEmpty(health.ServiceVersion));
        Assert.Equal(0, health.ActiveJobCount);

        var capabilities = await client.GetCapabilitiesAsync();
        Assert.Contains("StartBackup", capabilities.SupportedCommands);
        Assert.DoesNotContain("MountImage", capabilities.SupportedCommands);
        Assert.Equal(ProtocolInfo.ContractRevision, capabilities.ContractRevision);
        Assert.Equal(ServiceCompatibilityStatus.Compatible, (await client.CheckCompatibilityAsync()).Status);

        // A command name the service does not know comes back as a failed response with code
        // UnsupportedCommand, not as an exception.
        var unknown = await client.SendAsync(new ServiceRequest { Command = "FormatAllDisks" });
        Assert.False(unknown.Success);
        Assert.Equal("UnsupportedCommand", unknown.Error!.Code);
    }

    [Fact]
    public async Task ScheduleIsCreatedListedDisabledAndDeleted()
    {
        await using var client = _service.NewClient();
        // A daily plan at hour 2 starts enabled and with a next run time computed.
        var created = await client.CreateScheduleAsync(new CreateScheduleRequestDto
        {
            Name = "Nightly",
            DestinationPath = @"D:\Backups",
            SourceVolumes = ["disk:;size:1000"],
            Schedule = new ScheduleDto { Type = ScheduleType.DailyRecurring, Hour = 2 }
        });
        Assert.True(created.Enabled);
        Assert.NotNull(created.NextRunAtUtc);

        var listed = await client.GetSchedulesAsync();
        Assert.Contains(listed.Definitions, d => d.Id == created.Id && d.Name == "Nightly");

        // Run now (the machine-wide mutex check is Windows'): it fails here, and the plan shows how its last run ended.
        _service.Services.GetRequiredService<JobOrchestrator>().IsInterlockAvailable = () => true;
        var run = await client.RunScheduleAsync(created.Id);
        BackupDefinitionDto ran;
        // Polls until the run is no longer in progress and its result is not NeverRun, for at most
        // 30 seconds. ran holds the last state read.
        for (var deadline = DateTime.UtcNow.AddSeconds(30);
             ((ran = await client.GetScheduleAsync(created.Id)).LastRunInProgress || ran.LastRunResult == ScheduleRunResult.NeverRun) && DateTime.UtcNow < deadline;)
            await Task.Delay(100);
        // The plan links to the job it started and copies that job's error text as its last error.
        Assert.Equal(run!.Id, ran.LastJobId);
        Assert.Equal(ScheduleRunResult.Failed, ran.LastRunResult);
        Assert.Equal((await client.GetJobAsync(run.Id)).ErrorMessage, ran.LastRunError);
        Assert.NotNull(ran.LastRunCompletedAtUtc);

        // Disabling by hand clears the next run and records the user as the reason.
        var disabled = await client.DisableScheduleAsync(created.Id);
        Assert.False(disabled.Enabled);
        Assert.Null(disabled.NextRunAtUtc);
        Assert.Equal(ScheduleDisabledReason.User, disabled.DisabledReason);

        await client.DeleteScheduleAsync(created.Id);
        var gone = await Assert.ThrowsAsync<DiskImageServiceException>(() => client.GetScheduleAsync(created.Id));
        Assert.Equal("ScheduleNotFound", gone.ErrorCode);
        // After deletion, reads fail with ScheduleNotFound, and ServiceCommandResults maps the
        // failure of enabling the deleted plan to NotScheduled.
        Assert.Equal(ServiceCommandResult.NotScheduled, ServiceCommandResults.FromException(
            await Assert.ThrowsAsync<DiskImageServiceException>(() => client.EnableScheduleAsync(created.Id))));
    }

    [Fact]
    public async Task BackupRunsToItsEndStateWithItsJobLog()
    {
        await using var client = _service.NewClient();
        var job = await client.StartBackupAsync(new StartBackupRequestDto
        {
            SourceVolumes = ["disk:;size:1000"],
            DestinationPath = Path.Combine(_service.DataDirectory, "backup.omg"),
            Description = "test backup"
        });
        Assert.Equal(JobType.Backup, job.Type);

        // The do/while waits once before the first read. It stops when the job leaves Queued and
        // Running, or after 30 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        JobDto? current;
        do
        {
            await Task.Delay(100);
            current = await client.GetJobAsync(job.Id);
        }
        while (current!.State is JobState.Queued or JobState.Running && DateTime.UtcNow < deadline);

        // No Windows disk or destination exists here, so the run ends as Failed with its reason logged.
        Assert.Equal(JobState.Failed, current.State);
        var log = await client.GetJobLogsAsync(job.Id);
        // The first log entry is the start message, and an Error entry records the failure.
        Assert.Equal("Backup job started", log.Entries[0].Message);
        Assert.Contains(log.Entries, e => e.Level == JobLogLevel.Error && e.Message == "Backup failed");
        Assert.Contains(job.Id, (await client.GetJobsAsync()).Jobs.Select(j => j.Id));
        // A job that has ended can no longer be cancelled.
        Assert.Equal("JobNotCancellable", (await Assert.ThrowsAsync<DiskImageServiceException>(
            () => client.CancelJobAsync(job.Id))).ErrorCode);
    }

    /// <summary>
    /// Replaces the backup executor in the host below and waits until its token is cancelled.
    /// Task.Delay then throws, so the executor ends by cancellation.
    /// </summary>
    private sealed class RunsUntilStopped : IBackupExecutor
    {
        public async Task<BackupExecutionOutcome> ExecuteAsync(string jobId, StartBackupRequestDto request, CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            return BackupExecutionOutcome.Completed;
        }
    }

    [Fact]
    public async Task ARunningBackupEndsStoppedByTheServiceWhenTheHostStops()
    {
        // Uses a host of its own because this test stops it, and registers the executor above in
        // place of the default.
        var service = new ServiceHostFixture { Configure = s => s.AddSingleton<IBackupExecutor, RunsUntilStopped>() };
        await service.InitializeAsync();
        // Kept from the host so the job can still be read after the host and its pipe are gone.
        var jobs = service.Services.GetRequiredService<IJobManager>();
        JobDto job;
        await using (var client = service.NewClient())
        {
            job = await client.StartBackupAsync(new StartBackupRequestDto
            {
                SourceVolumes = ["disk:;size:1000"], DestinationPath = Path.Combine(service.DataDirectory, "stopped.omg")
            });
            // Waits up to 10 seconds for the job to reach Running, so the stop hits a running job.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); (await jobs.GetJobAsync(job.Id))!.State != JobState.Running && DateTime.UtcNow < deadline;)
                await Task.Delay(50);
        }

        await service.DisposeAsync();

        var stopped = (await jobs.GetJobAsync(job.Id))!;
        // A job stopped by the host ends Cancelled and is marked with a result mail still to send.
        Assert.Equal(JobState.Cancelled, stopped.State);
        Assert.True(stopped.ResultMailPending);
    }
}
