using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Persistent schedule definition store with file-backed persistence.
/// Stores backup schedules with their trigger configurations and calculates next run times.
/// </summary>
public sealed class ScheduleStore : IScheduleStore, IRetentionJournal, IDisposable
{
    /// <summary>
    /// Keys compare case-insensitively, so ids differing only in case name the same schedule on
    /// every lookup, upsert and delete.
    /// </summary>
    private readonly ConcurrentDictionary<string, BackupDefinitionDto> _definitions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<ScheduleStore> _logger;
    private readonly SemaphoreSlim _persistLock = new(1, 1);
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly string _persistencePath;
    private volatile bool _disposed;
    internal const int MaxRetentionRemovals = 500;
    internal const int MaxOwnRunFiles = 2000;
    /// <summary>
    /// Set to 1 while a persist is pending; a second caller finding 1 skips its own write and
    /// relies on the pending one, which serializes the current state after it takes the lock.
    /// </summary>
    private int _persistScheduled;

    /// <summary>
    /// A one-shot trigger missed while the machine was down fires on the next
    /// service start if the target moment falls within this window. Older misses
    /// belong to a stale schedule date and are discarded.
    /// </summary>
    private static readonly TimeSpan OnceMissedRunGrace = TimeSpan.FromHours(24);

    public ScheduleStore(ILogger<ScheduleStore> logger, string? persistencePath = null)
    {
        _logger = logger;
        _persistencePath = persistencePath ?? Path.Combine(ServiceIdentity.DataDirectory, "schedules.json");
        _jsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

        LoadFromDisk();
    }

    public Task<BackupDefinitionDto> CreateAsync(CreateScheduleRequestDto request, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var id = !string.IsNullOrWhiteSpace(request.Id) ? request.Id! : Guid.NewGuid().ToString();
        _definitions.TryGetValue(id, out var existing);

        // Re-creating (upserting) an existing schedule id must not silently
        // un-pause a schedule that was paused from the UI.
        var enabled = request.Enabled ?? (existing is null || existing.Enabled || !IsUserPause(existing));
        // A disabled result gets no next run at all, which in turn makes NormalizeEnabled keep it
        // disabled.
        DateTime? nextRun = enabled ? ComputeNextRunForUpsert(request.Schedule, existing, now) : null;
        // Upserts run the same normalization the update path does.
        var effectiveEnabled = NormalizeEnabled(request.Schedule, enabled, nextRun);

        var definition = new BackupDefinitionDto
        {
            Id = id,
            Name = request.Name,
            Enabled = effectiveEnabled,
            DisabledReason = DisabledReasonFor(enabled, effectiveEnabled,
                request.Enabled == false ? ScheduleDisabledReason.User : existing?.DisabledReason),
            SourceVolumes = request.SourceVolumes,
            SourceFilePaths = request.SourceFilePaths,
            ExcludedPaths = request.ExcludedPaths,
            SourceDisksLeftOut = request.SourceDisksLeftOut is { Count: > 0 } ? request.SourceDisksLeftOut : null,
            DestinationPath = request.DestinationPath,
            CompressionLevel = request.CompressionLevel,
            CompressionMethod = request.CompressionMethod,
            Incremental = request.Strategy is not null ? request.Strategy != BackupStrategyKind.Full : request.Incremental,
            Strategy = request.Strategy ?? (request.Incremental ? BackupStrategyKind.Incremental : BackupStrategyKind.Full),
            WeekdayStrategies = request.WeekdayStrategies is { Count: > 0 } ? new Dictionary<int, BackupStrategyKind>(request.WeekdayStrategies) : null,
            FullEveryN = request.FullEveryN is >= 1 ? request.FullEveryN : null,
            FullCadence = request.FullCadence,
            ChainStartUtc = request.ChainStartUtc,
            ChainFileNames = SanitizeChainFileNames(request.ChainFileNames),
            FileNameTemplate = string.IsNullOrWhiteSpace(request.FileNameTemplate) ? null : request.FileNameTemplate,
            FileNameTemplateCulture = request.FileNameTemplateCulture,
            HistoryRetention = request.HistoryRetention,
            ImageType = request.ImageType,
            ImageFormat = request.ImageFormat,
            VerifyAfterBackup = request.VerifyAfterBackup,
            Encrypted = !string.IsNullOrEmpty(request.Password)
                        || (!request.ClearPassword && (existing?.Encrypted ?? false)),
            RequiresEncryption = request.RequiresEncryption,
            RunIfMissed = request.RunIfMissed,
            RunOnBattery = request.RunOnBattery,
            WakeToRun = request.WakeToRun,
            PostBackupAction = request.PostBackupAction,
            EmailNotification = request.EmailNotification,
            Schedule = request.Schedule,
            TransferAfterBackup = request.TransferAfterBackup,
            CreatedAtUtc = existing?.CreatedAtUtc ?? now,
            LastModifiedAtUtc = now,
            NextRunAtUtc = nextRun,
            // Preserve the run history an upsert is replacing: a re-created
            // schedule must not forget when/how its past runs went.
            LastRunAtUtc = existing?.LastRunAtUtc,
            LastRunScheduledForUtc = existing?.LastRunScheduledForUtc,
            LastJobId = existing?.LastJobId,
            LastRunResult = existing?.LastRunResult ?? ScheduleRunResult.NeverRun,
            LastRunError = existing?.LastRunError,
            LastRunCompletedAtUtc = existing?.LastRunCompletedAtUtc,
            LastRunInProgress = existing?.LastRunInProgress ?? false,
            LastSecondCopy = existing?.LastSecondCopy,
            RetentionRemovals = existing?.RetentionRemovals,
            OwnRunFiles = existing?.OwnRunFiles,
        };

        _definitions[definition.Id] = definition;
        // Fire-and-forget: the returned definition is already live in memory, while a write
        // failure is only logged.
        _ = PersistAsync();
        return Task.FromResult(definition);
    }

