using System.Security.Cryptography;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Tests.SharedLib;

/// <summary>The checksum, resume and abort rules that transfers and second copies rest on, against real servers.</summary>
[Collection("stores")]
public sealed class FileStoreTests
{
    private readonly StoreServers _servers;

    public FileStoreTests(StoreServers servers) => _servers = servers;

    private IResumableFileStore S3(string prefix) => new S3FileStore(new StorageEndpoint
    {
        Kind = "s3", Location = _servers.S3Url, BucketName = StoreServers.Bucket, Prefix = prefix,
        UserName = "key", Secret = "secret", Region = "us-east-1"
    });

    private IResumableFileStore Dav(string prefix, string secret = StoreServers.DavSecret) => new WebDavFileStore(new StorageEndpoint
    {
        Kind = "webdav", Location = _servers.DavUrl, Prefix = prefix, UserName = StoreServers.DavUser, Secret = secret
    });

    public static TheoryData<string, int> Kinds => new() { { "s3", 20 << 20 }, { "webdav", 40 << 20 } };

    [Theory]
    [MemberData(nameof(Kinds))]
    public void InterruptedUploadGoesOnFromWhereItStoppedAndKeepsTheChecksum(string kind, int size)
    {
        string source = _servers.MakeFile(kind + "-image.omg", size);
        string expected = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source))).ToLowerInvariant();
        using IResumableFileStore store = kind == "s3" ? S3("resume") : Dav("resume/daily");
        ResumableUploadState? saved = null;

        var first = new UploadResume(null, state => saved = state);
        Assert.Throws<OperationCanceledException>(() =>
            store.WriteFileResumable(source, "image.omg", true, first, StopAfterFirstPart, CancellationToken.None));
        Assert.NotNull(saved);
        Assert.Null(store.GetEntry("image.omg"));
        Assert.DoesNotContain(store.Enumerate(string.Empty, false), e => !e.IsDirectory);

        var second = new UploadResume(saved, state => saved = state);
        string sha256 = store.WriteFileResumable(source, "image.omg", false, second, null, CancellationToken.None);

        Assert.True(second.ResumedBytes > 0);
        Assert.Null(saved);
        Assert.Equal(expected, sha256);
        Assert.Equal(expected, store.GetStoredSha256("image.omg"));
        Assert.Equal(size, store.GetEntry("image.omg")!.Length);
        Assert.Equal(new[] { "image.omg" }, store.Enumerate(string.Empty, false).Select(e => e.RelativePath));
        using (Stream read = store.OpenRead("image.omg"))
            Assert.Equal(expected, Convert.ToHexString(SHA256.HashData(read)).ToLowerInvariant());

        // A name that is there already is refused unless overwriting is asked for.
        Assert.Throws<IOException>(() => store.WriteFileWithSha256(source, "image.omg", false));
        store.DeleteFile("image.omg");
        Assert.Null(store.GetEntry("image.omg"));
    }

    [Theory]
    [MemberData(nameof(Kinds))]
    public void StaleUnfinishedUploadsAreAbortedAndARecordedStateThenStartsOver(string kind, int size)
    {
        string source = _servers.MakeFile(kind + "-stale.omg", size);
        using IResumableFileStore store = kind == "s3" ? S3("stale") : Dav("stale");
        ResumableUploadState? saved = null;
        Assert.Throws<OperationCanceledException>(() => store.WriteFileResumable(source, "stale.omg", true,
            new UploadResume(null, state => saved = state), StopAfterFirstPart, CancellationToken.None));

        // moto dates every multipart upload in 2010, so only WebDAV can show that a young upload is kept.
        if (kind == "webdav")
        {
            Assert.Equal(0, store.AbortIncompleteUploads(TimeSpan.FromDays(7)));
            Thread.Sleep(1100);
        }
        Assert.Equal(1, store.AbortIncompleteUploads(kind == "webdav" ? TimeSpan.FromSeconds(1) : TimeSpan.Zero));

        var again = new UploadResume(saved, state => saved = state);
        store.WriteFileResumable(source, "stale.omg", true, again, null, CancellationToken.None);
        Assert.Equal(0, again.ResumedBytes);
        Assert.Equal(size, store.GetEntry("stale.omg")!.Length);
    }

    /// <summary>Stops an upload once its first part (S3, 16 MiB of 20) or chunk (WebDAV, 32 MiB of 40) is on the server.</summary>
    private static bool StopAfterFirstPart(long sent, long total) => sent <= total * 0.85;

    [Fact]
    public void WebDavRefusingTheCredentialIsALastingFailure()
    {
        using IChecksummedFileStore store = Dav(string.Empty, "wrong");
        Assert.Throws<UnauthorizedAccessException>(() => store.EnsureAvailable());
    }
}
