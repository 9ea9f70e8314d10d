using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Service.Jobs;
using MelsaRa.DiskImage.Service.Security;
using MelsaRa.DiskImage.Service.Settings;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Uploads an image file to the S3 or WebDAV destination a transfer names, with job progress and
/// job log entries. The file is stored under the name it has on this machine.
///
/// Verification reads back the size the destination records and, when that server keeps one, the
/// checksum the upload stored. A destination that keeps no checksum is verified by size and logged
/// as such.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CloudTransferExecutor : ITransferExecutor
{
    /// <summary>
    /// Only the 32 most recent transfers keep a status that can be queried; older ones are dropped
    /// in TrackStatus.
    /// </summary>
    private const int StatusHistoryLimit = 32;

    /// <summary>
    /// How often progress reaches the job manager; the last report of an upload is always sent.
    /// </summary>
    private static readonly TimeSpan ProgressThrottle = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// How recently a destination has had its unfinished uploads looked through, so the same
    /// listing is not repeated for every upload.
    /// </summary>
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromDays(1);

    private readonly IJobManager _jobManager;
    private readonly IJobLogStore _logStore;
    private readonly SecurityValidator _securityValidator;
    private readonly ServiceCredentialManager _credentialManager;
    private readonly IRemoteStoreFactory _stores;
    private readonly CloudUploadResumeStore? _resumeStore;
    private readonly ILogger<CloudTransferExecutor> _logger;
    /// <summary>
    /// Keyed by display location without regard to case, so the same destination written in
    /// different case shares one cleanup time.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastCleanup =
        new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TransferStatusDto> _transfers =
        new ConcurrentDictionary<string, TransferStatusDto>();
    private readonly ConcurrentQueue<string> _statusOrder = new ConcurrentQueue<string>();

    public CloudTransferExecutor(IJobManager jobManager, IJobLogStore logStore,
        SecurityValidator securityValidator, ServiceCredentialManager credentialManager,
        IRemoteStoreFactory stores, ILogger<CloudTransferExecutor> logger,
        CloudUploadResumeStore? resumeStore = null)
    {
        _jobManager = jobManager;
        _logStore = logStore;
        _securityValidator = securityValidator;
        _credentialManager = credentialManager;
        _stores = stores;
        _resumeStore = resumeStore;
        _logger = logger;
    }

    /// <summary>
    /// Takes the work off the task starting the job: an upload can take hours, and the caller
    /// must not wait for it.
    /// </summary>
    public Task ExecuteAsync(string jobId, StartTransferRequestDto request, CancellationToken cancellationToken)
        => Task.Run(() => Execute(jobId, request, cancellationToken), CancellationToken.None);

    private void Execute(string jobId, StartTransferRequestDto request, CancellationToken cancellationToken)
    {
        RemoteDestinationDto destination = request.Remote
            ?? throw new InvalidOperationException("The transfer names no S3 or WebDAV destination.");
        string sourcePath = RealTransferExecutor.ResolveSource(request, _securityValidator, _credentialManager);
        string name = Path.GetFileName(sourcePath);
        string target = destination.ToDisplayLocation();
        // The size is read once before the upload begins; later verification compares against this
        // value.
        long totalBytes = new FileInfo(sourcePath).Length;

        TransferStatusDto status = new TransferStatusDto
        {
            JobId = jobId,
            SourceImagePath = sourcePath,
            DestinationPath = target + "/" + name,
            DestinationAvailable = true,
            TotalBytes = totalBytes,
            MaxRetries = request.RetryPolicy?.MaxRetries ?? new RetryPolicyDto().MaxRetries
        };
        TrackStatus(jobId, status);

        AppendLog(jobId, JobLogLevel.Information, $"Uploading '{sourcePath}' to '{target}' ({totalBytes} bytes).",
            request.VerifyAfterTransfer ? "verification after upload: on (size and SHA-256)" : "verification after upload: off");
        using (IChecksummedFileStore store = _stores.Open(destination))
        {
            store.EnsureAvailable(cancellationToken);
            UploadProgress progress = new UploadProgress(this, jobId, status);
            // Returning false stops the store's upload, so a cancellation takes effect at the next
            // progress report.
            FileStoreProgress report = (sent, total) => progress.Report(sent, total) && !cancellationToken.IsCancellationRequested;

            string sha256;
            // Resuming needs both a store that supports it and a resume store; if either is
            // missing, the whole file is uploaded again.
            if (store is IResumableFileStore resumable && _resumeStore != null)
            {
                RemoveStaleUploads(jobId, resumable, target);
                UploadResume resume = new UploadResume(
                    _resumeStore.Get(target, name, sourcePath),
                    state => _resumeStore.Save(target, name, sourcePath, state));
                sha256 = resumable.WriteFileResumable(sourcePath, name, request.OverwriteExisting, resume, report, cancellationToken);
                if (resume.ResumedBytes > 0)
                    AppendLog(jobId, JobLogLevel.Information,
                        $"Went on with the upload an earlier attempt left unfinished: {resume.ResumedBytes} of {totalBytes} bytes were already there.");
            }
            else
            {
                sha256 = store.WriteFileWithSha256(sourcePath, name, request.OverwriteExisting, report, cancellationToken);
            }
            // Set after the write returns, because the last progress report may have been
            // throttled away or never sent.
            status.BytesTransferred = totalBytes;

            if (request.VerifyAfterTransfer)
                Verify(jobId, store, name, totalBytes, sha256, status, cancellationToken);

            _logger.LogInformation("Transfer job {JobId} uploaded {Bytes} bytes to {Target}.", jobId, totalBytes, target);
            AppendLog(jobId, JobLogLevel.Information, $"Upload completed: '{name}' in '{target}'.", "SHA-256: " + sha256);

            // Comes after Verify, which throws on a mismatch, so a failed verification never
            // deletes the source.
            if (request.DeleteSourceAfterTransfer)
                DeleteSource(jobId, sourcePath);
        }
    }

    /// <summary>
    /// Aborts unfinished uploads older than the resume store's maximum age, at most once per
    /// cleanup interval and destination. Never fails the upload: an error is only logged.
    /// </summary>
    private void RemoveStaleUploads(string jobId, IResumableFileStore store, string target)
    {
        DateTime now = DateTime.UtcNow;
        if (_lastCleanup.TryGetValue(target, out DateTime last) && now - last < CleanupInterval)
            return;
        // The time is recorded before the attempt, so a cleanup that fails is not retried until
        // the interval has passed.
        _lastCleanup[target] = now;
        try
        {
            int removed = store.AbortIncompleteUploads(CloudUploadResumeStore.MaxAge);
            if (removed > 0)
                AppendLog(jobId, JobLogLevel.Information,
                    $"Removed {removed} unfinished upload(s) older than {CloudUploadResumeStore.MaxAge.TotalDays:0} days from '{target}'.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Transfer job {JobId}: could not remove old unfinished uploads from {Target}", jobId, target);
        }
    }

    /// <summary>
    /// Reads the uploaded file back. A size that differs from the file, or a checksum the server
    /// kept that is not the file's, means the copy is worthless: it is removed, the job fails and the
    /// source is not deleted. When the server keeps no checksum, that is logged rather than passed
    /// off as a check.
    /// </summary>
    private void Verify(string jobId, IChecksummedFileStore store, string name, long totalBytes, string sha256,
        TransferStatusDto status, CancellationToken cancellationToken)
    {
        FileStoreEntry? entry = store.GetEntry(name, cancellationToken);
        string? problem = entry == null ? "the destination does not list it"
            : entry.Length != totalBytes ? $"the destination holds {entry.Length} bytes, {totalBytes} were sent"
            : null;
        // The checksum is only asked for when the size already matches.
        string? storedSha256 = problem == null ? store.GetStoredSha256(name, cancellationToken) : null;
        if (problem == null && storedSha256 != null &&
            !string.Equals(storedSha256, sha256, StringComparison.OrdinalIgnoreCase))
            problem = "its checksum differs from the file's";
        if (problem != null)
        {
            status.Verified = false;
            TryDelete(jobId, store, name);
            throw new InvalidOperationException($"The uploaded copy of '{name}' does not match the file ({problem}); it was removed again.");
        }
        status.Verified = true;
        AppendLog(jobId, JobLogLevel.Information,
            storedSha256 != null
                ? "Upload verified: size and checksum match the file."
                : "Upload verified by size: the server keeps no checksum with the file.");
    }

    private void TryDelete(string jobId, IChecksummedFileStore store, string name)
    {
        try
        {
            // Uses CancellationToken.None so the bad copy is still removed even when the job was
            // cancelled.
            store.DeleteFile(name, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Transfer job {JobId}: could not remove the mismatching upload {Name}", jobId, name);
            AppendLog(jobId, JobLogLevel.Warning, "The mismatching upload could not be removed.", name + ": " + ex.Message);
        }
    }

    private void DeleteSource(string jobId, string sourcePath)
    {
        try
        {
            File.Delete(sourcePath);
            AppendLog(jobId, JobLogLevel.Information, "Deleted the source after the upload, as configured.", sourcePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Transfer job {JobId}: could not delete the source {Source} after the upload", jobId, sourcePath);
            AppendLog(jobId, JobLogLevel.Warning, "The upload succeeded but the source could not be deleted.",
                sourcePath + ": " + ex.Message);
        }
    }

    private void TrackStatus(string jobId, TransferStatusDto status)
    {
        if (_transfers.TryAdd(jobId, status))
            _statusOrder.Enqueue(jobId);
        else
            _transfers[jobId] = status;
        // The current job is never evicted here, even when it is the oldest; it is dequeued
        // without being removed.
        while (_statusOrder.Count > StatusHistoryLimit && _statusOrder.TryDequeue(out string? oldest))
            if (!string.Equals(oldest, jobId, StringComparison.Ordinal))
                _transfers.TryRemove(oldest, out _);
    }

    public Task<TransferStatusDto?> GetTransferStatusAsync(string jobId, CancellationToken cancellationToken = default)
    {
        _transfers.TryGetValue(jobId, out TransferStatusDto? status);
        return Task.FromResult(status);
    }

    /// <summary>
    /// Blocks on the asynchronous append; this runs on the pool thread started in ExecuteAsync.
    /// </summary>
    private void AppendLog(string jobId, JobLogLevel level, string message, string? details = null)
        => _logStore.AppendAsync(jobId,
            new JobLogEntryDto { TimestampUtc = DateTime.UtcNow, Level = level, Message = message, Details = details },
            CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Tracks the bytes sent and the rate of one upload, and reports progress to the job manager
    /// at most once per throttle interval and always when the upload is complete.
    /// </summary>
    private sealed class UploadProgress
    {
        private readonly CloudTransferExecutor _owner;
        private readonly string _jobId;
        private readonly TransferStatusDto _status;
        private Stopwatch? _sending;
        private long _sentBefore;
        private DateTime _lastReport = DateTime.MinValue;

        public UploadProgress(CloudTransferExecutor owner, string jobId, TransferStatusDto status)
        {
            _owner = owner;
            _jobId = jobId;
            _status = status;
        }

        public bool Report(long sent, long total)
        {
            // Measured from the first report, so the wait for the connection is not counted into the
            // throughput.
            if (_sending == null)
            {
                _sending = Stopwatch.StartNew();
                _sentBefore = sent;
            }
            _status.BytesTransferred = sent;
            double seconds = _sending.Elapsed.TotalSeconds;
            // Below half a second the rate is reported as 0, to avoid a wildly inflated figure;
            // bytes that were already there when resuming are subtracted out.
            _status.TransferRateBytesPerSecond = seconds > 0.5 ? (long)((sent - _sentBefore) / seconds) : 0;

            DateTime now = DateTime.UtcNow;
            // Because && binds tighter than ||, the final report is always sent when sent >=
            // total. An unknown total of 0 relies on the throttle alone.
            if (total > 0 && sent >= total || now - _lastReport >= ProgressThrottle)
            {
                _lastReport = now;
                _owner._jobManager.UpdateProgressAsync(_jobId, new OperationProgressDto
                {
                    PercentComplete = total > 0 ? Math.Clamp(sent * 100.0 / total, 0, 100) : 0,
                    CurrentPhase = "Uploading",
                    BytesProcessed = sent,
                    TotalBytes = total,
                    SpeedBytesPerSecond = _status.TransferRateBytesPerSecond > 0 ? _status.TransferRateBytesPerSecond : null
                }, CancellationToken.None);
            }
            return true;
        }
    }
}
