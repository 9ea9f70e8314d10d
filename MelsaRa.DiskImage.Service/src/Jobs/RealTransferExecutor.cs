/*
 * Copies one image file into a checked local or UNC folder on a thread-pool thread, reporting
 * progress to the job manager and entries to the job log. Execute resolves source and destination
 * and stores a TransferStatusDto under the job id, which GetTransferStatusAsync reads. Copy then
 * streams the file into a ".part" file while hashing it, and the part is renamed to the target.
 * With verification on, the target is hashed again and compared, and a mismatch deletes the copy
 * and throws. Deleting the source comes last, and its failure only logs a warning.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Service.Security;
using MelsaRa.DiskImage.Service.Settings;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Copies an image file into the folder a transfer names (local or UNC), with job progress and
/// job log entries. The copy is written under a temporary name and renamed once complete;
/// verification reads it back and compares its SHA-256 with the one taken while copying.
/// </summary>
public sealed class RealTransferExecutor : ITransferExecutor
{
    /// <summary>
    /// 1 MiB, used for both FileStream buffers and for the read buffer in Copy.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    /// <summary>
    /// Minimum gap between progress reports. The chunk that reaches the total is reported
    /// regardless of this gap.
    /// </summary>
    private static readonly TimeSpan ProgressThrottle = TimeSpan.FromMilliseconds(500);

    private readonly IJobManager _jobManager;
    private readonly IJobLogStore _logStore;
    private readonly SecurityValidator _securityValidator;
    private readonly ServiceCredentialManager _credentialManager;
    private readonly ILogger<RealTransferExecutor> _logger;
    /// <summary>
    /// Status per job id, written by Execute and read by GetTransferStatusAsync. Nothing in this
    /// class removes an entry, so a failed job keeps its last byte counts.
    /// </summary>
    private readonly ConcurrentDictionary<string, TransferStatusDto> _transfers = new();

    public RealTransferExecutor(IJobManager jobManager, IJobLogStore logStore, SecurityValidator securityValidator,
        ServiceCredentialManager credentialManager, ILogger<RealTransferExecutor> logger)
    {
        _jobManager = jobManager;
        _logStore = logStore;
        _securityValidator = securityValidator;
        _credentialManager = credentialManager;
        _logger = logger;
    }

    /// <summary>
    /// The checked source file of a transfer; a source on a share is connected with its stored
    /// credential first.
    /// </summary>
    /// <exception cref="InvalidOperationException">The source is not allowed, not reachable or missing.</exception>
    public static string ResolveSource(StartTransferRequestDto request, SecurityValidator securityValidator,
        ServiceCredentialManager credentialManager)
    {
        // The destination validator is also used for the source. Null means the path was rejected,
        // and kind tells whether a share connection is needed.
        string? source = securityValidator.ValidateDestinationPath(request.SourceImagePath, out SecurityValidator.DestinationKind kind)
            ?? throw new InvalidOperationException(
                $"The transfer source '{request.SourceImagePath}' is not valid for the background service.");
        // Only UNC paths get a share connection, and it is made before File.Exists so that the
        // existence check can reach the share.
        if (kind == SecurityValidator.DestinationKind.Unc && !credentialManager.ConnectWithStoredCredentials(source))
            throw new InvalidOperationException($"Could not connect to the network location of '{source}'.");
        if (!File.Exists(source))
            throw new InvalidOperationException($"The file to transfer '{source}' was not found.");
        return source;
    }

    /// <summary>
    /// Task.Run gets CancellationToken.None so the work always starts. The job token is only
    /// observed inside Copy and HashFile, and any exception from Execute faults the returned task.
    /// </summary>
    public Task ExecuteAsync(string jobId, StartTransferRequestDto request, CancellationToken cancellationToken)
        => Task.Run(() => Execute(jobId, request, cancellationToken), CancellationToken.None);

    /// <summary>
    /// Returns null for an unknown job id. Otherwise it returns the same object Execute keeps
    /// updating, so callers see byte counts and rate change during the copy.
    /// </summary>
    public Task<TransferStatusDto?> GetTransferStatusAsync(string jobId, CancellationToken cancellationToken = default)
        => Task.FromResult(_transfers.TryGetValue(jobId, out TransferStatusDto? status) ? status : null);

    /// <summary>
    /// Every check that can refuse the job runs before anything is written at the destination.
    /// </summary>
    private void Execute(string jobId, StartTransferRequestDto request, CancellationToken cancellationToken)
    {
        string source = ResolveSource(request, _securityValidator, _credentialManager);
        string folder = _securityValidator.ValidateDestinationPath(request.DestinationPath, out SecurityValidator.DestinationKind kind)
            ?? throw new InvalidOperationException(
                $"The transfer destination '{request.DestinationPath}' is not valid for the background service.");
        if (kind == SecurityValidator.DestinationKind.Unc && !_credentialManager.ConnectWithStoredCredentials(folder))
            throw new InvalidOperationException(
                $"Could not connect to the network destination '{folder}'. Verify the share credentials are stored and correct.");

        // The target keeps the source's file name. For example, a\b\disk.img copied into
        // \\srv\share becomes \\srv\share\disk.img.
        string target = Path.Combine(folder, Path.GetFileName(source));
        // Existence is checked before copying. When overwriting is allowed, the later File.Move
        // with overwrite:true replaces the old file.
        if (File.Exists(target) && !request.OverwriteExisting)
            throw new InvalidOperationException($"'{target}' already exists and the transfer may not overwrite it.");

        long total = new FileInfo(source).Length;
        var status = new TransferStatusDto
        {
            JobId = jobId,
            SourceImagePath = source,
            DestinationPath = target,
            DestinationAvailable = true,
            TotalBytes = total,
            MaxRetries = request.RetryPolicy?.MaxRetries ?? new RetryPolicyDto().MaxRetries
        };
        // The status is published before the copy starts, so a status query during the copy finds
        // it.
        _transfers[jobId] = status;
        AppendLog(jobId, JobLogLevel.Information, $"Copying '{source}' to '{folder}' ({total} bytes).");

        // Creates the folder and any missing parents, and does nothing when it already exists.
        Directory.CreateDirectory(folder);
        // The target name only appears after Copy has written and flushed all data, because the
        // rename happens after that.
        string partial = target + ".part";
        string sha256;
        try
        {
            // Copy writes into the part file and returns the upper-case hex SHA-256 of the bytes
            // read from the source.
            sha256 = Copy(jobId, source, partial, total, status, cancellationToken);
            File.Move(partial, target, overwrite: true);
        }
        catch
        {
            // On any failure, including cancellation, the part file is removed best-effort and the
            // original exception is rethrown unchanged.
            TryDelete(partial);
            throw;
        }

        if (request.VerifyAfterTransfer)
        {
            // Re-reads the renamed target from disk, so the check covers what was actually stored
            // and not the copy buffer.
            string copied = Convert.ToHexString(HashFile(target, cancellationToken));
            // Verified stays unset when verification is off; it only becomes true or false here.
            status.Verified = string.Equals(copied, sha256, StringComparison.OrdinalIgnoreCase);
            if (status.Verified != true)
            {
                TryDelete(target);
                throw new InvalidOperationException($"The copy of '{Path.GetFileName(source)}' does not match the file (checksum differs); it was removed again.");
            }
            AppendLog(jobId, JobLogLevel.Information, "Copy verified: the checksum matches the file.");
        }

        _logger.LogInformation("Transfer job {JobId} copied {Bytes} bytes to {Target}", jobId, total, target);
        AppendLog(jobId, JobLogLevel.Information, $"Copy completed: '{target}'.", "SHA-256: " + sha256);
        // The source is deleted only after the copy, and the verification if requested, have
        // succeeded. A failed delete is logged as a warning and does not fail the job.
        if (request.DeleteSourceAfterTransfer)
        {
            try
            {
                File.Delete(source);
                AppendLog(jobId, JobLogLevel.Information, "Deleted the source after the copy, as configured.", source);
            }
            catch (Exception ex)
            {
                AppendLog(jobId, JobLogLevel.Warning, "The copy succeeded but the source could not be deleted.", source + ": " + ex.Message);
            }
        }
    }

    /// <summary>Copies with progress reports and returns the SHA-256 of what was read.</summary>
    private string Copy(string jobId, string source, string target, long total, TransferStatusDto status,
        CancellationToken cancellationToken)
    {
        // The hash is fed the same buffer that was written, so the checksum describes the source
        // as it was read.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The source allows other readers. The output is opened with FileShare.None, so nothing
        // else can open the part file while it is written.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
        using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize);
        byte[] buffer = new byte[BufferSize];
        var started = System.Diagnostics.Stopwatch.StartNew();
        DateTime lastReport = DateTime.MinValue;
        long copied = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is checked after each read and before that chunk is written.
            cancellationToken.ThrowIfCancellationRequested();
            output.Write(buffer, 0, read);
            hash.AppendData(buffer, 0, read);
            copied += read;
            status.BytesTransferred = copied;
            double seconds = started.Elapsed.TotalSeconds;
            // The rate stays 0 for the first half second to avoid wild early values. For example,
            // 64 MiB copied after 2 s gives 67108864 / 2 = 33554432 bytes per second.
            status.TransferRateBytesPerSecond = seconds > 0.5 ? (long)(copied / seconds) : 0;
            // copied >= total forces a report on the last chunk, so 100 percent is always sent for
            // a non-empty file. An empty file never enters the loop, so it gets no report.
            if (copied >= total || DateTime.UtcNow - lastReport >= ProgressThrottle)
            {
                lastReport = DateTime.UtcNow;
                // The returned task is discarded so the copy does not wait on the job manager. The
                // clamp keeps the percentage at 100 if the file grew past its measured length.
                _ = _jobManager.UpdateProgressAsync(jobId, new OperationProgressDto
                {
                    PercentComplete = total > 0 ? Math.Clamp(copied * 100.0 / total, 0, 100) : 100,
                    CurrentPhase = "Copying",
                    BytesProcessed = copied,
                    TotalBytes = total,
                    CurrentFile = source,
                    SpeedBytesPerSecond = status.TransferRateBytesPerSecond > 0 ? status.TransferRateBytesPerSecond : null
                }, CancellationToken.None);
            }
        }
        // flushToDisk asks the OS to write the data to the device before the rename makes the
        // target visible.
        output.Flush(flushToDisk: true);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static byte[] HashFile(string path, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
        // Waits synchronously on the async hash because the caller already runs on a pool thread.
        // Cancellation aborts the read.
        return SHA256.HashDataAsync(stream, cancellationToken).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Best-effort delete; any exception is swallowed so it cannot hide the error that led here.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Blocks until the entry is appended. CancellationToken.None lets entries still be written
    /// after the job token has been cancelled.
    /// </summary>
    private void AppendLog(string jobId, JobLogLevel level, string message, string? details = null)
        => _logStore.AppendAsync(jobId,
            new JobLogEntryDto { TimestampUtc = DateTime.UtcNow, Level = level, Message = message, Details = details },
            CancellationToken.None).GetAwaiter().GetResult();
}
