/*
 * Copies byte ranges from one physical drive to another at identical offsets. It reads each range
 * in chunks of up to 4 MiB and writes each chunk to the same position on the target. When asked,
 * it steps over all-zero 64 KiB slices instead of writing them. Progress is reported as percent
 * and cumulative bytes, but only when the integer percent changes. The target is flushed to disk
 * at the end. DiskRange describes one span, and DiskCopyPlan bundles a list of ranges with their
 * summed size and counts supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
    /// <summary>
    /// Streams byte ranges from one \\.\PhysicalDriveN handle to another in fixed-size
    /// chunks, reporting cumulative percent complete through the caller-supplied
    /// <see cref="IProgress{T}"/>.
    /// </summary>
    /// <remarks>
    /// Both handles are opened plain (no FILE_FLAG_NO_BUFFERING / OVERLAPPED), so reads
    /// and writes go through synchronous file I/O. Short reads are handled inline: the
    /// read loop continues until the requested byte count is filled or end-of-stream is
    /// observed.
    /// </remarks>
    internal static class SectorCopy
    {
        /// <summary>
        /// Copy buffer size (4 MiB).
        /// </summary>
        public const int DefaultBufferSize = 4 * 1024 * 1024;

        /// <summary>
        /// Granularity of zero detection when skipZeroChunks is enabled.
        /// </summary>
        public const int ZeroChunkSize = 64 * 1024;
        /// <summary>
        /// Copies <paramref name="totalBytes"/> bytes from offset 0 of
        /// <paramref name="sourcePhysicalPath"/> to offset 0 of
        /// <paramref name="targetPhysicalPath"/>. Reports 0..100 through
        /// <paramref name="progress"/>; the last reported value is always 100 on success.
        /// Throws <see cref="OperationCanceledException"/> when the token is cancelled,
        /// <see cref="EndOfStreamException"/> on a premature read, and
        /// <see cref="IOException"/> on any of the underlying Win32 file calls.
        /// </summary>
        public static void Copy(
            string sourcePhysicalPath,
            string targetPhysicalPath,
            ulong totalBytes,
            IProgress<(int PercentComplete, bool? IsIndeterminate)> progress,
            CancellationToken cancellationToken,
            bool skipZeroChunks = false)
        {
            // Whole-disk copy is a single range from offset 0; no bytes-progress reporter is
            // passed.
            CopyRanges(
                sourcePhysicalPath,
                targetPhysicalPath,
                new[] { new DiskRange(0, totalBytes) },
                progress,
                null,
                cancellationToken,
                skipZeroChunks);
        }

        /// <summary>
        /// Copies every supplied source range to the SAME offset on the target.
        /// </summary>
        public static void CopyRanges(
            string sourcePhysicalPath,
            string targetPhysicalPath,
            IReadOnlyList<DiskRange> ranges,
            IProgress<(int PercentComplete, bool? IsIndeterminate)> progress,
            IProgress<ulong> bytesProgress,
            CancellationToken cancellationToken,
            bool skipZeroChunks = false)
        {
            // Paths are validated before the empty-copy shortcut, so bad paths throw even when
            // there is nothing to copy.
            ValidatePhysicalPath(sourcePhysicalPath, nameof(sourcePhysicalPath));
            ValidatePhysicalPath(targetPhysicalPath, nameof(targetPhysicalPath));
            ArgumentNullException.ThrowIfNull(ranges);

            // The sum of range lengths is the denominator for every percent reported below.
            ulong totalBytes = 0;
            foreach (DiskRange range in ranges)
            {
                totalBytes += range.Length;
            }
            // With nothing to copy, no drive is opened; callers still receive a final 0 bytes and
            // 100 percent.
            if (totalBytes == 0)
            {
                bytesProgress?.Report(0);
                progress?.Report((PercentComplete: 100, IsIndeterminate: null));
                return;
            }

            using SafeFileHandle sourceHandle = VirtDiskNativeMethods.CreateFile(
                sourcePhysicalPath,
                dwDesiredAccess: VirtDiskNativeMethods.GENERIC_READ,
                dwShareMode: VirtDiskNativeMethods.FILE_SHARE_READ | VirtDiskNativeMethods.FILE_SHARE_WRITE,
                lpSecurityAttributes: IntPtr.Zero,
                dwCreationDisposition: VirtDiskNativeMethods.OPEN_EXISTING,
                dwFlagsAndAttributes: VirtDiskNativeMethods.FILE_ATTRIBUTE_NORMAL,
                hTemplateFile: IntPtr.Zero);
            if (sourceHandle.IsInvalid)
            {
                int err = Marshal.GetLastWin32Error();
                throw new IOException(
                    $"Failed to open source physical drive '{sourcePhysicalPath}' (Win32 error 0x{err:X8}).",
                    err);
            }

            using SafeFileHandle targetHandle = VirtDiskNativeMethods.CreateFile(
                targetPhysicalPath,
                dwDesiredAccess: VirtDiskNativeMethods.GENERIC_READ | VirtDiskNativeMethods.GENERIC_WRITE,
                dwShareMode: VirtDiskNativeMethods.FILE_SHARE_READ | VirtDiskNativeMethods.FILE_SHARE_WRITE,
                lpSecurityAttributes: IntPtr.Zero,
                dwCreationDisposition: VirtDiskNativeMethods.OPEN_EXISTING,
                dwFlagsAndAttributes: VirtDiskNativeMethods.FILE_ATTRIBUTE_NORMAL,
                hTemplateFile: IntPtr.Zero);
            if (targetHandle.IsInvalid)
            {
                int err = Marshal.GetLastWin32Error();
                throw new IOException(
                    $"Failed to open target physical drive '{targetPhysicalPath}' (Win32 error 0x{err:X8}).",
                    err);
            }

            using FileStream source = new FileStream(sourceHandle, FileAccess.Read, bufferSize: 1, isAsync: false);
            using FileStream target = new FileStream(targetHandle, FileAccess.ReadWrite, bufferSize: 1, isAsync: false);

            // One reusable buffer serves every chunk of every range; a chunk is never larger than
            // this.
            var buffer = new byte[DefaultBufferSize];
            ulong cumulative = 0;
            ulong skippedZeroBytes = 0;
            int lastReportedPercent = -1;
            foreach (DiskRange range in ranges)
            {
                // Both streams are moved to the range's own offset, so ranges may be given in any
                // order and with gaps between them.
                source.Position = (long)range.Offset;
                target.Position = (long)range.Offset;

                ulong remaining = range.Length;
                while (remaining > 0)
                {
                    // Cancellation is checked once per chunk, before the chunk is read, so up to
                    // one chunk is finished after a cancel request.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Example: 10 MiB remaining is read as 4 MiB, 4 MiB, then 2 MiB.
                    int toRead = remaining > (ulong)DefaultBufferSize ? DefaultBufferSize : (int)remaining;
                    int filled = 0;
                    // Short reads are accumulated until the chunk is full; a zero-byte read means
                    // the source ended before the range did.
                    while (filled < toRead)
                    {
                        int read = source.Read(buffer, filled, toRead - filled);
                        if (read <= 0)
                        {
                            // The reported offset is the absolute source position where data ran
                            // out: range start plus bytes already consumed plus bytes filled in
                            // this chunk.
                            throw new EndOfStreamException(
                                $"Unexpected end-of-stream on '{sourcePhysicalPath}' at offset {range.Offset + (range.Length - remaining) + (ulong)filled} " +
                                $"(expected {toRead - filled} more bytes).");
                        }
                        filled += read;
                    }

                    // Both branches advance the target position by exactly toRead bytes, which
                    // keeps it aligned with the source position.
                    if (skipZeroChunks)
                    {
                        skippedZeroBytes += (ulong)WriteSkippingZeroChunks(target, buffer, toRead);
                    }
                    else
                    {
                        target.Write(buffer, 0, toRead);
                    }
                    remaining -= (ulong)toRead;
                    cumulative += (ulong)toRead;

                    // Cumulative bytes over all ranges, not per range. For example, 4 MiB of 10
                    // MiB gives 40, then 80, then 100 after the final chunk.
                    int percent = (int)((cumulative * 100) / totalBytes);
                    // Reporting only on a change of percent limits callbacks to about 101 per
                    // copy, and bytesProgress is reported in the same step.
                    if (percent != lastReportedPercent)
                    {
                        lastReportedPercent = percent;
                        bytesProgress?.Report(cumulative);
                        progress?.Report((PercentComplete: percent, IsIndeterminate: null));
                    }
                }
            }
            // flushToDisk asks the OS to commit written data to the device before the method
            // returns.
            target.Flush(flushToDisk: true);
            VirtualDiskLog.Info($"SectorCopy v0 completed: source='{sourcePhysicalPath}' target='{targetPhysicalPath}' " +
                $"bytes={cumulative}" + (skipZeroChunks ? $" skippedZeroBytes={skippedZeroBytes}" : string.Empty));
        }

        /// <summary>
        /// Writes <paramref name="count"/> buffer bytes to <paramref name="target"/>,
        /// but first checks them in <see cref="ZeroChunkSize"/> slices: an all-zero
        /// slice is stepped over with <see cref="Stream.Seek"/> instead of written,
        /// which leaves the destination bytes untouched. Returns the number of
        /// bytes that were skipped.
        /// </summary>
        internal static int WriteSkippingZeroChunks(Stream target, byte[] buffer, int count)
        {
            int skipped = 0;
            // Slices are taken from the start of the buffer. For example, a count of 100 KiB is
            // checked as one 64 KiB slice and one 36 KiB slice.
            for (int pos = 0; pos < count; pos += ZeroChunkSize)
            {
                // The final slice may be shorter than ZeroChunkSize when count is not a multiple
                // of it.
                int len = Math.Min(ZeroChunkSize, count - pos);
                if (IsAllZero(buffer, pos, len))
                {
                    // Seeking forward keeps the stream position where a write would have left it,
                    // so later slices land at the right offset.
                    target.Seek(len, SeekOrigin.Current);
                    skipped += len;
                }
                else
                {
                    target.Write(buffer, pos, len);
                }
            }
            return skipped;
        }

        /// <summary>
        /// IndexOfAnyExcept returns a negative result when every byte is zero; a zero-length range
        /// therefore counts as all zero.
        /// </summary>
        internal static bool IsAllZero(byte[] buffer, int offset, int count)
            => new ReadOnlySpan<byte>(buffer, offset, count).IndexOfAnyExcept((byte)0) < 0;

        private static readonly Regex PhysicalDriveRegex = new Regex(
            "^\\\\\\\\\\.\\\\PhysicalDrive(0|[1-9][0-9]{0,5})$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Same checks as the geometry reader, but the caller's parameter name is reported so
        /// source and target errors can be told apart.
        /// </summary>
        private static void ValidatePhysicalPath(string physicalPath, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(physicalPath))
                throw new ArgumentException("Physical path must not be null or empty.", parameterName);
            if (!PhysicalDriveRegex.IsMatch(physicalPath))
                throw new ArgumentException($"Only \\\\.\\PhysicalDriveN paths are accepted (got '{physicalPath}').", parameterName);
        }
    }

    /// <summary>
    /// A contiguous byte span on a disk, given as start offset and length.
    /// </summary>
    internal readonly record struct DiskRange(ulong Offset, ulong Length)
    {
        /// <summary>
        /// Exclusive end: a range at offset 512 with length 1024 ends at 1536.
        /// </summary>
        public ulong End => Offset + Length;
    }

    /// <summary>
    /// Holds a list of ranges to copy together with figures stored exactly as the caller supplies
    /// them; only BytesToCopy is derived here.
    /// </summary>
    internal sealed class DiskCopyPlan
    {
        public DiskCopyPlan(
            IReadOnlyList<DiskRange> ranges,
            ulong allocatedBytes,
            int mappedVolumes,
            int unmappedVolumes)
        {
            Ranges = ranges;
            AllocatedBytes = allocatedBytes;
            MappedVolumes = mappedVolumes;
            UnmappedVolumes = unmappedVolumes;

            // BytesToCopy is the summed length of all ranges, the same total that CopyRanges
            // computes for its percent reporting.
            ulong bytes = 0;
            foreach (DiskRange range in ranges)
            {
                bytes += range.Length;
            }
            BytesToCopy = bytes;
        }

        public IReadOnlyList<DiskRange> Ranges { get; }
        public ulong BytesToCopy { get; }
        public ulong AllocatedBytes { get; }
        public int MappedVolumes { get; }
        public int UnmappedVolumes { get; }

        /// <summary>
        /// A single range covering the whole disk, with the allocated-byte and volume counts left
        /// at zero.
        /// </summary>
        public static DiskCopyPlan WholeDisk(ulong diskLength)
            => new DiskCopyPlan(new[] { new DiskRange(0, diskLength) }, allocatedBytes: 0, mappedVolumes: 0, unmappedVolumes: 0);
    }
}
