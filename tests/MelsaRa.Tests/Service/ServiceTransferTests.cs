/*
 * Runs transfer and second-copy jobs against S3 and WebDAV test servers through the client and a
 * service host, and checks how each job ends and what it logs. Remote builds a destination for the
 * S3 server, for an address where nothing answers, or for the WebDAV server under a prefix.
 * WaitAsync polls a job until a condition holds or 30 seconds pass. The resume test seeds the job
 * store of its own host before starting it, so the service finds an interrupted second-copy upload
 * at startup.
 */
using System.Text.Json;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Service.Jobs;
using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Tests.SharedLib;

namespace MelsaRa.Tests.Service;

/// <summary>
/// Transfers and second copies to S3 and WebDAV through the client and the service. Here every
/// upload stops at the source check: SecurityValidator takes only drive-letter and UNC paths.
/// </summary>
[Collection("stores")]
public sealed class ServiceTransferTests : IClassFixture<ServiceHostFixture>
{
    private readonly ServiceHostFixture _service;
    private readonly StoreServers _servers;

    public ServiceTransferTests(ServiceHostFixture service, StoreServers servers) => (_service, _servers) = (service, servers);

    /// <summary>
    /// Nothing listens on port 1 of the loopback address, so the offline destination never answers.
    /// AllowPlainHttp is set on every kind, and the offline endpoint is an http URL.
    /// </summary>
    private RemoteDestinationDto Remote(string kind, string prefix = "") => kind switch
    {
        "s3" => new() { Kind = RemoteDestinationKind.S3, Endpoint = _servers.S3Url, Bucket = StoreServers.Bucket, CredentialKey = "s3://copies/tests", AllowPlainHttp = true },
        "offline" => new() { Kind = RemoteDestinationKind.WebDav, Endpoint = "http://127.0.0.1:1/dav", AllowPlainHttp = true },
        _ => new() { Kind = RemoteDestinationKind.WebDav, Endpoint = _servers.PubUrl, Prefix = prefix, AllowPlainHttp = true }
    };

    private static async Task<JobDto> WaitAsync(DiskImageServiceClient client, string jobId, Func<JobDto, bool> done)
    {
        JobDto job;
        // Returns the last state read even when the condition never held, so callers assert on it
        // either way.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !done(job = await client.GetJobAsync(jobId)) && DateTime.UtcNow < deadline;)
            await Task.Delay(100);
        return job;
    }

    [Theory]
    [InlineData("s3")]
    [InlineData("offline")]
    public async Task TransferWaitsOnlyForAServerThatDoesNotAnswerAndStopsAtTheSourceCheck(string kind)
    {
        await using var client = _service.NewClient();
        string source = _servers.MakeFile(kind + "-transfer.omg", 1000);
        // In this environment, syncing the S3 credential is expected to fail with
        // CredentialStoreFailed.
        if (kind == "s3")
            Assert.Equal("CredentialStoreFailed", (await Assert.ThrowsAsync<DiskImageServiceException>(() => client.SyncCredentialsAsync(
                new SyncCredentialsRequestDto { RemoteCredentials = [new() { Key = "s3://copies/tests", Username = "key", Secret = "secret" }] }))).ErrorCode);

        // With one retry and no interval, the offline case gives up after a single retry, as the
        // expected error text says.
        var job = await client.StartTransferAsync(new StartTransferRequestDto
        {
            SourceImagePath = source, Remote = Remote(kind), VerifyAfterTransfer = true,
            RetryPolicy = new RetryPolicyDto { MaxRetries = 1, RetryIntervalSeconds = 0 }
        });
        var settled = await WaitAsync(client, job.Id, j => j.State is JobState.Failed or JobState.Completed);
        var log = (await client.GetJobLogsAsync(job.Id)).Entries.Select(e => e.Message).ToList();

        Assert.Equal(JobState.Failed, settled.State);
        // Only the offline destination logs the wait. The S3 job fails on its source path instead,
        // with the message naming that path.
        Assert.Equal(kind == "offline", log.Contains("Destination unavailable, waiting for availability"));
        Assert.Equal(kind == "offline" ? "Destination unavailable after 1 retries"
            : $"The transfer source '{source}' is not valid for the background service.", settled.ErrorMessage);
    }

