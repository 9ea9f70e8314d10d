using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.Tests.EAL;

[Collection("EAL engine")]
public sealed class DiskImageEALTests(EalEngineFixture engine) : IDisposable
{
    private readonly DiskImageEAL eal = engine.Eal;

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
        DiskImageEAL.OnAllProgress = status => { overall.Add(status.Status); return DiskImageEALStatus.ResultEnum.Success; };
        DiskImageEAL.OnProcessUsedSectors = status => { partBytes = status.LargeValue; return DiskImageEALStatus.ResultEnum.Success; };

        Assert.Equal(0, eal.CreateImage(drives, null, null, image, DiskImageEAL.CompressionTypes.NonCompression,
            DiskImageEAL.ImageTypes.UsedSectors, DiskImageEAL.ImageFormat.OODiskImage));
        Assert.Equal(100UL, overall[^1]);
        Assert.Equal((ulong)new FileInfo(engine.SourceDisk).Length, partBytes);
        Assert.Equal(0, eal.ValidateImage(image));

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
        using (var file = new FileStream(image, FileMode.Open))
        {
            file.Position = file.Length / 2;
            file.WriteByte((byte)(file.ReadByte() ^ 0xFF));
        }

        Assert.NotEqual(0, eal.ValidateImage(image));
        Assert.Contains("check value", eal.GetImageErrorInformation());
        Assert.Equal(DiskImageEAL.EngineErrors.ENGINE_ERROR_IMAGEFILE_INVALID, DiskImageEAL.GetEngineError());
    }

    [Theory]
    [InlineData(SilentEngineErrorPolicy.Ignore, 0, false)]
    [InlineData(SilentEngineErrorPolicy.Report, 0, true)]
    [InlineData(SilentEngineErrorPolicy.Fail, unchecked((int)0xC0000001), true)]
    public void SuccessWithRecordedEngineErrorFollowsThePolicy(SilentEngineErrorPolicy policy, int expected, bool raised)
    {
        // The stand-in records an error but reports success for an image of nothing.
        DiskImageEAL.SilentEngineErrorHandling = policy;
        SilentEngineError seen = null;
        Action<SilentEngineError> handler = error => seen = error;
        DiskImageEAL.SilentEngineErrorDetected += handler;
        try
        {
            int result = eal.CreateImage(new DriveList(), null, null, Path.Combine(engine.Folder, $"empty-{policy}.img"),
                DiskImageEAL.CompressionTypes.NonCompression, DiskImageEAL.ImageTypes.UsedSectors, DiskImageEAL.ImageFormat.OODiskImage);

            Assert.Equal(expected, result);
            Assert.Equal(raised, seen != null);
            if (raised)
            {
                Assert.Equal("CreateImage", seen.Operation);
                Assert.Contains("no source objects", seen.ErrorText);
                Assert.Same(seen, DiskImageEAL.LastSilentEngineError);
            }
        }
        finally
        {
            DiskImageEAL.SilentEngineErrorDetected -= handler;
        }
    }

    [Theory]
    [InlineData(7251UL, DiskImageEALStatus.ResultEnum.No, 0)]
    [InlineData(7251UL, DiskImageEALStatus.ResultEnum.Yes, 1)]
    [InlineData(25251UL, DiskImageEALStatus.ResultEnum.Cancel, 0)]
    [InlineData(99251UL, DiskImageEALStatus.ResultEnum.Cancel, 1)]
    public void QuestionAnswersReachTheEngineAsContinueOrBreak(ulong message, DiskImageEALStatus.ResultEnum answer, int engineAnswer)
    {
        DiskImageEAL.OnImageFileExist = (string show, ref string fill) => answer;
        DiskImageEAL.OnBackupFileExist = (string show, ref string fill) => answer;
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
        Action<string, Exception> onFailure = (kind, _) => failures.Add(kind);
        DiskImageEAL.CallbackFailed += onFailure;
        DiskImageEAL.OnImageFileExist = (string show, ref string fill) => DiskImageEALStatus.ResultEnum.No;
        DiskImageEAL.OnGlobalStartProcessing = _ => throw new InvalidOperationException();
        try
        {
            Assert.NotEqual(0, eal.CreateImage(drives, null, null, image, DiskImageEAL.CompressionTypes.NonCompression,
                DiskImageEAL.ImageTypes.UsedSectors, DiskImageEAL.ImageFormat.OODiskImage));
            Assert.Equal("keep", File.ReadAllText(image));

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
