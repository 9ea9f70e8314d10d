using MelsaRa.BuildPE.MediaWriter.Models;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// The one copier both <see cref="IsoFileWriter"/> and <see cref="WimFileWriter"/> share.
/// Internal: it exists to stop the same validation being maintained twice, not because callers ask for it.
/// </summary>
internal static class FileTargetCopy
{
    /// <summary>1 MiB. Large enough that a 500 MiB boot.wim is not chunked into hundreds of tiny writes.</summary>
    private const int BufferSize = 1024 * 1024;

    internal static void Copy(string source, string destination, string what, IProgress<WriteProgress>? progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(source))
            throw new ArgumentException($"The {what} to copy was not specified.");
        if (string.IsNullOrWhiteSpace(destination))
            throw new ArgumentException($"No destination was given for the {what}.");
        if (!File.Exists(source))
            throw new FileNotFoundException($"The {what} to copy does not exist.", source);

        // Both paths are made absolute so that relative and absolute spellings of the same file
        // compare equal below.
        string sourceFull = Path.GetFullPath(source);
        string destinationFull = Path.GetFullPath(destination);

        // The comparison ignores case because Windows paths do; copying a file onto itself would
        // otherwise open it twice and fail or truncate it.
        if (string.Equals(sourceFull, destinationFull, StringComparison.OrdinalIgnoreCase))
        {
            // Already where it needs to be: a rebuild onto the same path. Nothing to copy.
            Report(progress, $"The {what} is already at {destinationFull}", 1.0, (ulong)new FileInfo(sourceFull).Length, (ulong)new FileInfo(sourceFull).Length);
            return;
        }

        string? folder = Path.GetDirectoryName(destinationFull);
        // A root such as "C:\" has no parent folder, so it is refused as a destination.
        if (string.IsNullOrEmpty(folder))
            throw new ArgumentException($"'{destination}' is not a file path.");
        Directory.CreateDirectory(folder);

        // Atomic replace: a failure mid-copy must never leave a truncated file at the destination, because a
        // half-written boot.wim there is worse than none — a caller that checks existence will treat it as valid.
        string temporary = Path.Combine(folder, "." + Path.GetFileName(destinationFull) + ".partial-" + Guid.NewGuid().ToString("N")[..8]);
        // Read once before copying; a zero-length source reports a fraction of 1.0 rather than
        // dividing by zero.
        ulong total = (ulong)new FileInfo(sourceFull).Length;

        try
        {
            using (var input = new FileStream(sourceFull, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize))
            {
                var buffer = new byte[BufferSize];
                ulong copied = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each read, so cancellation takes effect within one 1 MiB chunk
                    // and lands in the cleanup below.
                    ct.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    copied += (ulong)read;
                    Report(progress, $"Copying the {what} to {destinationFull}",
                           total == 0 ? 1.0 : copied / (double)total, copied, total);
                }
                // Both streams are closed BEFORE the move, so the renamed file is complete.
            }

            // The rename happens only after a full copy, so the destination holds either the old
            // file or the complete new one.
            File.Move(temporary, destinationFull, overwrite: true);
        }
        catch
        {
            try
            {
                // Deleting the temporary file is best effort; its own failure must not hide the
                // original exception, which is rethrown.
                File.Delete(temporary);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private static void Report(IProgress<WriteProgress>? progress, string message, double fraction, ulong done, ulong total)
    {
        progress?.Report(new WriteProgress
        {
            Stage = WriteStage.CopyingFiles,
            Message = message,
            OverallFraction = fraction,
            BytesProcessed = done,
            BytesTotal = total,
        });
    }
}
