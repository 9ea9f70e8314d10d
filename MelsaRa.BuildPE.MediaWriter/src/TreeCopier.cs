using MelsaRa.BuildPE.MediaWriter.Models;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// Copies the image's files onto the prepared volume.
/// </summary>
internal static class TreeCopier
{
    private const double From = 0.15, To = 0.90;

    /// <summary>Copies every file below <paramref name="source"/> except the relative paths in <paramref name="excluded"/>.</summary>
    internal static void CopyTree(string source, string destination, ulong totalBytes, ISet<string> excluded,
        IProgress<WriteProgress>? progress, CancellationToken ct)
    {
        ulong done = 0;
        foreach (var file in new DirectoryInfo(source).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(source, file.FullName);
            if (excluded.Contains(relative))
                continue;

            string target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            file.CopyTo(target, overwrite: true);
            // Files copied from a read-only image carry the read-only attribute.
            File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
            done += (ulong)file.Length;
            progress?.Report(new WriteProgress
            {
                Stage = WriteStage.CopyingFiles,
                Message = $"Copying {relative}",
                OverallFraction = From + (To - From) * (totalBytes == 0 ? 1.0 : Math.Min(1.0, done / (double)totalBytes)),
                BytesProcessed = done,
                BytesTotal = totalBytes,
            });
        }
    }
}