    /// <summary>
    /// Normalizes a client-supplied manifest chain list: rooted or directory-qualified
    /// entries are dropped (they could otherwise drive file operations far outside the
    /// chain's destination folder), duplicates and blanks removed.
    /// Returns null — meaning "unconstrained" — when nothing valid remains.
    /// </summary>
    internal static List<string>? SanitizeChainFileNames(List<string>? names)
    {
        if (names is null)
        {
            return null;
        }
        // Names containing a backslash, slash or colon are dropped, so an entry can never point
        // into another folder or drive.
        var sanitized = names
            .Where(n => !string.IsNullOrWhiteSpace(n)
                        && n.IndexOfAny(['\\', '/', ':']) < 0
                        && MelsaRa.DiskImage.Contracts.Naming.BackupFileNaming.IsValidFileName(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return sanitized.Count > 0 ? sanitized : null;
    }

    public Task<BackupDefinitionDto?> GetAsync(string id, CancellationToken cancellationToken = default)
    {
        _definitions.TryGetValue(id, out var definition);
        return Task.FromResult(definition);
    }

    public Task<IReadOnlyList<BackupDefinitionDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Returns a snapshot copy ordered by name, so later mutations do not change a list already
        // handed out.
        return Task.FromResult<IReadOnlyList<BackupDefinitionDto>>(_definitions.Values.OrderBy(d => d.Name).ToList());
    }

    public Task<BackupDefinitionDto?> UpdateAsync(UpdateScheduleRequestDto request, CancellationToken cancellationToken = default)
    {
        if (!_definitions.TryGetValue(request.Id, out var definition))
        {
            return Task.FromResult<BackupDefinitionDto?>(null);
        }

        var now = DateTime.UtcNow;
        if (request.Name is not null)
        {
            definition.Name = request.Name;
        }
        if (request.SourceVolumes is not null)
        {
            definition.SourceVolumes = request.SourceVolumes;
            // Left-out disks are tied to the volume list: they are replaced only together with it,
            // and an empty list becomes null.
            definition.SourceDisksLeftOut = request.SourceDisksLeftOut is { Count: > 0 } ? request.SourceDisksLeftOut : null;
        }
        if (request.SourceFilePaths is not null)
        {
            definition.SourceFilePaths = request.SourceFilePaths;
        }
        if (request.ExcludedPaths is not null)
        {
            definition.ExcludedPaths = request.ExcludedPaths;
        }
        if (request.DestinationPath is not null)
        {
            definition.DestinationPath = request.DestinationPath;
        }
        if (request.CompressionLevel.HasValue)
        {
            definition.CompressionLevel = request.CompressionLevel.Value;
        }
        if (request.CompressionMethod.HasValue)
        {
            definition.CompressionMethod = request.CompressionMethod.Value;
        }
        // Strategy is only touched when the legacy flag is sent; a non-Full strategy other than
        // Incremental survives a true flag.
        if (request.Incremental.HasValue)
        {
            definition.Incremental = request.Incremental.Value;
            // Mirror the enum: a caller that only sends the legacy flag must not
            // leave the two disagreeing.
            if (!request.Incremental.Value)
            {
                definition.Strategy = BackupStrategyKind.Full;
            }
            else if (definition.Strategy is null or BackupStrategyKind.Full)
            {
                definition.Strategy = BackupStrategyKind.Incremental;
            }
        }
        if (request.VerifyAfterBackup.HasValue)
        {
            definition.VerifyAfterBackup = request.VerifyAfterBackup.Value;
        }
        if (request.Schedule is not null)
        {
            definition.Schedule = request.Schedule;
        }

        if (request.TransferAfterBackup is not null)
        {
            definition.TransferAfterBackup = request.TransferAfterBackup;
        }
        if (request.Enabled.HasValue)
        {
            definition.Enabled = request.Enabled.Value;
        }

        // Captures the state the caller asked for, before normalization may turn a one-shot off,
        // so an expiry is told apart from a user pause.
        var wasEnabled = definition.Enabled;

        definition.LastModifiedAtUtc = now;
        // Passing the last run lets a one-shot missed within the grace window still fire, unless
        // it already ran at or after its target.
        definition.NextRunAtUtc = definition.Enabled ? ComputeInitialNextRun(definition.Schedule, now, definition.LastRunAtUtc) : null;
        definition.Enabled = NormalizeEnabled(definition.Schedule, definition.Enabled, definition.NextRunAtUtc);
        definition.DisabledReason = DisabledReasonFor(wasEnabled, definition.Enabled,
            request.Enabled == false ? ScheduleDisabledReason.User : definition.DisabledReason);
        _definitions[definition.Id] = definition;
        _ = PersistAsync();
        return Task.FromResult<BackupDefinitionDto?>(definition);
    }

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        var removed = _definitions.TryRemove(id, out _);
        if (removed)
        {
            _ = PersistAsync();
        }
        return Task.FromResult(removed);
    }

