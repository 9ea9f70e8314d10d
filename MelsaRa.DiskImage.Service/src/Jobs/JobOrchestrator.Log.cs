using System.Collections.Concurrent;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.EngineAdapter;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Append-only job-log writer, split out of <see cref="JobOrchestrator"/>.
/// </summary>
public sealed partial class JobOrchestrator : IDisposable
{
    /// <summary>
    /// Sole writer of job logs. Entries are append-only.
    /// </summary>
    private Task LogEntryAsync(
        string jobId,
        JobLogLevel level,
        string message,
        string? details = null)
    {
        var entry = new JobLogEntryDto
        {
            TimestampUtc = DateTime.UtcNow,
            Level = level,
            Message = message,
            Details = details
        };

        // The entry is stamped here in UTC, so the log order follows call order.
        return _logStore.AppendAsync(jobId, entry);
    }
}
