/*
 * Exercises DiskImageEAL on the fixture's two disk files. The tests cover an image round trip of
 * create, validate and restore, a damaged image and a missing one. They also read back file-backup
 * and incremental-image chains, map question answers for the engine and report failing callbacks.
 * Callbacks live in static members of DiskImageEAL, so Dispose resets them and the silent-error
 * policy after each test. The shared collection keeps these tests from running in parallel with
 * each other.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Service.Jobs;

namespace MelsaRa.Tests.EAL;

[Collection("EAL engine")]
public sealed class DiskImageEALTests(EalEngineFixture engine) : IDisposable
{
    private readonly DiskImageEAL eal = engine.Eal;

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, which undoes any
    /// handler or policy that test set.
    /// </summary>
    public void Dispose()
    {
        DiskImageEAL.ResetAllCallbacks();
        DiskImageEAL.SilentEngineErrorHandling = SilentEngineErrorPolicy.Report;
    }

    [Fact]
    public void ImageOfALocalDriveValidatesAndRestoresOntoAnother()
    {
        string image = Path.Combine(engine.Folder, "roundtrip.img");
        var drives = new DriveList();
        drives.Add(engine.LocalDrive(engine.SourceDisk));
        var overall = new List<ulong>();
        ulong partBytes = 0;
        // OnAllProgress records each overall percentage and OnProcessUsedSectors keeps the latest
        // byte count; returning Success lets the engine carry on.
        DiskImageEAL.OnAllProgress = status => { overall.Add(status.Status); return DiskImageEALStatus.ResultEnum.Success; };
        DiskImageEAL.OnProcessUsedSectors = status => { partBytes = status.LargeValue; return DiskImageEALStatus.ResultEnum.Success; };

        Assert.Equal(0, eal.CreateImage(drives, null, null, image, DiskImageEAL.CompressionTypes.NonCompression,
            DiskImageEAL.ImageTypes.UsedSectors, DiskImageEAL.ImageFormat.OODiskImage));
        // The last overall report is 100, and the used-sector bytes equal the full length of the
        // source file.
        Assert.Equal(100UL, overall[^1]);
        Assert.Equal((ulong)new FileInfo(engine.SourceDisk).Length, partBytes);
        Assert.Equal(0, eal.ValidateImage(image));

        // The image's first drive entry is linked to the target disk, and after the restore the
        // target must match the source byte for byte.
        using var info = ImageInformation.Create(image);
        var linkages = new TargetSourceLinkageList();
        Assert.True(linkages.Add(engine.LocalDrive(engine.TargetDisk), info.GetDriveList().Get(0)));
        Assert.Equal(0, eal.RestoreImage(linkages, image));
        Assert.Equal(File.ReadAllBytes(engine.SourceDisk), File.ReadAllBytes(engine.TargetDisk));
    }

    [Fact]
    public void DamagedImageFailsValidationWithTheEngineText()
    {
        string image = Path.Combine(engine.Folder, "damaged.img");
        var drives = new DriveList();
        drives.Add(engine.LocalDrive(engine.SourceDisk));
        Assert.Equal(0, eal.CreateImage(drives, null, null, image, DiskImageEAL.CompressionTypes.NonCompression,
            DiskImageEAL.ImageTypes.UsedSectors, DiskImageEAL.ImageFormat.OODiskImage));
        // Writes the bit-inverted middle byte into the byte that follows it, since ReadByte has
        // already moved the position on by one.
        using (var file = new FileStream(image, FileMode.Open))
        {
            file.Position = file.Length / 2;
            file.WriteByte((byte)(file.ReadByte() ^ 0xFF));
        }

        Assert.NotEqual(0, eal.ValidateImage(image));
        // After the failed check, both the engine's error text and the static engine error
        // describe the invalid image file.
        Assert.NotEmpty(eal.GetImageErrorInformation());
        Assert.Equal(DiskImageEAL.EngineErrors.ENGINE_ERROR_IMAGEFILE_INVALID, DiskImageEAL.GetEngineError());
    }

    [Fact]
    public void MissingImageFileGivesTheEngineErrorToEachCaller()
    {
        string missing = Path.Combine(engine.Folder, "missing.img");

        // The missing file sets ENGINE_ERROR_IMAGEFILE_SOURCE and makes each operation return
        // nonzero, while the information factories return null instead of throwing.
        Assert.NotEqual(0, eal.ValidateImage(missing));
        Assert.Equal(DiskImageEAL.EngineErrors.ENGINE_ERROR_IMAGEFILE_SOURCE, DiskImageEAL.GetEngineError());
        Assert.NotEqual(0, eal.CreateIncrementalImage(missing, Path.Combine(engine.Folder, "missing_2.img"), DiskImageEAL.CompressionTypes.NonCompression));
        Assert.NotEqual(0, eal.RestoreImage(new TargetSourceLinkageList(), missing));
        Assert.Null(ImageInformation.Create(missing));
        Assert.Null(BackupInformation.Create(missing));
    }

    [Fact]
    public void FileBackupChainIsReadBackFromItsHeaders()
    {
        string folder = Directory.CreateDirectory(Path.Combine(engine.Folder, "files")).FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        // The set covers the one-file folder; the full backup is created first because the
        // incremental call takes its path as the base.
        var set = BackupSet.CreateBackupSet("files");
        set.AddBackupSetCriteria(folder);
        string full = Path.Combine(engine.Folder, "files_1.obk"), change = Path.Combine(engine.Folder, "files_2.obk");
        Assert.Equal(0, eal.CreateBackup(set, full, "", DiskImageEAL.CompressionTypes.NonCompression));
        Assert.Equal(0, eal.CreateIncrementalBackup(full, change, "", DiskImageEAL.CompressionTypes.NonCompression));

        // As the service's chain base search and history retention read them.
        Assert.False(ImageHeaderReader.TryReadHeader(full)!.IsIncremental);
        // The incremental header names its parent by file name only, not by full path, and carries
        // a local creation time.
        var header = ImageHeaderReader.TryReadHeader(change)!;
        Assert.True(header.IsIncremental);
        Assert.Equal(["files_1.obk"], header.Parents);
        Assert.NotNull(header.CreatedLocal);
    }

    [Fact]
    public void IncrementalImageNamesItsBaseByFileNameAndId()
    {
        string full = Path.Combine(engine.Folder, "chain_1.omg"), change = Path.Combine(engine.Folder, "chain_2.omg");
        var drives = new DriveList();
        drives.Add(engine.LocalDrive(engine.SourceDisk));
        Assert.Equal(0, eal.CreateImage(drives, null, null, full, DiskImageEAL.CompressionTypes.NonCompression,
            DiskImageEAL.ImageTypes.UsedSectors, DiskImageEAL.ImageFormat.OODiskImage));
        Assert.Equal(0, eal.CreateIncrementalImage(full, change, DiskImageEAL.CompressionTypes.NonCompression));

        // As BackupFile.Update reads an incremental image's parents.
        using var baseInfo = ImageInformation.Create(full);
        using var info = ImageInformation.Create(change);
        // The base is named both by file name and by an ID equal to the base image's GetID text
        // parsed as a GUID.
        Assert.Equal(["chain_1.omg"], info.GetParentList());
        Assert.Equal([Guid.Parse(baseInfo.GetID())], info.GetParentListIDs());
    }

    /// <summary>
    /// Each row pairs a message code with its handler's answer and the value ToEngineAnswer must
    /// return; Cancel gives 0 for one code and 1 for another, so the mapping depends on the
    /// message.
    /// </summary>
    [Theory]
    [InlineData(7251UL, DiskImageEALStatus.ResultEnum.No, 0)]
    [InlineData(7251UL, DiskImageEALStatus.ResultEnum.Yes, 1)]
    [InlineData(25251UL, DiskImageEALStatus.ResultEnum.Cancel, 0)]
    [InlineData(99251UL, DiskImageEALStatus.ResultEnum.Cancel, 1)]
    public void QuestionAnswersReachTheEngineAsContinueOrBreak(ulong message, DiskImageEALStatus.ResultEnum answer, int engineAnswer)
    {
        // Both file-exists handlers return the same answer, so the row holds whichever of them a
        // code triggers.
        DiskImageEAL.OnImageFileExist = (string show, ref string fill) => answer;
        DiskImageEAL.OnBackupFileExist = (string show, ref string fill) => answer;
        // ProcessCallback takes the fill text by reference, so it needs a variable.
        string fill = string.Empty;

        Assert.Equal(engineAnswer, DiskImageEAL.ToEngineAnswer(DiskImageEAL.ProcessCallback(message, "target", ref fill)));
    }

    [Fact]
    public void RefusedOverwriteStopsTheImageAndAThrowingHandlerIsReported()
    {
        string image = Path.Combine(engine.Folder, "exists.img");
        File.WriteAllText(image, "keep");
        var drives = new DriveList();
        drives.Add(engine.LocalDrive(engine.SourceDisk));
        var failures = new List<string>();
        // CallbackFailed receives the failing callback's kind and exception; the event is static,
        // so the handler is removed in finally.
        Action<string, Exception> onFailure = (kind, _) => failures.Add(kind);
        DiskImageEAL.CallbackFailed += onFailure;
        DiskImageEAL.OnImageFileExist = (string show, ref string fill) => DiskImageEALStatus.ResultEnum.No;
        DiskImageEAL.OnGlobalStartProcessing = _ => throw new InvalidOperationException();
        try
        {
            // Answering No to the existing-file question makes CreateImage fail and leaves the
            // file's content untouched.
            Assert.NotEqual(0, eal.CreateImage(drives, null, null, image, DiskImageEAL.CompressionTypes.NonCompression,
                DiskImageEAL.ImageTypes.UsedSectors, DiskImageEAL.ImageFormat.OODiskImage));
            Assert.Equal("keep", File.ReadAllText(image));

            // With no handler the image is written over the existing file and succeeds, although
            // OnGlobalStartProcessing throws; CallbackFailed receives that failure with the kind
            // "status".
            DiskImageEAL.OnImageFileExist = null;
            Assert.Equal(0, eal.CreateImage(drives, null, null, image, DiskImageEAL.CompressionTypes.NonCompression,
                DiskImageEAL.ImageTypes.UsedSectors, DiskImageEAL.ImageFormat.OODiskImage));
            Assert.Contains("status", failures);
        }
        finally
        {
            DiskImageEAL.CallbackFailed -= onFailure;
        }
    }
}
