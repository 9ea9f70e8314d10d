/*
 * Exercises service-side rules through xunit facts: when schedules start, whether a scheduled
 * backup is full or chained, history retention, job cancellation events, second-copy deletion,
 * redaction for non-elevated callers, and guards on clone and restore targets. Each fact builds
 * real service objects against the temporary folder created for its class instance, and Dispose
 * removes that folder. Facts that replace static delegates on ServiceRetention or
 * ScheduledBackupPath save the originals first and put them back in finally blocks, so a failing
 * assertion cannot leak a replaced hook into other facts.
 */
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Service.Hosting;
using MelsaRa.DiskImage.Service.Jobs;
using MelsaRa.DiskImage.Service.Security;
using MelsaRa.DiskImage.Service.Settings;
using MelsaRa.Shared.Lib.Base.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelsaRa.Tests.Service;

/// <summary>Static hooks (ServiceRetention) are swapped here, so these tests run one after the other.</summary>
[Collection("ServiceRules")]
public class ServiceRuleTests : IDisposable
{
    /// <summary>
    /// xunit creates a new class instance for each fact, so every fact gets its own empty temporary
    /// folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("melsara-rules-").FullName;

    public void Dispose()
    {
        // Deletion is recursive. An IOException, such as a file that is still open, is swallowed
        // so cleanup never fails a fact; other exception types still propagate.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// One object implements all five executor interfaces, so JobOrchestrator gets the same
    /// instance five times. Every operation finishes at once with success, validation reports the
    /// image as valid, and transfer status is always null.
    /// </summary>
    private sealed class FakeExecutors : IBackupExecutor, IRestoreExecutor, ICloneExecutor, IValidateExecutor, ITransferExecutor
    {
        public Task<BackupExecutionOutcome> ExecuteAsync(string jobId, StartBackupRequestDto request, CancellationToken ct) =>
            Task.FromResult(BackupExecutionOutcome.Completed);
        public Task ExecuteAsync(string jobId, StartRestoreRequestDto request, CancellationToken ct) => Task.CompletedTask;
        public Task ExecuteAsync(string jobId, StartCloneRequestDto request, CancellationToken ct) => Task.CompletedTask;
        public Task<ValidationResultDto> ExecuteAsync(string jobId, ValidateImageRequestDto request, CancellationToken ct) =>
            Task.FromResult(new ValidationResultDto { IsValid = true });
        public Task ExecuteAsync(string jobId, StartTransferRequestDto request, CancellationToken ct) => Task.CompletedTask;
        public Task<TransferStatusDto?> GetTransferStatusAsync(string jobId, CancellationToken ct = default) =>
            Task.FromResult<TransferStatusDto?>(null);
    }

    [Fact]
    public async Task ScheduleEngineSkipsAMissedRunUnlessItMayRunLate()
    {
        // JobManager and ScheduleStore persist to JSON files inside the fact's folder, so no state
        // is shared with other facts.
        using var jobs = new JobManager(NullLogger<JobManager>.Instance, Path.Combine(_dir, "jobs.json"));
        using var store = new ScheduleStore(NullLogger<ScheduleStore>.Instance, Path.Combine(_dir, "schedules.json"));
        var fake = new FakeExecutors();
        using var orchestrator = new JobOrchestrator(jobs, fake, fake, fake, fake, fake,
            new DestinationMonitor(NullLogger<DestinationMonitor>.Instance), new JobLogStore(NullLogger<JobLogStore>.Instance, Path.Combine(_dir, "logs")),
            NullLogger<JobOrchestrator>.Instance, store)
        {
            // The interlock check always reports available, and the sleep blocker is a
            // MemoryStream, so the orchestrator needs nothing from the host for either.
            IsInterlockAvailable = () => true,
            AcquireSleepBlocker = (_, _) => new MemoryStream()
        };
        var state = new ServiceState { EngineLoaded = true };
        using var engine = new ScheduleEngine(store, orchestrator, jobs, state,
            new ServiceCredentialManager(NullLogger<ServiceCredentialManager>.Instance), NullLogger<ScheduleEngine>.Instance);

        // Local factory for daily plans at hour 3 that write into the temp folder; the plans
        // differ only in name and RunIfMissed.
        CreateScheduleRequestDto Plan(string name, bool runIfMissed) => new()
        {
            Name = name, DestinationPath = _dir, RunIfMissed = runIfMissed, SourceVolumes = ["disk:;size:1"],
            Schedule = new ScheduleDto { Type = ScheduleType.DailyRecurring, Hour = 3 }
        };
        var strict = await store.CreateAsync(Plan("Strict", false));
        // The store computes NextRunAtUtc when the plan is created; the engine clock is then
        // pinned to 30 minutes after that due time.
        DateTime due = strict.NextRunAtUtc!.Value;
        engine.UtcNow = () => due.AddMinutes(30);
        // The destination probe always reports online, so lateness alone decides whether a run
        // starts.
        engine.IsDestinationOffline = _ => false;

        // Half an hour late is past the ten minutes a run may start late.
        await engine.CheckAndExecuteDueSchedulesAsync(CancellationToken.None);
        // A skipped run starts no job and leaves LastJobId null, and the next run moves past the
        // current clock rather than staying due.
        Assert.Empty(await jobs.GetJobsAsync());
        var skipped = (await store.GetAsync(strict.Id))!;
        Assert.Null(skipped.LastJobId);
        Assert.True(skipped.NextRunAtUtc > due.AddMinutes(30));

        // The second plan differs only in RunIfMissed. With the clock unchanged, exactly one job
        // is expected: Strict is no longer due, so the single job must belong to Late and be
        // recorded as its LastJobId.
        var late = await store.CreateAsync(Plan("Late", true));
        await engine.CheckAndExecuteDueSchedulesAsync(CancellationToken.None);
        var started = Assert.Single(await jobs.GetJobsAsync());
        Assert.Equal(late.Id, started.DefinitionId);
        Assert.Equal(started.Id, (await store.GetAsync(late.Id))!.LastJobId);
    }

    [Fact]
    public void ScheduledRunToANetworkFolderNotSeenYetIsDecidedAfterConnecting()
    {
        // Local factory for an incremental plan whose only varying input is the destination path.
        BackupDefinitionDto Plan(string destination) => new()
        {
            Id = "plan", Name = "Nas", DestinationPath = destination, SourceVolumes = ["disk:;size:1"], Strategy = BackupStrategyKind.Incremental
        };
        var nas = Plan(@"\\nas\share\Backups");
        // There is no previous backup information (nulls, false, empty lists). For a UNC share the
        // full-or-incremental choice is deferred until connecting, while a local folder that does
        // not exist is judged unreachable at once.
        var request = ScheduledBackupRequestFactory.Create(nas, null, null, false, [], [], NullLogger.Instance);
        Assert.Equal(FullBackupReason.DecidedAfterConnecting, request.FullBackupReason);
        Assert.True(ScheduledBackupRequestFactory.IsDecidedAfterConnecting(request));
        Assert.Equal(FullBackupReason.DestinationUnreachable, ScheduledBackupRequestFactory.Create(
            Plan(Path.Combine(_dir, "missing")), null, null, false, [], [], NullLogger.Instance).FullBackupReason);

        // Still not seen once connected: the run is a full backup because the folder cannot be reached.
        Assert.True(ScheduledBackupRequestFactory.DecideAgainAfterConnecting(request, nas, DateTime.UtcNow));
        Assert.Equal(FullBackupReason.DestinationUnreachable, request.FullBackupReason);
    }

    [Fact]
    public void ScheduledBackupPathStartsAFullOnceTheIncrementalCountIsReached()
    {
        // Existing backups sit one, two and three days before the fixed instant t. The oldest has
        // its flag false and the two newer ones true, so one full is followed by two chained
        // backups.
        DateTime t = new(2024, 3, 1, 1, 0, 0, DateTimeKind.Utc);
        var existing = new List<ScheduledBackupPath.ExistingBackup>
        {
            new(Path.Combine(_dir, "Plan_20240101_010000.omg"), t.AddDays(-3), false),
            new(Path.Combine(_dir, "Plan_20240102_010000.omg"), t.AddDays(-2), true),
            new(Path.Combine(_dir, "Plan_20240103_010000.omg"), t.AddDays(-1), true)
        };
        // The lambda replaces the directory scan. With a limit of 2 and two chained backups
        // already after the full, the next run is a new full: no base image, reason
        // IncrementalCountReached, and a file name starting with the plan prefix in the same
        // folder.
        var full = ScheduledBackupPath.Resolve(_dir, "Plan", BackupStrategyKind.Incremental, 2, t, (_, _, _) => existing);
        Assert.Null(full.BaseImagePath);
        Assert.Equal(FullBackupReason.IncrementalCountReached, full.FullBackupReason);
        Assert.StartsWith(Path.Combine(_dir, "Plan_"), full.DestinationPath);

        // With a limit of 3, an incremental run chains onto the newest entry (existing[2]), a
        // differential run bases on the last full (existing[0]), and an empty scan gives
        // NoPreviousBackup.
        var chained = ScheduledBackupPath.Resolve(_dir, "Plan", BackupStrategyKind.Incremental, 3, t, (_, _, _) => existing);
        Assert.Equal(existing[2].Path, chained.BaseImagePath);
        var differential = ScheduledBackupPath.Resolve(_dir, "Plan", BackupStrategyKind.Differential, 3, t, (_, _, _) => existing);
        Assert.Equal(existing[0].Path, differential.BaseImagePath);
        Assert.Equal(FullBackupReason.NoPreviousBackup,
            ScheduledBackupPath.Resolve(_dir, "Plan", BackupStrategyKind.Incremental, 3, t, (_, _, _) => []).FullBackupReason);
    }

    [Fact]
    public void ServiceRetentionDeletesOldChainsButKeepsPinnedAndStrandsAGroupItCannotFinish()
    {
        // Writes a one-byte file named by day and sets its last-write time, so the file timestamps
        // follow the chain order.
        string Run(int day, DateTime written)
        {
            string path = Path.Combine(_dir, $"Plan_202401{day:00}_010000.omg");
            File.WriteAllText(path, "x");
            File.SetLastWriteTimeUtc(path, written);
            return path;
        }
        var start = new DateTime(2024, 1, 1, 1, 0, 0, DateTimeKind.Utc);
        // This builds two chains: full1 with inc1, and full2 with newest. In the header map, each
        // chained file lists its full as the only parent entry.
        string full1 = Run(1, start), inc1 = Run(2, start.AddDays(1)), full2 = Run(10, start.AddDays(9)), newest = Run(11, start.AddDays(10));
        var headers = new Dictionary<string, ImageHeaderReader.ImageHeader>
        {
            [full1] = new(false, [], null), [inc1] = new(true, [full1], null),
            [full2] = new(false, [], null), [newest] = new(true, [full2], null)
        };
        // Originals are saved so the finally block can restore them for later facts.
        var readHeader = ServiceRetention.ReadHeader;
        var deleteFile = ServiceRetention.DeleteFile;
        try
        {
            ServiceRetention.ReadHeader = p => headers[p];
            // Rules keep nothing per period but at least one newest backup, so newest and the full
            // it depends on must survive.
            var rules = new HistoryRetentionRules(0, 0, 0, 0, KeepNewestAtLeast: 1);

            // Pinning full1 by file name keeps it out of Deleted even though its chain is older
            // than the kept one.
            var pinned = ServiceRetention.Apply(newest, rules, pinnedFileNames: [Path.GetFileName(full1)]);
            Assert.DoesNotContain(full1, pinned.Deleted);

            // This DeleteFile refuses full1, deletes any other existing file and reports success,
            // so exactly full1 is expected in Failed while newest and full2 stay on disk.
            ServiceRetention.DeleteFile = p => p != full1 && File.Exists(p) && DeleteNow(p);
            var stranded = ServiceRetention.Apply(newest, rules);
            Assert.Equal([full1], stranded.Failed);
            Assert.True(File.Exists(newest) && File.Exists(full2));
        }
        finally
        {
            ServiceRetention.ReadHeader = readHeader;
            ServiceRetention.DeleteFile = deleteFile;
        }

        // Static local so the DeleteFile lambda can delete and report success in a single
        // expression.
        static bool DeleteNow(string path)
        {
            File.Delete(path);
            return true;
        }
    }

    [Fact]
    public void APlanLeavesTheBackupsOfAPlanNamedLikeItWithASuffixAlone()
    {
        // The other plan's file name also begins with "Plan_" and carries a later date, which is
        // what could confuse matching by name.
        string own = Path.Combine(_dir, "Plan_20240101_010000.omg"), other = Path.Combine(_dir, "Plan_2_20240105_010000.omg");
        File.WriteAllText(own, "x");
        File.WriteAllText(other, "x");
        var readIsIncremental = ScheduledBackupPath.ReadIsIncremental;
        var readHeader = ServiceRetention.ReadHeader;
        try
        {
            // Both header readers report a full backup, so the outcome depends only on file names,
            // not file contents.
            ScheduledBackupPath.ReadIsIncremental = _ => false;
            ServiceRetention.ReadHeader = _ => new(false, [], null);

            // Resolve is expected to chain onto this plan's own file and ignore the other plan's
            // later file.
            Assert.Equal(own, ScheduledBackupPath.Resolve(_dir, "Plan", true, new DateTime(2024, 1, 10, 1, 0, 0, DateTimeKind.Utc)).BaseImagePath);
            // With at least one newest kept, nothing is deleted, which shows the other plan's file
            // is not counted as this plan's newer backup.
            Assert.Empty(ServiceRetention.Apply(own, new HistoryRetentionRules(0, 0, 0, 0, KeepNewestAtLeast: 1)).Deleted);
        }
        finally
        {
            ScheduledBackupPath.ReadIsIncremental = readIsIncremental;
            ServiceRetention.ReadHeader = readHeader;
        }
    }

    [Fact]
    public async Task CancellingAQueuedJobReportsItsEnd()
    {
        using var jobs = new JobManager(NullLogger<JobManager>.Instance, Path.Combine(_dir, "jobs.json"));
        // The job is created but never run, so the cancellation hits it while it is still queued.
        var job = await jobs.CreateBackupJobAsync(new StartBackupRequestDto { DestinationPath = _dir });
        JobDto? ended = null;
        // The handler records the job that reached its terminal state; it must have fired by the
        // time CancelJobAsync completes.
        jobs.JobReachedTerminalState += j => ended = j;

        Assert.True(await jobs.CancelJobAsync(job.Id));
        Assert.Equal(JobState.Cancelled, ended?.State);
    }

    /// <summary>
    /// Remote store factory that returns whatever the supplied delegate gives; below, the delegate
    /// throws to simulate an unreachable copy.
    /// </summary>
    private sealed class Stores(Func<IChecksummedFileStore> open) : IRemoteStoreFactory
    {
        public IChecksummedFileStore Open(RemoteDestinationDto remote) => open();
    }

    [Fact]
    public void SecondCopyMirrorFailsEveryRemovalWhenTheCopyIsUnreachable()
    {
        var remote = new RemoteDestinationDto { Kind = RemoteDestinationKind.WebDav, Endpoint = "https://dav.invalid/copies" };
        var mirror = new SecondCopyMirror(new SecurityValidator(NullLogger<SecurityValidator>.Instance),
            new ServiceCredentialManager(NullLogger<ServiceCredentialManager>.Instance), NullLogger<SecondCopyMirror>.Instance,
            new Stores(() => throw new IOException("offline")));

        // Opening the store throws IOException. No exception is expected to escape; instead
        // nothing is deleted and each requested name is reported in Failed.
        var unreachable = mirror.DeleteFromCopy("unused", ["Plan_B.omg"], remote);
        Assert.Empty(unreachable.Deleted);
        Assert.Equal(["Plan_B.omg"], unreachable.Failed);
    }

    [Fact]
    public void RequestRedactionWithholdsPathsErrorsAndUnlistedMetadata()
    {
        var job = new JobDto
        {
            Id = "j", State = JobState.Failed, DestinationPath = @"D:\secret\a.omg", ErrorMessage = @"Access denied to \\nas\share",
            Warnings = ["w"], ContextMetadata = new() { ["BackupSetName"] = "Daily", ["UserSid"] = "S-1-5" },
            Progress = new OperationProgressDto { PercentComplete = 40, CurrentFile = @"C:\Users\x" }
        };
        // ForNonElevated returns a separate object; the last assertion checks the original job
        // still holds its path. The error text is kept but without the share host, metadata is
        // reduced to BackupSetName, and progress keeps its percentage but drops the current file.
        var shown = RequestRedaction.ForNonElevated(job);
        Assert.Null(shown.DestinationPath);
        Assert.Null(shown.Warnings);
        Assert.DoesNotContain("nas", shown.ErrorMessage);
        Assert.Equal(["BackupSetName"], shown.ContextMetadata!.Keys);
        Assert.Equal(40, shown.Progress!.PercentComplete);
        Assert.Null(shown.Progress.CurrentFile);
        Assert.Equal(@"D:\secret\a.omg", job.DestinationPath);

        // For definitions the destination becomes an empty string rather than null and source
        // volumes become empty. Retention counts are kept but pinned file names are dropped.
        var definition = RequestRedaction.ForNonElevated(new BackupDefinitionDto
        {
            Id = "d", DestinationPath = @"D:\x", SourceVolumes = ["C:"], LastRunError = null,
            HistoryRetention = new HistoryRetentionDto { KeepDaily = 7, PinnedFiles = ["a.omg"] }
        });
        Assert.Equal(string.Empty, definition.DestinationPath);
        Assert.Empty(definition.SourceVolumes);
        Assert.Null(definition.LastRunError);
        Assert.Equal(7, definition.HistoryRetention!.KeepDaily);
        Assert.Null(definition.HistoryRetention.PinnedFiles);
    }

    /// <summary>
    /// Builds a target descriptor with a fresh object as its handle; by default it does not host
    /// the running OS and has disk ordinal -1.
    /// </summary>
    private static TargetPartitionDescriptor Part(RestoreMappingKind kind, string guid, ulong offset, ulong size,
        bool os = false, int ordinal = -1) => new(kind, guid, offset, size, new object(), HostsRunningOs: os, DiskOrdinal: ordinal);

    [Fact]
    public void CloneLinkagePlannerResolvesPinnedPairsAndRefusesUnsafeOnes()
    {
        // Source and target share an offset but differ in GUID and size; CCC is the same shape but
        // hosts the running OS.
        var source = Part(RestoreMappingKind.Volume, "AAA", 1048576, 500);
        var target = Part(RestoreMappingKind.Volume, "BBB", 1048576, 600);
        var osTarget = Part(RestoreMappingKind.Volume, "CCC", 1048576, 600, os: true);
        IReadOnlyList<TargetPartitionDescriptor> parts = [source, target, osTarget];
        CloneMappingDto Map(string from, string to) => new() { SourceId = from, TargetId = to };

        // Mapping ids use the "volume:guid;offset:n;size:n" form. The target is written in lower
        // case with braces and still resolves to BBB, and the returned pair holds the very same
        // descriptor instances.
        var pair = Assert.Single(CloneLinkagePlanner.Plan(parts, parts,
            [Map("volume:AAA;offset:1048576;size:500", "volume:{bbb};offset:1048576;size:600")]));
        Assert.Same(source, pair.Source);
        Assert.Same(target, pair.Target);

        // Runs the planner with the given mappings and returns the message of the
        // InvalidOperationException it must throw.
        string Refusal(params CloneMappingDto[] mappings) =>
            Assert.Throws<InvalidOperationException>(() => CloneLinkagePlanner.Plan(parts, parts, mappings)).Message;
        Assert.Contains("bare drive letter", Refusal(Map("C:", "volume:BBB;offset:1048576;size:600")));
        Assert.Contains("running operating system", Refusal(Map("volume:AAA;offset:1048576;size:500", "volume:CCC;offset:1048576;size:600")));
        Assert.Contains("same physical target", Refusal(
            Map("volume:AAA;offset:1048576;size:500", "volume:BBB;offset:1048576;size:600"),
            Map("volume:AAA;offset:1048576;size:500", "volume:BBB;offset:1048576;size:600")));
        // A disk-level source mapped to a volume-level target is refused with a message about
        // granularity.
        Assert.Contains("granularity", Refusal(Map("disk:AAA;size:500", "volume:BBB;offset:1048576;size:600")));
        // An empty GUID in the source id matches no descriptor, so the mapping is reported as not
        // found.
        Assert.Contains("not found", Refusal(Map("volume:;offset:1048576;size:600", "volume:BBB;offset:1048576;size:600")));
    }

    [Fact]
    public void TargetDiskOverlapRefusesADiskTogetherWithItsOwnPartition()
    {
        // Disk A and volume B with different GUIDs pass, and so do empty GUIDs, which give nothing
        // to compare.
        TargetDiskOverlap.Guard([Part(RestoreMappingKind.Disk, "A", 0, 9), Part(RestoreMappingKind.Volume, "B", 1, 2)], "Restore");
        TargetDiskOverlap.Guard([Part(RestoreMappingKind.Disk, "", 0, 9), Part(RestoreMappingKind.Volume, "", 1, 2)], "Restore");
        // Same GUID with different letter case is treated as the same disk, and the message starts
        // with the operation name passed in.
        var byGuid = Assert.Throws<InvalidOperationException>(() => TargetDiskOverlap.Guard(
            [Part(RestoreMappingKind.Volume, "A", 1, 2), Part(RestoreMappingKind.Disk, "a", 0, 9)], "Restore"));
        Assert.StartsWith("Restore refused", byGuid.Message);
        // With no GUID match, a disk and a region on the same disk ordinal are still refused.
        Assert.Throws<InvalidOperationException>(() => TargetDiskOverlap.Guard(
            [Part(RestoreMappingKind.Disk, "A", 0, 9, ordinal: 2), Part(RestoreMappingKind.Region, "B", 1, 2, ordinal: 2)], "Clone"));
        // When both ordinals are set and differ, matching GUIDs do not lead to a refusal.
        TargetDiskOverlap.Guard([Part(RestoreMappingKind.Disk, "A", 0, 9, ordinal: 1), Part(RestoreMappingKind.Volume, "A", 1, 2, ordinal: 2)], "Clone");
    }

    [Fact]
    public void TargetDiskOverlapKnowsAGuidlessDiskBySignatureOrSerial()
    {
        // Without GUIDs, a matching disk signature or a matching disk serial ties the disk to its
        // partition; differing serials pass.
        Assert.Throws<InvalidOperationException>(() => TargetDiskOverlap.Guard(
            [Part(RestoreMappingKind.Disk, "", 0, 9) with { DiskSignature = 7 }, Part(RestoreMappingKind.Volume, "", 1, 2) with { DiskSignature = 7 }], "Restore"));
        Assert.Throws<InvalidOperationException>(() => TargetDiskOverlap.Guard(
            [Part(RestoreMappingKind.Disk, "", 0, 9) with { DiskSerial = "S1" }, Part(RestoreMappingKind.Region, "", 1, 2) with { DiskSerial = "S1" }], "Clone"));
        TargetDiskOverlap.Guard([Part(RestoreMappingKind.Disk, "", 0, 9) with { DiskSerial = "S1" }, Part(RestoreMappingKind.Volume, "", 1, 2) with { DiskSerial = "S2" }], "Clone");
    }
}