    public Task<bool> SetEnabledAsync(
        string id,
        bool enabled,
        CancellationToken cancellationToken = default,
        ScheduleDisabledReason disabledReason = ScheduleDisabledReason.User)
    {
        if (!_definitions.TryGetValue(id, out var definition))
        {
            return Task.FromResult(false);
        }

        // A schedule the user had paused keeps the user as its pause reason.
        var skipAlreadyEndedCheck = !definition.Enabled
            && (definition.DisabledReason is null or ScheduleDisabledReason.User);
        definition.Enabled = enabled;
        definition.LastModifiedAtUtc = DateTime.UtcNow;
        // Unlike update and upsert, enabling here computes strictly from now, so a missed one-shot
        // is not given its past moment and ends up expired.
        definition.NextRunAtUtc = enabled ? CalculateNextRun(definition.Schedule, DateTime.UtcNow) : null;
        definition.Enabled = NormalizeEnabled(definition.Schedule, definition.Enabled, definition.NextRunAtUtc);
        definition.DisabledReason = DisabledReasonFor(enabled, definition.Enabled,
            skipAlreadyEndedCheck ? ScheduleDisabledReason.User : disabledReason);
        _definitions[id] = definition;
        _ = PersistAsync();
        return Task.FromResult(true);
    }

    public Task UpdateLastRunAsync(string id, DateTime lastRunUtc, string jobId, CancellationToken cancellationToken = default,
        DateTime? scheduledForUtc = null)
    {
        if (_definitions.TryGetValue(id, out var definition))
        {
            definition.LastRunAtUtc = lastRunUtc;
            // The run is underway, not finished.
            definition.LastRunScheduledForUtc = scheduledForUtc;
            definition.LastRunCompletedAtUtc = null;
            definition.LastJobId = jobId;
            var wasEnabled = definition.Enabled;
            // The next run counts from the start time of this run, not from now.
            definition.NextRunAtUtc = definition.Enabled ? CalculateNextRun(definition.Schedule, lastRunUtc) : null;
            definition.Enabled = NormalizeEnabled(definition.Schedule, definition.Enabled, definition.NextRunAtUtc);
            definition.DisabledReason = DisabledReasonFor(wasEnabled, definition.Enabled, definition.DisabledReason);
            definition.LastModifiedAtUtc = DateTime.UtcNow;
            _definitions[id] = definition;
            _ = PersistAsync();
        }

        return Task.CompletedTask;
    }

