/*
 * Tests ServiceRunReportSynchronizer against a stub service client built with DispatchProxy that
 * answers only the job-list call. The first test puts one backup set into the static
 * SharedConfig.GlobalSettings and feeds two finished service jobs. It then checks that only the
 * job whose DefinitionId matches the set is recorded and handed to retention, and only once across
 * two passes. The second test covers the static helpers that turn service error text into a
 * localized message and pick warning lines out of a job log.
 */
using System.Reflection;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.WinApp;

namespace MelsaRa.Tests.WinApp;

public class ServiceRunReportSynchronizerTests
{
    /// <summary>Answers the job list a synchronizer pass asks for.</summary>
    public class FakeServiceClient : DispatchProxy
    {
        public JobListDto Jobs = new();

        /// <summary>
        /// Every interface call lands here. GetJobsAsync returns the shared Jobs object wrapped in
        /// a completed task, and any other member throws, so an unexpected call fails the test.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
        {
            nameof(IDiskImageServiceClient.GetJobsAsync) => Task.FromResult(Jobs),
            _ => throw new NotSupportedException(method.Name)
        };
    }

    [Fact]
    public async Task ServiceRunOfAKnownPlan_IsTakenInOnce_WithItsRetention_AndOtherPlansRunsAreLeftAlone()
    {
        string destination = Path.Combine(Path.GetTempPath(), "scheduled-run.omg");
        var set = new BackupSet { Description = "Scheduled", TargetFolder = Path.GetTempPath() };
        set.BackupSettings.ReportEnabled = false;
        set.BackupFiles.Add(new BackupFile { Filename = destination });
        // Global settings are static and shared across tests, so the previous instance is kept
        // here and put back in the finally block.
        GlobalSettings savedSettings = SharedConfig.GlobalSettings;
        SharedConfig.GlobalSettings = new GlobalSettings();
        SharedConfig.GlobalSettings.BackupSets.Add(set);

        DateTime completed = DateTime.UtcNow.AddMinutes(-5);
        var client = DispatchProxy.Create<IDiskImageServiceClient, FakeServiceClient>();
        // DispatchProxy.Create returns the proxy instance itself, so this cast reaches the fake's
        // Jobs field.
        var fake = (FakeServiceClient)(object)client;
        fake.Jobs.Jobs.Add(new JobDto
        {
            Id = "run-1", Type = JobType.Backup, DefinitionId = set.ID.ToString(), State = JobState.CompletedWithWarnings,
            DestinationPath = destination, CreatedAtUtc = completed.AddMinutes(-10), StartedAtUtc = completed.AddMinutes(-9), CompletedAtUtc = completed
        });
        // This job's DefinitionId is a fresh GUID that matches no set, so the pass must leave it
        // alone.
        fake.Jobs.Jobs.Add(new JobDto
        {
            Id = "run-2", Type = JobType.Backup, DefinitionId = Guid.NewGuid().ToString(), State = JobState.Completed,
            CreatedAtUtc = completed, CompletedAtUtc = completed
        });

        var retained = new List<(BackupSet Set, bool Success)>();
        try
        {
            var synchronizer = new ServiceRunReportSynchronizer(client)
            {
                ApplyRetention = (backupSet, result) => retained.Add((backupSet, result.Success))
            };

            await synchronizer.SynchronizeAsync();
            // The run is recorded by its job id and completion time. The job ended as
            // CompletedWithWarnings, and the retention callback still receives it as a success, as
            // the (set, true) assertion shows.
            Assert.True(set.HasReportedServiceRun("run-1", completed));
            Assert.Equal((set, true), Assert.Single(retained));

            // The run is handled: a second pass takes nothing in again.
            await synchronizer.SynchronizeAsync();
            Assert.Single(retained);
        }
        finally
        {
            SharedConfig.GlobalSettings = savedSettings;
            // The folder is removed only if it exists, because the pass may or may not have
            // created it.
            if (Directory.Exists(set.BackupSetFolder))
                Directory.Delete(set.BackupSetFolder, true);
        }
    }

    [Fact]
    public void ServiceErrors_AreLocalized_AndOnlyWarningLinesAreListed()
    {
        Assert.Equal(Errors.ENGINE_ERROR_IMAGING_INTERLOCK_BUSY,
            ServiceRunReportSynchronizer.LocalizeServiceError("Another imaging operation is already in progress on this machine."));

        // Only Warning entries with a non-blank message are kept. Message and details are joined
        // by an em dash, so the whitespace-only warning and the Information entry both drop out.
        var lines = ServiceRunReportSynchronizer.WarningLines(new[]
        {
            new JobLogEntryDto { Level = JobLogLevel.Warning, Message = "Skipped", Details = "D:" },
            new JobLogEntryDto { Level = JobLogLevel.Information, Message = "Started" },
            new JobLogEntryDto { Level = JobLogLevel.Warning, Message = " " }
        });
        Assert.Equal(new[] { "Skipped — D:" }, lines);
    }
}