    [Fact]
    public async Task RetentionRemovalsAreMirroredToTheCopyByTheNameItHolds()
    {
        using var store = new WebDavFileStore(new StorageEndpoint { Location = _servers.PubUrl, Prefix = "mirror" });
        string file = _servers.MakeFile("mirror.omg", 100);
        // Stores three copies of the same file under names that differ only in their number.
        foreach (string name in new[] { "Plan_1.omg", "Plan_2.omg", "Plan_3.omg" })
            store.WriteFileWithSha256(file, name, true);
        await using var client = _service.NewClient();

        // plan_1.omg differs from the stored Plan_1.omg only by case and is still removed, while
        // Plan_9.omg does not exist and is passed over. That leaves only Plan_3.omg.
        await client.MirrorSecondCopyRemovalsAsync(new MirrorSecondCopyRemovalsRequestDto
        {
            BackupSetId = "set", Remote = Remote("webdav", "mirror"), FileNames = ["plan_1.omg", "Plan_2.omg", "Plan_9.omg"]
        });
        // Polls the listing for up to 20 seconds until one file is left, before checking which
        // file remains.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); store.Enumerate("", false).Count() > 1 && DateTime.UtcNow < deadline;)
            await Task.Delay(100);
        Assert.Equal(["Plan_3.omg"], store.Enumerate("", false).Select(e => e.RelativePath));

        // A name that climbs out of the prefix is refused at once with ValidationFailed.
        var refused = await Assert.ThrowsAsync<DiskImageServiceException>(() => client.MirrorSecondCopyRemovalsAsync(
            new MirrorSecondCopyRemovalsRequestDto { Remote = Remote("webdav", "mirror"), FileNames = ["../Plan_3.omg"] }));
        Assert.Equal("ValidationFailed", refused.ErrorCode);
    }

    [Fact]
    public async Task InterruptedUploadOfASecondCopyIsTakenUpAfterTheStart()
    {
        var service = new ServiceHostFixture();
        var remote = Remote("webdav");
        // A completed backup whose second copy is still marked Running with a WebDAV remote, and
        // whose source file exists on disk.
        var backup = new JobDto
        {
            Id = Guid.NewGuid().ToString(), Type = JobType.Backup, State = JobState.Completed, CreatedAtUtc = DateTime.UtcNow,
            DestinationPath = _servers.MakeFile("resumed.omg", 1000),
            SecondCopy = new() { State = SecondCopyState.Running, DestinationPath = remote.ToDisplayLocation(), Remote = remote }
        };
        Directory.CreateDirectory(service.DataDirectory);
        // Written before InitializeAsync, so the host loads this job when it starts.
        File.WriteAllText(Path.Combine(service.DataDirectory, "jobs.json"), JsonSerializer.Serialize(new[] { backup }));
        // This setting is static, so it is set before the host starts for the resumer to act
        // without waiting.
        InterruptedUploadsResumer.Delay = TimeSpan.Zero;
        await service.InitializeAsync();
        try
        {
            await using var client = service.NewClient();
            // Waits until the second copy leaves Running.
            var settled = await WaitAsync(client, backup.Id, j => j.SecondCopy!.State != SecondCopyState.Running);
            var log = (await client.GetJobLogsAsync(backup.Id)).Entries.Select(e => e.Message);

            Assert.Contains("The upload of the second copy was interrupted when the service stopped; it goes on.", log);
            // The resumed upload runs as one new transfer job, which fails. The second copy turns
            // Failed and carries that job's error.
            Assert.Equal(SecondCopyState.Failed, settled.SecondCopy!.State);
            var transfer = await client.GetJobAsync(Assert.Single(settled.SecondCopy.TransferJobIds!));
            Assert.Equal(JobType.Transfer, transfer.Type);
            Assert.Equal(transfer.ErrorMessage, settled.SecondCopy.Error);
        }
        finally
        {
            // The host is stopped and its data folder removed even when an assertion fails.
            await service.DisposeAsync();
        }
    }
}