    public Task RecordRunStateAsync(JobDto job, CancellationToken cancellationToken = default)
    {
        if (job.DefinitionId is { } id && _definitions.TryGetValue(id, out var definition)
            && string.Equals(definition.LastJobId, job.Id, StringComparison.Ordinal))
        {
            definition.LastRunInProgress = job.State is JobState.Queued or JobState.Running or JobState.Waiting or JobState.Paused;
            definition.LastRunCompletedAtUtc = definition.LastRunInProgress ? null : job.CompletedAtUtc;
            definition.LastRunResult = job.State switch
            {
                JobState.Completed => ScheduleRunResult.Success,
                JobState.CompletedWithWarnings => ScheduleRunResult.Warning,
                JobState.Failed or JobState.Cancelled => ScheduleRunResult.Failed,
                _ => definition.LastRunResult
            };
            definition.LastRunError = definition.LastRunInProgress ? definition.LastRunError : job.ErrorMessage;
            definition.LastSecondCopy = job.SecondCopy;
            _ = PersistAsync();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// IRetentionJournal: merge retention-removal records into the definition.
    /// </summary>
    public Task RecordRemovalsAsync(string definitionId, IReadOnlyList<string> fileNames, DateTime removedAtUtc,
        CancellationToken cancellationToken = default)
    {
        if (fileNames.Count == 0 || !_definitions.TryGetValue(definitionId, out var definition))
        {
            return Task.CompletedTask;
        }

        var removals = definition.RetentionRemovals ?? [];
        removals.AddRange(fileNames.Select(name => new RetentionRemovalDto { FileName = name, RemovedAtUtc = removedAtUtc }));
        // Only the newest entries are kept: 600 records trimmed to 500 drop the 100 oldest from
        // the front.
        if (removals.Count > MaxRetentionRemovals)
        {
            removals.RemoveRange(0, removals.Count - MaxRetentionRemovals);
        }

        definition.RetentionRemovals = removals;
        // Run records of the removed files are dropped as well.
        if (definition.OwnRunFiles is { Count: > 0 } records)
        {
            var removed = new HashSet<string>(fileNames, StringComparer.OrdinalIgnoreCase);
            // Case-insensitive, matching how file names are compared elsewhere in the journal.
            records.RemoveAll(r => removed.Contains(r.FileName));
            definition.OwnRunFiles = records.Count > 0 ? records : null;
        }
        _definitions[definitionId] = definition;
        _ = PersistAsync();
        return Task.CompletedTask;
    }

    public Task RecordOwnRunAsync(string definitionId, string fileName, DateTime startedUtc,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(fileName) || !_definitions.TryGetValue(definitionId, out var definition))
        {
            return Task.CompletedTask;
        }

        var records = definition.OwnRunFiles ?? [];
        // One record per stem: a same-stem overwrite replaces the previous outcome.
        records.RemoveAll(r => string.Equals(r.FileName, fileName, StringComparison.OrdinalIgnoreCase));
        records.Add(new OwnRunFileDto { FileName = fileName, StartedUtc = startedUtc });
        if (records.Count > MaxOwnRunFiles)
        {
            // Over the cap, the oldest records at the front are dropped, keeping the last 2000.
            records.RemoveRange(0, records.Count - MaxOwnRunFiles);
        }

        definition.OwnRunFiles = records;
        _definitions[definitionId] = definition;
        _ = PersistAsync();
        return Task.CompletedTask;
    }

    public IReadOnlyList<OwnRunFileDto> OwnRunFiles(string definitionId)
    {
        // A copy is returned so callers never hold the list this store keeps mutating.
        return _definitions.TryGetValue(definitionId, out var definition) && definition.OwnRunFiles is { Count: > 0 } files
            ? files.ToList()
            : [];
    }

    public string? RunFileStem(string definitionId)
        => _definitions.TryGetValue(definitionId, out var definition)
            ? ScheduledBackupPath.StemFor(definition.Name)
            : null;

    public IReadOnlyList<string> RecordedRemovals(string definitionId)
    {
        return _definitions.TryGetValue(definitionId, out var definition) && definition.RetentionRemovals is { Count: > 0 } removals
            ? removals.Select(r => r.FileName).Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : [];
    }

    public IReadOnlyList<string> ChainFileNames(string definitionId)
    {
        return _definitions.TryGetValue(definitionId, out var definition) && definition.ChainFileNames is { Count: > 0 } names
            ? names.ToList()
            : [];
    }

    public Task RescheduleAsync(string id, DateTime afterUtc, CancellationToken cancellationToken = default)
    {
        if (_definitions.TryGetValue(id, out var definition))
        {
            var wasEnabled = definition.Enabled;
            definition.NextRunAtUtc = definition.Enabled ? CalculateNextRun(definition.Schedule, afterUtc) : null;
            definition.Enabled = NormalizeEnabled(definition.Schedule, definition.Enabled, definition.NextRunAtUtc);
            definition.DisabledReason = DisabledReasonFor(wasEnabled, definition.Enabled, definition.DisabledReason);
            definition.LastModifiedAtUtc = DateTime.UtcNow;
            _definitions[id] = definition;
            _ = PersistAsync();
        }

        return Task.CompletedTask;
    }

    public Task RescheduleAfterRunEndedAsync(string id, string jobId, DateTime completedAtUtc, CancellationToken cancellationToken = default)
    {
        if (!_definitions.TryGetValue(id, out var definition) || !definition.Enabled)
        {
            return Task.CompletedTask;
        }

        // Only a run-gated schedule whose last started job is this one is
        // rescheduled from the completion time.
        if (definition.Schedule is not { Type: ScheduleType.Sequence, AfterCompletion: true } ||
            !string.Equals(definition.LastJobId, jobId, StringComparison.Ordinal))
        {
            return Task.CompletedTask;
        }

        // The next run is measured from when the job ended, so runs longer than the interval never
        // overlap.
        definition.NextRunAtUtc = CalculateNextRun(definition.Schedule, completedAtUtc);
        definition.LastModifiedAtUtc = DateTime.UtcNow;
        _definitions[id] = definition;
        _ = PersistAsync();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<BackupDefinitionDto>> GetDueSchedulesAsync(DateTime asOfUtc, CancellationToken cancellationToken = default)
    {
        var due = _definitions.Values
            .Where(d => d.Enabled && d.NextRunAtUtc.HasValue && d.NextRunAtUtc.Value <= asOfUtc)
            .ToList();

        return Task.FromResult<IReadOnlyList<BackupDefinitionDto>>(due);
    }

    /// <summary>
    /// Upsert semantics for a schedule's next-run claim. A CreateAsync that
    /// re-sends the same schedule keeps the existing claim, so a missed run
    /// still surfaces via GetDueSchedulesAsync. For an unchanged sequence
    /// schedule without a claim, the run following its last run is kept while
    /// it is still ahead. Otherwise the claim is computed from the current time.
    /// </summary>
    private static DateTime? ComputeNextRunForUpsert(ScheduleDto? schedule, BackupDefinitionDto? existing, DateTime nowUtc)
    {
        if (existing is not null && SchedulesEqual(existing.Schedule, schedule))
        {
            if (existing.Enabled && existing.NextRunAtUtc.HasValue)
            {
                return existing.NextRunAtUtc;
            }
            // For an interval schedule, resuming from its last run keeps the grid: with a
            // 60-minute interval and a last run 20 minutes ago, the claim is 40 minutes from now.
            if (schedule!.Type == ScheduleType.Sequence && existing.LastRunAtUtc is { } lastRun)
            {
                var next = CalculateNextRun(schedule, lastRun);
                if (next is { } value && value > nowUtc)
                {
                    return next;
                }
            }
        }
        return ComputeInitialNextRun(schedule, nowUtc, existing?.LastRunAtUtc);
    }

    /// <summary>
    /// Compares the schedule fields the next-run calculation reads.
    /// </summary>
    internal static bool SchedulesEqual(ScheduleDto? a, ScheduleDto? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        if (a is null || b is null)
        {
            return false;
        }

        var scalarsEqual = a.Type == b.Type
            && a.Hour == b.Hour
            && a.Minute == b.Minute
            && a.DayOfMonth == b.DayOfMonth
            && a.StartDate == b.StartDate
            && a.EndDate == b.EndDate
            && a.IntervalMinutes == b.IntervalMinutes
            // Normalized like CalculateNextOccurrence does — Recur 0 equals Recur 1.
            && Math.Max(1, a.RecurEvery) == Math.Max(1, b.RecurEvery);

        return scalarsEqual
            && (a.DaysOfWeek ?? []).OrderBy(d => d).SequenceEqual((b.DaysOfWeek ?? []).OrderBy(d => d));
    }

    /// <summary>Midnight of the Sunday starting the week that contains the given date.</summary>
    private static DateTime StartOfWeek(DateTime date) => date.Date.AddDays(-(int)date.DayOfWeek);

    /// <summary>
    /// A one-shot schedule without a next run is disabled; every other type keeps the requested state.
    /// </summary>
    private static bool NormalizeEnabled(ScheduleDto? schedule, bool requestedEnabled, DateTime? nextRun)
    {
        // Only Once is switched off by a missing next run; recurring types past their end date
        // stay enabled with no next run.
        return requestedEnabled && (schedule!.Type != ScheduleType.Once || nextRun.HasValue);
    }

    /// <summary>
    /// Reason stored with a disabled definition: expired when it was meant to be on
    /// but normalization turned it off, otherwise the supplied reason.
    /// </summary>
    private static ScheduleDisabledReason? DisabledReasonFor(bool requestedEnabled, bool enabled, ScheduleDisabledReason? reasonIfRequestedOff)
    {
        if (enabled)
        {
            return null;
        }
        // A request to enable that normalization refused is recorded as Expired rather than as a
        // user pause.
        return requestedEnabled ? ScheduleDisabledReason.Expired : reasonIfRequestedOff;
    }

    private static bool IsUserPause(BackupDefinitionDto definition)
        => definition.DisabledReason is null or ScheduleDisabledReason.User;

    /// <summary>
    /// Next run computed from the current time. A one-shot whose moment has
    /// passed within the grace window and has not run since gets that moment,
    /// so it fires on the next service start.
    /// </summary>
    private static DateTime? ComputeInitialNextRun(ScheduleDto? schedule, DateTime nowUtc, DateTime? lastRunUtc)
    {
        if (CalculateNextRun(schedule, nowUtc) is { } claim)
        {
            return claim;
        }

        if (schedule!.Type == ScheduleType.Once && schedule.StartDate is { } once)
        {
            // The one-shot's date and time are local wall-clock values, converted to UTC here.
            var target = new DateTime(once.Year, once.Month, once.Day, schedule.Hour, schedule.Minute, 0, DateTimeKind.Local).ToUniversalTime();
            // A run at or after the target means the one-shot already fired.
            if ((lastRunUtc is not { } lastRun || lastRun < target)
                && target <= nowUtc
                && nowUtc - target <= OnceMissedRunGrace)
            {
                return target;
            }
        }
        return null;
    }

    /// <summary>
    /// Calculate next run time based on schedule configuration.
    /// Returns the next scheduled occurrence after the given time, or null past the end date.
    /// </summary>
    public static DateTime? CalculateNextRun(ScheduleDto? schedule, DateTime afterUtc)
    {
        var next = CalculateNextOccurrence(schedule, afterUtc);
        // The end bound is a local wall-clock moment; an occurrence after it ends the schedule.
        if (next is not null && schedule!.EndDate is { } end && next.Value > LocalWallClockToUtc(end))
        {
            return null;
        }

        return next;
    }

    /// <summary>
    /// Reinterprets the UTC timestamp the wire contract stamps onto date-only
    /// schedule bounds (<c>new DateTime(2022, 5, 20, 0, 0, 0, DateTimeKind.Utc)</c>)
    /// as the local wall-clock moment it is meant to be.
    /// </summary>
    internal static DateTime LocalWallClock(DateTime boundary)
        => boundary.Kind == DateTimeKind.Utc ? boundary.ToLocalTime() : boundary;

    /// <summary>
    /// Inverse of <see cref="LocalWallClock"/>: the UTC instant whose local
    /// wall-clock reading is the bound.
    /// </summary>
    internal static DateTime LocalWallClockToUtc(DateTime boundary)
        => DateTime.SpecifyKind(LocalWallClock(boundary), DateTimeKind.Local).ToUniversalTime();

    private static DateTime? CalculateNextOccurrence(ScheduleDto? schedule, DateTime afterUtc)
    {
        var afterLocal = afterUtc.ToLocalTime();

        // Schedule fields mean local wall-clock dates: reading a stored bound
        // back as UTC would shift the whole window by the machine's UTC offset.
        var startBoundLocal = schedule!.StartDate is { } start ? LocalWallClock(start).Date : (DateTime?)null;
        // Run just inside the start date: an occurrence exactly at midnight is
        // the first run when queried from one tick earlier.
        var after = startBoundLocal is { } s && s > afterLocal ? s.AddTicks(-1) : afterLocal;
        var local = after;
        switch (schedule.Type)
        {
            case ScheduleType.Once:
            {
                if (schedule.StartDate is { } once)
                {
                    var occurrence = new DateTime(once.Year, once.Month, once.Day, schedule.Hour, schedule.Minute, 0, DateTimeKind.Local);
                    if (occurrence.ToUniversalTime() > afterUtc)
                    {
                        return occurrence.ToUniversalTime();
                    }
                }
                return null;
            }
            case ScheduleType.DailyRecurring:
            {
                var interval = Math.Max(1, schedule.RecurEvery);
                var anchor = startBoundLocal ?? afterLocal.Date;
                var candidate = new DateTime(local.Year, local.Month, local.Day, schedule.Hour, schedule.Minute, 0, DateTimeKind.Local);
                // Walk from max(after, start) forward: the first candidate that is
                // both > after and on the interval grid from the anchor wins.
                for (var offset = 0; offset <= interval; offset++)
                {
                    var d = candidate.AddDays(offset);
                    // Negative day counts lie before the anchor and never match.
                    var daysSinceStart = (d.Date - anchor).Days;
                    if (d > local && daysSinceStart >= 0 && daysSinceStart % interval == 0)
                    {
                        return d.ToUniversalTime();
                    }
                }
                return null;
            }
            case ScheduleType.WeeklyRecurring:
            {
                if (schedule.DaysOfWeek is null || schedule.DaysOfWeek.Count == 0)
                {
                    return null;
                }

                var interval = Math.Max(1, schedule.RecurEvery);
                var anchorWeek = startBoundLocal is { } anchorMoment ? StartOfWeek(anchorMoment) : StartOfWeek(afterLocal.Date);
                var daysSorted = schedule.DaysOfWeek.OrderBy(d => d).ToList();
                var candidate = new DateTime(local.Year, local.Month, local.Day, schedule.Hour, schedule.Minute, 0, DateTimeKind.Local);
                // Scanning 7×interval+1 days covers a full cycle of recurring weeks plus today's
                // later time.
                for (var offset = 0; offset <= 7 * interval + 1; offset++)
                {
                    var d = candidate.AddDays(offset);
                    if (d <= local || !daysSorted.Contains((int)d.DayOfWeek))
                    {
                        continue;
                    }
                    // Weeks begin on Sunday; with an interval of 2, only weeks 0, 2, 4… from the
                    // anchor week run.
                    var weeksSinceAnchor = (StartOfWeek(d.Date) - anchorWeek).Days / 7;
                    if (weeksSinceAnchor >= 0 && weeksSinceAnchor % interval == 0)
                    {
                        return d.ToUniversalTime();
                    }
                }
                return null;
            }
            case ScheduleType.MonthlyRecurring:
            {
                if (schedule.DayOfMonth is null)
                {
                    return null;
                }

                // A day past the month's end is clamped: day 31 runs on the 30th in April and the
                // 28th or 29th in February.
                var day = Math.Min(schedule.DayOfMonth.Value, DateTime.DaysInMonth(local.Year, local.Month));
                var candidate = new DateTime(local.Year, local.Month, day, schedule.Hour, schedule.Minute, 0, DateTimeKind.Local);

                if (candidate <= local)
                {
                    // Only one month is tried ahead; the month is clamped again because the next
                    // month can be shorter.
                    var nextMonth = local.AddMonths(1);
                    day = Math.Min(schedule.DayOfMonth.Value, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month));
                    candidate = new DateTime(nextMonth.Year, nextMonth.Month, day, schedule.Hour, schedule.Minute, 0, DateTimeKind.Local);
                }

                return candidate.ToUniversalTime();
            }
            case ScheduleType.Sequence:
            {
                if (schedule.IntervalMinutes is null or < 1)
                {
                    return null;
                }

                // Without a StartDate the next occurrence is one interval after
                // the given time; with one, occurrences lie on the interval grid
                // starting at the StartDate.
                if (schedule.StartDate is not { } anchor)
                {
                    // Without an anchor the run is simply one interval after the given time, so
                    // the grid follows each run.
                    return DateTime.SpecifyKind(afterUtc.AddMinutes(schedule.IntervalMinutes.Value), DateTimeKind.Utc);
                }

                var anchorTarget = LocalWallClockToUtc(anchor);
                if (anchorTarget > afterUtc)
                {
                    return anchorTarget;
                }

                var step = TimeSpan.FromMinutes(schedule.IntervalMinutes.Value);
                // Integer division counts whole steps elapsed; +1 takes the first grid point
                // strictly after. Example: anchor 10:00, step 30 min, after 11:10 gives 2 steps
                // and 11:30.
                var steps = (afterUtc - anchorTarget).Ticks / step.Ticks;
                return DateTime.SpecifyKind(anchorTarget.AddTicks((steps + 1) * step.Ticks), DateTimeKind.Utc);
            }
            case ScheduleType.Hotplug:
                return null;
            default:
                return null;
        }
    }

    private void LoadFromDisk()
    {
        // Recover an interrupted atomic write: remove any stale temp file
        try
        {
            // Runs before any read, so a temp file left by an interrupted write never gets
            // mistaken for data.
            File.Delete(_persistencePath + ".tmp");
        }
        catch
        {
        }

        if (!File.Exists(_persistencePath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(_persistencePath);
            var list = JsonSerializer.Deserialize<List<BackupDefinitionDto>>(json, _jsonOptions);
            if (list is not null)
            {
                foreach (var definition in list)
                {
                    // Later entries with an id already seen, in any case, overwrite earlier ones.
                    _definitions[definition.Id] = definition;
                }
            }
            _logger.LogInformation("Loaded {Count} schedule definitions from disk", _definitions.Count);
        }
        catch (Exception ex)
        {
            // An unreadable file is set aside and the store starts empty rather than failing
            // startup.
            AtomicFile.Quarantine(_persistencePath, ex, _logger);
        }
    }

    private async Task PersistAsync()
    {
        if (_disposed) return;

        // Debounce: only allow one persist operation at a time to prevent file corruption
        if (Interlocked.Exchange(ref _persistScheduled, 1) == 1)
        {
            return;
        }

        var acquired = false;
        try
        {
            // Yielding returns control to the synchronous caller, so several mutations made in a
            // row can land before one serialization reads them.
            await Task.Yield(); // Yield to allow batching of concurrent changes

            // Wait with a reasonable timeout to prevent indefinite blocking
            acquired = await _persistLock.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            if (!acquired)
            {
                _logger.LogWarning("Failed to acquire schedule persistence lock within timeout; skipping persist");
                return;
            }

            // Cleared before serializing, not after: a change made during the write can then
            // schedule a fresh persist instead of being dropped by the debounce.
            Volatile.Write(ref _persistScheduled, 0);

            EnsureDirectory();
            var json = JsonSerializer.Serialize(_definitions.Values.ToList(), _jsonOptions);
            await AtomicFile.WriteAllTextAsync(_persistencePath, json).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Best-effort persistence: a fire-and-forget write racing Dispose's
            // lock teardown throws once the dispose has claimed _persistLock —
            // a late save on a disposed store is a no-op.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist schedule definitions to disk at {Path}", _persistencePath);
        }
        finally
        {
            // Cleared on every exit path, including timeout and failure, so a later change can
            // always schedule a new persist.
            Volatile.Write(ref _persistScheduled, 0);
            if (acquired)
            {
                try
                {
                    _persistLock.Release();
                }
                catch (ObjectDisposedException)
                {
                    // Released a late, lost-ownership acquisition after dispose
                    // disposed the lock — nothing left to restore.
                }
            }
        }
    }

    private void EnsureDirectory()
    {
        var dir = Path.GetDirectoryName(_persistencePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before taking the lock so persists started from now on return early and cannot write
        // after the final save.
        _disposed = true;
        var acquired = false;
        try
        {
            // The final save waits at most five seconds for an in-flight persist; if the lock is
            // not acquired, no final write happens and the lock is disposed anyway.
            acquired = _persistLock.Wait(TimeSpan.FromSeconds(5));
        }
        catch (ObjectDisposedException)
        {
            // A fire-and-forget PersistAsync that started before _disposed already
            // released the lock and disposed it — must not throw on shutdown.
        }
        if (acquired)
        {
            try
            {
                EnsureDirectory();
                var json = JsonSerializer.Serialize(_definitions.Values.ToList(), _jsonOptions);
                AtomicFile.WriteAllText(_persistencePath, json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed final schedule persist to disk at {Path}", _persistencePath);
            }
        }
        _persistLock.Dispose();
    }
}
