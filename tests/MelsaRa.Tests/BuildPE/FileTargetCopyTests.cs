/*
 * Tests the file copy behind the ISO and WIM targets in a temporary folder. Because xUnit creates
 * a new instance for each test, every test gets a fresh folder, which Dispose deletes. Collect
 * keeps every progress report so the test can check the last one.
 */
using MelsaRa.BuildPE.MediaWriter;

namespace MelsaRa.Tests.BuildPE;

public sealed class FileTargetCopyTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("filetargetcopy").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private sealed class Collect : IProgress<WriteProgress>
    {
        public readonly List<WriteProgress> Reports = [];
        public void Report(WriteProgress value) => Reports.Add(value);
    }

    [Fact]
    public void IsoFileWriter_CopiesTheIsoIntoANewFolderByteForByte()
    {
        string iso = Path.Combine(folder, "canonical.iso");
        // The file is 3 MiB plus 17 bytes, filled with i * 7 wrapped into a byte. The size is not
        // a whole number of MiB, and a dropped or misplaced tail shows up as a mismatch.
        byte[] content = Enumerable.Range(0, 3 * 1024 * 1024 + 17).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(iso, content);
        // The "out" folder does not exist yet, so the writer must create it.
        string destination = Path.Combine(folder, "out", "rescue.iso");
        var progress = new Collect();

        new IsoFileWriter().Write(new MediaRequest { Target = MediaTarget.IsoFile, IsoPath = iso, DestinationPath = destination }, progress);

        Assert.Equal(content, File.ReadAllBytes(destination));
        // The last report must be complete, with the fraction at 1.0 and every byte counted.
        Assert.Equal(1.0, progress.Reports[^1].OverallFraction);
        Assert.Equal((ulong)content.Length, progress.Reports[^1].BytesProcessed);
        // Only rescue.iso is left in the new folder, so no temporary or partial file remains.
        Assert.Equal(new[] { "rescue.iso" }, Directory.GetFiles(Path.Combine(folder, "out")).Select(Path.GetFileName));
    }

    [Fact]
    public void Copy_LeavesTheDestinationAloneOnTheSamePathAndOnCancel()
    {
        string wim = Path.Combine(folder, "boot.wim");
        File.WriteAllBytes(wim, new byte[] { 1, 2, 3 });

        // The destination is the source itself, reached through "." and in other letter case. The
        // source bytes must come through unchanged.
        FileTargetCopy.Copy(wim, Path.Combine(folder, ".", "BOOT.WIM"), "boot image", null, default);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(wim));

        string destination = Path.Combine(folder, "copy.wim");
        File.WriteAllBytes(destination, new byte[] { 9 });
        // A token that is already cancelled makes Copy throw, and the existing destination keeps
        // its single byte.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            FileTargetCopy.Copy(wim, destination, "boot image", null, new CancellationToken(true)));
        Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(destination));
        // Only boot.wim and copy.wim remain, so the cancelled copy left no extra file.
        Assert.Equal(2, Directory.GetFiles(folder).Length);

        // A missing source gives FileNotFoundException, and a blank destination of " " gives
        // ArgumentException.
        Assert.Throws<FileNotFoundException>(() => FileTargetCopy.Copy(Path.Combine(folder, "missing.wim"), destination, "boot image", null, default));
        Assert.Throws<ArgumentException>(() => FileTargetCopy.Copy(wim, " ", "boot image", null, default));
    }
}
