/*
 * Runs real backups of the shared fixture's source disk through EalCallbackRouter and checks its
 * progress reports, its error text and its check that the backup file was written. The router is
 * built on the real engine and callback registrar. File existence, deletion and, optionally, the
 * backup file's length are supplied as delegates, and a Sink keeps every progress report.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.Tests.EAL;

namespace MelsaRa.Tests.EngineAdapter;

[Collection("EAL engine")]
public sealed class EalCallbackRouterTests(EalEngineFixture engine)
{
    private sealed class Sink : IEngineProgressSink
    {
        public List<EalProgress> Reports { get; } = new();
        public void Report(EalProgress progress) => Reports.Add(progress);
    }

    /// <summary>
    /// Lists only the source drive, with empty volume and region lists and no compression, so the
    /// destination size can be compared with the raw source size.
    /// </summary>
    private EalBackupRequest Backup(string destination, bool verify = false)
    {
        var drives = new DriveList();
        drives.Add(engine.LocalDrive(engine.SourceDisk));
        return new EalBackupRequest
        {
            DestinationPath = destination,
            Drives = drives,
            Volumes = new VolumeList(),
            Regions = new RegionList(),
            Compression = DiskImageEAL.CompressionTypes.NonCompression,
            VerifyAfterBackup = verify,
        };
    }

    /// <summary>
    /// With length left null, the router gets no delegate for the backup size. A test passes one to
    /// force the size that the written-file check sees.
    /// </summary>
    private EalCallbackRouter Router(Func<string, long?> length = null) =>
        new(new RealEalEngine(engine.Eal), new RealEalCallbackRegistrar())
        {
            ConfirmBackupWritten = true,
            BackupFileLength = length,
            FileExists = File.Exists,
            DeleteFile = File.Delete,
        };

    [Fact]
    public void BackupRunsToCompletionAndVerifies()
    {
        string destination = Path.Combine(engine.Folder, "router.img");
        var sink = new Sink();

        Router().RunBackup(Backup(destination, verify: true), sink, CancellationToken.None);

        long size = new FileInfo(engine.SourceDisk).Length;
        Assert.Equal(100, sink.Reports[^1].PercentComplete);
        Assert.Contains(sink.Reports, r => r.Phase == "Validating" && r.PercentComplete > 60);
        Assert.Contains(sink.Reports, r => r.Phase == "Imaging used sectors" && r.BytesProcessed == size);
        Assert.True(new FileInfo(destination).Length > size);
        // The router clears the engine's static progress callback when the run ends, so no later
        // run reports into this sink.
        Assert.Null(DiskImageEAL.OnAllProgress);
    }

    [Fact]
    public void BackupToAFolderThatIsMissingFailsWithTheEngineText()
    {
        string destination = Path.Combine(engine.Folder, "missing", "router.img");

        var failure = Assert.Throws<EalRunException>(() => Router().RunBackup(Backup(destination), new Sink(), CancellationToken.None));

        Assert.NotEqual(0, failure.ResultCode);
        string engineText = engine.Eal.GetImageErrorInformation();
        Assert.NotEmpty(engineText);
        // The exception text must carry the engine's own error description.
        Assert.Contains(engineText, failure.Message);
    }

    [Fact]
    public void EmptyBackupFileFailsTheWrittenCheckWithAParsableToken()
    {
        string destination = Path.Combine(engine.Folder, "empty-check.img");

        // The length delegate reports 0 bytes, so the written check fails as an empty file even
        // though the engine wrote one.
        var failure = Assert.Throws<EalRunException>(() =>
            Router(length: _ => 0).RunBackup(Backup(destination), new Sink(), CancellationToken.None));

        // The message still parses with a prefix in front of it, and yields the Empty problem and
        // the destination path.
        Assert.True(WrittenBackupCheck.TryParse("Backup failed: " + failure.Message, out var problem, out var path, out _));
        Assert.Equal(WrittenBackupCheck.Problem.Empty, problem);
        Assert.Equal(destination, path);
    }
}
