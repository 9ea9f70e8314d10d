/*
 * Keeps per-job log entries in memory, keyed by job id, and mirrors each job's list to a JSON file
 * named after that id. The constructor loads existing files once, synchronously. Appends update
 * memory first and then start a background rewrite of that job's whole file. Reads return copies.
 * Clearing drops both the memory entry and the file. Each list is guarded by locking on the list
 * itself, and one semaphore lets only one file write run at a time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Thread-safe storage for per-job execution logs with persistence.
/// </summary>
public sealed class JobLogStore : IJobLogStore
{
    /// <summary>
    /// Keys ignore case, so "Job-1" and "job-1" share one list. A List is not thread-safe, so every
    /// read or write of one is done under lock on that list instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<JobLogEntryDto>> _logs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<JobLogStore> _logger;
    private readonly string _logsDirectory;
    /// <summary>
    /// One slot, shared by all jobs, so at most one persist writes at a time.
    /// </summary>
    private readonly SemaphoreSlim _persistLock = new(1, 1);

    public JobLogStore(ILogger<JobLogStore> logger, string? logsDirectory = null)
    {
        _logger = logger;
        _logsDirectory = logsDirectory ?? Path.Combine(ServiceIdentity.DataDirectory, "logs");
        LoadFromDisk();
    }

    public Task AppendAsync(string jobId, JobLogEntryDto entry, CancellationToken cancellationToken = default)
    {
        var logs = _logs.GetOrAdd(jobId, _ => new List<JobLogEntryDto>());
        lock (logs)
        {
            logs.Add(entry);
        }

        // Persist asynchronously (fire and forget for performance)
        _ = PersistJobLogsAsync(jobId);

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<JobLogEntryDto>> GetLogsAsync(string jobId, CancellationToken cancellationToken = default)
    {
        if (_logs.TryGetValue(jobId, out var logs))
        {
            lock (logs)
            {
                // The copy is made under the lock, so the caller gets a snapshot that later
                // appends do not change.
                return Task.FromResult<IReadOnlyList<JobLogEntryDto>>(logs.ToList());
            }
        }

        return Task.FromResult<IReadOnlyList<JobLogEntryDto>>(Array.Empty<JobLogEntryDto>());
    }

    public Task ClearAsync(string jobId, CancellationToken cancellationToken = default)
    {
        _logs.TryRemove(jobId, out _);

        // Also remove from disk
        var logFile = GetLogFilePath(jobId);
        try
        {
            if (File.Exists(logFile))
            {
                File.Delete(logFile);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete log file for job {JobId}", jobId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets all job IDs that have logs.
    /// </summary>
    public IReadOnlyCollection<string> GetJobIds() => _logs.Keys.ToList();

    private void LoadFromDisk()
    {
        try
        {
            if (!Directory.Exists(_logsDirectory))
                return;

            var logFiles = Directory.GetFiles(_logsDirectory, "*.json");
            foreach (var logFile in logFiles)
            {
                // The file name becomes the job id, so "job-1.json" loads as "job-1".
                var jobId = Path.GetFileNameWithoutExtension(logFile);
                try
                {
                    var json = File.ReadAllText(logFile);
                    var logEntries = JsonSerializer.Deserialize<List<JobLogEntryDto>>(json, JsonOptions);
                    if (logEntries != null)
                    {
                        // Replaces any list already held for that id.
                        _logs[jobId] = logEntries;
                    }
                }
                catch (Exception ex)
                {
                    // Quarantine torn-write files and recover.
                    AtomicFile.Quarantine(logFile, ex, _logger);
                }
            }

            // Also sweep log dir for stale tmps.
            foreach (var tmp in Directory.GetFiles(_logsDirectory, "*.json.tmp"))
            {
                // Deletion failures are ignored so one locked file does not stop the load.
                try { File.Delete(tmp); } catch { }
            }

            _logger.LogInformation("Loaded logs for {Count} jobs from persistence", _logs.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load job logs from {Path}", _logsDirectory);
        }
    }

    private async Task PersistJobLogsAsync(string jobId)
    {
        // If the lock is not free within 5 seconds, this write is skipped. The next append for the
        // job rewrites the full list, so the skipped entry is saved then.
        if (!await _persistLock.WaitAsync(TimeSpan.FromSeconds(5)))
        {
            _logger.LogWarning("Failed to acquire log persistence lock for job {JobId}; entry will be persisted on next write", jobId);
            return;
        }

        try
        {
            Directory.CreateDirectory(_logsDirectory);

            if (_logs.TryGetValue(jobId, out var logs))
            {
                List<JobLogEntryDto> logsCopy;
                lock (logs)
                {
                    // Copying under the list lock lets serialization and file I/O run without
                    // holding it, so appends are not blocked.
                    logsCopy = logs.ToList();
                }

                var json = JsonSerializer.Serialize(logsCopy, JsonOptions);
                // Rewrites the job's whole file, not only the new entry.
                await AtomicFile.WriteAllTextAsync(GetLogFilePath(jobId), json).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist logs for job {JobId}", jobId);
        }
        finally
        {
            _persistLock.Release();
        }
    }

    private string GetLogFilePath(string jobId)
    {
        return Path.Combine(_logsDirectory, $"{jobId}.json");
    }

    /// <summary>
    /// Case-insensitive property matching lets files whose property names differ only in case still
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
